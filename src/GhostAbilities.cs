/*
 * Runs the ghost abilities on every peer, with a client half and a host half joined by packets
 * stamped with a round counter (epoch). On a client, Tick watches the round's state and clears
 * everything when it changes. UpdateLocal registers the local ghost with the host, applies the
 * host's spawn, entrance and position corrections, and streams poses and ability requests. On the
 * host, ReceiveFromClient routes each request from a dead player to a per-client GhostPeer record,
 * which checks spawns, movement and actions. The host then broadcasts world effects, periodic
 * presence reveals and voice windows, and ReceiveFromHost applies them on each peer. Sequence
 * numbers (generation, pose, action, passage) let either side drop stale or reordered packets.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ZendeRen
{
    /// <summary>
    /// Holds both the client-side state of the local ghost and the host-side map of every ghost.
    /// Which half is in use depends on network.Server.
    /// </summary>
    internal sealed class GhostAbilities : IDisposable
    {
        /// <summary>
        /// Upper bound for the vertical eye offset that ValidEyeOffset accepts from a client.
        /// </summary>
        private const float MaxEyeHeight = 2.8f;
        /// <summary>
        /// Seconds a relayed voice window may reach past the current pose update, so relay stops
        /// soon after pose updates stop renewing it. Example: if Voice.Until is now+3, UpdateVoice
        /// publishes now+0.55.
        /// </summary>
        private const double VoiceLease = 0.55;

        private readonly ModConfig config;
        private readonly ManualLogSource log;
        private readonly NetworkHandler network;
        private readonly WallMessages walls;
        private readonly GhostSilhouettes silhouettes;
        private readonly GhostController ghost;
        /// <summary>
        /// Round object seen on the last Tick; a change of instance is treated as a new round.
        /// </summary>
        private StartOfRound round;
        /// <summary>
        /// Balance snapshot for the current round. The host takes it from config when it
        /// advertises; clients receive it by ConfigSync. While it is null the local ghost cannot
        /// start.
        /// </summary>
        private Balance rules;
        /// <summary>
        /// Local view of whether a round is in progress; serverPlaying is the host's view as last
        /// received, and both must be true for most ghost packets to be applied.
        /// </summary>
        private bool playing;
        private bool serverPlaying;
        /// <summary>
        /// Mirror of network.AllReady. Unless RequireAll is off, every ability except doors is
        /// refused while it is false.
        /// </summary>
        private bool allReady;
        /// <summary>
        /// Host only: whether RoundStatus has been broadcast for the current round; cleared on each
        /// round change so the next Tick advances the epoch.
        /// </summary>
        private bool advertised;
        /// <summary>
        /// Round counter stamped on every packet; receivers drop packets from another round. It is
        /// never 0 once advertised, and clients ignore a RoundStateSync whose round is 0.
        /// </summary>
        private uint epoch;
        /// <summary>
        /// Each local ghost entry takes ++generation as its id (localGhost, 0 meaning none). The
        /// host accepts a registration only with a number above the stored one, so a newer entry
        /// replaces an older one.
        /// </summary>
        private uint generation;
        private uint localGhost;
        /// <summary>
        /// Ascending ids for poses and ability requests; the host drops any with a number not above
        /// the last one it accepted.
        /// </summary>
        private uint poseSequence;
        private uint actionSequence;
        /// <summary>
        /// Host counter written to each presence and voice-window broadcast.
        /// </summary>
        private uint presenceRevision;
        /// <summary>
        /// Latest passage revision issued by the host (by entrance or correction). Poses and
        /// actions carry it, and the host drops those whose passage differs, so packets sent before
        /// a teleport are ignored.
        /// </summary>
        private uint localPassage;
        /// <summary>
        /// Timers on the unscaled local clock: next scheduled pose, notice throttle, next
        /// registration retry, next hint refresh.
        /// </summary>
        private double nextPose;
        private double nextNotice;
        private double nextRegistration;
        private double nextHint;
        /// <summary>
        /// True once the host has accepted the current local ghost; until then only registration
        /// packets are sent.
        /// </summary>
        private bool localConfirmed;
        /// <summary>
        /// Spawn point from an accepted GhostModeResult, held until UpdateLocal applies it; the
        /// flag says the spawn came from a pit fall.
        /// </summary>
        private bool correctionWasFromPit;
        private Vector3? spawnCorrection;
        /// <summary>
        /// Voice key state at the last pose, so a press or release sends a pose at once instead of
        /// waiting for the schedule.
        /// </summary>
        private bool voiceKeyWasHeld;
        /// <summary>
        /// Latest entrance pass or position correction from the host, applied on the next
        /// UpdateLocal. Receiving one discards the other, so only the newest passage is applied.
        /// </summary>
        private Packet pendingEntrance;
        private Packet pendingCorrection;
        private readonly GhostHud hud = new GhostHud();
        private readonly GhostTurrets turrets = new GhostTurrets();
        private readonly GhostValves valves = new GhostValves();
        private readonly GhostCarry carry = new GhostCarry();
        private readonly GhostVoice voice = new GhostVoice();
        /// <summary>
        /// Random sources for the host's voice windows and reveal timing.
        /// </summary>
        private readonly System.Random voiceRandom = new System.Random();
        private readonly GhostLampFlicker lamps = new GhostLampFlicker();
        private readonly WallWriting writer = new WallWriting();
        private readonly GhostWorld world = new GhostWorld();
        private readonly System.Random revealRandom = new System.Random();
        /// <summary>
        /// Grips recorded by GhostGrip.Capture each LateTick, keyed by item type; LocalGrip falls
        /// back to the native grip for items not in it.
        /// </summary>
        private readonly Dictionary<Item, GhostGrip> grips = new Dictionary<Item, GhostGrip>();
        /// <summary>
        /// Host only: ghost records keyed by client id, created on a client's first valid packet
        /// and cleared with the round.
        /// </summary>
        private readonly Dictionary<ulong, GhostPeer> ghosts = new Dictionary<ulong, GhostPeer>();

        /// <summary>
        /// Builds the helpers; the network handler is given this instance so it can deliver packets
        /// back to ReceiveFromClient, ReceiveFromHost and SyncPeer.
        /// </summary>
        public GhostAbilities(ModConfig config, ManualLogSource log, GhostController ghost)
        {
            this.config = config;
            this.log = log;
            this.ghost = ghost;
            silhouettes = new GhostSilhouettes(log);
            walls = new WallMessages(config);
            network = new NetworkHandler(this);
        }

        public bool LocalConfirmed
        {
            get { return localConfirmed; }
        }

        public bool MenuOpen
        {
            get { return writer.Opened; }
        }

        public bool IsCarryingMine(Landmine mine)
        {
            return carry.IsCarryingMine(mine);
        }

        public bool TurretOffline(Turret turret)
        {
            return turrets.IsOffline(turret);
        }

        public bool PauseTurret(Turret turret)
        {
            return turrets.PauseUpdate(turret);
        }

        /// <summary>
        /// Records a player's look for later silhouettes, only while a round is playing and the mod
        /// is enabled.
        /// </summary>
        public void CaptureAppearance(PlayerControllerB player)
        {
            if (playing && config.Enabled)
                silhouettes.Capture(player);
        }

        /// <summary>
        /// Per-frame visual update on every peer, timed by network.ServerTime so effects scheduled
        /// by the host end at the same moment everywhere. Carry receives the local player only
        /// while the ghost controller owns it, so only a ghost drives its own held item.
        /// Silhouettes are drawn for living players and for a ghost looking through its own camera,
        /// and are cleared for anyone else.
        /// </summary>
        public void LateTick()
        {
            double now = network.ServerTime;
            turrets.Tick(now);
            lamps.Tick(now);
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            GhostGrip.Capture(local, grips);
            carry.Tick(now, network.LocalId, ghost.Controls(local) ? local : null, LocalGrip(), round, world);
            if (CanSeeGhosts() || LocalAlive())
                silhouettes.Tick(now);
            else
                silhouettes.Clear();
            voice.Tick(now);
        }

        /// <summary>
        /// True when the configured menu binding is a keyboard key equal to key; mouse bindings do
        /// not resolve to a KeyControl and never match.
        /// </summary>
        public bool IsMenuKey(Key key)
        {
            KeyControl control = Binding(config.GhostMenu.Value) as KeyControl;
            return control != null && control.keyCode == key;
        }

        /// <summary>
        /// Frame update: pumps the network, detects a round start, end or replacement, and on the
        /// host advertises the round and runs per-ghost timers. A change clears all round state on
        /// both sides; a client also asks for a world refresh when a round begins.
        /// </summary>
        public void Tick()
        {
            network.Tick();
            StartOfRound current = StartOfRound.Instance;
            // A round counts as active only when the ship has landed and is out of ship phase, not
            // everyone is dead, and no new game is loading.
            bool active = current != null && current.shipHasLanded && !current.inShipPhase && !current.allPlayersDead && !current.newGameIsLoading;
            if (round != current || active != playing)
            {
                round = current;
                playing = active;
                ClearRound();
                advertised = false;
                if (active && !network.Server)
                    network.RefreshWorld();
            }

            if (playing)
                silhouettes.PrepareLivingPlayers(round);

            if (!network.Server)
                return;

            // First host Tick of a round: advance the epoch, skipping 0 on wraparound
            // (uint.MaxValue goes to 0 and then 1). Freeze the rules for the round and broadcast
            // the status.
            if (!advertised)
            {
                epoch++;
                if (epoch == 0u)
                    epoch++;
                rules = config.Snapshot();
                serverPlaying = playing;
                allReady = network.AllReady;
                advertised = true;
                network.Broadcast(RoundStatus(), false);
            }
            else if (allReady != network.AllReady)
            {
                allReady = network.AllReady;
                network.Broadcast(RoundStatus(), false);
            }

            turrets.AdvanceBerserk(epoch, network);
            // Retire only marks a record inactive and keeps it in the map, so enumeration here is
            // not disturbed; records that are already inactive return from Retire at once.
            foreach (KeyValuePair<ulong, GhostPeer> entry in ghosts)
            {
                GhostPeer peer = entry.Value;
                if (!peer.IsCurrent(entry.Key))
                    Retire(entry.Key, peer);
                else
                    UpdateTimedEffects(entry.Key, peer);
            }
        }

        /// <summary>
        /// Local ghost loop. Each step has to happen in this order: leave if this player is not the
        /// ghost, register until confirmed, apply host corrections, send a pose, then read at most
        /// one input action.
        /// </summary>
        public void UpdateLocal(PlayerControllerB player)
        {
            // The player is no longer the ghost: ExitLocal clears local state and tells the host,
            // if a ghost was registered.
            if (!ghost.Controls(player))
            {
                ExitLocal();
                return;
            }

            bool ru = config.Language.Value == "ru";
            // A ghost needs the round running both locally and on the host, rules received, and
            // the host's acknowledgement; otherwise any current ghost is withdrawn.
            if (!playing || !serverPlaying || rules == null || !network.HostAcknowledged)
            {
                ExitLocal();
                return;
            }

            // Starting a new ghost: take a fresh generation and send the registration and first
            // pose at once.
            if (localGhost == 0u)
            {
                localGhost = ++generation;
                nextRegistration = 0d;
                nextPose = 0d;
            }

            double now = Time.unscaledTimeAsDouble;
            // Registration is resent every 0.9 s until accepted, since the reply may be lost. Flag
            // true asks to enter; Ready offers voice; Position is the proposed entry; Direction is
            // the death position that AcceptSpawn checks.
            if (!localConfirmed && now >= nextRegistration)
            {
                nextRegistration = now + 0.9;
                network.ToHost(new Packet
                {
                    Type = Message.Toggle,
                    Round = epoch,
                    Flag = true,
                    Ready = config.GhostVoice.Value,
                    Number = localGhost,
                    Position = GhostWorld.PointOf(ghost.EntryPosition),
                    Direction = GhostWorld.PointOf(GhostMotor.DeathPosition(player)),
                    Value = ghost.Heading
                }, false);
            }

            if (!localConfirmed)
            {
                hud.Hide();
                return;
            }

            // Host corrections are applied before the pose is sent, so the next pose starts from
            // the corrected position. Clearing nextPose sends that pose this frame.
            if (spawnCorrection.HasValue)
            {
                ghost.SynchronizePosition(spawnCorrection.Value, correctionWasFromPit);
                spawnCorrection = null;
                nextPose = 0d;
            }

            if (pendingEntrance != null)
            {
                ghost.PassEntrance(pendingEntrance);
                pendingEntrance = null;
                nextPose = 0d;
            }

            if (pendingCorrection != null)
            {
                ghost.CorrectPosition(GhostWorld.VectorOf(pendingCorrection.Position), pendingCorrection.Flag);
                pendingCorrection = null;
                nextPose = 0d;
            }

            bool voiceHeld = VoiceHeld(player);
            // Poses go out on the PositionRate schedule, or immediately when the voice key changes
            // so the host can open or close voice without delay.
            if (now >= nextPose || voiceHeld != voiceKeyWasHeld)
            {
                SendPose(player);
                voiceKeyWasHeld = voiceHeld;
            }

            // When input is blocked, the wall menu is closed and the hint is hidden.
            if (!ghost.CanUseInput(player))
            {
                writer.Close();
                hud.Hide();
                return;
            }

            // While the wall menu is open it takes all input; a submitted text is sent as a wall
            // request.
            if (MenuOpen)
            {
                hud.Hide();
                string text;
                if (writer.Tick(out text))
                    SendAction(player, Ability.Wall, text, 0);
                return;
            }

            // Opening the menu ends this frame so the same key press does nothing else.
            if (Allows(Ability.Wall) && BindingPressed(config.GhostMenu.Value))
            {
                if (writer.Open(ru))
                    hud.Hide();
                return;
            }

            // Carry request modes: 0 take, 1 throw, 2 use, 3 drop. Only the first matching binding
            // pressed this frame is sent.
            if (carry.CanUseItem(network.LocalId) && BindingPressed(config.ActivateCarriedItem.Value))
            {
                SendAction(player, Ability.Carry, string.Empty, GhostCarry.UseRequest);
                return;
            }

            if (carry.CanThrowItem(network.LocalId) && BindingPressed(config.ThrowCarriedItem.Value))
            {
                SendAction(player, Ability.Carry, string.Empty, GhostCarry.ThrowRequest);
                return;
            }

            if (carry.HasItem(network.LocalId) && BindingPressed(config.DropCarriedItem.Value))
            {
                SendAction(player, Ability.Carry, string.Empty, GhostCarry.DropRequest);
                return;
            }

            // Interact is checked every frame; the hint's raycasts run at most ten times a second.
            UpdateInteraction(player);
            if (now >= nextHint)
            {
                nextHint = now + 0.1;
                UpdateHint(player, ru);
            }
        }

        /// <summary>
        /// An ability is usable when the round's rules enable it and either all peers are ready or,
        /// with RequireAll off, it is the door ability. Example: RequireAll false and allReady
        /// false leaves only Door.
        /// </summary>
        private bool Allows(Ability type)
        {
            return rules[type].Enabled && (allReady || !rules.RequireAll && type == Ability.Door);
        }

        /// <summary>
        /// Picks what Interact would do, in priority order: ladder release, door-like target,
        /// nearby ladder, item, valve, turret, breaker, lamp. The ladder and door checks ignore
        /// Allows (callers check doors themselves); the others are gated here. hit and entrance
        /// describe the winning target where one applies.
        /// </summary>
        private Interaction TargetInteraction(PlayerControllerB player, out RaycastHit hit, out EntranceTeleport entrance)
        {
            entrance = null;
            hit = default(RaycastHit);
            // While on a ladder, Interact always means letting go.
            if (ghost.OnLadder)
                return Interaction.Ladder;

            Transform camera = player.gameplayCamera.transform;
            Vector3 eye = camera.position;
            Vector3 direction = camera.forward;
            if (AimDoor(eye, direction, out entrance, out hit))
                return Interaction.Door;

            // The door raycast only reaches the door range; when that is under 3 m, aim again to 3
            // m so a ladder in reach is still found.
            if (rules[Ability.Door].Range < 3f)
                AbilityWorld.Aim(round, eye, direction, 3f, out hit, true);

            if (hit.collider != null && hit.distance <= 3f && AbilityWorld.FindLadder(hit.collider) != null)
                return Interaction.Ladder;

            // Items can be picked up only with empty hands.
            if (Allows(Ability.Carry) && !carry.HasItem(network.LocalId) && AbilityWorld.Aim(round, eye, direction, rules[Ability.Carry].Range, out hit, false) && carry.CanTake(hit.collider))
                return Interaction.Item;

            if (Allows(Ability.Valve) && AbilityWorld.Aim(round, eye, direction, rules[Ability.Valve].Range, out hit, false) && GhostValves.Find(hit.collider) != null)
                return Interaction.Valve;

            if (Allows(Ability.Turret) && AbilityWorld.Aim(round, eye, direction, rules[Ability.Turret].Range, out hit, false) && GhostTurrets.Find(hit.collider) != null)
                return Interaction.Turret;

            // A breaker within reach wins over a lamp further along the same line.
            if (Allows(Ability.Light))
            {
                if (AimBreaker(eye, direction) != null)
                    return Interaction.Breaker;
                Vector3 lamp;
                if (AimLamp(eye, direction, out lamp))
                    return Interaction.Lamp;
            }

            return Interaction.None;
        }

        /// <summary>
        /// Acts on an Interact press. Climbing a ladder happens only on this side; every other
        /// target becomes a request the host checks again against its own state.
        /// </summary>
        private void UpdateInteraction(PlayerControllerB player)
        {
            if (player.disableMoveInput || player.playerActions == null || !player.playerActions.Movement.Interact.WasPressedThisFrame())
                return;

            RaycastHit hit;
            EntranceTeleport entrance;
            switch (TargetInteraction(player, out hit, out entrance))
            {
                case Interaction.Ladder:
                    ghost.ToggleLadder(AbilityWorld.FindLadder(hit.collider));
                    break;
                case Interaction.Door:
                    // TargetInteraction returns Door even when doors are not allowed, so the check
                    // is repeated here.
                    if (Allows(Ability.Door))
                        SendAction(player, Ability.Door, string.Empty, 0);
                    break;
                case Interaction.Item:
                    SendAction(player, Ability.Carry, string.Empty, 0);
                    break;
                case Interaction.Valve:
                    SendAction(player, Ability.Valve, string.Empty, 0);
                    break;
                case Interaction.Turret:
                    // A turret request goes out only if the turret helper says it can be triggered
                    // now.
                    if (turrets.CanTrigger(GhostTurrets.Find(hit.collider)))
                        SendAction(player, Ability.Turret, string.Empty, 0);
                    break;
                case Interaction.Breaker:
                case Interaction.Lamp:
                    SendAction(player, Ability.Light, string.Empty, 0);
                    break;
            }
        }

        /// <summary>
        /// True when the door range raycast hits an entrance, a door, an elevator button, a ship
        /// button or a storage control. When that raycast finds none, it falls back to
        /// GhostEntrance.FindTarget, which can fill entrance while hit stays as the raycast left
        /// it.
        /// </summary>
        private bool AimDoor(Vector3 eye, Vector3 direction, out EntranceTeleport entrance, out RaycastHit hit)
        {
            float range = rules[Ability.Door].Range;
            entrance = null;
            if (AbilityWorld.Aim(round, eye, direction, range, out hit, true))
            {
                entrance = hit.collider.GetComponentInParent<EntranceTeleport>();
                if (entrance != null || AbilityWorld.FindDoor(hit.collider) != null || GhostElevator.IsButton(hit.collider) || GhostShipControls.IsButton(round, hit.collider) || GhostStorage.FindControl(hit.collider) != null)
                    return true;
            }

            entrance = GhostEntrance.FindTarget(round, eye, direction, range);
            return entrance != null;
        }

        /// <summary>
        /// Builds the prompt for the current target in English or Russian. A null hint hides the
        /// HUD, for example for a locked door or a turret that can't be triggered. With no target,
        /// it offers wall writing when a wall is in range.
        /// </summary>
        private void UpdateHint(PlayerControllerB player, bool ru)
        {
            string hint = null;
            RaycastHit hit;
            EntranceTeleport entrance;
            switch (TargetInteraction(player, out hit, out entrance))
            {
                case Interaction.Door:
                    if (!Allows(Ability.Door))
                        break;
                    if (entrance != null)
                    {
                        // isEntranceToBuilding decides between entering and leaving.
                        hint = entrance.isEntranceToBuilding ? ru ? "Войти" : "Enter" : ru ? "Выйти" : "Exit";
                        break;
                    }
                    DoorLock door = AbilityWorld.FindDoor(hit.collider);
                    if (door != null && !AbilityWorld.IsDoorLocked(door))
                    {
                        hint = AbilityWorld.IsDoorOpen(door) ? ru ? "Закрыть" : "Close" : ru ? "Открыть" : "Open";
                        break;
                    }
                    AnimatedObjectTrigger cabinet = GhostStorage.FindControl(hit.collider);
                    if ((object)cabinet != null)
                    {
                        hint = cabinet.boolValue ? ru ? "Закрыть шкафчик" : "Close cabinet" : ru ? "Открыть шкафчик" : "Open cabinet";
                        break;
                    }
                    // Elevator buttons and ship controls are checked only after doors and
                    // cabinets, so a collider matching several of them gets the earlier prompt.
                    if (GhostElevator.IsButton(hit.collider))
                    {
                        hint = ru ? "Воспользоваться лифтом" : "Use elevator";
                        break;
                    }
                    GhostShipControls.Control control;
                    if (GhostShipControls.CanUse(round, hit.collider, out control))
                    {
                        if (control == GhostShipControls.Control.Close)
                            hint = ru ? "Закрыть" : "Close";
                        else if (control == GhostShipControls.Control.Open)
                            hint = ru ? "Открыть" : "Open";
                        else
                            hint = ru ? "Переключить свет" : "Toggle lights";
                    }
                    break;
                case Interaction.Ladder:
                    hint = ghost.OnLadder ? ru ? "Отпустить лестницу" : "Let go" : ru ? "Взяться за лестницу" : "Use ladder";
                    break;
                case Interaction.Item:
                    hint = ru ? "Поднять" : "Pick up";
                    break;
                case Interaction.Turret:
                    if (turrets.CanTrigger(GhostTurrets.Find(hit.collider)))
                        hint = ru ? "Разозлить турель" : "Enrage turret";
                    break;
                case Interaction.Valve:
                    SteamValveHazard valve = GhostValves.Find(hit.collider);
                    if (valve != null)
                        hint = GhostValves.IsOpen(valve) ? ru ? "Перекрыть вентиль" : "Close valve" : ru ? "Открыть вентиль" : "Open valve";
                    break;
                case Interaction.Breaker:
                    Transform eye = player.gameplayCamera.transform;
                    AnimatedObjectTrigger breaker = AimBreaker(eye.position, eye.forward);
                    // The breaker box door and the switches inside share this path and are told
                    // apart by the object's name.
                    if (breaker != null)
                        hint = breaker.name == "PowerBoxDoor" ? ru ? "Открыть / закрыть щиток" : "Open / close breaker box" : ru ? "Переключить рубильник" : "Flip breaker";
                    break;
                case Interaction.Lamp:
                    hint = ru ? "Мигнуть лампой" : "Flicker lamp";
                    break;
                case Interaction.None:
                    Transform camera = player.gameplayCamera.transform;
                    RaycastHit wall;
                    if (Allows(Ability.Wall) && AbilityWorld.AimWall(round, camera.position, camera.forward, rules[Ability.Wall].Range, out wall))
                    {
                        // The wall prompt shows the configured menu binding and returns without
                        // reaching the Interact-key prompt below.
                        hud.Show(player, (ru ? "Написать на стене" : "Write on wall") + " : [" + config.GhostMenu.Value + "]", ru);
                        return;
                    }
                    hud.Hide();
                    return;
            }

            if (hint == null)
            {
                hud.Hide();
                return;
            }

            hud.Show(player, hint + " : [" + GhostHud.InteractLabel(player) + "]", ru);
        }

        /// <summary>
        /// Voice counts as held only with the option enabled, the menu closed, input allowed and
        /// the configured key down.
        /// </summary>
        private bool VoiceHeld(PlayerControllerB player)
        {
            return config.GhostVoice.Value && !MenuOpen && ghost.CanUseInput(player) && KeyHeld(config.GhostVoiceKey.Value);
        }

        /// <summary>
        /// Grip sent with poses: default when nothing is held, else the captured grip for the item
        /// or its native grip.
        /// </summary>
        private GhostGrip LocalGrip()
        {
            Item item = carry.HeldItemProperties(network.LocalId);
            if (item == null)
                return default(GhostGrip);

            GhostGrip grip;
            if (!grips.TryGetValue(item, out grip))
                return GhostGrip.Native(item);
            return grip;
        }

        /// <summary>
        /// Schedules the next pose 1/PositionRate seconds ahead (rate 10 gives 0.1 s) and sends
        /// position, heading and state. DeltaAngle maps camera pitch into -180..180, so 350 becomes
        /// -10 for the host's ±80 clamp. Direction holds the eye offset from the body, and the host
        /// keeps it only if ValidEyeOffset accepts it.
        /// </summary>
        private void SendPose(PlayerControllerB player)
        {
            nextPose = Time.unscaledTimeAsDouble + 1d / config.PositionRate.Value;
            Transform camera = player.gameplayCamera.transform;
            Vector3 position = player.thisController.transform.position;
            GhostGrip grip = LocalGrip();
            network.ToHost(new Packet
            {
                Type = Message.GhostPositionUpdate,
                Round = epoch,
                Number = localGhost,
                Motion = ++poseSequence,
                Passage = localPassage,
                Position = GhostWorld.PointOf(position),
                Value = ghost.Heading,
                Pitch = Mathf.DeltaAngle(0f, camera.eulerAngles.x),
                Progress = (byte)ghost.Motion,
                Direction = GhostWorld.PointOf(camera.position - position),
                Flag = VoiceHeld(player),
                GripOffset = GhostWorld.PointOf(grip.Offset),
                GripRotation = GhostWorld.PointOf(grip.Rotation.eulerAngles)
            }, false);
        }

        /// <summary>
        /// Sends a pose first so the host judges the action from the current position. Target
        /// carries that pose's number, which UseEntrance uses to drop poses sent before a teleport.
        /// </summary>
        private void SendAction(PlayerControllerB player, Ability ability, string text, byte requestMode = 0)
        {
            SendPose(player);
            Transform camera = player.gameplayCamera.transform;
            network.ToHost(new Packet
            {
                Type = Message.InteractionRequest,
                Round = epoch,
                Number = localGhost,
                Motion = ++actionSequence,
                Ability = ability,
                Target = poseSequence,
                Passage = localPassage,
                Position = GhostWorld.PointOf(camera.position),
                Direction = GhostWorld.PointOf(camera.forward),
                Preset = requestMode,
                Text = text
            }, false);
        }

        /// <summary>
        /// Leaves ghost mode locally. A leave Toggle (Flag false) is sent only when a ghost
        /// existed, so repeated calls send nothing. The previous generation is sent so the host
        /// retires only that ghost.
        /// </summary>
        public void ExitLocal()
        {
            writer.Close();
            hud.Hide();
            uint previous = localGhost;
            localGhost = 0u;
            localConfirmed = false;
            spawnCorrection = null;
            localPassage = 0u;
            voiceKeyWasHeld = false;
            pendingEntrance = null;
            pendingCorrection = null;
            if (previous != 0u)
            {
                silhouettes.Clear();
                network.ToHost(new Packet { Type = Message.Toggle, Round = epoch, Number = previous }, false);
            }
        }

        /// <summary>
        /// Host entry for client packets. Packets are dropped unless the host is playing with the
        /// mod enabled and the round matches. The sender must be a spawned dead player. A GhostPeer
        /// with fresh energy is created on first contact, even for a leave message.
        /// </summary>
        public void ReceiveFromClient(ulong sender, Packet message)
        {
            if (!network.Server || !playing || !config.Enabled || message.Round != epoch)
                return;

            PlayerControllerB player = FindDeadPlayer(sender);
            if (player == null)
                return;

            GhostPeer state;
            if (!ghosts.TryGetValue(sender, out state))
            {
                state = new GhostPeer(new GhostEnergy(rules, Time.unscaledTimeAsDouble));
                ghosts.Add(sender, state);
            }

            switch (message.Type)
            {
                case Message.Toggle:
                    UpdateMode(sender, player, state, message);
                    break;
                case Message.GhostPositionUpdate:
                    UpdatePose(sender, player, state, message);
                    break;
                case Message.InteractionRequest:
                    UseAbility(sender, state, message);
                    break;
            }
        }

        /// <summary>
        /// Client-side handler for host packets; nearly every case first checks the epoch and play
        /// state.
        /// </summary>
        public void ReceiveFromHost(Packet message)
        {
            switch (message.Type)
            {
                case Message.ConfigSync:
                    // The host keeps its own frozen snapshot.
                    if (!network.Server)
                        rules = message.Balance;
                    break;
                case Message.RoundStateSync:
                    // Ignores round 0 and older rounds. A newer round or a change in the host's
                    // play state clears local round state before adopting it. Example: local epoch
                    // 4, message 3 is dropped; message 5 clears and adopts.
                    if (network.Server || message.Round == 0u || message.Round < epoch)
                        break;
                    if (epoch != message.Round || serverPlaying != message.Flag)
                        ClearRound();
                    epoch = message.Round;
                    serverPlaying = message.Flag;
                    allReady = message.Ready;
                    break;
                case Message.GhostStateSync:
                    // Silhouettes are for other players only, seen by the living or by a ghost in
                    // its own view. An active reveal (Flag true) is applied only before its Until;
                    // a leave message is applied with no player attached.
                    if (message.Round != epoch || !(message.Until > 0d) || !playing || !serverPlaying || message.Target == network.LocalId
                        || !LocalAlive() && !CanSeeGhosts() || message.Flag && !(message.Until > network.ServerTime))
                        break;
                    silhouettes.Apply(message, message.Flag ? FindDeadPlayer(message.Target) : null);
                    break;
                case Message.GhostVoiceCue:
                    // The cue plays only for the current local ghost generation, before the window
                    // ends, while the ghost controls the local player.
                    if (message.Round != epoch || !localConfirmed || message.Number != localGhost || !(message.Until > network.ServerTime)
                        || !ghost.Controls(GameNetworkManager.Instance?.localPlayerController))
                        break;
                    ghost.PlayVoiceCue();
                    break;
                case Message.GhostVoiceWindow:
                    // Only living players hear ghost voices.
                    if (message.Round != epoch || !playing || !serverPlaying || !LocalAlive())
                        break;
                    voice.Apply(message);
                    break;
                case Message.GhostModeResult:
                    // Handles only the first reply for the current generation. On acceptance, it
                    // stores the spawn, passage and pit flag for UpdateLocal; on rejection, it
                    // pushes the next registration 1.5 s away.
                    if (message.Round != epoch || localGhost == 0u || message.Number != localGhost || localConfirmed)
                        break;
                    localConfirmed = message.Flag;
                    if (localConfirmed)
                    {
                        spawnCorrection = GhostWorld.VectorOf(message.Position);
                        localPassage = message.Passage;
                        correctionWasFromPit = message.Ready;
                        nextPose = 0d;
                        break;
                    }
                    nextRegistration = Time.unscaledTimeAsDouble + 1.5;
                    break;
                case Message.GhostEntrance:
                    // Accepts only a passage newer than the last one seen, adopts it right away so
                    // later poses carry it, and discards any pending correction that this passage
                    // supersedes.
                    if (message.Round != epoch || localGhost == 0u || message.Number != localGhost || message.Passage <= localPassage)
                        break;
                    localPassage = message.Passage;
                    pendingEntrance = message;
                    pendingCorrection = null;
                    break;
                case Message.GhostPositionCorrection:
                    // A correction needs a confirmed ghost and a newer passage; it replaces any
                    // pending entrance the same way.
                    if (message.Round != epoch || !localConfirmed || message.Number != localGhost || message.Passage <= localPassage)
                        break;
                    localPassage = message.Passage;
                    pendingEntrance = null;
                    pendingCorrection = message;
                    break;
                case Message.CarryPose:
                    if (message.Round != epoch || !playing || !serverPlaying)
                        break;
                    carry.Move(message);
                    break;
                case Message.InteractionResult:
                    if (message.Round == epoch)
                        Report(message);
                    break;
                // Door effects are not dispatched here.
                case Message.WorldEffect:
                    if (message.Round != epoch || !playing || !serverPlaying)
                        break;
                    if (message.Ability == Ability.Wall)
                        walls.Show(message);
                    else if (message.Ability == Ability.Light)
                        lamps.Show(message, network.ServerTime);
                    else if (message.Ability == Ability.Carry)
                        carry.Apply(message, network.ServerTime);
                    else if (message.Ability == Ability.Valve)
                        valves.Apply(message);
                    else if (message.Ability == Ability.Turret)
                        turrets.Apply(message, network.ServerTime);
                    break;
            }
        }

        /// <summary>
        /// Brings a newly joined peer up to date. Config is always sent (a fresh snapshot if no
        /// round has been advertised). Round status and every still-active turret, valve, wall,
        /// lamp and carry effect follow only once the round has been advertised.
        /// </summary>
        public void SyncPeer(ulong sender)
        {
            network.ToClient(sender, new Packet { Type = Message.ConfigSync, Round = epoch, Balance = rules ?? config.Snapshot() }, false);
            if (!advertised)
                return;

            network.ToClient(sender, RoundStatus(), false);
            foreach (Packet effect in turrets.ActiveEffects(epoch, network.ServerTime))
                network.ToClient(sender, effect, false);
            foreach (Packet effect in valves.ActiveEffects(epoch))
                network.ToClient(sender, effect, false);
            foreach (Packet effect in walls.ActiveEffects())
                network.ToClient(sender, effect, false);
            foreach (Packet effect in lamps.ActiveEffects(network.ServerTime))
                network.ToClient(sender, effect, false);
            foreach (Packet effect in carry.ActiveEffects(epoch))
                network.ToClient(sender, effect, false);
        }

        /// <summary>
        /// Retires the client's ghost, dropping anything carried, and forgets its record.
        /// </summary>
        public void Disconnected(ulong sender)
        {
            GhostPeer state;
            if (ghosts.TryGetValue(sender, out state))
            {
                Retire(sender, state);
                ghosts.Remove(sender);
            }
        }

        /// <summary>
        /// Full reset, so the next advertisement starts again at epoch 1.
        /// </summary>
        public void ResetSession()
        {
            ClearRound();
            epoch = 0u;
            allReady = false;
            advertised = false;
            serverPlaying = false;
        }

        public void Dispose()
        {
            network.Dispose();
            ResetSession();
            hud.Dispose();
        }

        public void Info(string message)
        {
            log.LogInfo(message);
        }

        public void Debug(string message)
        {
            if (config.Debug.Value)
                log.LogDebug(message);
        }

        private Packet RoundStatus()
        {
            return new Packet { Type = Message.RoundStateSync, Round = epoch, Flag = serverPlaying, Ready = allReady };
        }

        /// <summary>
        /// Clears all per-round state on both halves. Counters go back to 0, so the next local
        /// ghost is generation 1. The local ghost is dropped without a leave message, since the
        /// host clears its records for the round too.
        /// </summary>
        private void ClearRound()
        {
            hud.Hide();
            localConfirmed = false;
            spawnCorrection = null;
            localPassage = 0u;
            ghosts.Clear();
            grips.Clear();
            walls.Clear();
            turrets.Clear();
            valves.Clear();
            world.Clear();
            lamps.Clear();
            carry.Clear();
            voice.Clear();
            voiceKeyWasHeld = false;
            writer.Close();
            silhouettes.Reset();
            localGhost = generation = poseSequence = actionSequence = presenceRevision = 0u;
            pendingEntrance = null;
            pendingCorrection = null;
        }

        /// <summary>
        /// Returns the spawned, dead player owned by this client id, or null; only such players may
        /// act as ghosts.
        /// </summary>
        private PlayerControllerB FindDeadPlayer(ulong sender)
        {
            if (round == null || round.allPlayerScripts == null)
                return null;

            foreach (PlayerControllerB candidate in round.allPlayerScripts)
            {
                if (candidate != null && candidate.IsSpawned && candidate.isPlayerDead && candidate.actualClientId == sender)
                    return candidate;
            }
            return null;
        }

        internal static bool LocalAlive()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            PlayerControllerB local = manager != null ? manager.localPlayerController : null;
            return local != null && local.isPlayerControlled && !local.isPlayerDead;
        }

        /// <summary>
        /// True when this peer has a ghost, the round is live on both sides, the host has
        /// acknowledged it, and the active camera is the local player's own camera.
        /// </summary>
        private bool CanSeeGhosts()
        {
            if (localGhost == 0u || !playing || !serverPlaying || round == null || !network.HostAcknowledged)
                return false;

            GameNetworkManager manager = GameNetworkManager.Instance;
            PlayerControllerB local = manager != null ? manager.localPlayerController : null;
            return local != null && local.isPlayerDead && local.gameplayCamera != null && round.activeCamera == local.gameplayCamera;
        }

        /// <summary>
        /// Host handling of enter and leave. A leave retires only the matching generation. A repeat
        /// of the current generation is answered again with the stored spawn, since the first reply
        /// may have been lost; older numbers are ignored. Example: stored 3, message 3 re-replies,
        /// 2 is ignored, 4 is validated as a new spawn.
        /// </summary>
        private void UpdateMode(ulong sender, PlayerControllerB player, GhostPeer state, Packet message)
        {
            if (!message.Flag)
            {
                if (state.Generation == message.Number)
                    Retire(sender, state);
                return;
            }

            if (message.Number <= state.Generation)
            {
                if (state.IsCurrent(sender) && message.Number == state.Generation)
                    ReplySpawn(sender, message.Number, true, state.Position, state.SpawnedFromPit);
                return;
            }

            Vector3 spawn;
            bool fromPit;
            if (!AcceptSpawn(sender, player, GhostWorld.VectorOf(message.Position), GhostWorld.VectorOf(message.Direction), out spawn, out fromPit))
            {
                ReplySpawn(sender, message.Number, false, default(Vector3), false);
                return;
            }

            // Resets the record for the new generation. Sequence counters go to 0 so the new
            // ghost's poses and actions are accepted. Heading is wrapped into 0..360 (-30 becomes
            // 330). The eye starts 1.55 m up, and the first reveal is scheduled.
            state.Active = true;
            state.Player = player;
            state.Generation = message.Number;
            state.LastPose = state.LastAction = state.Passage = 0u;
            state.Position = state.SafeGround = spawn;
            state.SpawnedFromPit = fromPit;
            state.Platform.Track(spawn);
            state.Heading = Mathf.Repeat(message.Value, 360f);
            state.Updated = Time.unscaledTimeAsDouble;
            state.Movement.Reset(state.Updated);
            state.AllowsVoice = message.Ready;
            state.Motion = GhostMotion.None;
            state.Pitch = 0f;
            // A pit spawn counts as outside the facility; otherwise the player's flag or the spawn
            // point decides.
            state.InFacility = !fromPit && (player.isInsideFactory || world.InFacility(spawn));
            state.EyeOffset = Vector3.up * 1.55f;
            state.Grip = GhostGrip.Default;
            state.NextReveal = NextRevealTime(network.ServerTime);
            GhostController.StopEnemiesFollowing(player);
            ReplySpawn(sender, message.Number, true, spawn, fromPit);
        }

        private void ReplySpawn(ulong sender, uint number, bool accepted, Vector3 position, bool fromPit)
        {
            network.ToClient(sender, new Packet
            {
                Type = Message.GhostModeResult,
                Round = epoch,
                Number = number,
                Flag = accepted,
                Ready = fromPit,
                Position = GhostWorld.PointOf(position)
            }, false);
        }

        /// <summary>
        /// Decides where a ghost may spawn. The host's own player uses local death data; remote
        /// players use their controller's recorded death. The client's proposal is kept when it
        /// lies near the host's resolved spawn.
        /// </summary>
        private bool AcceptSpawn(ulong sender, PlayerControllerB player, Vector3 proposed, Vector3 reportedDeath, out Vector3 spawn, out bool fromPit)
        {
            spawn = default(Vector3);
            fromPit = false;
            bool local = sender == network.LocalId;
            CauseOfDeath cause = local ? ghost.DeathCause : player.causeOfDeath;
            Vector3 death = local ? GhostMotor.DeathPosition(player) : player.placeOfDeath;
            if (!local)
            {
                Vector3 mainEntrance;
                // Pit deaths by gravity may spawn at the main entrance, if the client proposed a
                // point within 1 m of it.
                if (cause == CauseOfDeath.Gravity && GhostMotor.IsPit(reportedDeath) && GhostEntrance.TryMainEntrance(player, round, out mainEntrance)
                    && (proposed - mainEntrance).sqrMagnitude <= 1f)
                {
                    spawn = mainEntrance;
                    fromPit = true;
                    return true;
                }

                // A client-reported death point replaces the recorded one when within 3 m
                // horizontally (9 is 3 squared) and 12 m vertically. Example: offset (2, 5, 2)
                // gives 8 ≤ 9 and 5 ≤ 12, so it is accepted.
                Vector3 offset = reportedDeath - death;
                if (offset.x * offset.x + offset.z * offset.z <= 9f && Mathf.Abs(offset.y) <= 12f)
                    death = reportedDeath;
            }

            if (GhostMotor.TryResolveSpawn(player, round, death, cause, out spawn, out fromPit))
            {
                // The proposal may differ by 1 m from a pit spawn or 3 m otherwise; beyond that
                // the host's spawn is used and logged.
                if ((proposed - spawn).sqrMagnitude <= (fromPit ? 1f : 9f))
                    spawn = proposed;
                else
                    Debug(string.Format("Reconciled ghost spawn for {0}: {1} -> {2}.", sender, proposed, spawn));
                return true;
            }

            Debug(string.Format("Rejected ghost spawn for {0}: {1}, last death position {2}, reported {3}, spawn {4}.", sender, cause, death, reportedDeath, proposed));
            return false;
        }

        /// <summary>
        /// Host check of a client pose. It is ignored unless it belongs to the current generation
        /// and passage and is newer than the last pose. The step is measured from the stored
        /// position plus any platform displacement, so riding an elevator is not counted as
        /// movement.
        /// </summary>
        private void UpdatePose(ulong sender, PlayerControllerB player, GhostPeer state, Packet message)
        {
            if (!state.IsCurrent(sender) || state.Player != player || state.Generation != message.Number || message.Passage != state.Passage || message.Motion <= state.LastPose)
                return;

            double now = Time.unscaledTimeAsDouble;
            Vector3 next = GhostWorld.VectorOf(message.Position);
            Vector3 origin = state.Position + state.Platform.Displacement;
            Vector3 step = next - origin;
            float sprint = GhostMotor.SprintSpeed(player);
            GhostMotion motion = (GhostMotion)message.Progress;
            // Blocking is tested at torso height, lower when crouching.
            float torsoHeight = (motion & GhostMotion.Crouching) != 0 ? 0.55f : 0.85f;
            int mask = GhostMotor.CollisionMask(round);
            Vector3 torso = Vector3.up * torsoHeight;
            // A pose within 0.8 m (0.64 is 0.8 squared) of the last safe ground, when recovery is
            // allowed, skips the checks below and resets the speed allowance so a stuck ghost can
            // get back.
            bool recovering = GhostMotor.CanRecover(origin, state.SafeGround) && (next - state.SafeGround).sqrMagnitude <= 0.64f;
            if (!recovering)
            {
                // A pose through geometry, or beyond the allowance for horizontal and vertical
                // distance at sprint speed, is refused and the client is sent back. Example: a
                // step of (3, 0, 4) counts as 5 m horizontal.
                if (BlocksPose(round, origin, next, torso, mask) || !state.Movement.Accept(Math.Sqrt(step.x * step.x + step.z * step.z), Math.Abs(step.y), sprint, now))
                {
                    CorrectPeerPosition(sender, state, message.Motion, now);
                    return;
                }
            }
            else
            {
                state.Movement.Reset(now);
            }

            // A carried item is dropped on recovery, when a doorway blocks it along the torso
            // path, or when a facility item would leave the facility.
            if (carry.HasItem(sender))
            {
                if (recovering || GhostDoorway.BlocksItem(round, origin + torso, next + torso, 0.08f) || carry.HasFacilityItem(sender) && world.InFacility(origin) && !world.InFacility(next))
                    DropItem(sender, state);
            }

            // InFacility is only raised here; it is lowered only by passing an entrance.
            if (!state.InFacility && world.InFacility(next))
                state.InFacility = true;

            // Safe ground is updated only while grounded: not jumping, falling or climbing, with
            // ground within 0.58 m below a point 0.25 m up, and not a pit. Otherwise a safe point
            // on the platform is carried along with it.
            if ((motion & (GhostMotion.Jumping | GhostMotion.Falling | GhostMotion.Ladder)) == 0
                && Physics.Raycast(next + Vector3.up * 0.25f, Vector3.down, 0.58f, mask, QueryTriggerInteraction.Ignore) && !GhostMotor.IsPit(next))
                state.SafeGround = next;
            else if (state.Platform.WasAboard(state.SafeGround))
                state.SafeGround += state.Platform.Displacement;

            state.Position = next;
            state.Platform.Track(next);
            state.Heading = Mathf.Repeat(message.Value, 360f);
            state.LastPose = message.Motion;
            state.Motion = motion;
            // Pitch is clamped to ±80 degrees; an eye or grip offset that fails validation keeps
            // its previous value.
            state.Pitch = Mathf.Clamp(message.Pitch, -80f, 80f);
            Vector3 eyeOffset = GhostWorld.VectorOf(message.Direction);
            if (ValidEyeOffset(eyeOffset))
                state.EyeOffset = eyeOffset;
            Vector3 gripOffset = GhostWorld.VectorOf(message.GripOffset);
            if (GhostGrip.Valid(gripOffset))
                state.Grip = new GhostGrip(gripOffset, Quaternion.Euler(GhostWorld.VectorOf(message.GripRotation)));
            state.Updated = now;
            PublishPresence(sender, state, true);
            PublishCarriedItem(sender, state);
            UpdateVoice(sender, state, message.Flag);
        }

        /// <summary>
        /// Rejects a pose by sending the ghost back to its last accepted position, moved with any
        /// platform. Raising LastPose drops the rejected pose and all earlier ones. The new passage
        /// makes the host ignore the client's poses until it applies the correction.
        /// </summary>
        private void CorrectPeerPosition(ulong sender, GhostPeer state, uint rejectedPose, double now)
        {
            state.Position += state.Platform.Displacement;
            state.Platform.Track(state.Position);
            state.Updated = now;
            state.LastPose = Math.Max(state.LastPose, rejectedPose);
            state.Movement.Reset(now);
            network.ToClient(sender, new Packet
            {
                Type = Message.GhostPositionCorrection,
                Round = epoch,
                Number = state.Generation,
                Motion = state.LastPose,
                Passage = ++state.Passage,
                Flag = state.InFacility,
                Position = GhostWorld.PointOf(state.Position)
            }, false);
            Debug(string.Format("Corrected ghost position for {0}; movement revision {1}.", sender, state.Passage));
        }

        private static bool BlocksPose(StartOfRound round, Vector3 origin, Vector3 next, Vector3 torso, int geometry)
        {
            if (!GhostDoorway.BlocksMovement(round, origin + torso, next + torso, geometry))
                return false;

            Vector3 upper = torso + Vector3.up * 0.32f;
            return GhostDoorway.BlocksMovement(round, origin + upper, next + upper, geometry);
        }

        /// <summary>
        /// Ends a ghost: drops its item, marks it inactive and sends a leave reveal. The reveal is
        /// published before RevealUntil is cleared because PublishPresence sends nothing once the
        /// reveal time has passed. Closes voice relay.
        /// </summary>
        private void Retire(ulong sender, GhostPeer state)
        {
            if (!state.Active)
                return;

            DropItem(sender, state);
            state.Active = false;
            PublishPresence(sender, state, false);
            state.RevealUntil = 0d;
            state.Voice.End();
            if (state.VoiceRelaying)
                PublishVoice(sender, state, 0d);
        }

        /// <summary>
        /// Host broadcast of a ghost's pose to others, only inside its reveal window. Flag false
        /// tells receivers the ghost left. Unsequenced calls push the next periodic resync 0.5 s
        /// out; pose-driven calls do not. sequenced is passed on as Broadcast's second argument.
        /// </summary>
        private void PublishPresence(ulong subject, GhostPeer state, bool sequenced)
        {
            if (!network.Server)
                return;

            double now = network.ServerTime;
            if (state.RevealUntil <= now)
                return;

            if (!sequenced)
                state.NextRevealSync = now + 0.5;

            network.Broadcast(new Packet
            {
                Type = Message.GhostStateSync,
                Round = epoch,
                Target = subject,
                Motion = ++presenceRevision,
                Position = GhostWorld.PointOf(state.Position),
                Value = state.Heading,
                Flag = state.Active,
                Until = state.RevealUntil,
                Progress = (byte)state.Motion,
                Pitch = state.Pitch,
                Ready = carry.HasItem(subject)
            }, sequenced);
        }

        /// <summary>
        /// Host timers for one current ghost: carry timeout, voice window expiry and reveals. A
        /// reveal starts every 72 to 102 s and lasts 15 s, and during it the pose is rebroadcast at
        /// least every 0.5 s.
        /// </summary>
        private void UpdateTimedEffects(ulong subject, GhostPeer state)
        {
            double now = network.ServerTime;
            if (carry.ShouldDrop(subject, now))
                DropItem(subject, state);

            if (state.VoiceRelaying && !state.Voice.IsOpen(now))
                PublishVoice(subject, state, 0d);

            if (now >= state.NextReveal)
            {
                state.NextReveal = NextRevealTime(now);
                state.RevealUntil = now + GhostTiming.RevealSeconds;
                PublishPresence(subject, state, false);
                return;
            }

            if (now < state.RevealUntil && now >= state.NextRevealSync)
                PublishPresence(subject, state, false);
        }

        /// <summary>
        /// Next reveal 72 s plus a random 0 to 30 s from now.
        /// </summary>
        private double NextRevealTime(double now)
        {
            return now + 72d + revealRandom.NextDouble() * 30d;
        }

        /// <summary>
        /// Eye must be 0.1 to 2.8 m above the body and within 1.8 m horizontally (3.24 is 1.8
        /// squared).
        /// </summary>
        private static bool ValidEyeOffset(Vector3 offset)
        {
            return offset.y >= 0.1f && offset.y <= MaxEyeHeight && offset.x * offset.x + offset.z * offset.z <= 3.24f;
        }

        /// <summary>
        /// Updates a ghost's voice from the held key if the ghost allowed voice. When UpdateKey
        /// returns true, the ghost gets a cue only if the window's end moved later, and listeners
        /// get the window capped by VoiceLease. Otherwise any relay in progress is closed.
        /// </summary>
        private void UpdateVoice(ulong subject, GhostPeer state, bool held)
        {
            double now = network.ServerTime;
            double previousUntil = state.Voice.Until;
            if (state.AllowsVoice && state.Voice.UpdateKey(held, now, voiceRandom))
            {
                if (state.Voice.Until > previousUntil)
                    network.ToClient(subject, new Packet { Type = Message.GhostVoiceCue, Round = epoch, Number = state.Generation, Until = state.Voice.Until }, false);
                PublishVoice(subject, state, Math.Min(state.Voice.Until, now + VoiceLease));
                return;
            }

            if (state.VoiceRelaying)
                PublishVoice(subject, state, 0d);
        }

        /// <summary>
        /// Broadcasts a voice window (until 0 closes it) at the ghost's eye. Listeners are also
        /// told whether it is inside the facility. VoiceRelaying is updated after sending, so
        /// Broadcast's second argument is true only while an already running relay continues;
        /// opening and closing pass false.
        /// </summary>
        private void PublishVoice(ulong subject, GhostPeer state, double until)
        {
            bool open = until > 0d;
            network.Broadcast(new Packet
            {
                Type = Message.GhostVoiceWindow,
                Round = epoch,
                Target = subject,
                Until = until,
                Motion = ++presenceRevision,
                Position = GhostWorld.PointOf(state.Position + state.EyeOffset),
                Preset = (byte)state.Voice.Effect,
                Flag = state.InFacility
            }, open && state.VoiceRelaying);
            state.VoiceRelaying = open;
        }

        /// <summary>
        /// Drops the held item 0.65 m above the body, moved with any platform, with no throw
        /// velocity.
        /// </summary>
        private void DropItem(ulong subject, GhostPeer state)
        {
            ReleaseItem(subject, state.Position + state.Platform.Displacement + Vector3.up * 0.65f, Vector3.zero, false, false);
        }

        /// <summary>
        /// Asks carry to release and broadcasts the result; false when carry returns no packet.
        /// </summary>
        private bool ReleaseItem(ulong subject, Vector3 position, Vector3 direction, bool keepInside = false, bool useSafeDrop = false)
        {
            Packet released = carry.Release(subject, round, position, direction, world, network.ServerTime, keepInside, useSafeDrop);
            if (released == null)
                return false;

            network.Broadcast(released, false);
            return true;
        }

        /// <summary>
        /// Moves a carried item to the ghost's eye point with its grip and facing. If a door now
        /// separates it, the item is dropped there instead. Each move takes the next per-ghost
        /// carry revision.
        /// </summary>
        private void PublishCarriedItem(ulong subject, GhostPeer state)
        {
            if (!carry.HasItem(subject))
                return;

            Vector3 hand = state.Position + state.Platform.Displacement + state.EyeOffset;
            if (carry.SeparatedByDoor(subject, round, hand))
            {
                ReleaseItem(subject, hand, Vector3.zero, false, true);
                return;
            }

            Packet pose = carry.Move(subject, round, hand, Quaternion.Euler(state.Pitch, state.Heading, 0f), state.Grip, world, ++state.CarryPoseRevision);
            if (pose != null)
                network.Broadcast(pose, true);
        }

        /// <summary>
        /// Host handling of an ability request. Unknown abilities, stale generation or passage, and
        /// repeated or older action numbers are dropped. LastAction is advanced before any checks,
        /// so the same request is never processed twice.
        /// </summary>
        private void UseAbility(ulong sender, GhostPeer state, Packet message)
        {
            Ability ability = message.Ability;
            if (ability != Ability.Door && ability != Ability.Wall && ability != Ability.Light && ability != Ability.Carry && ability != Ability.Valve && ability != Ability.Turret)
                return;

            if (state.Generation != message.Number || message.Passage != state.Passage || message.Motion <= state.LastAction)
                return;

            state.LastAction = message.Motion;
            double now = Time.unscaledTimeAsDouble;
            // Same rule as Allows but using live readiness; a ghost that is no longer current
            // fails as Position first.
            bool available = network.AllReady || !rules.RequireAll && ability == Ability.Door;
            Failure failure = !state.IsCurrent(sender) ? Failure.Position : !available ? Failure.Unavailable : Failure.None;
            bool passage = false;
            if (failure == Failure.None)
                failure = Execute(sender, state, message, now, out passage);
            // Only successful actions that are not passages spend energy and start a cooldown.
            if (failure == Failure.None && !passage)
                state.Energy.Commit(ability, now);

            // Successful entrances, elevator rides and carry use, throw or drop send no result;
            // every other outcome reports its failure and either the remaining cooldown or the
            // energy value.
            if (passage && failure == Failure.None)
                return;

            network.ToClient(sender, new Packet
            {
                Type = Message.InteractionResult,
                Round = epoch,
                Ability = ability,
                Failure = failure,
                Value = failure == Failure.Cooldown ? state.Energy.Remaining(ability, now) : state.Energy.Value
            }, false);
        }

        /// <summary>
        /// Validates the request's viewpoint and runs the ability. The pose must be at most 1.6 s
        /// old, the eye offset valid, the direction nearly unit length (squared length 0.9 to 1.1),
        /// and the line from torso to eye clear. passage is set for outcomes that send no result.
        /// </summary>
        private Failure Execute(ulong sender, GhostPeer state, Packet message, double now, out bool passage)
        {
            passage = false;
            Vector3 eye = GhostWorld.VectorOf(message.Position);
            Vector3 direction = GhostWorld.VectorOf(message.Direction);
            Vector3 body = state.Position + state.Platform.Displacement;
            Vector3 eyeOffset = eye - body;
            if (now - state.Updated > 1.6 || !ValidEyeOffset(eyeOffset) || direction.sqrMagnitude < 0.9f || direction.sqrMagnitude > 1.1f
                || GhostDoorway.BlocksMovement(round, body + Vector3.up * 0.85f, eye, GhostMotor.CollisionMask(round)))
                return Failure.Position;

            Ability ability = message.Ability;
            AbilityRule rule = rules[ability];
            Failure ready = state.Energy.Check(ability, now);
            if (ready != Failure.None)
                return ready;

            direction.Normalize();
            // Door order: entrance pass, elevator button, locked-door refusal, then ship controls,
            // door toggle and storage, using the first that succeeds.
            if (ability == Ability.Door)
            {
                EntranceTeleport entrance;
                RaycastHit doorHit;
                if (!AimDoor(eye, direction, out entrance, out doorHit))
                    return Failure.Target;

                if (entrance != null)
                {
                    passage = true;
                    return UseEntrance(sender, state, message, entrance, now);
                }

                if (GhostElevator.IsButton(doorHit.collider))
                {
                    passage = true;
                    return GhostElevator.TryUse(doorHit.collider, body) ? Failure.None : Failure.Target;
                }

                if (AbilityWorld.IsDoorLocked(AbilityWorld.FindDoor(doorHit.collider)))
                    return Failure.Locked;

                if (!GhostShipControls.TryUse(round, doorHit.collider) && !AbilityWorld.ToggleDoor(doorHit.collider) && !GhostStorage.TryUse(doorHit.collider))
                    return Failure.Target;
                return Failure.None;
            }

            // Carry modes with an item in hand. Mode 2 uses it. Mode 1 throws from the eye along
            // the aim when throwing is possible, and otherwise fails. Mode 3 drops it at the body.
            // Any other mode fails.
            if (ability == Ability.Carry && message.Preset != 0 && carry.HasItem(sender))
            {
                passage = true;
                if (message.Preset == GhostCarry.UseRequest)
                {
                    Packet used = carry.Use(sender, state.Player, round, eye, direction, network.ServerTime);
                    if (used == null)
                        return Failure.Target;
                    network.Broadcast(used, false);
                    return Failure.None;
                }

                bool throwing = message.Preset == GhostCarry.ThrowRequest && carry.CanThrowItem(sender);
                if (message.Preset != GhostCarry.DropRequest && !throwing)
                    return Failure.Target;

                if (!ReleaseItem(sender, throwing ? eye : body + Vector3.up * 0.65f, throwing ? direction : Vector3.zero, false, false))
                    return Failure.Target;
                return Failure.None;
            }

            if (ability == Ability.Light)
                return UseElectrical(eye, direction);

            // Walls use their own surface aim; the rest share the general raycast within the
            // rule's range.
            RaycastHit hit;
            bool aimed = ability == Ability.Wall
                ? AbilityWorld.AimWall(round, eye, direction, rule.Range, out hit)
                : AbilityWorld.Aim(round, eye, direction, rule.Range, out hit, false);
            if (!aimed)
                return Failure.Target;

            switch (message.Ability)
            {
                case Ability.Turret:
                    return turrets.TryTrigger(GhostTurrets.Find(hit.collider)) ? Failure.None : Failure.Target;
                case Ability.Valve:
                    SteamValveHazard valve = GhostValves.Find(hit.collider);
                    if (valve == null)
                        return Failure.Target;
                    network.Broadcast(valves.Toggle(valve, epoch), false);
                    return Failure.None;
                case Ability.Carry:
                    if (message.Preset != 0)
                        return Failure.Target;
                    // Pickups count as facility items when the ghost or the hit point is inside. A
                    // new item resets the ghost's grip to the item's native grip before its first
                    // pose is published.
                    Packet taken = carry.Take(sender, hit.collider, epoch, state.InFacility || world.InFacility(hit.point), network.ServerTime);
                    if (taken == null)
                        return Failure.Target;
                    network.Broadcast(taken, false);
                    Item held = carry.HeldItemProperties(sender);
                    if (held != null)
                        state.Grip = GhostGrip.Native(held);
                    PublishCarriedItem(sender, state);
                    return Failure.None;
                case Ability.Wall:
                    string text;
                    // Text that fails normalization is refused.
                    if (!WallText.TryNormalize(message.Text, out text))
                        return Failure.Target;
                    network.Broadcast(walls.Write(sender, epoch, hit, text), false);
                    return Failure.None;
                default:
                    return Failure.Unavailable;
            }
        }

        private bool AimLamp(Vector3 eye, Vector3 direction, out Vector3 position)
        {
            return lamps.TryTarget(eye, direction, rules[Ability.Light].Range, GhostMotor.CollisionMask(round), out position);
        }

        /// <summary>
        /// Breakers are reachable only to 3 m even if the light range is longer.
        /// </summary>
        private AnimatedObjectTrigger AimBreaker(Vector3 eye, Vector3 direction)
        {
            return AbilityWorld.AimBreaker(round, eye, direction, Mathf.Min(3f, rules[Ability.Light].Range));
        }

        /// <summary>
        /// A breaker in reach is toggled directly with no effect packet. Otherwise the aimed lamp
        /// gets a flicker broadcast lasting LightSeconds on the server clock.
        /// </summary>
        private Failure UseElectrical(Vector3 eye, Vector3 direction)
        {
            AnimatedObjectTrigger breaker = AimBreaker(eye, direction);
            if (breaker != null)
            {
                AbilityWorld.ToggleBreaker(breaker);
                return Failure.None;
            }

            Vector3 lamp;
            if (!AimLamp(eye, direction, out lamp))
                return Failure.Target;

            network.Broadcast(new Packet
            {
                Type = Message.WorldEffect,
                Ability = Ability.Light,
                Round = epoch,
                Position = GhostWorld.PointOf(lamp),
                Until = network.ServerTime + rules.LightSeconds
            }, false);
            return Failure.None;
        }

        /// <summary>
        /// Passes a ghost through an entrance, at most once per 0.6 s. The pose number in Target
        /// must fit in a uint for the cast below. A held item is dropped 0.6 m toward the entrance
        /// point; when leaving the facility, keepInside keeps it inside.
        /// </summary>
        private Failure UseEntrance(ulong sender, GhostPeer state, Packet request, EntranceTeleport entrance, double now)
        {
            Packet passed;
            if (now < state.NextEntrance || request.Target > uint.MaxValue || !GhostEntrance.TryPass(state.Player, round, entrance, out passed))
                return Failure.Target;

            if (carry.HasItem(sender))
            {
                Vector3 drop = Vector3.MoveTowards(state.Position + state.Platform.Displacement, entrance.entrancePoint.position, 0.6f) + Vector3.up * 0.65f;
                ReleaseItem(sender, drop, Vector3.zero, !passed.Flag, false);
            }

            // Moves the record to the far side. Raising LastPose to the pose sent with this
            // request drops every pose from before the pass, and the new passage number does the
            // same for any that arrive later.
            state.NextEntrance = now + 0.6;
            state.InFacility = passed.Flag;
            state.Motion = GhostMotion.None;
            state.Position = state.SafeGround = GhostWorld.VectorOf(passed.Position);
            state.Platform.Track(state.Position);
            state.Heading = passed.Value;
            state.Updated = now;
            state.Movement.Reset(now);
            state.LastPose = Math.Max(state.LastPose, (uint)request.Target);
            passed.Round = epoch;
            passed.Number = state.Generation;
            passed.Passage = ++state.Passage;
            network.ToClient(sender, passed, false);
            PublishPresence(sender, state, false);
            PublishCarriedItem(sender, state);
            GhostEntrance.Animate(entrance);
            return Failure.None;
        }

        /// <summary>
        /// Logs only failed outcomes, in debug mode.
        /// </summary>
        private void Report(Packet message)
        {
            if (message.Failure != Failure.None)
                Debug(string.Format("{0} request ended with {1}.", message.Ability, message.Failure));
        }

        /// <summary>
        /// Shows a HUD tip at most once every 0.8 s; messages in between are dropped.
        /// </summary>
        private void Notify(string message)
        {
            if (Time.unscaledTimeAsDouble < nextNotice)
                return;

            nextNotice = Time.unscaledTimeAsDouble + 0.8;
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Ghost Mode", message, false, false, "LC_Tip1");
            Debug(message);
        }

        internal static bool BindingPressed(string binding)
        {
            return Binding(binding)?.wasPressedThisFrame ?? false;
        }

        /// <summary>
        /// Resolves a binding name: MouseLeft and MouseRight (any case), otherwise a Key name
        /// parsed ignoring case. Keys outside 1 to 105 or no keyboard give null, which
        /// BindingPressed treats as not pressed.
        /// </summary>
        private static ButtonControl Binding(string binding)
        {
            if (string.Equals(binding, "MouseLeft", StringComparison.OrdinalIgnoreCase))
                return Mouse.current?.leftButton;
            if (string.Equals(binding, "MouseRight", StringComparison.OrdinalIgnoreCase))
                return Mouse.current?.rightButton;

            Keyboard keyboard = Keyboard.current;
            Key key;
            if (keyboard == null || !Enum.TryParse(binding, true, out key) || (int)key <= 0 || (int)key >= 106)
                return null;
            return keyboard[key];
        }

        private static bool KeyHeld(Key key)
        {
            Keyboard keyboard = Keyboard.current;
            return keyboard != null && (int)key > 0 && (int)key < 106 && keyboard[key].isPressed;
        }

        /// <summary>
        /// Host record of one client's ghost, kept across generations within a round.
        /// </summary>
        private sealed class GhostPeer
        {
            /// <summary>
            /// Per-ghost energy and cooldowns, read when reporting results.
            /// </summary>
            public readonly GhostEnergy Energy;
            public PlayerControllerB Player;
            public bool Active;
            /// <summary>
            /// Generation, last accepted pose and action numbers, carry revision and passage
            /// revision; each comparison above relies on them only increasing within a generation.
            /// </summary>
            public uint Generation;
            public uint LastPose;
            public uint LastAction;
            public uint CarryPoseRevision;
            public uint Passage;
            /// <summary>
            /// Last accepted position, and last grounded non-pit point used for recovery.
            /// </summary>
            public Vector3 Position;
            public Vector3 SafeGround;
            public float Heading;
            public float Pitch;
            public Vector3 EyeOffset;
            public GhostGrip Grip;
            public GhostMotion Motion;
            public bool InFacility;
            /// <summary>
            /// Unscaled time of the last accepted pose or reset; Execute refuses actions when it is
            /// over 1.6 s old.
            /// </summary>
            public double Updated;
            public double NextEntrance;
            /// <summary>
            /// Server-clock reveal schedule: next reveal start, reveal end, next periodic resync.
            /// </summary>
            public double NextReveal;
            public double RevealUntil;
            public double NextRevealSync;
            public GhostVoiceWindow Voice;
            public bool AllowsVoice;
            public bool VoiceRelaying;
            public bool SpawnedFromPit;
            /// <summary>
            /// Tracks the platform under Position; Displacement is added to stored positions so a
            /// moving elevator carries the ghost.
            /// </summary>
            public GhostElevator.CabinAnchor Platform;
            /// <summary>
            /// Speed allowance that pose steps are checked against; reset after corrections,
            /// teleports and recovery.
            /// </summary>
            public readonly MotionAllowance Movement = new MotionAllowance(0d);

            public GhostPeer(GhostEnergy energy)
            {
                Energy = energy;
            }

            /// <summary>
            /// True only while the record is active and its player is still the spawned, dead
            /// player of this client id.
            /// </summary>
            public bool IsCurrent(ulong id)
            {
                return Active && Player != null && Player.IsSpawned && Player.isPlayerDead && Player.actualClientId == id;
            }
        }

        /// <summary>
        /// Target kinds returned by TargetInteraction; its checks, not the order of these values,
        /// set priority.
        /// </summary>
        private enum Interaction
        {
            None,
            Ladder,
            Door,
            Item,
            Breaker,
            Lamp,
            Valve,
            Turret
        }
    }
}
