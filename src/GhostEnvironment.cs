/*
 * Switches sun, indirect lighting and weather effects between sheltered and open air while a ghost
 * or a spectated survivor moves, and puts them back afterwards. The constructor records the
 * original lighting flags, the indirect dimmer, each weather effect's enabled state and the
 * occlusion culler's position; Restore writes these back and restores the outdoor audio. Follow
 * uses the ghost's camera and factory flag, FollowSpectator uses the watched player's flags, and
 * both go through SetEnvironment. previousShelter lets SetEnvironment leave lighting and weather
 * alone until shelter changes.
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
    private readonly bool insideLighting;
    private readonly bool directEnabled;
    private readonly bool indirectEnabled;
    private readonly float lightDimmer;
    private readonly bool[] weatherWasEnabled;
    private readonly Vector3 cullerPosition;
    private bool? previousShelter;
    private readonly GhostOutdoorAudio outdoorAudio = new();

    public GhostEnvironment(StartOfRound round)
    {
        this.round = round;
        time = TimeOfDay.Instance;
        if (round.occlusionCuller) cullerPosition = round.occlusionCuller.transform.position;
        // Without TimeOfDay, only the culler position is recorded, and lighting is never touched.
        if (!time) return;

        insideLighting = time.insideLighting;
        directEnabled = time.sunDirect && time.sunDirect.enabled;
        indirectEnabled = time.sunIndirect && time.sunIndirect.enabled;
        indirect = time.sunIndirect ? time.sunIndirect.GetComponent<HDAdditionalLightData>() : null;
        lightDimmer = indirect ? indirect.lightDimmer : 0f;
        WeatherEffect[] effects = time.effects;
        if (effects == null) return;
        weatherWasEnabled = new bool[effects.Length];
        for (int i = 0; i < effects.Length; i++) weatherWasEnabled[i] = effects[i] != null && effects[i].effectEnabled;
    }

    // Day and weather stay natural; shelter removes it without changing time.
    public void Follow(PlayerControllerB player, Camera camera)
    {
        // Acts only while the given camera is the round's active camera.
        if (!player || !camera || !round || round.activeCamera != camera) return;

        outdoorAudio.Follow(player.isInsideFactory, time);

        Vector3 eye = camera.transform.position;
        if (player.isInsideFactory) round.SetOcclusionCullerToPosition(eye);
        Collider hangar = round.shipInnerRoomBounds;
        // The ship room's bounds enclose the open skylight, but only inside the box is shelter.
        bool shipRoom = hangar && (hangar.ClosestPoint(eye) - eye).sqrMagnitude <= 0.0001f;
        SetEnvironment(player.isInsideFactory, shipRoom);
    }

    // Local facility and weather presentation while viewing a living survivor.
    public void FollowSpectator(PlayerControllerB target)
    {
        SetEnvironment(target.isInsideFactory, target.isInHangarShipRoom);
        if (round && target.isInsideFactory)
            round.SetOcclusionCullerToPosition(target.transform.position);
    }

    private void SetEnvironment(bool facility, bool ship)
    {
        if (!time) return;
        bool sheltered = facility || ship;
        // Rewrites lighting and weather when shelter changes or the game itself flipped
        // insideLighting; otherwise leaves them as they are, so the effects are not re-toggled
        // every frame.
        if (previousShelter != sheltered || time.insideLighting != sheltered)
        {
            time.insideLighting = sheltered;
            if (indirect) indirect.lightDimmer = sheltered ? 0f : 1f;
            WeatherEffect[] effects = time.effects;
            if (effects != null)
            {
                int weather = (int)time.currentLevelWeather;
                for (int i = 0; i < effects.Length; i++)
                    if (effects[i] != null) effects[i].effectEnabled = !sheltered && i == weather;
            }
        }
        previousShelter = sheltered;
        // The sun goes off only in the facility; the ship room keeps it on while still counting as
        // shelter.
        if (time.sunDirect) time.sunDirect.enabled = !facility;
        if (time.sunIndirect) time.sunIndirect.enabled = !facility;
    }

    public void Restore()
    {
        outdoorAudio.Restore();
        if (round && round.occlusionCuller) round.SetOcclusionCullerToPosition(cullerPosition);
        // Cleared so the next session applies its first state unconditionally.
        previousShelter = null;
        if (!time) return;
        time.insideLighting = insideLighting;
        if (time.sunDirect) time.sunDirect.enabled = directEnabled;
        if (time.sunIndirect) time.sunIndirect.enabled = indirectEnabled;
        if (indirect) indirect.lightDimmer = lightDimmer;
        WeatherEffect[] effects = time.effects;
        if (weatherWasEnabled == null || effects == null) return;
        // Only indices present in both arrays are restored.
        for (int i = 0; i < effects.Length && i < weatherWasEnabled.Length; i++)
            if (effects[i] != null) effects[i].effectEnabled = weatherWasEnabled[i];
    }
}
