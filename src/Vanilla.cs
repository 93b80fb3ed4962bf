/*
 * Harmony patches that keep dead players out of the game's vanilla reactions and hand their
 * per-frame work to Plugin.Runtime. Most patches are prefixes that skip the original method when
 * Plugin.Runtime.ControlsGhost accepts the player. Others rewrite results, such as turret targets,
 * hit outcomes and a voice position. Death, revive, disconnect and round-shutdown hooks forward
 * the player and its earlier state to Plugin.Runtime. Runtime calls use null-conditional access,
 * so while Plugin.Runtime is null those hooks keep vanilla behaviour, but the line-of-sight,
 * chase, trap, mine and turret-target patches test isPlayerDead directly and still apply.
 * GhostCameraCompatibility has no attribute and is attached only through its Register method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ZendeRen
{
    /// <summary>
    /// Rewrites the player loop inside both enemy line-of-sight checks so that a null or dead entry
    /// is skipped before its gameplayCamera is read.
    /// </summary>
    [HarmonyPatch]
    static class EnemyLineOfSightPatch
    {
        static readonly FieldInfo Players = AccessTools.Field(typeof(StartOfRound), "allPlayerScripts");
        static readonly FieldInfo PlayerCamera = AccessTools.Field(typeof(PlayerControllerB), "gameplayCamera");

        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyAI), "CheckLineOfSightForPlayer", [typeof(float), typeof(int), typeof(int)]);
            yield return AccessTools.Method(typeof(EnemyAI), "CheckLineOfSightForClosestPlayer", [typeof(float), typeof(int), typeof(int), typeof(float)]);
        }

        /// <summary>
        /// The player reference is on the stack when gameplayCamera is loaded. The inserted code
        /// duplicates it and calls CannotBeSeen on the copy. If that returns false, control falls
        /// through to the original field load with the reference intact; if true, the reference is
        /// popped and control jumps to the loop's counter increment, so the rest of that iteration
        /// never runs.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Expects the sequence allPlayerScripts, index load, ldelem.ref, gameplayCamera, which
            // is why the checks below look three and one instructions back.
            int camera = code.FindIndex(instruction => instruction.LoadsField(PlayerCamera));
            int increment = FindLoopIncrement(code, camera);
            // Throwing makes Harmony fail this patch instead of splicing the check into an
            // unrecognised loop.
            if (camera < 4 || increment < 0 || code[camera - 1].opcode != OpCodes.Ldelem_Ref ||
                !code[camera - 3].LoadsField(Players))
            {
                throw new InvalidOperationException("Could not identify the line-of-sight player loop in " + original.Name + ".");
            }

            Label next = generator.DefineLabel();
            Label visible = generator.DefineLabel();
            code[increment].labels.Add(next);
            // The labels move onto the new dup, so any branch that targeted the camera read now
            // passes through the dead check first.
            CodeInstruction player = new CodeInstruction(OpCodes.Dup).MoveLabelsFrom(code[camera]);
            code[camera].labels.Add(visible);
            code.InsertRange(camera, new[]
            {
                player,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EnemyLineOfSightPatch), nameof(CannotBeSeen))),
                new CodeInstruction(OpCodes.Brfalse, visible),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Br, next)
            });
            return code;
        }

        /// <summary>
        /// Scans forward for the loop's exit test: a blt with ldc.i4.1 and add at -8 and -7, and
        /// allPlayerScripts and ldlen at -3 and -2. It returns index - 9, the instruction before
        /// ldc.i4.1, where the counter increment starts. The branch target must lie four to seven
        /// instructions before the camera read, which ties the increment to the loop containing
        /// that read; with the read at 40, a back-branch landing at 33 through 36 is accepted.
        /// </summary>
        static int FindLoopIncrement(List<CodeInstruction> code, int cameraRead)
        {
            if (cameraRead < 4) return -1;
            // Starting nine past the read keeps index - 9 from ever falling before it.
            for (int index = cameraRead + 9; index < code.Count; index++)
            {
                if (code[index].opcode != OpCodes.Blt && code[index].opcode != OpCodes.Blt_S ||
                    code[index].operand is not Label loop || code[index - 2].opcode != OpCodes.Ldlen ||
                    !code[index - 3].LoadsField(Players) || code[index - 7].opcode != OpCodes.Add ||
                    code[index - 8].opcode != OpCodes.Ldc_I4_1) continue;
                int restart = code.FindIndex(instruction => instruction.labels.Contains(loop));
                if (restart >= cameraRead - 7 && restart <= cameraRead - 4) return index - 9;
            }
            return -1;
        }

        /// <summary>
        /// Unity's bool conversion treats destroyed objects as null, so those entries are skipped
        /// too.
        /// </summary>
        static bool CannotBeSeen(PlayerControllerB player) => !player || player.isPlayerDead;
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetMovingTowardsTargetPlayer),
        typeof(PlayerControllerB))]
    static class EnemyChasePatch
    {
        /// <summary>
        /// For a dead target the original never runs. The enemy drops that player only if it is the
        /// current target, so a chase of someone else is left untouched. Null or living targets go
        /// through unchanged.
        /// </summary>
        static bool Prefix(EnemyAI __instance, PlayerControllerB __0)
        {
            if (!__0 || !__0.isPlayerDead) return true;
            if (__instance.targetPlayer == __0)
            {
                __instance.targetPlayer = null;
                __instance.movingTowardsTargetPlayer = false;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Awake))]
    static class GameVersionPatch
    {
        static void Postfix(GameNetworkManager __instance)
        {
            Plugin.Runtime?.GameInitialized(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer),
        typeof(Vector3), typeof(bool), typeof(CauseOfDeath), typeof(int), typeof(Vector3), typeof(bool))]
    static class DeathPatch
    {
        /// <summary>
        /// Records the dead and inside-factory flags before the original can change them, and calls
        /// CaptureGhostAppearance before KillPlayer runs.
        /// </summary>
        static void Prefix(PlayerControllerB __instance, out (bool Dead, bool Inside) __state)
        {
            __state = (__instance.isPlayerDead, __instance.isInsideFactory);
            Plugin.Runtime?.CaptureGhostAppearance(__instance);
        }

        /// <summary>
        /// __2 is the CauseOfDeath argument. PlayerDied receives the flags as they were before the
        /// call.
        /// </summary>
        static void Postfix(PlayerControllerB __instance, CauseOfDeath __2, (bool Dead, bool Inside) __state)
        {
            Plugin.Runtime?.PlayerDied(__instance, __state.Dead, __2, __state.Inside);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayerClientRpc),
        typeof(int), typeof(bool), typeof(Vector3), typeof(int), typeof(int), typeof(Vector3), typeof(bool))]
    static class GhostRemoteAppearancePatch
    {
        /// <summary>
        /// __0 is the player index from the RPC. An index outside allPlayerScripts, or a missing
        /// round, is ignored rather than indexed.
        /// </summary>
        static void Prefix(int __0)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round && round.allPlayerScripts != null && __0 >= 0 && __0 < round.allPlayerScripts.Length)
                Plugin.Runtime?.CaptureGhostAppearance(round.allPlayerScripts[__0]);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    static class RevivePatch
    {
        /// <summary>
        /// Records whether the local player was dead before revival and stops the ghost before the
        /// original revives anyone. The postfix passes that flag to PlayerRevived afterwards.
        /// </summary>
        static void Prefix(StartOfRound __instance, out bool __state)
        {
            PlayerControllerB player = __instance.localPlayerController;
            __state = player && player.isPlayerDead;
            Plugin.Runtime?.StopGhost();
        }

        static void Postfix(StartOfRound __instance, bool __state)
        {
            Plugin.Runtime?.PlayerRevived(__instance.localPlayerController, __state);
        }
    }

    static class GhostCameraCompatibility
    {
        public const string VisorPlugin = "ImmersiveVisor";
        public const string EntrancePlugin = "com.github.zehsteam.ImmersiveEntrance";
        const string EntrancePlayerUtils = EntrancePlugin + ".Helpers.PlayerUtils";

        /// <summary>
        /// Looks up both plugins by type name, so neither is a required dependency. The visor
        /// postfix is attached only when physicalVisor is a Transform, because HideDeadVisor
        /// receives that field by injection.
        /// </summary>
        public static void Register(Harmony harmony, ManualLogSource log)
        {
            Type visor = AccessTools.TypeByName("Woecust.ImmersiveVisor.Visor");
            if (visor != null && AccessTools.Field(visor, "physicalVisor")?.FieldType == typeof(Transform))
                AddPostfix(harmony, log, visor, "RimUpdate", nameof(HideDeadVisor));
            Type entrance = AccessTools.TypeByName(EntrancePlayerUtils);
            if (entrance != null)
            {
                AddPostfix(harmony, log, entrance, "GetLocalPlayerCamera", nameof(UseGhostCamera));
                AddPostfix(harmony, log, entrance, "IsLocalPlayerCameraInsideInterior",
                    nameof(UseGhostInterior));
            }
        }

        /// <summary>
        /// Only the parameterless overload is patched. An absent method is skipped silently, and a
        /// failing patch is logged as a warning so the remaining patches still go ahead.
        /// </summary>
        static void AddPostfix(Harmony harmony, ManualLogSource log, Type type, string original,
            string patch)
        {
            MethodInfo method = AccessTools.Method(type, original, Type.EmptyTypes);
            if (method == null) return;
            try
            {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(GhostCameraCompatibility), patch));
            }
            catch (Exception exception)
            {
                log.LogWarning("Could not apply ghost camera compatibility to " + method.Name + ": " +
                    exception.Message);
            }
        }

        static PlayerControllerB LocalPlayer => GameNetworkManager.Instance ?
            GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Hides the visor for any dead local player, not only one that ControlsGhost accepts. The
        /// activeSelf test avoids calling SetActive again on later calls once the visor is hidden.
        /// </summary>
        static void HideDeadVisor(Transform ___physicalVisor)
        {
            PlayerControllerB player = LocalPlayer;
            if (Plugin.Runtime != null && player && player.isPlayerDead && ___physicalVisor &&
                ___physicalVisor.gameObject.activeSelf)
                ___physicalVisor.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hands the plugin the local player's gameplayCamera whenever ControlsGhost accepts that
        /// player and the camera exists.
        /// </summary>
        static void UseGhostCamera(ref Camera __result)
        {
            PlayerControllerB player = LocalPlayer;
            if (Plugin.Runtime?.ControlsGhost(player) == true && player.gameplayCamera)
                __result = player.gameplayCamera;
        }

        /// <summary>
        /// Answers the plugin's interior check from the ghost's isInsideFactory instead of the
        /// plugin's own test.
        /// </summary>
        static void UseGhostInterior(ref bool __result)
        {
            PlayerControllerB player = LocalPlayer;
            if (Plugin.Runtime?.ControlsGhost(player) == true)
                __result = player.isInsideFactory;
        }
    }

    [HarmonyPatch]
    static class GhostTriggerHazardPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type[] collider = [typeof(Collider)];
            yield return AccessTools.Method(typeof(SandSpiderWebTrap), "OnTriggerStay", collider);
            yield return AccessTools.Method(typeof(SpikeRoofTrap), "OnTriggerStay", collider);
            yield return AccessTools.Method(typeof(QuicksandTrigger), "OnTriggerStay", collider);
            yield return AccessTools.Method(typeof(QuicksandTrigger), "OnTriggerExit", collider);
            yield return AccessTools.Method(typeof(KillLocalPlayer), "OnTriggerEnter", collider);
        }

        /// <summary>
        /// Skips the trap trigger when the collider belongs to a dead player, unless it also sits
        /// under a DeadBodyInfo, so corpses still interact. The true argument makes the search
        /// include inactive components. A null collider lets the original run.
        /// </summary>
        static bool Prefix(Collider __0)
        {
            if (!__0) return true;
            PlayerControllerB player = __0.GetComponentInParent<PlayerControllerB>(true);
            return !player || !player.isPlayerDead || __0.GetComponentInParent<DeadBodyInfo>();
        }
    }

    [HarmonyPatch]
    static class GhostMinePressurePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type[] collider = [typeof(Collider)];
            yield return AccessTools.Method(typeof(Landmine), "OnTriggerEnter", collider);
            yield return AccessTools.Method(typeof(Landmine), "OnTriggerExit", collider);
        }

        /// <summary>
        /// A mine that IsCarryingMine reports ignores every collider, living players included.
        /// Otherwise the trap patch's dead-player and corpse rule applies, though only active
        /// components are searched here.
        /// </summary>
        static bool Prefix(Landmine __instance, Collider __0)
        {
            if (Plugin.Runtime?.IsCarryingMine(__instance) == true) return false;
            PlayerControllerB player = __0 ? __0.GetComponentInParent<PlayerControllerB>() : null;
            return !player || !player.isPlayerDead || __0.GetComponentInParent<DeadBodyInfo>();
        }
    }

    [HarmonyPatch(typeof(Landmine), "IHittable.Hit")]
    static class GhostMineHitPatch
    {
        /// <summary>
        /// __2 is the PlayerControllerB argument. If that player is dead or the mine is carried,
        /// Hit returns false without running.
        /// </summary>
        static bool Prefix(Landmine __instance, PlayerControllerB __2, ref bool __result)
        {
            if ((__2 && __2.isPlayerDead) || Plugin.Runtime?.IsCarryingMine(__instance) == true)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch]
    static class GhostDamagePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer),
                [typeof(int), typeof(bool), typeof(bool), typeof(CauseOfDeath), typeof(int), typeof(bool),
                    typeof(Vector3)]);
            yield return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer),
                [typeof(Vector3), typeof(bool), typeof(CauseOfDeath), typeof(int), typeof(Vector3),
                    typeof(bool)]);
            yield return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.SetFaceUnderwaterFilters));
        }

        /// <summary>
        /// One prefix skips damage, killing and underwater face filters for any player that
        /// ControlsGhost accepts.
        /// </summary>
        static bool Prefix(PlayerControllerB __instance) => Plugin.Runtime?.ControlsGhost(__instance) != true;
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.CheckForPlayersInLineOfSight),
        typeof(float), typeof(bool))]
    static class GhostTurretPatch
    {
        /// <summary>
        /// A dead player returned by the check is replaced by null; living results pass unchanged.
        /// </summary>
        static void Postfix(ref PlayerControllerB __result)
        {
            if (__result && __result.isPlayerDead) __result = null;
        }
    }

    [HarmonyPatch(typeof(Turret), "Update")]
    static class GhostTurretOutagePatch
    {
        /// <summary>
        /// While PauseTurret returns true, the turret's Update does not run at all.
        /// </summary>
        static bool Prefix(Turret __instance) => Plugin.Runtime?.PauseTurret(__instance) != true;
    }

    [HarmonyPatch(typeof(Turret), "IHittable.Hit")]
    static class GhostTurretHitPatch
    {
        /// <summary>
        /// An offline turret returns false from Hit and skips its vanilla reaction.
        /// </summary>
        static bool Prefix(Turret __instance, ref bool __result)
        {
            if (Plugin.Runtime?.TurretOffline(__instance) != true) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Turret), "IIndoorMapHazard.IsActivated")]
    static class GhostTurretHazardPatch
    {
        /// <summary>
        /// Only changes true to false, so an inactive hazard is never reported as active.
        /// </summary>
        static void Postfix(Turret __instance, ref bool __result)
        {
            if (__result && Plugin.Runtime?.TurretOffline(__instance) == true) __result = false;
        }
    }

    [HarmonyPatch(typeof(SoundManager), nameof(SoundManager.PlayAmbienceClipLocal))]
    static class GhostOutdoorAmbiencePatch
    {
        const int outdoor = 1;

        /// <summary>
        /// Clip index 1, which the code names outdoor, is blocked only while the local ghost is
        /// inside the factory. Other indices always play.
        /// </summary>
        static bool Prefix(int __0)
        {
            if (__0 != outdoor) return true;
            PlayerControllerB player = GameNetworkManager.Instance ?
                GameNetworkManager.Instance.localPlayerController : null;
            return !player || !player.isInsideFactory || Plugin.Runtime?.ControlsGhost(player) != true;
        }
    }

    /// <summary>
    /// Snapshot of a ghost's transform parent and world position. For anyone ControlsGhost rejects,
    /// and for a default struct, the actor is null and Restore does nothing.
    /// </summary>
    readonly struct GhostActorPose
    {
        readonly Transform actor;
        readonly Transform parent;
        readonly Vector3 position;

        public GhostActorPose(PlayerControllerB player)
        {
            actor = Plugin.Runtime?.ControlsGhost(player) == true ? player.transform : null;
            parent = actor ? actor.parent : null;
            position = actor ? actor.position : default;
        }

        public void Restore()
        {
            if (!actor) return;
            // SetParent keeps the world position, and the position is rewritten only if it
            // drifted. The threshold is a squared distance, so 0.000001 means 0.001 units and a
            // 0.0005 shift is left alone.
            if (actor.parent != parent) actor.SetParent(parent, true);
            if ((actor.position - position).sqrMagnitude > 0.000001f) actor.position = position;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static class GhostParkingPatch
    {
        /// <summary>
        /// For a ghost with setPositionOfDeadPlayer set, the flag is cleared for the duration of
        /// Update, and the pose is captured before the original runs.
        /// </summary>
        static void Prefix(PlayerControllerB __instance, out (bool Parked, GhostActorPose Pose) __state)
        {
            bool ghost = __instance.setPositionOfDeadPlayer && Plugin.Runtime?.ControlsGhost(__instance) == true;
            __state = (ghost, new GhostActorPose(__instance));
            if (ghost) __instance.setPositionOfDeadPlayer = false;
        }

        /// <summary>
        /// As a finalizer this also runs when Update throws, so the flag is put back and the pose
        /// restored either way. Because it returns void, any exception still propagates.
        /// </summary>
        static void Finalizer(PlayerControllerB __instance, (bool Parked, GhostActorPose Pose) __state)
        {
            if (__state.Parked) __instance.setPositionOfDeadPlayer = true;
            if (Plugin.Runtime?.ControlsGhost(__instance) == true) __state.Pose.Restore();
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    static class GhostUpdatePatch
    {
        static void Prefix(PlayerControllerB __instance, out GhostActorPose __state)
        {
            __state = new GhostActorPose(__instance);
        }

        /// <summary>
        /// The pose is restored before UpdateGhost, so UpdateGhost sees the transform as it stood
        /// before LateUpdate. UpdateGhost is called for every player, ghost or not.
        /// </summary>
        static void Postfix(PlayerControllerB __instance, GhostActorPose __state)
        {
            if (Plugin.Runtime?.ControlsGhost(__instance) == true) __state.Restore();
            Plugin.Runtime?.UpdateGhost(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer),
        typeof(Vector3), typeof(bool), typeof(float), typeof(bool), typeof(bool))]
    static class GhostVanillaTeleportPatch
    {
        static bool Prefix(PlayerControllerB __instance) => Plugin.Runtime?.ControlsGhost(__instance) != true;
    }

    [HarmonyPatch]
    static class GhostSpectatorPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.SpectateNextPlayer),
                [typeof(bool)]);
            yield return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.SetWhoToSpectate));
            yield return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.PlayerLookInput));
        }

        static bool Prefix(PlayerControllerB __instance) => Plugin.Runtime?.ControlsGhost(__instance) != true;
    }

    [HarmonyPatch]
    static class GhostFootstepPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerControllerB), "PlayFootstepLocal");
            yield return AccessTools.Method(typeof(PlayerControllerB), "PlayFootstepServer");
            yield return AccessTools.Method(typeof(PlayerControllerB), "PlayFootstepSound");
        }

        static bool Prefix(PlayerControllerB __instance) => Plugin.Runtime?.ControlsGhost(__instance) != true;
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.OpenMenu_performed),
        typeof(InputAction.CallbackContext))]
    static class GhostMenuInputPatch
    {
        /// <summary>
        /// Only keyboard keys are checked. Other controls, and keys that UsesGhostMenuKey does not
        /// claim, open the menu as usual.
        /// </summary>
        static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext __0)
        {
            return __0.control is not KeyControl control ||
                Plugin.Runtime?.UsesGhostMenuKey(__instance, control.keyCode) != true;
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
    static class GhostDisconnectPatch
    {
        static void Prefix() => Plugin.Runtime?.StopGhost();
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDisable")]
    static class GhostRoundDisabledPatch
    {
        static void Prefix(StartOfRound __instance)
        {
            // Only the current StartOfRound singleton stops the ghost; disabling any other
            // instance is ignored.
            if (StartOfRound.Instance == __instance) Plugin.Runtime?.StopGhost();
        }
    }

    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.VoteShipToLeaveEarly))]
    static class GhostDepartureVotePatch
    {
        /// <summary>
        /// Shared by the three departure patches. Returns true when the local player is
        /// ghost-controlled.
        /// </summary>
        internal static bool Active()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            return manager && Plugin.Runtime?.ControlsGhost(manager.localPlayerController) == true;
        }

        static bool Prefix() => !Active();
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplaySpectatorVoteTip))]
    static class GhostDepartureHintPatch
    {
        static bool Prefix() => !GhostDepartureVotePatch.Active();
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.Update))]
    static class GhostDepartureMeterPatch
    {
        /// <summary>
        /// Zeroing the hold time before each HUD update stops a held button from building up toward
        /// the early-leave vote.
        /// </summary>
        static void Prefix(ref float ___holdButtonToEndGameEarlyHoldTime)
        {
            if (GhostDepartureVotePatch.Active()) ___holdButtonToEndGameEarlyHoldTime = 0f;
        }

        /// <summary>
        /// Runs after the HUD update, so whatever that update shows is hidden again in the same
        /// frame.
        /// </summary>
        static void Postfix()
        {
            if (GhostDepartureVotePatch.Active()) Plugin.Runtime?.HideGhostSpectatorHud();
        }
    }

    [HarmonyPatch(typeof(Dissonance.Audio.Playback.VoicePlayback),
        "Dissonance.Audio.Playback.IVoicePlaybackInternal.SetTransform")]
    static class GhostVoicePlaybackPatch
    {
        /// <summary>
        /// __0 is the position Dissonance is about to apply. When a GhostVoiceFilter on the same
        /// object is Active, its Position replaces it.
        /// </summary>
        static void Prefix(Dissonance.Audio.Playback.VoicePlayback __instance, ref Vector3 __0)
        {
            if (__instance.TryGetComponent(out GhostVoiceFilter filter) && filter.Active)
                __0 = filter.Position;
        }
    }
}
