/*
 * Loads the settings at startup and, when the mod is enabled, builds the round runtime, applies
 * the Harmony patches and compatibility hooks, and forwards Unity's Update and LateUpdate to that
 * runtime until shutdown removes both. ModConfig binds the settings, and Snapshot turns them into
 * a Balance of clamped values, with one rule per ability indexed by the ability's byte value.
 * GhostEnergy, RewardLedger and MotionAllowance keep running budgets: energy with per-ability
 * cooldowns and delayed regeneration, team credits capped per round, and movement limited by speed
 * over time. RoundLifecycle passes incoming calls to the ghost controller and the abilities, and
 * catches their errors so that a failure ends ghost mode instead of escaping into the game loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace ZendeRen
{
    /// <summary>
    /// Soft dependencies let the plugin load when these mods are absent, and make it load after
    /// them when they are present.
    /// </summary>
    [BepInDependency(Apollo11Compatibility.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(GhostCameraCompatibility.VisorPlugin, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(GhostCameraCompatibility.EntrancePlugin, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(Id, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf in ShutDown removes only the
        /// patches made under this id.
        /// </summary>
        public const string Id = "com.zenderen.deadbutemployed";
        public const string Name = "DeadButEmployed";
        public const string Version = "1.7.3";
        private Harmony harmony;
        /// <summary>
        /// Holds only the DontSave bits that Awake added itself, so that releasing them never
        /// clears flags the object already had.
        /// </summary>
        private HideFlags bootstrapFlags;

        /// <summary>
        /// Stays null when the mod is disabled, when startup failed or after shutdown; Update and
        /// LateUpdate use ?. so that they do nothing in those cases.
        /// </summary>
        internal static RoundLifecycle Runtime { get; private set; }

        private void Awake()
        {
            try
            {
                ModConfig settings = new ModConfig(Config);
                // A disabled mod returns before any patching or subscription, so Runtime stays
                // null and nothing has to be undone.
                if (!settings.Enabled)
                {
                    Logger.LogInfo($"{Name} {Version} is disabled in the configuration.");
                    return;
                }

                // Until the first scene has loaded, mark the carrier as not saved; the flags are
                // released again once that scene is loaded.
                if (!SceneManager.GetActiveScene().isLoaded)
                {
                    // Masking with the current flags keeps only the DontSave bits that are not yet
                    // set; if all of them are already set, this is 0 and ReleaseBootstrapFlags
                    // skips the clear.
                    bootstrapFlags = HideFlags.DontSave & ~gameObject.hideFlags;
                    gameObject.hideFlags |= bootstrapFlags;
                    SceneManager.sceneLoaded += OnFirstSceneLoaded;
                }
                Runtime = new RoundLifecycle(settings, Logger);
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                GhostCameraCompatibility.Register(harmony, Logger);
                Apollo11Compatibility.Register(harmony, Logger);
                Logger.LogInfo($"{Name} {Version} initialized with {harmony.GetPatchedMethods().Count()} " +
                               $"patches (Unity {Application.unityVersion}).");
            }
            catch (Exception exception)
            {
                Logger.LogError($"{Name} initialization failed: {exception}");
                // Rolls back whatever was set up before the exception: the scene subscription, the
                // added flags, the runtime and any applied patches.
                ShutDown();
            }
        }

        private void OnFirstSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The object is kept across scene loads from here on, so the temporary DontSave bits
            // are no longer needed.
            DontDestroyOnLoad(gameObject);
            ReleaseBootstrapFlags();
        }

        private void ReleaseBootstrapFlags()
        {
            // Unsubscribing first makes this one-shot, and it is harmless when ShutDown calls it
            // without a prior subscription.
            SceneManager.sceneLoaded -= OnFirstSceneLoaded;
            // Unity's bool conversion is false for a destroyed object, which can be the case when
            // this runs from OnDestroy.
            if (bootstrapFlags != 0 && gameObject)
                gameObject.hideFlags &= ~bootstrapFlags;
            bootstrapFlags = 0;
        }

        private void Update() { Runtime?.Tick(); }
        private void LateUpdate() { Runtime?.LateTick(); }
        private void OnDestroy() { ShutDown(); }

        private void ShutDown()
        {
            ReleaseBootstrapFlags();
            // Runtime is cleared before Dispose so that an Update arriving during or after
            // shutdown cannot tick a disposed runtime.
            RoundLifecycle current = Runtime;
            Runtime = null;
            // Each step has its own try, so a failure while disposing still lets the patches be
            // removed.
            try { current?.Dispose(); }
            catch (Exception exception) { Logger.LogError($"{Name} could not dispose its runtime: {exception}"); }
            try { harmony?.UnpatchSelf(); }
            catch (Exception exception) { Logger.LogError($"{Name} could not remove its patches: {exception}"); }
            harmony = null;
        }
    }

    internal sealed class ModConfig
    {
        private readonly ConfigFile file;
        private readonly ConfigEntry<bool> enabled, requireAll, noise, customTerminal, contracts, deferred;
        private readonly ConfigEntry<float> speed, boost, energy, regen, recovery, lightSeconds;
        private readonly ConfigEntry<int> cap;
        public readonly ConfigEntry<float> Sensitivity, Effects;
        public readonly ConfigEntry<bool> Debug, GhostVoice, NightVision;
        public readonly ConfigEntry<int> PositionRate;
        public readonly ConfigEntry<string> Language, GhostMenu, DropCarriedItem, ThrowCarriedItem, ActivateCarriedItem, WallFont;
        public readonly ConfigEntry<Key> Toggle, Forward, Back, Left, Right, Sprint, GhostVoiceKey;
        public bool Enabled => enabled.Value;
        /// <summary>
        /// Indexed by (byte)Ability, with 9 slots to match Balance.Rules; costs and cooldowns stay
        /// null for abilities that Rule does not give them.
        /// </summary>
        private readonly ConfigEntry<bool>[] abilities = new ConfigEntry<bool>[9];
        private readonly ConfigEntry<float>[] costs = new ConfigEntry<float>[9], cooldowns = new ConfigEntry<float>[9], ranges = new ConfigEntry<float>[9];

        public ModConfig(ConfigFile file)
        {
            this.file = file;
            enabled = file.Bind("General", "EnableGhostMode", true);
            requireAll = file.Bind("Compatibility", "RequireAllClients", true);
            speed = Number("GhostMovement", "Speed", 7, 1, 22); boost = Number("GhostMovement", "BoostMultiplier", 1.8f, 1, 3);
            energy = Number("GhostEnergy", "MaximumAndStartingEnergy", 100, 1, 500); regen = Number("GhostEnergy", "RegenerationPerSecond", 2, 0, 30); recovery = Number("GhostEnergy", "RecoveryDelay", 3, 0, 60);
            // Each Rule call fills one index; Knock passes an empty prefix, the same as the
            // default, so its keys are "Enabled", "EnergyCost", "Cooldown" and "Range".
            Rule(Ability.Door, "Doors", 0, 0, 5); Rule(Ability.Knock, "DoorKnocking", 5, 3, 5, ""); Rule(Ability.Light, "Lights", 0, 0, 8);
            Rule(Ability.Wall, "WallMessages", 0, 0, 8); Rule(Ability.Terminal, "Terminal", 30, 30, 5);
            // Teleport shares the GhostMovement section with speed and boost, so the prefix keeps
            // its keys apart as TeleportEnabled, TeleportEnergyCost, TeleportCooldown and
            // TeleportRange.
            Rule(Ability.Teleport, "GhostMovement", 0, 30, 5, "Teleport");
            Rule(Ability.Carry, "GhostInventory", 0, 0, 3.5f);
            Rule(Ability.Valve, "SteamValves", 0, 0, 3);
            Rule(Ability.Turret, "Turrets", 0, 0, 3);
            WallFont = file.Bind("WallMessages", "FontFamily", "Tsap-Tsarap",
                "Blood lettering font. Tsap-Tsarap is bundled and includes Cyrillic; no installation is needed. " +
                "Enter another installed font family to override it. UI text keeps its regular font.");
            // A blank font setting or "Chiller" (in any letter case) is rewritten to the bundled
            // font.
            if (string.IsNullOrWhiteSpace(WallFont.Value) ||
                string.Equals(WallFont.Value, "Chiller", StringComparison.OrdinalIgnoreCase))
                WallFont.Value = "Tsap-Tsarap";
            GhostMenu = file.Bind("Input", "Wall", "T", "Open the wall message editor.");
            DropCarriedItem = file.Bind("Input", "DropCarriedItem", "G", "Put down the held item.");
            ThrowCarriedItem = file.Bind("Input", "UseCarriedItem", "MouseRight", "Throw the item in the ghost inventory.");
            ActivateCarriedItem = file.Bind("Input", "ActivateCarriedItem", "MouseLeft", "Use the held tool or noisemaker.");
            noise = file.Bind("DoorKnocking", "EnableEnemyNoiseReaction", true);
            // The acceptable-value list allows only 5, and Snapshot copies this value without
            // clamping it.
            lightSeconds = file.Bind("Lights", "Duration", 5f, new ConfigDescription("Flicker duration in seconds.", new AcceptableValueList<float>(5f)));
            NightVision = file.Bind("GhostView", "NightVision", true, "Enable night vision in Ghost Mode.");
            customTerminal = file.Bind("Terminal", "AllowCustomTerminalMessages", false);
            contracts = file.Bind("Contracts", "EnableContracts", true);
            cap = file.Bind("Economy", "MaxRewardPerRound", 100, new ConfigDescription("Team credits per round.", new AcceptableValueRange<int>(0, 10000)));
            deferred = file.Bind("Economy", "RewardAtRoundEnd", true);
            Toggle = KeyBind("Toggle", Key.H);
            // The toggle must not share the key that drops carried items.
            if (Toggle.Value == Key.G && string.Equals(DropCarriedItem.Value, "G", StringComparison.OrdinalIgnoreCase))
                Toggle.Value = Key.H;
            GhostVoiceKey = KeyBind("GhostVoice", Key.V);
            GhostVoice = file.Bind("GhostVoice", "Enabled", true, "Allow nearby living players to hear your ghost while you hold the ghost voice key.");
            Forward = KeyBind("Forward", Key.W); Back = KeyBind("Backward", Key.S); Left = KeyBind("Left", Key.A); Right = KeyBind("Right", Key.D); Sprint = KeyBind("Sprint", Key.LeftShift);
            // The mouse sensitivity and effect intensity entries stay public and are not part of
            // the Balance snapshot.
            Sensitivity = Number("Input", "MouseSensitivity", 0.13f, 0.01f, 1); Effects = Number("HUD", "EffectIntensity", 1, 0, 1);
            Language = file.Bind("Localization", "Language", "en", new ConfigDescription("UI language.", new AcceptableValueList<string>("en", "ru")));
            // Limits outbound movement samples to between 5 and 10 per second.
            PositionRate = file.Bind("Networking", "LocalPositionRate", 10, new ConfigDescription("Maximum outbound movement samples per second.", new AcceptableValueRange<int>(5, 10)));
            Debug = file.Bind("Debug", "EnableDebugLogging", false);
        }

        private ConfigEntry<Key> KeyBind(string name, Key key) { return file.Bind("Input", name, key); }
        /// <summary>
        /// Binds a float with the key name as its description and a range rule of min to max.
        /// </summary>
        private ConfigEntry<float> Number(string section, string name, float value, float min, float max)
        { return file.Bind(section, name, value, new ConfigDescription(name, new AcceptableValueRange<float>(min, max))); }

        /// <summary>
        /// Reads a per-ability enabled flag and range; cost and cooldown entries are bound only for
        /// abilities outside the excluded list, which leaves Knock, Terminal and Teleport.
        /// </summary>
        private void Rule(Ability ability, string section, float cost, float cooldown, float range, string prefix = "")
        {
            int index = (byte)ability;
            abilities[index] = file.Bind(section, prefix + "Enabled", true);
            if (ability != Ability.Door && ability != Ability.Wall && ability != Ability.Carry &&
                ability != Ability.Light && ability != Ability.Valve && ability != Ability.Turret)
            {
                costs[index] = Number(section, prefix + "EnergyCost", cost, 0, 500);
                cooldowns[index] = Number(section, prefix + "Cooldown", cooldown, 0, 180);
            }
            // Every rule gets a range entry limited to 1 through 25.
            ranges[index] = Number(section, prefix + "Range", range, 1, 25);
        }

        /// <summary>
        /// Makes a detached copy of the current settings; each float goes through Balance.Clamp
        /// with its default as the fallback, so a NaN speed becomes 7 and a speed of 30 becomes 22.
        /// </summary>
        public Balance Snapshot()
        {
            Balance balance = new Balance
            {
                Enabled = enabled.Value, RequireAll = requireAll.Value, Noise = noise.Value, CustomTerminal = customTerminal.Value,
                Contracts = contracts.Value, Deferred = deferred.Value, Speed = Balance.Clamp(speed.Value, 1, 22, 7),
                Boost = Balance.Clamp(boost.Value, 1, 3, 1.8f), MaxEnergy = Balance.Clamp(energy.Value, 1, 500, 100),
                Regeneration = Balance.Clamp(regen.Value, 0, 30, 2), Recovery = Balance.Clamp(recovery.Value, 0, 60, 3),
                LightSeconds = lightSeconds.Value, Cap = cap.Value
            };
            // Assumes Rule has bound every index from 0 to 8, because abilities[index] and
            // ranges[index] are read without a null check; a missing cost or cooldown entry
            // becomes 0.
            for (int index = 0; index < balance.Rules.Length; ++index)
                balance.Rules[index] = new AbilityRule(abilities[index].Value, costs[index]?.Value ?? 0,
                    cooldowns[index]?.Value ?? 0, ranges[index].Value);
            return balance;
        }
    }
    /// <summary>
    /// Clamps at construction: cost to 0 through 500, cooldown to 0 through 180, and range to 1
    /// through 25, with 0, 3 and 5 used only when a value is NaN or infinite.
    /// </summary>
    internal readonly struct AbilityRule
    {
        public readonly bool Enabled;
        public readonly float Cost, Cooldown, Range;
        public AbilityRule(bool enabled, float cost, float cooldown, float range)
        { Enabled = enabled; Cost = Balance.Clamp(cost, 0, 500, 0); Cooldown = Balance.Clamp(cooldown, 0, 180, 3); Range = Balance.Clamp(range, 1, 25, 5); }
    }
    internal sealed class Balance
    {
        public bool Enabled, RequireAll, Noise, CustomTerminal, Contracts, Deferred;
        public float Speed, Boost, MaxEnergy, Regeneration, Recovery, LightSeconds;
        public int Cap;
        public readonly AbilityRule[] Rules = new AbilityRule[9];
        /// <summary>
        /// Looks up a rule by the ability's byte value, the same index that ModConfig.Rule writes.
        /// </summary>
        public AbilityRule this[Ability ability] { get { return Rules[(byte)ability]; } }
        /// <summary>
        /// Non-finite values are replaced before clamping, so Clamp(NaN, 1, 25, 5) gives 5 and
        /// Clamp(-Infinity, 0, 500, 0) gives 0.
        /// </summary>
        public static float Clamp(float value, float minimum, float maximum, float fallback)
        { if (!Finite(value)) value = fallback; return Math.Max(minimum, Math.Min(maximum, value)); }
        public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>
    /// Starts full at MaxEnergy; time values are supplied by the caller and are expected never to
    /// decrease.
    /// </summary>
    internal sealed class GhostEnergy
    {
        private readonly Balance rules;
        /// <summary>
        /// regenerationAt is the earliest time at which paid abilities let energy refill again, and
        /// updated is the last time regeneration was applied.
        /// </summary>
        private double regenerationAt, updated;
        public float Value { get; private set; }
        /// <summary>
        /// Stores, per ability index, the time when that ability's cooldown ends.
        /// </summary>
        private readonly double[] readyAt = new double[9];
        public GhostEnergy(Balance rules, double now) { this.rules = rules; Value = rules.MaxEnergy; updated = now; }
        /// <summary>
        /// Ignores times that are equal to or earlier than the last update, so stale timestamps
        /// never add energy twice.
        /// </summary>
        public void Advance(double now)
        {
            if (now <= updated) return;
            // Energy accrues only from the later of the last update and the end of the recovery
            // delay. Example: with Regeneration 2 and Recovery 3, spending at t=10 sets
            // regenerationAt to 13, and Advance(15) adds (15 - 13) * 2 = 4, capped at MaxEnergy.
            Value = Math.Min(rules.MaxEnergy, Value + (float)Math.Max(0, now - Math.Max(updated, regenerationAt)) * rules.Regeneration);
            updated = now;
        }
        /// <summary>
        /// Checks in order: disabled, then cooling down, then too little energy; it changes nothing
        /// but the regenerated value, so a successful Check must be followed by Commit with the
        /// same time.
        /// </summary>
        public Failure Check(Ability ability, double now)
        { Advance(now); AbilityRule rule = rules[ability]; if (!rule.Enabled) return Failure.Unavailable; if (readyAt[(byte)ability] > now) return Failure.Cooldown; return Value >= rule.Cost ? Failure.None : Failure.Energy; }
        /// <summary>
        /// Does not check or advance, so it relies on a prior Check. Abilities that cost nothing
        /// start their cooldown but leave the regeneration delay as it was.
        /// </summary>
        public void Commit(Ability ability, double now)
        { AbilityRule rule = rules[ability]; Value -= rule.Cost; readyAt[(byte)ability] = now + rule.Cooldown; if (rule.Cost > 0) regenerationAt = now + rules.Recovery; }
        /// <summary>
        /// Seconds left on the cooldown, or 0 once the ability is ready.
        /// </summary>
        public float Remaining(Ability ability, double now) { return (float)Math.Max(0, readyAt[(byte)ability] - now); }
    }

    internal static class GhostState
    {
        /// <summary>
        /// Conditions are tested in priority order: a living player is always Alive whatever the
        /// other flags are, and GhostActive needs all four conditions to hold.
        /// </summary>
        public static GhostMode Resolve(bool dead, bool playing, bool ready, bool active)
        { return !dead ? GhostMode.Alive : !playing ? GhostMode.RoundTransition : !ready ? GhostMode.Disabled : !active ? GhostMode.VanillaSpectator : GhostMode.GhostActive; }
    }

    internal sealed class Contract
    {
        public readonly uint Id, Round;
        public readonly ContractKind Kind;
        public readonly ushort Reward;
        public ContractStatus Status;
        public ushort Award;
        public ulong? MarkedItem, Recipient;
        /// <summary>
        /// Reward is 15 for Warning, 20 for Containment and LostAndFound, and 10 for every other
        /// kind.
        /// </summary>
        public Contract(uint id, uint round, ContractKind kind) { Id = id; Round = round; Kind = kind; Reward = kind == ContractKind.Warning ? (ushort)15 : kind == ContractKind.Containment || kind == ContractKind.LostAndFound ? (ushort)20 : (ushort)10; }
        /// <summary>
        /// Completed and Rewarded contracts report their full Target. An accepted contract reports
        /// 1 once a marked item or a recipient is set, so a two-step contract shows 1 of 2 until it
        /// is completed.
        /// </summary>
        public int Progress { get { return Status == ContractStatus.Completed || Status == ContractStatus.Rewarded ? Target : Status == ContractStatus.Active ? (MarkedItem.HasValue || Recipient.HasValue ? 1 : 0) : 0; } }
        public int Target { get { return Kind == ContractKind.LostAndFound || Kind == ContractKind.Correspondence ? 2 : 1; } }
    }

    /// <summary>
    /// Keeps track of credits reserved from completed contracts against a per-round cap; Reset
    /// starts the count again.
    /// </summary>
    internal sealed class RewardLedger
    {
        private readonly HashSet<uint> reserved = new HashSet<uint>();
        public int Total { get; private set; }
        public int Reserve(Contract contract, int cap)
        {
            // Pays only for Completed contracts, and only once per Id, because HashSet.Add returns
            // false for an id seen before.
            if (contract.Status != ContractStatus.Completed || !reserved.Add(contract.Id)) return 0;
            // Pays whatever is left under the cap. Example: with a cap of 100 and a Total of 90, a
            // reward of 20 gives 10, and the next contract gives 0. The id stays reserved even
            // when the amount is 0.
            int amount = Math.Max(0, Math.Min(contract.Reward, cap - Total));
            Total += amount;
            return amount;
        }
        public void Reset() { reserved.Clear(); Total = 0; }
    }

    internal static class GhostMaterialPolicy
    {
        /// <summary>
        /// The first property that is present decides the result, so an HDRP value overrides URP
        /// and URP overrides the legacy mode; a legacy mode of 2 or more counts as transparent.
        /// </summary>
        public static bool IsTransparent(float? hdrpSurface, float? urpSurface, float? legacyMode)
        {
            if (hdrpSurface.HasValue) return hdrpSurface.Value > 0;
            if (urpSurface.HasValue) return urpSurface.Value > 0;
            return legacyMode.HasValue && legacyMode.Value >= 2;
        }
        /// <summary>
        /// The ghost opacity is clamped to 0 through 1, with 0.56 used if it is not finite.
        /// Example: opacity 0.56 with an authored alpha of 0.5 gives 0.28 for a transparent source
        /// and 0.56 for an opaque one.
        /// </summary>
        public static float Alpha(float authoredAlpha, bool sourceTransparent, float ghostOpacity)
        {
            float visual = Balance.Clamp(ghostOpacity, 0, 1, 0.56f);
            return (sourceTransparent ? Balance.Clamp(authoredAlpha, 0, 1, 1) : 1) * visual;
        }
    }

    /// <summary>
    /// A token bucket for movement samples: each accepted move uses budget that refills over time.
    /// </summary>
    internal sealed class MotionAllowance
    {
        private const double Slack = 1.0;
        /// <summary>
        /// Both budgets start at Slack, so the first sample may move up to 1 unit horizontally and
        /// 1 unit vertically.
        /// </summary>
        private double updated, horizontal = Slack, vertical = Slack;
        public MotionAllowance(double now) { updated = now; }
        public void Reset(double now) { horizontal = vertical = Slack; updated = now; }
        /// <summary>
        /// Rejects non-finite or negative input and a speed that is not positive, before refilling,
        /// so bad samples neither refill nor use budget.
        /// </summary>
        public bool Accept(double distance, double height, double speed, double now)
        {
            if (double.IsNaN(distance) || double.IsNaN(height) || double.IsNaN(now) ||
                double.IsInfinity(distance) || double.IsInfinity(height) || double.IsInfinity(now) ||
                double.IsNaN(speed) || double.IsInfinity(speed) ||
                distance < 0 || height < 0 || speed <= 0) return false;
            double elapsed = Math.Max(0, now - updated);
            // Horizontal budget refills at speed per second up to Slack + 2 * speed; vertical
            // budget refills at 30 per second up to 61. Example: speed 7, full budget of 1 at t=0;
            // at t=0.1 the budget is 1.7, and a 1.5 move leaves 0.2.
            horizontal = Math.Min(Slack + speed * 2, horizontal + elapsed * speed);
            vertical = Math.Min(61, vertical + elapsed * 30);
            // Never moves the time reference backwards, so an out-of-order timestamp only gets an
            // elapsed time of 0.
            updated = Math.Max(updated, now);
            // Refill happens before this test, so a rejected move still updates the budgets and
            // the time but uses nothing; the 0.0001 margin absorbs rounding in the distances.
            if (distance > horizontal + 0.0001 || height > vertical + 0.0001) return false;
            horizontal = Math.Max(0, horizontal - distance);
            vertical = Math.Max(0, vertical - height);
            return true;
        }
    }

    // Thin facade: all behavior lives in the ghost controller and its abilities.
    internal sealed class RoundLifecycle
    {
        /// <summary>
        /// Shared by both components; the controller is built first because GhostAbilities takes it
        /// as a dependency.
        /// </summary>
        private readonly ManualLogSource log;
        private readonly GhostController ghost;
        private readonly GhostAbilities abilities;

        public RoundLifecycle(ModConfig config, ManualLogSource log)
        {
            this.log = log;
            ghost = new GhostController(config, log);
            abilities = new GhostAbilities(config, log, ghost);
        }

        /// <summary>
        /// A failure here is logged only at debug level and does not stop ghost mode.
        /// </summary>
        public void CaptureGhostAppearance(PlayerControllerB player) { try { abilities.CaptureAppearance(player); } catch (Exception exception) { log.LogDebug($"Could not prepare the ghost avatar: {exception.Message}"); } }
        public bool ControlsGhost(PlayerControllerB player) { return ghost.Controls(player); }
        public void HideGhostSpectatorHud() { ghost.HideSpectator(); }
        /// <summary>
        /// &amp;&amp; binds before ||, so while the menu is open every key counts as a menu key for
        /// a controlled ghost; otherwise only the menu key counts, and only when the controller
        /// accepts input.
        /// </summary>
        public bool UsesGhostMenuKey(PlayerControllerB player, Key key) { return ghost.Controls(player) && (abilities.MenuOpen || abilities.IsMenuKey(key) && ghost.CanUseInput(player)); }
        public bool IsCarryingMine(Landmine mine) { return abilities.IsCarryingMine(mine); }
        public bool TurretOffline(Turret turret) { return abilities.TurretOffline(turret); }
        public bool PauseTurret(Turret turret) { return abilities.PauseTurret(turret); }
        public void Tick() { abilities.Tick(); }
        public void LateTick() { abilities.LateTick(); }
        /// <summary>
        /// Stops the ghost and leaves local mode before the abilities release their own resources.
        /// </summary>
        public void Dispose() { StopGhost(); abilities.Dispose(); }

        public void UpdateGhost(PlayerControllerB player)
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            // Only the local player's controller drives the ghost, so calls for remote players
            // return at once.
            if (!manager || manager.localPlayerController != player) return;
            try
            {
                // Input is passed only while the ghost menu is closed, and the abilities update
                // after the controller ticks.
                ghost.Tick(player, !abilities.MenuOpen, abilities.LocalConfirmed);
                abilities.UpdateLocal(player);
            }
            catch (Exception exception) { log.LogError($"Ghost Mode stopped after an error: {exception}"); StopGhost(); }
        }

        /// <summary>
        /// Errors are logged instead of thrown, so callers such as Dispose and the error path in
        /// UpdateGhost always continue.
        /// </summary>
        public void StopGhost()
        {
            try { ghost.Stop(); abilities.ExitLocal(); }
            catch (Exception exception) { log.LogError($"Ghost Mode could not restore the player completely: {exception}"); }
        }

        public void GameInitialized(GameNetworkManager game)
        {
            // Logs only when the given manager is the current singleton instance.
            if (GameNetworkManager.Instance == game)
                log.LogInfo($"Lethal Company v{game.gameVersionNum} detected.");
        }

        public void PlayerDied(PlayerControllerB player, bool wasDead, CauseOfDeath cause, bool insideFactory)
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            // Records the death once, on the change from alive to dead of the local player; repeat
            // calls for a player who was already dead are ignored.
            if (manager && manager.localPlayerController == player && !wasDead && player.isPlayerDead)
            {
                ghost.RecordDeath(cause, insideFactory);
                log.LogInfo("Local player died.");
            }
        }

        public void PlayerRevived(PlayerControllerB player, bool wasDead)
        {
            // Logs only on the change from dead to alive; unlike PlayerDied, it does not check for
            // the local player.
            if (wasDead && player && !player.isPlayerDead) log.LogInfo("Local player returned to life.");
        }
    }
}
