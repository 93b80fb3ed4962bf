/*
 * Makes the sky lighting, weather effects and occlusion culling match where the ghost camera is.
 * The constructor snapshots culler position, inside-lighting flag, sun light states, indirect
 * dimmer and each weather effect's enabled state. Follow (own camera) and FollowSpectator (a
 * watched player) both feed SetEnvironment, which treats facility or ship as shelter, and Restore
 * writes the snapshot back.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZendeRen;

internal sealed class GhostEnvironment
{
    private readonly StartOfRound round;
    private readonly TimeOfDay time;
    private readonly HDAdditionalLightData indirect;
    /// <summary>
    /// Captured once in the constructor; Restore writes these back.
    /// </summary>
    private readonly bool insideLighting, directEnabled, indirectEnabled;
    private readonly float lightDimmer;
    private readonly bool[] weatherWasEnabled;
    private readonly Vector3 cullerPosition;
    /// <summary>
    /// Null means nothing applied yet, which forces the next SetEnvironment to write.
    /// </summary>
    private bool? previousShelter;

    public GhostEnvironment(StartOfRound round)
    {
        this.round = round;
        time = TimeOfDay.Instance;
        if (round.occlusionCuller) cullerPosition = round.occlusionCuller.transform.position;
        // Without TimeOfDay only the culler position is captured, and SetEnvironment and Restore
        // skip all lighting work.
        if (!time) return;
        insideLighting = time.insideLighting;
        directEnabled = time.sunDirect && time.sunDirect.enabled;
        indirectEnabled = time.sunIndirect && time.sunIndirect.enabled;
        indirect = time.sunIndirect ? time.sunIndirect.GetComponent<HDAdditionalLightData>() : null;
        lightDimmer = indirect ? indirect.lightDimmer : 0f;
        WeatherEffect[] effects = time.effects;
        if (effects != null)
        {
            // One entry per effect index; a null effect is recorded as disabled.
            weatherWasEnabled = new bool[effects.Length];
            for (int index = 0; index < effects.Length; index++)
                weatherWasEnabled[index] = effects[index] != null && effects[index].effectEnabled;
        }
    }

    public void Follow(PlayerControllerB player, Camera camera)
    {
        // Acts only while this camera is the round's active camera.
        if (!player || !camera || !round || round.activeCamera != camera) return;
        Vector3 position = camera.transform.position;
        round.SetOcclusionCullerToPosition(position);
        Collider ship = round.shipInnerRoomBounds;
        // On the ship when the camera lies in or within 0.01 units of the ship room bounds.
        bool onShip = ship && (ship.ClosestPoint(position) - position).sqrMagnitude <= 0.0001f;
        SetEnvironment(player.isInsideFactory, onShip);
    }

    public void FollowSpectator(PlayerControllerB target)
    {
        SetEnvironment(target.isInsideFactory, target.isInHangarShipRoom);
        if (round && target.isInsideFactory)
            round.SetOcclusionCullerToPosition(target.transform.position);
    }

    private void SetEnvironment(bool facility, bool ship)
    {
        if (!time) return;
        bool shelter = facility || ship;
        // Reapplies on a change of shelter or when something else altered insideLighting in the
        // meantime.
        if (previousShelter != shelter || time.insideLighting != shelter)
        {
            time.insideLighting = shelter;
            // Indirect sun dimmer is 0 under shelter and 1 outside.
            if (indirect) indirect.lightDimmer = shelter ? 0f : 1f;
            WeatherEffect[] effects = time.effects;
            if (effects != null)
            {
                int current = (int)time.currentLevelWeather;
                for (int index = 0; index < effects.Length; index++)
                    if (effects[index] != null) effects[index].effectEnabled = !shelter && index == current;
            }
        }
        previousShelter = shelter;
        // Sun lights go off only inside the facility; on the ship they stay on.
        if (time.sunDirect) time.sunDirect.enabled = !facility;
        if (time.sunIndirect) time.sunIndirect.enabled = !facility;
    }

    public void Restore()
    {
        if (round && round.occlusionCuller) round.SetOcclusionCullerToPosition(cullerPosition);
        // Reset so the next SetEnvironment after a restore reapplies everything.
        previousShelter = null;
        if (!time) return;
        time.insideLighting = insideLighting;
        if (time.sunDirect) time.sunDirect.enabled = directEnabled;
        if (time.sunIndirect) time.sunIndirect.enabled = indirectEnabled;
        if (indirect) indirect.lightDimmer = lightDimmer;
        WeatherEffect[] effects = time.effects;
        if (weatherWasEnabled != null && effects != null)
            for (int index = 0; index < effects.Length && index < weatherWasEnabled.Length; index++)
                if (effects[index] != null) effects[index].effectEnabled = weatherWasEnabled[index];
    }
}
