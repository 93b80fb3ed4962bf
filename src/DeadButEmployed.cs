/*
 * Plugin entry point and the core game rules of the ghost mode. Awake reads ModConfig and, when
 * enabled, builds the RoundLifecycle runtime and applies all Harmony patches. Update and
 * LateUpdate then forward frames to it until ShutDown clears it. ModConfig binds the settings, and
 * Snapshot turns them into a clamped Balance. GhostEnergy applies that Balance to energy and
 * per-ability cooldowns. Contract and RewardLedger compute contract progress and a per-round
 * credit cap. RoundLifecycle forwards game events to GhostController and GhostAbilities and logs
 * their failures instead of letting exceptions escape.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Netcode;
using GameNetcodeStuff;

namespace ZendeRen {
    [BepInPlugin(Id, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Id = "com.zenderen.deadbutemployed";
        public const string Name = "DeadButEmployed";
        public const string Version = "1.5.4";
        private Harmony harmony;
        private HideFlags bootstrapFlags;
        /// <summary>
        /// Null while the mod is disabled, after a failed start or after shutdown, so every use
        /// must tolerate null, as Update and LateUpdate do.
        /// </summary>
        internal static RoundLifecycle Runtime { get; private set; }

        private void Awake() {
            try {
                var config = new ModConfig(Config);
                // Returning here leaves Runtime null and no patches applied, so the plugin stays
                // inert.
                if (!config.Enabled) { Logger.LogInfo("DeadButEmployed 1.5.4 is disabled in the configuration."); return; }
                if (!SceneManager.GetActiveScene().isLoaded) {
                    // Only the DontSave bits the object did not already have are recorded, so
                    // ReleaseBootstrapFlags later removes just those and keeps any flags set
                    // elsewhere.
                    bootstrapFlags = HideFlags.DontSave & ~gameObject.hideFlags;
                    gameObject.hideFlags |= bootstrapFlags;
                    SceneManager.sceneLoaded += OnFirstSceneLoaded;
                }
                Runtime = new RoundLifecycle(config, Logger);
                harmony = new Harmony(Id);
                // Patching happens after Runtime exists, so a patch that fires immediately can
                // already reach it.
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo($"{Name} {Version} initialized with {System.Linq.Enumerable.Count(harmony.GetPatchedMethods())} patches (Unity {Application.unityVersion}).");
            } catch (Exception error) {
                Logger.LogError($"{Name} initialization failed: {error}");
                // Disposes whatever part of the runtime and patches was created before the
                // failure.
                ShutDown();
            }
        }
        /// <summary>
        /// Once a scene is loaded, DontDestroyOnLoad keeps this object across scene changes, so the
        /// temporary DontSave flags are no longer needed.
        /// </summary>
        private void OnFirstSceneLoaded(Scene scene, LoadSceneMode mode) { DontDestroyOnLoad(gameObject); ReleaseBootstrapFlags(); }
        private void ReleaseBootstrapFlags() {
            SceneManager.sceneLoaded -= OnFirstSceneLoaded;
            // Checks gameObject because this can run during destruction.
            if (bootstrapFlags != HideFlags.None && gameObject) gameObject.hideFlags &= ~bootstrapFlags;
            bootstrapFlags = HideFlags.None;
        }
        private void Update() => Runtime?.Tick();
        private void LateUpdate() => Runtime?.LateTick();
        private void OnDestroy() => ShutDown();
        /// <summary>
        /// Can run both from a failed Awake and from OnDestroy. Runtime is cleared first so frame
        /// callbacks stop, and each step has its own catch so a failing dispose still unpatches.
        /// </summary>
        private void ShutDown() {
            ReleaseBootstrapFlags();
            var runtime = Runtime; Runtime = null;
            try { runtime?.Dispose(); } catch (Exception error) { Logger.LogError($"{Name} could not dispose its runtime: {error}"); }
            try { harmony?.UnpatchSelf(); } catch (Exception error) { Logger.LogError($"{Name} could not remove its patches: {error}"); }
            harmony = null;
        }
    }
    internal sealed class ModConfig {
        private readonly ConfigFile file;
        private readonly ConfigEntry<bool> enabled, requireAll, noise, customWall, customTerminal, contracts, deferred;
        private readonly ConfigEntry<float> speed, boost, energy, regen, recovery, lightSeconds;
        private readonly ConfigEntry<int> cap;
        /// <summary>
        /// Per-ability arrays are indexed by the Ability value cast to byte, so that enum's values
        /// must fall in 0 to 6.
        /// </summary>
        private readonly ConfigEntry<bool>[] abilities = new ConfigEntry<bool>[7];
        private readonly ConfigEntry<float>[] costs = new ConfigEntry<float>[7], cooldowns = new ConfigEntry<float>[7], ranges = new ConfigEntry<float>[7];
        public readonly ConfigEntry<string>[] Bindings = new ConfigEntry<string>[7];
        public readonly ConfigEntry<float> Sensitivity, HudScale, HudOpacity, Effects;
        public readonly ConfigEntry<bool> Debug, GhostVoice;
        public readonly ConfigEntry<int> PositionRate;
        public readonly ConfigEntry<string> Language;
        public readonly ConfigEntry<string> ThrowCarriedItem, ActivateCarriedItem;
        public readonly ConfigEntry<Key> Toggle, Forward, Back, Left, Right, Sprint, Preset, Custom, NightVision, GhostVoiceKey;
        public bool Enabled => enabled.Value;
        public ModConfig(ConfigFile file) {
            this.file = file;
            enabled = file.Bind("General", "EnableGhostMode", true);
            requireAll = file.Bind("Compatibility", "RequireAllClients", true);
            speed = Number("GhostMovement", "Speed", 7, 1, 22); boost = Number("GhostMovement", "BoostMultiplier", 1.8f, 1, 3);
            energy = Number("GhostEnergy", "MaximumAndStartingEnergy", 100, 1, 500); regen = Number("GhostEnergy", "RegenerationPerSecond", 2, 0, 30); recovery = Number("GhostEnergy", "RecoveryDelay", 3, 0, 60);
            // The arguments are energy cost, cooldown, range and default key. Door gets no key
            // entry because Rule skips its binding.
            Rule(Ability.Door, "Doors", 10, 3, 5, "Interact");
            Rule(Ability.Knock, "DoorKnocking", 5, 3, 5, "MouseRight");
            Rule(Ability.Light, "Lights", 15, 60, 8, nameof(Key.F));
            Rule(Ability.Wall, "WallMessages", 20, 60, 8, nameof(Key.T));
            Rule(Ability.Terminal, "Terminal", 30, 30, 5, nameof(Key.Y));
            // The "Teleport" prefix gives keys like TeleportEnabled and TeleportCooldown, so they
            // don't clash with the other GhostMovement entries.
            Rule(Ability.Teleport, "GhostMovement", 0, 30, 5, nameof(Key.R), "Teleport");
            Rule(Ability.Carry, "GhostInventory", 0, 15, 3.5f, nameof(Key.Q));
            ThrowCarriedItem = file.Bind("Input", "UseCarriedItem", "MouseRight", "Throw the item in the ghost inventory."); ActivateCarriedItem = file.Bind("Input", "ActivateCarriedItem", "MouseLeft", "Use the held tool or noisemaker.");
            noise = file.Bind("DoorKnocking", "EnableEnemyNoiseReaction", true);
            // An acceptable-value list with the single value 5 pins the flicker duration.
            lightSeconds = file.Bind("Lights", "Duration", 5.0f, new ConfigDescription("Flicker duration in seconds.", new AcceptableValueList<float>(5.0f)));
            customWall = file.Bind("WallMessages", "EnableCustomText", true); customTerminal = file.Bind("Terminal", "AllowCustomTerminalMessages", false);
            contracts = file.Bind("Contracts", "EnableContracts", true);
            cap = file.Bind("Economy", "MaxRewardPerRound", 100, new ConfigDescription("Team credits per round.", new AcceptableValueRange<int>(0, 10000))); deferred = file.Bind("Economy", "RewardAtRoundEnd", true);
            Toggle = KeyBind("Toggle", Key.G); NightVision = KeyBind("NightVision", Key.N); GhostVoiceKey = KeyBind("GhostVoice", Key.V);
            GhostVoice = file.Bind("GhostVoice", "EnableRandomWindows", false, "Allow the living to hear you only while holding the ghost voice key during a window.");
            Forward = KeyBind("Forward", Key.W); Back = KeyBind("Backward", Key.S); Left = KeyBind("Left", Key.A); Right = KeyBind("Right", Key.D); Sprint = KeyBind("Sprint", Key.LeftShift); Preset = KeyBind("NextPreset", Key.Tab); Custom = KeyBind("ComposeModifier", Key.LeftAlt);
            Sensitivity = Number("Input", "MouseSensitivity", 0.13f, 0.01f, 1); HudScale = Number("HUD", "Scale", 1, 0.65f, 1.55f); HudOpacity = Number("HUD", "Opacity", 0.92f, 0.2f, 1); Effects = Number("HUD", "EffectIntensity", 1, 0, 1);
            Language = file.Bind("Localization", "Language", "en", new ConfigDescription("UI language.", new AcceptableValueList<string>("en", "ru")));
            PositionRate = file.Bind("Networking", "LocalPositionRate", 10, new ConfigDescription("Maximum outbound movement samples per second.", new AcceptableValueRange<int>(5, 10))); Debug = file.Bind("Debug", "EnableDebugLogging", false);
        }
        private ConfigEntry<Key> KeyBind(string name, Key key) => file.Bind("Input", name, key);
        private ConfigEntry<float> Number(string section, string name, float value, float min, float max) => file.Bind(section, name, value, new ConfigDescription(name, new AcceptableValueRange<float>(min, max)));
        private void Rule(Ability ability, string section, float cost, float cooldown, float range, string key, string prefix = "") {
            // Cooldown ranges from 60 to 180 for Wall and Light and from 0 to 180 for the others;
            // Carry's cooldown key is PickupCooldown. Range is limited to 1 to 25 and cost to 0 to
            // 500.
            int i = (byte)ability;
            abilities[i] = file.Bind(section, prefix + "Enabled", true); costs[i] = Number(section, prefix + "EnergyCost", cost, 0, 500); cooldowns[i] = Number(section, ability == Ability.Carry ? "PickupCooldown" : prefix + "Cooldown", cooldown, ability is Ability.Wall or Ability.Light ? 60 : 0, 180); ranges[i] = Number(section, prefix + "Range", range, 1, 25); if (ability != Ability.Door) Bindings[i] = file.Bind("Input", ability.ToString(), key, "Input System Key name, MouseLeft or MouseRight.");
        }
        /// <summary>
        /// Values are read fresh on each call and clamped again with their defaults as fallbacks.
        /// WallSeconds is fixed at 15, and Cap is taken as bound, within 0 to 10000.
        /// </summary>
        public Balance Snapshot() {
            var snapshot = new Balance { Enabled = enabled.Value, RequireAll = requireAll.Value, Noise = noise.Value, CustomWall = customWall.Value, CustomTerminal = customTerminal.Value, Contracts = contracts.Value, Deferred = deferred.Value, Speed = Balance.Clamp(speed.Value, 1, 22, 7), Boost = Balance.Clamp(boost.Value, 1, 3, 1.8f), MaxEnergy = Balance.Clamp(energy.Value, 1, 500, 100), Regeneration = Balance.Clamp(regen.Value, 0, 30, 2), Recovery = Balance.Clamp(recovery.Value, 0, 60, 3), WallSeconds = 15, LightSeconds = lightSeconds.Value, Cap = cap.Value };
            for (int i = 0; i < snapshot.Rules.Length; i++) snapshot.Rules[i] = new AbilityRule(abilities[i].Value, costs[i].Value, cooldowns[i].Value, ranges[i].Value);
            return snapshot;
        }
    }
    internal readonly struct AbilityRule {
        public readonly bool Enabled; public readonly float Cost, Cooldown, Range;
        /// <summary>
        /// Clamps again, so a rule built from any values stays in range; a non-finite cooldown
        /// becomes 3 and a non-finite range becomes 5.
        /// </summary>
        public AbilityRule(bool enabled, float cost, float cooldown, float range) { Enabled = enabled; Cost = Balance.Clamp(cost, 0, 500, 0); Cooldown = Balance.Clamp(cooldown, 0, 180, 3); Range = Balance.Clamp(range, 1, 25, 5); }
    }
    internal sealed class Balance {
        public bool Enabled, RequireAll, Noise, CustomWall, CustomTerminal, Contracts, Deferred;
        public float Speed, Boost, MaxEnergy, Regeneration, Recovery, WallSeconds, LightSeconds;
        public int Cap;
        public readonly AbilityRule[] Rules = new AbilityRule[7];
        public AbilityRule this[Ability ability] => Rules[(byte)ability];
        /// <summary>
        /// Non-finite input is replaced by the fallback before clamping: Clamp(NaN, 1, 22, 7) gives
        /// 7, and Clamp(30, 1, 22, 7) gives 22.
        /// </summary>
        public static float Clamp(float value, float minimum, float maximum, float fallback) { if (!Finite(value)) value = fallback; return Math.Max(minimum, Math.Min(maximum, value)); }
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
    /// <summary>
    /// Energy is regenerated lazily. Each query advances it to the given time instead of ticking
    /// every frame. Value starts full.
    /// </summary>
    internal sealed class GhostEnergy {
        private readonly Balance rules; private readonly double[] readyAt = new double[7]; private double regenerationAt, updated;
        public float Value { get; private set; }
        public GhostEnergy(Balance rules, double now) { this.rules = rules; Value = rules.MaxEnergy; updated = now; }
        /// <summary>
        /// Regeneration counts only from the later of the last update and regenerationAt. With
        /// regeneration 2, 30 energy and regenerationAt 13, advancing from 10 to 20 adds 7 × 2 =
        /// 14, giving 44, capped at MaxEnergy. Earlier times are ignored.
        /// </summary>
        public void Advance(double now) { if (now <= updated) return; Value = Math.Min(rules.MaxEnergy, Value + (float)Math.Max(0, now - Math.Max(updated, regenerationAt)) * rules.Regeneration); updated = now; }
        /// <summary>
        /// Advances first so the energy check sees current energy. Reasons are checked in order:
        /// disabled, then cooling down, then too little energy. Nothing is spent here.
        /// </summary>
        public Failure Check(Ability ability, double now) { Advance(now); var rule = rules[ability]; if (!rule.Enabled) return Failure.Unavailable; if (readyAt[(byte)ability] > now) return Failure.Cooldown; return Value < rule.Cost ? Failure.Energy : Failure.None; }
        /// <summary>
        /// Subtracts the cost without checking energy, so Check should come first. Zero-cost
        /// abilities start their cooldown but do not delay regeneration.
        /// </summary>
        public void Commit(Ability ability, double now) { var rule = rules[ability]; Value -= rule.Cost; readyAt[(byte)ability] = now + rule.Cooldown; if (rule.Cost > 0) regenerationAt = now + rules.Recovery; }
        /// <summary>
        /// Starts the cooldown without spending energy or delaying regeneration.
        /// </summary>
        public void StartCooldown(Ability ability, double now) => readyAt[(byte)ability] = now + rules[ability].Cooldown;
        public float Remaining(Ability ability, double now) => (float)Math.Max(0, readyAt[(byte)ability] - now);
    }
    /// <summary>
    /// Conditions are checked in priority order: a living player is always Alive whatever the other
    /// flags are.
    /// </summary>
    internal static class GhostState { public static GhostMode Resolve(bool dead, bool playing, bool ready, bool active) => !dead ? GhostMode.Alive : !playing ? GhostMode.RoundTransition : !ready ? GhostMode.Disabled : !active ? GhostMode.VanillaSpectator : GhostMode.GhostActive; }
    internal sealed class Contract {
        public readonly uint Id, Round;
        public readonly ContractKind Kind;
        public readonly ushort Reward;
        public ContractStatus Status;
        public ushort Award;
        public ulong? MarkedItem, Recipient;
        /// <summary>
        /// Completed or rewarded contracts show full progress. A contract in the enum's default
        /// status shows 1 once an item or recipient is set. Every other status shows 0.
        /// </summary>
        public int Progress => Status switch { ContractStatus.Completed or ContractStatus.Rewarded => Target, _ when Status == default(ContractStatus) => MarkedItem.HasValue || Recipient.HasValue ? 1 : 0, _ => 0 };
        public int Target => Kind is ContractKind.LostAndFound or ContractKind.Correspondence ? 2 : 1;
        /// <summary>
        /// Warning pays 15, Containment and LostAndFound pay 20, all other kinds pay 10.
        /// </summary>
        public Contract(uint id, uint round, ContractKind kind) { Id = id; Round = round; Kind = kind; Reward = kind switch { ContractKind.Warning => 15, ContractKind.Containment or ContractKind.LostAndFound => 20, _ => 10 }; }
    }
    internal sealed class RewardLedger {
        private readonly HashSet<uint> reserved = new();
        public int Total { get; private set; }
        /// <summary>
        /// Pays only completed contracts, once per Id. The award is limited to the room left under
        /// the cap: with cap 100 and Total 90, a 20 reward yields 10 and any later contract yields
        /// 0, though its Id is still recorded.
        /// </summary>
        public int Reserve(Contract contract, int cap) {
            if (contract.Status != ContractStatus.Completed || !reserved.Add(contract.Id)) return 0;
            int award = Math.Max(0, Math.Min(contract.Reward, cap - Total));
            Total += award;
            return award;
        }
        public void Reset() { reserved.Clear(); Total = 0; }
    }
    internal sealed class RoundLifecycle {
        private readonly ManualLogSource log;
        private readonly GhostController ghost;
        private readonly GhostAbilities abilities;
        /// <summary>
        /// The ghost controller is built first because GhostAbilities takes it in its constructor.
        /// </summary>
        public RoundLifecycle(ModConfig config, ManualLogSource log) { this.log = log; ghost = new(config, log); abilities = new(config, log, ghost); }
        public void CaptureGhostAppearance(PlayerControllerB player) {
            try { abilities.CaptureAppearance(player); } catch (Exception error) { log.LogDebug("Could not snapshot the player model: " + error.Message); }
        }
        public bool ControlsGhost(PlayerControllerB player) => ghost.Controls(player);
        /// <summary>
        /// Menu keys belong to the ghost while the wall UI is open, or for preset keys while the
        /// controller accepts input.
        /// </summary>
        public bool UsesGhostMenuKey(PlayerControllerB player, Key key) => ghost.Controls(player) && (abilities.WallUiOpen || abilities.IsPresetKey(key) && ghost.CanUseInput(player));
        public void Tick() => abilities.Tick();
        public void LateTick() => abilities.UpdateLampLights();
        public void Dispose() { StopGhost(); abilities.Dispose(); }
        /// <summary>
        /// Acts only for the local player's controller. Any exception stops the ghost instead of
        /// reaching the game's update.
        /// </summary>
        public void UpdateGhost(PlayerControllerB player) {
            var manager = GameNetworkManager.Instance; if (!manager || manager.localPlayerController != player) return;
            // The ghost tick gets whether the wall UI is closed and whether the local player is
            // confirmed, before the abilities update.
            try { ghost.Tick(player, !abilities.WallUiOpen, abilities.LocalConfirmed); abilities.UpdateLocal(player); }
            catch (Exception error) { log.LogError($"Ghost Mode stopped after an error: {error}"); StopGhost(); }
        }
        public void StopGhost() { try { ghost.Stop(); abilities.ExitLocal(); } catch (Exception error) { log.LogError($"Ghost Mode could not restore the player completely: {error}"); } }
        public void GameInitialized(GameNetworkManager game) { if (GameNetworkManager.Instance == game) log.LogInfo($"Lethal Company v{game.gameVersionNum} detected."); }
        /// <summary>
        /// Records a death only when the local player goes from alive to dead in this call.
        /// </summary>
        public void PlayerDied(PlayerControllerB player, bool wasDead, CauseOfDeath cause, bool insideFactory) { var manager = GameNetworkManager.Instance; if (manager && manager.localPlayerController == player && !wasDead && player.isPlayerDead) { ghost.RecordDeath(cause, insideFactory); log.LogInfo("Local player died."); } }
        public void PlayerRevived(PlayerControllerB player, bool wasDead) { if (wasDead && player && !player.isPlayerDead) log.LogInfo("Local player returned to life."); }
    }
}
