/*
 * While the local player is dead, makes other players' voices sound flat and unfiltered, reapplied
 * after each UpdatePlayerVoiceEffects call.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ZendeRen
{
    [HarmonyPatch(typeof(StartOfRound), "UpdatePlayerVoiceEffects", new System.Type[] { })]
    internal static class DeadListenerVoicePatch
    {
        // Runs after the game's own voice pass, so these settings override that pass for every
        // other player who is controlled or dead.
        private static void Postfix(StartOfRound __instance)
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            PlayerControllerB local = manager ? manager.localPlayerController : null;
            if (!local || !local.isPlayerDead || __instance.allPlayerScripts == null) return;

            foreach (PlayerControllerB player in __instance.allPlayerScripts)
            {
                if (!player || player == local || (!player.isPlayerControlled && !player.isPlayerDead)) continue;
                AudioSource source = player.currentVoiceChatAudioSource;
                PlayerVoiceIngameSettings settings = player.currentVoiceChatIngameSettings;
                if (!source || !settings) continue;
                settings.set2D = true;
                // A spatialBlend of 0 makes the source fully 2D, so listener distance no longer
                // attenuates the voice.
                source.spatialBlend = 0f;
                source.panStereo = 0f;
                AudioLowPassFilter filter;
                if (source.TryGetComponent(out filter)) filter.enabled = false;
            }
        }
    }
}
