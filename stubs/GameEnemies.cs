// Stand-in for the host game's enemy classes (not the real game): just enough for the plug-in to build and run outside the game.
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
public class EnemyAI : NetworkBehaviour
{
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer, isEnemyDead;
    public int enemyHP = 3;
    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }
    /// <summary>
    /// A plain local call here with no RPC attribute: force comes straight off enemyHP, and nothing
    /// goes to a server.
    /// </summary>
    public void HitEnemyServerRpc(int force, int playerWhoHit, bool playHitSFX, int hitID)
    {
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }
    // A player is seen when its camera is within range and inside the enemy's view cone.
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        // There is no wall check here, unlike the game, where level geometry blocks sight.
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
        {
            Vector3 eye = StartOfRound.Instance.allPlayerScripts[i].gameplayCamera.transform.position;
            if (Sees(eye, width, range)) return StartOfRound.Instance.allPlayerScripts[i];
        }
        return null;
    }
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB closest = null;
        float nearest = float.MaxValue;
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
        {
            Vector3 eye = StartOfRound.Instance.allPlayerScripts[i].gameplayCamera.transform.position;
            float distance = Vector3.Distance(eye, transform.position);
            if (Sees(eye, width, range) && distance < nearest) { nearest = distance; closest = StartOfRound.Instance.allPlayerScripts[i]; }
        }
        return closest;
    }
    bool Sees(Vector3 eye, float width, int range) =>
        Vector3.Distance(eye, transform.position) < range && Vector3.Angle(transform.forward, eye - transform.position) <= width * 0.5f;
}
public class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }
