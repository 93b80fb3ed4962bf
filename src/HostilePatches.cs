/*
 * Harmony patches that keep dead players and ghost-controlled players out of hostile game logic,
 * pass death, revival and startup events to Plugin.Runtime, and change how dead local players hear
 * voices. Enemy sight checks are rewritten at IL level to skip dead or missing players. Prefixes
 * and postfixes cut short enemy chases, landmine triggers and turret targeting. The death and
 * revive patches pass pre-call state to their postfixes through Harmony's __state. Hooks that
 * consult Plugin.Runtime call it null-conditionally, so while it is unset they do nothing or keep
 * the game's own behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ZendeRen
{
    /// <summary>
    /// An attribute with no target, so Harmony takes the methods to patch from TargetMethods.
    /// </summary>
    [HarmonyPatch]
    internal static class EnemyLineOfSightPatch
    {
        /// <summary>
        /// Field handles used to recognise, by exact field, the reads of allPlayerScripts and of
        /// the player's camera that mark the per-player loop in the sight methods.
        /// </summary>
        private static readonly FieldInfo Players = AccessTools.Field(typeof(StartOfRound), nameof(StartOfRound.allPlayerScripts));
        private static readonly FieldInfo PlayerCamera = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.gameplayCamera));

        /// <summary>
        /// Both overloads are chosen by exact parameter list, so the same transpiler runs on each
        /// and must find the same loop shape in both.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.CheckLineOfSightForPlayer), new[] { typeof(float), typeof(int), typeof(int) });
            yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.CheckLineOfSightForClosestPlayer), new[] { typeof(float), typeof(int), typeof(int), typeof(float) });
        }

        /// <summary>
        /// Inserts a check just before the per-player camera read. The player reference is on the
        /// stack: dup copies it and CannotBeSeen consumes the copy. If the player can be seen,
        /// brfalse jumps to the original camera read with the player still on the stack. Otherwise
        /// pop discards the player and br jumps to the loop increment, which acts as a continue.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            var code = instructions.ToList();
            var cameraRead = code.FindIndex(instruction => instruction.LoadsField(PlayerCamera));
            var increment = FindLoopIncrement(code, cameraRead);
            // Before editing, this confirms that the camera field is read from an element just
            // fetched by ldelem.ref from allPlayerScripts. Throwing makes the patch fail as a
            // whole rather than insert code at the wrong place.
            if (cameraRead < 4 || increment < 0 ||
                code[cameraRead - 1].opcode != OpCodes.Ldelem_Ref ||
                !code[cameraRead - 3].LoadsField(Players))
                throw new InvalidOperationException("Could not identify the line-of-sight player loop in " + original.Name + ".");

            var loop = generator.DefineLabel();
            var bodyLabel = generator.DefineLabel();
            code[increment].labels.Add(loop);
            // The camera read's labels move to the dup, so any jump that used to land on the
            // camera read now passes through the new check. The camera read then gets bodyLabel as
            // the target for players who can be seen.
            var body = new CodeInstruction(OpCodes.Dup).MoveLabelsFrom(code[cameraRead]);
            code[cameraRead].labels.Add(bodyLabel);
            code.InsertRange(cameraRead, new[]
            {
                body,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EnemyLineOfSightPatch), nameof(CannotBeSeen))),
                new CodeInstruction(OpCodes.Brfalse, bodyLabel),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Br, loop)
            });
            return code;
        }

        // CheckLineOfSightForClosestPlayer has its own forward loop, so anchor to
        // its allPlayerScripts length check and backward loop branch.
        private static int FindLoopIncrement(List<CodeInstruction> code, int cameraRead)
        {
            if (cameraRead < 4) return -1;
            // Looks for a blt whose preceding instructions load the counter, add 1, store it, and
            // compare it against allPlayerScripts.Length. The increment starts nine instructions
            // before the branch, at the counter load ahead of ldc.i4.1. Starting the scan at
            // cameraRead + 9 leaves room for that whole sequence after the read.
            for (var branch = cameraRead + 9; branch < code.Count; branch++)
            {
                if (code[branch].opcode != OpCodes.Blt && code[branch].opcode != OpCodes.Blt_S) continue;
                if (!(code[branch].operand is Label loop)) continue;
                if (code[branch - 2].opcode != OpCodes.Ldlen || !code[branch - 3].LoadsField(Players) ||
                    code[branch - 7].opcode != OpCodes.Add || code[branch - 8].opcode != OpCodes.Ldc_I4_1) continue;
                var target = code.FindIndex(instruction => instruction.labels.Contains(loop));
                // Only the loop whose back-branch lands four to seven instructions before the
                // camera read, at the head of the body that indexes the array, is accepted. Other
                // loops over allPlayerScripts are passed over. A result of -1 makes the transpiler
                // throw.
                if (target >= cameraRead - 7 && target <= cameraRead - 4) return branch - 9;
            }
            return -1;
        }

        /// <summary>
        /// Unity's bool conversion treats destroyed objects as null, so null and destroyed array
        /// slots are skipped just like dead players.
        /// </summary>
        private static bool CannotBeSeen(PlayerControllerB player) => !player || player.isPlayerDead;
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetMovingTowardsTargetPlayer), new[] { typeof(PlayerControllerB) })]
    internal static class EnemyChasePatch
    {
        // The original runs for any player that Runtime does not report as a ghost, including when
        // Runtime is null, because the test is != true. For a ghost, the enemy drops its lock only
        // if the ghost is its current target, and the original is skipped. A different current
        // target is left alone.
        private static bool Prefix(EnemyAI __instance, PlayerControllerB __0)
        {
            if (Plugin.Runtime?.ControlsGhost(__0) != true) return true;
            if (__instance.targetPlayer == __0)
            {
                __instance.targetPlayer = null;
                __instance.movingTowardsTargetPlayer = false;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Awake")]
    internal static class GameVersionPatch
    {
        /// <summary>
        /// Hands the freshly woken GameNetworkManager to Runtime after the game's Awake has run.
        /// </summary>
        private static void Postfix(GameNetworkManager __instance) => Plugin.Runtime?.GameInitialized(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer),
        new[] { typeof(Vector3), typeof(bool), typeof(CauseOfDeath), typeof(int), typeof(Vector3), typeof(bool) })]
    internal static class DeathPatch
    {
        // Captures isPlayerDead and isInsideFactory before KillPlayer runs, and the postfix
        // receives this tuple. This lets Runtime tell a fresh death from a call on a player who
        // was already dead, and know where the player was. Appearance is also captured before the
        // original runs.
        private static void Prefix(PlayerControllerB __instance, out (bool Dead, bool Inside) __state)
        {
            __state = (__instance.isPlayerDead, __instance.isInsideFactory);
            Plugin.Runtime?.CaptureGhostAppearance(__instance);
        }

        // __2 is the third argument, the CauseOfDeath.
        private static void Postfix(PlayerControllerB __instance, CauseOfDeath __2, (bool Dead, bool Inside) __state)
            => Plugin.Runtime?.PlayerDied(__instance, __state.Dead, __2, __state.Inside);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayerClientRpc),
        new[] { typeof(int), typeof(bool), typeof(Vector3), typeof(int), typeof(int), typeof(Vector3), typeof(bool) })]
    internal static class GhostRemoteAppearancePatch
    {
        // __0 is an index into allPlayerScripts taken from the RPC arguments, so it is
        // range-checked before use; out-of-range values are ignored.
        private static void Prefix(int __0)
        {
            var round = StartOfRound.Instance;
            if (round && round.allPlayerScripts != null && __0 >= 0 && __0 < round.allPlayerScripts.Length)
                Plugin.Runtime?.CaptureGhostAppearance(round.allPlayerScripts[__0]);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    internal static class RevivePatch
    {
        /// <summary>
        /// Records whether the local player was dead before the original runs, because the postfix
        /// needs the earlier value. The ghost is stopped before anyone is revived.
        /// </summary>
        private static void Prefix(StartOfRound __instance, out bool __state)
        {
            var player = __instance.localPlayerController;
            __state = player && player.isPlayerDead;
            Plugin.Runtime?.StopGhost();
        }

        private static void Postfix(StartOfRound __instance, bool __state)
            => Plugin.Runtime?.PlayerRevived(__instance.localPlayerController, __state);
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.UpdatePlayerVoiceEffects))]
    internal static class DeadListenerVoicePatch
    {
        /// <summary>
        /// Runs after the game's own voice setup, so these settings override it. When the local
        /// player is dead, each other speaker who is controlled or dead becomes flat 2D audio. Its
        /// pan is centred and its low-pass filter is switched off, so it sounds the same from
        /// anywhere.
        /// </summary>
        private static void Postfix(StartOfRound __instance)
        {
            var listener = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
            if (!listener || !listener.isPlayerDead || __instance.allPlayerScripts == null) return;
            foreach (var speaker in __instance.allPlayerScripts)
            {
                // Skips empty slots, the listener itself, and slots that are neither controlled
                // nor dead.
                if (!speaker || speaker == listener || (!speaker.isPlayerControlled && !speaker.isPlayerDead)) continue;
                var source = speaker.currentVoiceChatAudioSource;
                var settings = speaker.currentVoiceChatIngameSettings;
                if (!source || !settings) continue;
                settings.set2D = true;
                source.spatialBlend = 0;
                source.panStereo = 0;
                if (source.TryGetComponent(out AudioLowPassFilter filter)) filter.enabled = false;
            }
        }
    }

    [HarmonyPatch]
    internal static class GhostMinePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var collider = new[] { typeof(Collider) };
            yield return AccessTools.Method(typeof(Landmine), "OnTriggerEnter", collider);
            yield return AccessTools.Method(typeof(Landmine), "OnTriggerExit", collider);
        }

        /// <summary>
        /// Returning false skips the mine's trigger handling, so ghost-controlled players neither
        /// step on nor step off a mine. A null collider, a collider with no player above it, and a
        /// null Runtime all keep the original behaviour. Passing true also finds players on
        /// inactive objects.
        /// </summary>
        private static bool Prefix(Collider __0)
        {
            if (!__0) return true;
            var player = __0.GetComponentInParent<PlayerControllerB>(true);
            return !player || Plugin.Runtime?.ControlsGhost(player) != true;
        }
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.CheckForPlayersInLineOfSight), new[] { typeof(float), typeof(bool) })]
    internal static class GhostTurretPatch
    {
        private static void Postfix(ref PlayerControllerB __result)
        {
            // A dead player picked as the turret's target becomes null, so the turret acts as if
            // nobody is in sight.
            if (__result && __result.isPlayerDead) __result = null;
        }
    }
}
