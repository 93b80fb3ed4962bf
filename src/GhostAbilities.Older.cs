/*
 * Runs ghost mode for dead players on both the host and the clients. Tick tracks the round: any
 * change of round or active state clears all per-round state, and on the host it also raises a
 * nonzero epoch, snapshots the config rules and broadcasts the round status. Every packet carries
 * that epoch, and packets from another epoch are dropped. On a client, UpdateLocal registers a
 * ghost with a Toggle packet, waits for the host's GhostModeResult, then streams poses and turns
 * key presses into interaction requests. The host checks spawns, movement and aim in
 * ReceiveFromClient against per-sender GhostPeer records and its own world, then broadcasts world
 * effects, presence and voice windows for ReceiveFromHost to apply.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Object = UnityEngine.Object;

namespace ZendeRen
{
    /// <summary>
    /// One instance holds the host-side peer table and the local client state together, so a host
    /// who is also dead uses both halves. Dispose releases the network handler and the HUD.
    /// </summary>
    internal sealed class GhostAbilities : IDisposable
    {
        /// <summary>
        /// Largest height, in world units, that an action's eye position may sit above the ghost's
        /// tracked feet. Execute rejects anything higher as Failure.Position.
        /// </summary>
        private const float MaxEyeHeight = 2.8f;
        /// <summary>
        /// Server-time seconds. A ghost is first revealed to living players 3 s after spawning and
        /// then every 120 s after each reveal, and each reveal lasts 1.5 s.
        /// </summary>
        private const double RevealInterval = 120, FirstRevealDelay = 3, RevealLength = 1.5;
        /// <summary>
        /// Seconds a voice window stays open, counted from when UpdateTimedEffects grants it.
        /// </summary>
        private const double VoiceWindowLength = 4;
        private readonly ModConfig config;
        private readonly ManualLogSource log;
        private readonly NetworkHandler network;
        private readonly GhostController ghost;
        private readonly GhostHud hud = new GhostHud();
        private readonly WallMessages walls = new WallMessages();
        private readonly GhostCarry carry = new GhostCarry();
        private readonly GhostVoice voice = new GhostVoice();
        private readonly System.Random voiceRandom = new System.Random();
        private readonly GhostLampFlicker lamps = new GhostLampFlicker();
        private readonly GhostSilhouettes silhouettes = new GhostSilhouettes();
        private readonly WallWriting writer = new WallWriting();
        private readonly WallWheel wheel = new WallWheel();
        /// <summary>
        /// Host-side records keyed by client id. A record is created by the first packet from a
        /// dead player and removed only by ClearRound or Disconnected, so a retired peer keeps its
        /// generation and timers.
        /// </summary>
        private readonly Dictionary<ulong, GhostPeer> ghosts = new Dictionary<ulong, GhostPeer>();
        private StartOfRound round;
        /// <summary>
        /// Host snapshot of the config, taken when a round is advertised; clients get it from
        /// ConfigSync. UpdateLocal does nothing while it is null.
        /// </summary>
        private Balance rules;
        /// <summary>
        /// playing is this machine's own view of an active round; serverPlaying is the host's view,
        /// which clients copy from RoundStateSync; advertised means the host has already broadcast
        /// the current round.
        /// </summary>
        private bool playing, serverPlaying, allReady, advertised, localConfirmed;
        private bool correctionWasFromPit;
        /// <summary>
        /// epoch tags every packet with the host's round and is never 0 once advertised. generation
        /// numbers each local ghost registration. The sequence counters let the host drop poses and
        /// actions that arrive out of order.
        /// </summary>
        private uint epoch, generation, localGhost, poseSequence, actionSequence, presenceRevision;
        /// <summary>
        /// Position the host wants the local ghost moved to. It is applied once on the next
        /// confirmed UpdateLocal and then cleared.
        /// </summary>
        private Vector3? correction;
        private bool voiceKeyWasHeld;
        private byte preset;
        /// <summary>
        /// All four values are in local Time.unscaledTimeAsDouble. They throttle pose sends, tip
        /// notifications, registration retries and hint refreshes.
        /// </summary>
        private double nextPose, nextNotice, nextRegistration, nextHint;
        /// <summary>
        /// localVoiceUntil is in network server time, while feedbackUntil is in local unscaled
        /// time; each is compared only against its own clock.
        /// </summary>
        private double localVoiceUntil, feedbackUntil;
        private string feedback;
        /// <summary>
        /// Local time at which the host says pickup becomes ready. It feeds only the countdown in
        /// the pick-up hint.
        /// </summary>
        private double pickupReadyAt;
        /// <summary>
        /// Entrance-pass result from the host, applied to the local ghost on the next UpdateLocal.
        /// </summary>
        private Packet pendingEntrance;

        public GhostAbilities(ModConfig config, ManualLogSource log, GhostController ghost)
        {
            this.config = config;
            this.log = log;
            this.ghost = ghost;
            network = new NetworkHandler(this);
        }

        public bool LocalConfirmed => localConfirmed;
        /// <summary>
        /// True while either the custom wall editor or the preset wheel is open. This hides the
        /// hint HUD and blocks the voice key.
        /// </summary>
        public bool WallUiOpen => writer.Opened || wheel.Opened;

        public void CaptureAppearance(PlayerControllerB player)
        {
            // Appearance is captured only during an active round with the mod enabled.
            if (playing && config.Enabled) silhouettes.Capture(player);
        }

        /// <summary>
        /// Lamp flicker, carried items and voice effects advance on network.ServerTime, not frame
        /// time, so their timing follows the Until values that the host puts in its packets.
        /// </summary>
        public void UpdateLampLights()
        {
            var now = network.ServerTime;
            lamps.Tick(now);
            carry.Tick(now);
            voice.Tick(now);
        }

        public bool IsPresetKey(Key key)
        {
            return key == config.Preset.Value;
        }

        public void Tick()
        {
            network.Tick();
            var current = StartOfRound.Instance;
            // A round is active only after the ship has landed, outside the ship phase, with
            // someone alive and no new game loading.
            var activeRound = current && current.shipHasLanded && !current.inShipPhase
                && !current.allPlayersDead && !current.newGameIsLoading;
            // A new StartOfRound instance or a flip of the active flag wipes per-round state.
            // Clearing advertised makes the host open a new epoch below.
            if (round != current || activeRound != playing)
            {
                round = current;
                playing = activeRound;
                ClearRound();
                advertised = false;
            }

            if (network.Server)
            {
                if (!advertised)
                {
                    // The epoch skips 0 on wraparound, because clients ignore RoundStateSync with
                    // Round 0 and ResetSession uses 0 for no round.
                    epoch++;
                    if (epoch == 0) epoch++;
                    rules = config.Snapshot();
                    serverPlaying = playing;
                    allReady = network.AllReady;
                    advertised = true;
                    network.Broadcast(RoundStatus());
                }
                else if (allReady != network.AllReady)
                {
                    allReady = network.AllReady;
                    network.Broadcast(RoundStatus());
                }
                // Retire only marks a peer inactive and leaves it in the dictionary. Peers that
                // fail IsCurrent (respawned, or a changed client id) are retired each tick; the
                // rest run their reveal, voice and drop timers.
                foreach (var pair in ghosts)
                {
                    var state = pair.Value;
                    if (!state.IsCurrent(pair.Key)) Retire(pair.Key, state);
                    else UpdateTimedEffects(pair.Key, state);
                }
            }
            // Silhouettes are ticked for living players and for a ghost looking through its own
            // camera; for anyone else they are cleared.
            if (CanSeeGhosts() || LocalAlive()) silhouettes.Tick(network.ServerTime);
            else silhouettes.Clear();
            walls.Expire(network.ServerTime);
        }

        /// <summary>
        /// Runs each frame for the local player. The steps run in this order: registration, then
        /// pending correction or entrance, then pose, then UI and input. Every early return skips
        /// all later steps.
        /// </summary>
        public void UpdateLocal(PlayerControllerB player)
        {
            // When the ghost controller is not driving this player, ExitLocal closes the UI and,
            // if a ghost was registered, tells the host it left.
            if (!ghost.Controls(player)) { ExitLocal(); return; }
            var ru = config.Language.Value == "ru";
            // This needs the local and host rounds to be active, rules to be received and the host
            // to acknowledge. Otherwise the ghost is exited, so it registers again later under a
            // new generation.
            if (!playing || !serverPlaying || rules == null || !network.HostAcknowledged)
            {
                ExitLocal();
                if (ghost.CanUseInput(player))
                    ShowHint(ru ? "Подключение к хосту…" : "Waiting for a compatible host…");
                return;
            }
            if (localGhost == 0)
            {
                // A new ghost takes the next generation number (1 right after a round clear).
                // Zeroing both timers sends the registration and first pose at once.
                localGhost = ++generation;
                nextRegistration = 0; nextPose = 0;
            }
            var now = Time.unscaledTimeAsDouble;
            if (!localConfirmed && now >= nextRegistration)
            {
                // Registration is re-sent every 0.9 s until the host confirms it. Flag true asks
                // to enter, Ready is the voice opt-in, Position is the proposed spawn, and
                // Direction is the death position the host compares with its own.
                nextRegistration = now + 0.9;
                network.ToHost(new Packet
                { Type = Message.Toggle, Round = epoch, Flag = true, Ready = config.GhostVoice.Value,
                    Number = localGhost, Position = GhostWorld.PointOf(ghost.EntryPosition),
                    Direction = GhostWorld.PointOf(GhostMotor.DeathPosition(player)), Value = ghost.Heading });
            }
            // Until confirmed, only a status hint shows (or the latest failure feedback during its
            // 2 s), and no pose or action is sent.
            if (!localConfirmed)
            {
                if (ghost.CanUseInput(player))
                    ShowHint(now < feedbackUntil ? feedback : ru
                        ? "Хост проверяет появление призрака…"
                        : "Waiting for ghost spawn confirmation…");
                else hud.Hide();
                return;
            }
            if (correction.HasValue)
            {
                // The ghost snaps to the host's position, and zeroing nextPose makes the new
                // origin go back to the host on the same frame.
                ghost.SynchronizePosition(correction.Value, correctionWasFromPit);
                correction = null;
                nextPose = 0;
            }
            if (pendingEntrance != null)
            {
                // The host's teleport result is applied here; the pose that follows reports the
                // new place.
                ghost.PassEntrance(pendingEntrance);
                pendingEntrance = null;
                nextPose = 0;
            }
            var voiceHeld = VoiceHeld(player);
            // Poses go out PositionRate times per second; at 10 they are 0.1 s apart. A pose also
            // goes out at once when the voice key changes, so the host starts or stops the relay
            // promptly. Scheduled sends pass sequenced true, and key-change sends pass false.
            if (now >= nextPose || voiceHeld != voiceKeyWasHeld)
            {
                nextPose = now + 1d / config.PositionRate.Value;
                SendPose(player, voiceHeld == voiceKeyWasHeld);
                voiceKeyWasHeld = voiceHeld;
            }
            // With input unavailable, the wall UI closes and the HUD hides, but the pose above has
            // still been sent.
            if (!ghost.CanUseInput(player))
            {
                writer.Close(); wheel.Close();
                hud.Hide();
                return;
            }
            if (WallUiOpen)
            {
                hud.Hide();
            }
            else if (now >= nextHint)
            {
                // The hint is rebuilt at most every 0.1 s; Feedback and CooldownSync zero nextHint
                // to force an immediate rebuild.
                nextHint = now + 0.1;
                UpdateHint(player, ru, now);
            }
            // While the editor is open it takes all input. Finished text is sent as a Wall action
            // with the text in Text.
            if (writer.Opened)
            {
                if (writer.Tick(out var text)) SendAction(player, Ability.Wall, text);
                return;
            }
            if (wheel.Opened)
            {
                // The wheel changes preset by reference. Confirming sends a Wall action with empty
                // text, so the host uses the preset index.
                if (wheel.Tick(ref preset)) SendAction(player, Ability.Wall, string.Empty);
                return;
            }
            if (KeyPressed(config.Preset.Value))
            {
                // Cycles the preset index with wraparound; with 4 presets, index 3 goes back to 0.
                preset = (byte)((preset + 1) % WallMessages.Presets.Length);
                Notify("Wall message: " + WallMessages.Presets[preset]);
            }
            // No ability fires while the voice key is held.
            if (voiceHeld) return;
            // At most one action per frame, in priority order: use carried item (mode 2), throw
            // (mode 1), carry key (mode 0, pick up or drop), open wall UI, then interact on a
            // door, entrance or button, then lamp flicker.
            if (carry.CanUseItem(network.LocalId) && BindingPressed(config.ActivateCarriedItem.Value))
            {
                SendAction(player, Ability.Carry, string.Empty, 2);
            }
            else if (carry.HasItem(network.LocalId) && BindingPressed(config.ThrowCarriedItem.Value))
            {
                SendAction(player, Ability.Carry, string.Empty, 1);
            }
            else if (BindingPressed(config.Bindings[(byte)Ability.Carry].Value))
            {
                SendAction(player, Ability.Carry, string.Empty);
            }
            else if (Binding(config.Bindings[(byte)Ability.Wall].Value) is ButtonControl wallBinding
                && wallBinding.wasPressedThisFrame)
            {
                OpenWallUi(wallBinding);
            }
            else if (ghost.UsedLadderThisFrame) { }
            else if (player.playerActions != null
                && player.playerActions.Movement.Interact.WasPressedThisFrame()
                && AimDoor(player.gameplayCamera.transform.position,
                    player.gameplayCamera.transform.forward, out _, out _))
            {
                SendAction(player, Ability.Door, string.Empty);
            }
            else if (BindingPressed(config.Bindings[(byte)Ability.Light].Value))
            {
                SendAction(player, Ability.Light, string.Empty);
            }
        }

        /// <summary>
        /// The client hint and the host's Execute share this test. The ray within door range
        /// accepts an entrance, door, elevator button or ship button. If that fails,
        /// GhostEntrance.FindTarget is tried along the same ray. hit keeps the raycast result even
        /// on a false return, and UpdateHint uses it to find ladders.
        /// </summary>
        private bool AimDoor(Vector3 eye, Vector3 direction, out EntranceTeleport entrance, out RaycastHit hit)
        {
            var range = rules[Ability.Door].Range;
            entrance = null;
            if (AbilityWorld.Aim(round, eye, direction, range, out hit, true))
            {
                entrance = hit.collider.GetComponentInParent<EntranceTeleport>();
                if (entrance || AbilityWorld.FindDoor(hit.collider)
                    || GhostElevator.IsButton(hit.collider)
                    || GhostShipControls.IsButton(round, hit.collider))
                    return true;
            }
            entrance = GhostEntrance.FindTarget(round, eye, direction, range);
            return entrance;
        }

        private void UpdateHint(PlayerControllerB player, bool ru, double now)
        {
            // An ability is offered when the host enabled it and all players are compatible. Door
            // is the exception: it stays available without full compatibility unless the host
            // requires all.
            bool HasRule(Ability type) => rules[type].Enabled
                && (allReady || (!rules.RequireAll && type == Ability.Door));
            string KeyFor(Ability type) => GhostHud.BindingLabel(config.Bindings[(byte)type].Value);
            var camera = player.gameplayCamera.transform;
            var text = string.Empty;
            // Hint priority: door or entrance text, then a ladder within 3 units of the ray hit,
            // then pick-up. Carried-item controls are appended to whatever is shown, and the wall
            // hint appears only when nothing else did.
            if (AimDoor(camera.position, camera.forward, out var entrance, out var doorHit))
            {
                var door = entrance ? null : AbilityWorld.FindDoor(doorHit.collider);
                var key = GhostHud.InteractLabel(player);
                // A locked door is reported even when the Door ability is disabled.
                if (AbilityWorld.IsDoorLocked(door)) text = ru ? "Дверь заперта" : "Door locked";
                else if (HasRule(Ability.Door))
                    text = key + "  " + (entrance ? (ru ? "Пройти" : "Enter / exit")
                        : door != null ? (AbilityWorld.IsDoorOpen(door) ? (ru ? "Закрыть" : "Close")
                        : (ru ? "Открыть" : "Open")) : (ru ? "Использовать" : "Use"));
            }
            else if (doorHit.collider && doorHit.distance <= 3 && AbilityWorld.FindLadder(doorHit.collider))
                text = GhostHud.InteractLabel(player) + "  " + (ru ? "Лестница" : "Use ladder");
            else if (HasRule(Ability.Carry) && !carry.HasItem(network.LocalId)
                && AbilityWorld.Aim(round, camera.position, camera.forward, rules[Ability.Carry].Range,
                    out var itemHit, false) && GhostCarry.CanTake(itemHit.collider))
            {
                text = KeyFor(Ability.Carry) + "  " + (ru ? "Подобрать" : "Pick up");
                // The countdown rounds up; with pickup ready 2.3 s from now, the hint ends with "
                // (3s)".
                if (now < pickupReadyAt) text += $" ({Math.Ceiling(pickupReadyAt - now)}s)";
            }
            if (carry.HasItem(network.LocalId))
            {
                var remaining = carry.Remaining(network.LocalId, network.ServerTime);
                var action = KeyFor(Ability.Carry) + "  " + (ru ? "Бросить вниз" : "Drop")
                    + "    " + GhostHud.BindingLabel(config.ThrowCarriedItem.Value) + "  "
                    + (ru ? "Кинуть" : "Throw") + $"   {Mathf.CeilToInt((float)remaining)}s";
                if (carry.CanUseItem(network.LocalId))
                    action += "    " + GhostHud.BindingLabel(config.ActivateCarriedItem.Value)
                        + "  " + (ru ? "Использовать" : "Use item");
                // A carried-item line is added below a door or ladder hint rather than replacing
                // it.
                text = text.Length == 0 ? action : text + "\n" + action;
            }
            else if (text.Length == 0 && HasRule(Ability.Wall)
                && AbilityWorld.AimWall(round, camera.position, camera.forward,
                    rules[Ability.Wall].Range, out var wallHit))
            {
                text = KeyFor(Ability.Wall) + "  " + (ru ? "Надписи" : "Wall messages");
                if (rules.CustomWall) text += $"    {config.Custom.Value}+{KeyFor(Ability.Wall)}  "
                    + (ru ? "Свой текст" : "Custom text");
            }
            // When the host requires all players to be compatible and they are not, this message
            // replaces every other hint.
            if (!allReady && rules.RequireAll)
                text = ru ? "Ожидание совместимой версии у игроков" : "Waiting for compatible players";
            // Recent host feedback is appended below the hint for its 2 s.
            if (now < feedbackUntil && !string.IsNullOrEmpty(feedback))
                text = text.Length == 0 ? feedback : text + "\n" + feedback;
            ShowHint(text);
        }

        private void ShowHint(string text)
        {
            hud.Show(text, config.HudScale.Value, config.HudOpacity.Value, config.Language.Value == "ru");
        }

        private void OpenWallUi(ButtonControl button)
        {
            // Wall messages always need all players ready, unlike doors, matching the host's check
            // in UseAbility.
            if (!allReady || rules == null || !rules[Ability.Wall].Enabled)
            {
                Notify("Wall messages are unavailable in this lobby."); return;
            }
            // With the custom modifier set to LeftAlt, RightAlt is accepted too.
            bool custom = KeyHeld(config.Custom.Value)
                || (config.Custom.Value == Key.LeftAlt && KeyHeld(Key.RightAlt));
            if (custom)
            {
                // The host's CustomWall rule is checked here so the editor does not open for text
                // the host would reject.
                if (!rules.CustomWall) { Notify("Custom wall text is disabled by the host."); return; }
                if (!writer.Open()) Notify("The wall editor is unavailable.");
                return;
            }
            if (!wheel.Open(button, preset)) Notify("The wall message wheel is unavailable.");
        }

        private bool VoiceHeld(PlayerControllerB player)
        {
            // The voice key counts only inside a host-granted window on server time, with the
            // feature on, no wall UI open and input available.
            return config.GhostVoice.Value && localVoiceUntil > network.ServerTime
                && !WallUiOpen && ghost.CanUseInput(player) && KeyHeld(config.GhostVoiceKey.Value);
        }

        private void SendPose(PlayerControllerB player, bool sequenced = false)
        {
            // Motion is a per-ghost increasing sequence; the host drops any pose whose Motion is
            // not above the last one it accepted.
            network.ToHost(new Packet
            {
                Type = Message.GhostPositionUpdate, Round = epoch, Number = localGhost,
                Motion = ++poseSequence,
                Position = GhostWorld.PointOf(player.thisController.transform.position),
                Value = ghost.Heading, Flag = VoiceHeld(player)
            }, sequenced);
        }

        /// <summary>
        /// A fresh pose is sent first, and its sequence number goes in Target, so the host judges
        /// the action from an up-to-date position. Preset holds the wall preset index for Wall, and
        /// otherwise the carry mode: 0 pick up or drop, 1 throw, 2 use.
        /// </summary>
        private void SendAction(PlayerControllerB player, Ability ability, string text,
            byte requestMode = 0)
        {
            SendPose(player);
            var camera = player.gameplayCamera.transform;
            network.ToHost(new Packet
            {
                Type = Message.InteractionRequest, Round = epoch, Number = localGhost,
                Motion = ++actionSequence, Ability = ability, Target = poseSequence,
                Position = GhostWorld.PointOf(camera.position),
                Direction = GhostWorld.PointOf(camera.forward),
                Preset = ability == Ability.Wall ? preset : requestMode, Text = text
            });
        }

        /// <summary>
        /// Clears all local ghost state. The host is told only if a ghost existed; Flag left false
        /// with the old Number makes the host retire exactly that generation.
        /// </summary>
        public void ExitLocal()
        {
            writer.Close();
            wheel.Close();
            hud.Hide();
            var old = localGhost;
            // Voice and correction state are cleared here so a later ghost does not inherit a
            // window or position from this one.
            localGhost = 0; localConfirmed = false; correction = null; feedbackUntil = 0;
            localVoiceUntil = 0; voiceKeyWasHeld = false;
            pendingEntrance = null;
            if (old != 0)
            {
                silhouettes.Clear();
                network.ToHost(new Packet { Type = Message.Toggle, Round = epoch, Number = old });
            }
        }

        public void ReceiveFromClient(ulong sender, Packet message)
        {
            // Host only. Packets from another epoch, or from a sender with no spawned dead player,
            // are dropped.
            if (!network.Server || !playing || !config.Enabled || message.Round != epoch) return;
            var player = FindDeadPlayer(sender);
            if (!player) return;
            // The first packet from a dead player creates a peer with a fresh energy budget built
            // from the current rules.
            if (!ghosts.TryGetValue(sender, out var state))
            {
                state = new GhostPeer(new GhostEnergy(rules, Time.unscaledTimeAsDouble));
                ghosts.Add(sender, state);
            }
            switch (message.Type)
            {
                case Message.Toggle: UpdateMode(sender, player, state, message); break;
                case Message.GhostPositionUpdate: UpdatePose(sender, player, state, message); break;
                case Message.InteractionRequest: UseAbility(sender, state, message); break;
            }
        }

        public void ReceiveFromHost(Packet message)
        {
            switch (message.Type)
            {
                case Message.ConfigSync:
                    // The host keeps its own snapshot and ignores echoes of it.
                    if (!network.Server) rules = message.Balance;
                    break;
                case Message.RoundStateSync:
                    // Round 0 and older epochs are ignored, so late packets cannot rewind state. A
                    // newer epoch or a change in the host's play state clears the round first.
                    if (network.Server || message.Round == 0 || message.Round < epoch) break;
                    if (epoch != message.Round || serverPlaying != message.Flag) ClearRound();
                    epoch = message.Round; serverPlaying = message.Flag; allReady = message.Ready;
                    break;
                case Message.GhostStateSync:
                    // Living players apply reveals (Until > 0) while they last, or at once when
                    // the ghost went inactive. The local ghost applies per-viewer presence (Until
                    // 0) addressed to its own generation about other ghosts. Flag marks an active
                    // ghost, whose dead player is looked up for its appearance.
                    if (message.Round == epoch && message.Until > 0 && playing && serverPlaying
                        && LocalAlive() && (!message.Flag || message.Until > network.ServerTime))
                        silhouettes.Apply(message, message.Flag ? FindDeadPlayer(message.Target) : null);
                    else if (message.Round == epoch && message.Until == 0 && message.Number == localGhost
                        && message.Target != network.LocalId && CanSeeGhosts())
                        silhouettes.Apply(message, message.Flag ? FindDeadPlayer(message.Target) : null);
                    break;
                case Message.GhostVoiceWindow:
                    if (message.Round != epoch || !playing || !serverPlaying) break;
                    // Flag true is the private grant of a voice window to this client. Flag false
                    // is the host's relay of some ghost's voice, applied only by living players.
                    if (message.Flag && message.Target == network.LocalId && localGhost != 0
                        && config.GhostVoice.Value)
                    {
                        localVoiceUntil = message.Until;
                        Notify("Voice window open. Hold " + config.GhostVoiceKey.Value
                            + " and use your normal voice chat.");
                    }
                    else if (!message.Flag && LocalAlive()) voice.Apply(message);
                    break;
                case Message.GhostModeResult:
                    // Only the first result for the current generation counts; duplicates produced
                    // by re-sent registrations are ignored.
                    if (message.Round != epoch || localGhost == 0 || message.Number != localGhost
                        || localConfirmed) break;
                    localConfirmed = message.Flag;
                    if (localConfirmed)
                    {
                        correction = GhostWorld.VectorOf(message.Position);
                        // Ready carries the host's fromPit flag, which SynchronizePosition
                        // receives with the spawn point.
                        correctionWasFromPit = message.Ready;
                        nextPose = 0;
                    }
                    else
                    {
                        // After a rejection the next registration waits 1.5 s, and the reason
                        // shows as feedback.
                        nextRegistration = Time.unscaledTimeAsDouble + 1.5;
                        Feedback(config.Language.Value == "ru"
                            ? "Хост не нашёл безопасное место появления"
                            : "Host could not find a safe spawn");
                    }
                    break;
                case Message.GhostPositionCorrection:
                    if (message.Round != epoch || localGhost == 0 || message.Number != localGhost
                        || !localConfirmed) break;
                    correction = GhostWorld.VectorOf(message.Position);
                    correctionWasFromPit = false;
                    break;
                case Message.GhostEntrance:
                    if (message.Round != epoch || localGhost == 0 || message.Number != localGhost)
                        break;
                    // An entrance pass replaces any pending correction, since it sets a new
                    // position itself.
                    correction = null; pendingEntrance = message;
                    break;
                case Message.CooldownSync:
                    if (message.Round != epoch || message.Ability != Ability.Carry) break;
                    // The host's remaining seconds are moved onto the local clock, with negative
                    // values treated as 0.
                    pickupReadyAt = Time.unscaledTimeAsDouble + Math.Max(0, message.Value);
                    nextHint = 0;
                    break;
                case Message.CarryPose:
                    if (message.Round != epoch || !playing || !serverPlaying) break;
                    carry.Move(message);
                    break;
                case Message.InteractionResult:
                    if (message.Round == epoch) Report(message);
                    break;
                case Message.WorldEffect:
                    if (message.Round == epoch && playing && serverPlaying)
                    {
                        if (message.Ability == Ability.Wall)
                            walls.Show(message, network.ServerTime);
                        else if (message.Ability == Ability.Light)
                            lamps.Show(message, network.ServerTime);
                        else if (message.Ability == Ability.Carry)
                        {
                            // Only the acting ghost gets the carry notification; other peers just
                            // see the item.
                            var item = carry.Apply(message, network.ServerTime);
                            if (item != null && message.Actor == network.LocalId)
                                Notify("Carrying " + item + " for 10 seconds.");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Host side, for a newly synced peer: it sends the rules (or a fresh snapshot if none
        /// exists yet), then, once a round is advertised, the status and every live wall, lamp and
        /// carry effect.
        /// </summary>
        public void SyncPeer(ulong sender)
        {
            network.ToClient(sender, new Packet
            {
                Type = Message.ConfigSync, Round = epoch, Balance = rules ?? config.Snapshot()
            });
            if (!advertised) return;
            network.ToClient(sender, RoundStatus());
            foreach (var effect in walls.ActiveEffects()) network.ToClient(sender, effect);
            foreach (var lamp in lamps.ActiveEffects(network.ServerTime)) network.ToClient(sender, lamp);
            foreach (var item in carry.ActiveEffects()) network.ToClient(sender, item);
        }

        public void Disconnected(ulong sender)
        {
            // A leaving client's ghost is retired first, so its item drops and its presence is
            // withdrawn, before its record is removed.
            if (ghosts.TryGetValue(sender, out var state))
            {
                Retire(sender, state);
                ghosts.Remove(sender);
            }
        }

        public void ResetSession()
        {
            // epoch goes back to 0, so the next advertised round is 1 and clients accept any
            // nonzero epoch again.
            ClearRound(); epoch = 0; allReady = false; advertised = false; serverPlaying = false;
        }

        public void Dispose()
        {
            // The network handler is disposed before the state is reset, so no packets arrive
            // while the state is being cleared.
            network.Dispose();
            ResetSession();
            hud.Dispose();
        }

        public void Info(string message) => log.LogInfo(message);
        public void Debug(string message) { if (config.Debug.Value) log.LogDebug(message); }

        /// <summary>
        /// Round status packet: Flag is the host's play state and Ready is whether all players are
        /// compatible.
        /// </summary>
        private Packet RoundStatus()
        {
            return new Packet { Type = Message.RoundStateSync, Round = epoch, Flag = serverPlaying, Ready = allReady };
        }

        /// <summary>
        /// Clears all per-round state except the epoch, including every host peer. Resetting
        /// generation and the sequence counters means the next ghost registers as generation 1 with
        /// fresh counters.
        /// </summary>
        private void ClearRound()
        {
            hud.Hide();
            localConfirmed = false; correction = null; feedbackUntil = 0; ghosts.Clear(); walls.Clear();
            lamps.Clear(); carry.Clear(); pickupReadyAt = 0; voice.Clear();
            localVoiceUntil = 0; voiceKeyWasHeld = false;
            writer.Close(); wheel.Close(); silhouettes.Reset();
            localGhost = generation = poseSequence = actionSequence = presenceRevision = 0;
            pendingEntrance = null;
        }

        /// <summary>
        /// Matches only spawned, dead players with this client id. It is used both as the sender
        /// gate and to look up a ghost's appearance.
        /// </summary>
        private PlayerControllerB FindDeadPlayer(ulong sender)
        {
            if (!round || round.allPlayerScripts == null) return null;
            foreach (var player in round.allPlayerScripts)
                if (player && player.IsSpawned && player.isPlayerDead && player.actualClientId == sender)
                    return player;
            return null;
        }

        private static bool LocalAlive()
        {
            var manager = GameNetworkManager.Instance;
            var player = manager ? manager.localPlayerController : null;
            return player && player.isPlayerControlled && !player.isPlayerDead;
        }

        /// <summary>
        /// True only for a registered local ghost during an active host round, while the dead
        /// player's own gameplay camera is the round's active camera.
        /// </summary>
        private bool CanSeeGhosts()
        {
            if (localGhost == 0 || !playing || !serverPlaying || !round || !network.HostAcknowledged)
                return false;
            var manager = GameNetworkManager.Instance;
            var player = manager ? manager.localPlayerController : null;
            return player && player.isPlayerDead && player.gameplayCamera
                && round.activeCamera == player.gameplayCamera;
        }

        /// <summary>
        /// Flag false retires the ghost only when its Number matches the current generation. A
        /// lower or equal Number is a repeated registration: if it matches and the ghost is still
        /// current, the acceptance is re-sent so a lost result is repaired. Only a higher Number
        /// starts a new spawn check.
        /// </summary>
        private void UpdateMode(ulong sender, PlayerControllerB player, GhostPeer state, Packet message)
        {
            if (!message.Flag)
            {
                if (state.Generation == message.Number) Retire(sender, state);
                return;
            }
            if (message.Number <= state.Generation)
            {
                if (state.IsCurrent(sender) && message.Number == state.Generation)
                    ReplySpawn(sender, message.Number, true, state.Position, state.SpawnedFromPit);
                return;
            }
            var proposed = GhostWorld.VectorOf(message.Position);
            if (!AcceptSpawn(sender, player, proposed, GhostWorld.VectorOf(message.Direction),
                out var spawn, out var fromPit))
            {
                ReplySpawn(sender, message.Number, false, default, false);
                return;
            }
            // The new generation resets both sequence checks, so the client's counters must only
            // keep rising, which holds because ClearRound resets both sides together.
            state.Active = true; state.Player = player; state.Generation = message.Number;
            state.LastPose = state.LastAction = 0;
            state.Position = spawn; state.SpawnedFromPit = fromPit; state.Platform.Track(spawn);
            // Heading is wrapped into [0, 360); -30 becomes 330.
            state.Heading = Mathf.Repeat(message.Value, 360);
            state.Updated = Time.unscaledTimeAsDouble; state.AllowsVoice = message.Ready;
            // Reveal and voice timers are set only the first time for a peer, so re-entering ghost
            // mode does not restart them.
            if (state.NextReveal == 0) state.NextReveal = network.ServerTime + FirstRevealDelay;
            if (state.AllowsVoice && state.NextVoiceWindow == 0)
                state.NextVoiceWindow = NextVoiceTime(network.ServerTime);
            ReplySpawn(sender, message.Number, true, spawn, fromPit);
            SyncPickupCooldown(sender, state, Time.unscaledTimeAsDouble);
            PublishPresence(sender, state);
            // The new ghost is told about every other current ghost, while PublishPresence above
            // told those ghosts about it.
            foreach (var other in ghosts)
                if (other.Key != sender && other.Value.IsCurrent(other.Key))
                    SendPresence(sender, state.Generation, other.Key, other.Value);
        }

        private void ReplySpawn(ulong sender, uint number, bool accepted, Vector3 position, bool fromPit)
        {
            network.ToClient(sender, new Packet
            {
                Type = Message.GhostModeResult, Round = epoch, Number = number, Flag = accepted,
                Ready = fromPit, Position = GhostWorld.PointOf(position)
            });
        }

        /// <summary>
        /// For the host's own ghost, the controller's death cause and position are used; for remote
        /// ghosts, the game's recorded causeOfDeath and placeOfDeath are used.
        /// </summary>
        private bool AcceptSpawn(ulong sender, PlayerControllerB player, Vector3 proposed, Vector3 reportedDeath,
            out Vector3 spawn, out bool fromPit)
        {
            spawn = default; fromPit = false;
            var local = sender == network.LocalId;
            var cause = local ? ghost.DeathCause : player.causeOfDeath;
            var death = local ? GhostMotor.DeathPosition(player) : player.placeOfDeath;
            if (!local)
            {
                // Pit falls: a proposal within 1 unit of the main entrance is accepted as it is,
                // flagged fromPit.
                if (cause == CauseOfDeath.Gravity && GhostMotor.IsPit(reportedDeath)
                    && GhostEntrance.TryMainEntrance(player, round, out var entrance)
                    && (proposed - entrance).sqrMagnitude <= 1)
                {
                    spawn = entrance; fromPit = true; return true;
                }

                // The client's death position replaces the host's only if it is within 3 units
                // horizontally (squared 9) and 12 vertically. An offset of (2, 5, 2) gives 8 and
                // 5, so it is used.
                var adjustment = reportedDeath - death;
                if (adjustment.x * adjustment.x + adjustment.z * adjustment.z <= 9
                    && Mathf.Abs(adjustment.y) <= 12)
                    death = reportedDeath;
            }
            if (GhostMotor.TryResolveSpawn(player, round, death, cause, out spawn, out fromPit))
            {
                // The client's proposal is kept if it is within 1 unit (pit) or 3 units of the
                // host's spawn; otherwise the host's spawn is returned through ReplySpawn.
                if ((proposed - spawn).sqrMagnitude <= (fromPit ? 1 : 9)) spawn = proposed;
                else Debug($"Reconciled ghost spawn for {sender}: {proposed} -> {spawn}.");
                return true;
            }
            Debug($"Rejected ghost spawn for {sender}: {cause}, last death position {death}, " +
                $"reported {reportedDeath}, spawn {proposed}.");
            return false;
        }

        private void UpdatePose(ulong sender, PlayerControllerB player, GhostPeer state, Packet message)
        {
            // A pose is accepted only for the current ghost, same player and generation, with a
            // Motion above the last accepted one.
            if (!state.IsCurrent(sender) || state.Player != player
                || state.Generation != message.Number || message.Motion <= state.LastPose) return;
            var now = Time.unscaledTimeAsDouble;
            // elapsed is capped at 0.5 s. With movementSpeed 4.6, speed is 8.28, so after 0.25 s a
            // pose may move 0.8 + 2.07 = 2.87 units horizontally and 8.5 vertically.
            var elapsed = Mathf.Clamp((float)(now - state.Updated), 0, 0.5f);
            var proposed = GhostWorld.VectorOf(message.Position);
            // Movement is measured from the last accepted position plus any elevator cabin
            // displacement since then.
            var origin = state.Position + state.Platform.Displacement;
            var movement = proposed - origin;
            var speed = Balance.Clamp(player.movementSpeed, 1, 15, 4.6f) * 1.8f;
            var allowed = 0.8f + elapsed * speed;
            var horizontal = movement.x * movement.x + movement.z * movement.z;
            var vertical = Mathf.Abs(movement.y);
            // A linecast at 0.85 units up also rejects moves through level geometry.
            if (horizontal > allowed * allowed || vertical > 1 + elapsed * 30
                || Physics.Linecast(origin + Vector3.up * 0.85f,
                    proposed + Vector3.up * 0.85f, GhostMotor.CollisionMask(round),
                    QueryTriggerInteraction.Ignore))
            {
                // A correction goes out only once no pose has been accepted for over 0.7 s, and at
                // most every 0.8 s. Earlier rejections are simply dropped.
                if (now - state.Updated > 0.7 && now >= state.NextCorrection)
                {
                    state.NextCorrection = now + 0.8;
                    Debug($"Reconciled stale ghost position for {sender}: {proposed} -> {origin}.");
                    network.ToClient(sender, new Packet
                    {
                        Type = Message.GhostPositionCorrection, Round = epoch,
                        Number = state.Generation, Position = GhostWorld.PointOf(origin)
                    });
                }
                return;
            }
            state.Position = proposed;
            state.Platform.Track(proposed);
            state.Heading = Mathf.Repeat(message.Value, 360);
            state.LastPose = message.Motion; state.Updated = now;
            PublishPresence(sender, state, true);
            PublishCarriedItem(sender, state);
            var serverNow = network.ServerTime;
            // While a window is open and the pose says the key is held, the relay runs to
            // min(window end, now + 0.28); at now 100 with the window ending at 102, it runs to
            // 100.28. Each accepted pose extends it, and a single stop (0) follows.
            if (state.AllowsVoice && state.VoiceWindowUntil > serverNow && message.Flag)
                PublishVoice(sender, state, Math.Min(state.VoiceWindowUntil, serverNow + 0.28));
            else if (state.VoiceRelaying) PublishVoice(sender, state, 0);
        }

        /// <summary>
        /// Retiring drops any carried item, publishes the ghost as inactive, cancels a running
        /// reveal and window, and stops an active relay.
        /// </summary>
        private void Retire(ulong sender, GhostPeer state)
        {
            if (!state.Active) return;
            DropItem(sender, state);
            state.Active = false;
            PublishPresence(sender, state);
            state.RevealUntil = state.VoiceWindowUntil = 0;
            if (state.VoiceRelaying) PublishVoice(sender, state, 0);
        }

        /// <summary>
        /// Each call raises a shared revision so receivers can order updates. Living players get
        /// the broadcast only during a reveal; every other current ghost gets it always.
        /// </summary>
        private void PublishPresence(ulong subject, GhostPeer state, bool sequenced = false)
        {
            if (!network.Server) return;
            state.PresenceRevision = ++presenceRevision;
            if (state.RevealUntil > network.ServerTime)
                network.Broadcast(new Packet
                {
                    Type = Message.GhostStateSync, Round = epoch, Target = subject,
                    Motion = state.PresenceRevision, Position = GhostWorld.PointOf(state.Position),
                    Value = state.Heading, Flag = state.Active, Until = state.RevealUntil
                }, sequenced);
            foreach (var viewer in ghosts)
                if (viewer.Key != subject && viewer.Value.IsCurrent(viewer.Key))
                    SendPresence(viewer.Key, viewer.Value.Generation, subject, state, sequenced);
        }

        private void SendPresence(ulong viewer, uint viewerGeneration, ulong subject, GhostPeer state,
            bool sequenced = false)
        {
            network.ToClient(viewer, new Packet
            {
                Type = Message.GhostStateSync, Round = epoch, Number = viewerGeneration,
                Target = subject, Motion = state.PresenceRevision, Flag = state.Active,
                Position = GhostWorld.PointOf(state.Position), Value = state.Heading
            }, sequenced);
        }

        /// <summary>
        /// Host timers for one current ghost: forced item drop, periodic reveal, and voice windows
        /// for ghosts that opted in.
        /// </summary>
        private void UpdateTimedEffects(ulong subject, GhostPeer state)
        {
            var now = network.ServerTime;
            if (carry.ShouldDrop(subject, now)) DropItem(subject, state);
            if (now >= state.NextReveal)
            {
                state.NextReveal = now + RevealInterval;
                state.RevealUntil = now + RevealLength;
                PublishPresence(subject, state);
            }
            if (!state.AllowsVoice || now < state.NextVoiceWindow) return;
            state.NextVoiceWindow = NextVoiceTime(now);
            state.VoiceWindowUntil = now + VoiceWindowLength;
            network.ToClient(subject, new Packet
            {
                Type = Message.GhostVoiceWindow, Round = epoch, Target = subject,
                Flag = true, Until = state.VoiceWindowUntil
            });
        }

        /// <summary>
        /// The next window opens 90 to 150 s later; a random draw of 0.5 gives now + 120.
        /// </summary>
        private double NextVoiceTime(double now) => now + 90 + voiceRandom.NextDouble() * 60;

        private void PublishVoice(ulong subject, GhostPeer state, double until)
        {
            // VoiceRelaying records whether the last broadcast opened the relay, so callers send
            // exactly one stop.
            state.VoiceRelaying = until > 0;
            network.Broadcast(new Packet
            {
                Type = Message.GhostVoiceWindow, Round = epoch, Target = subject,
                Motion = ++presenceRevision, Position = GhostWorld.PointOf(state.Position), Until = until
            }, state.VoiceRelaying);
        }

        /// <summary>
        /// The item drops at the ghost's feet plus 0.65 units up, with no throw direction.
        /// </summary>
        private void DropItem(ulong subject, GhostPeer state)
        {
            ReleaseItem(subject, state, state.Position + state.Platform.Displacement + Vector3.up * 0.65f,
                Vector3.zero);
        }

        private bool ReleaseItem(ulong subject, GhostPeer state, Vector3 position, Vector3 direction)
        {
            // A null update means nothing was released, and then no cooldown starts.
            var update = carry.Release(subject, round, position, direction, network.ServerTime);
            if (update == null) return false;
            network.Broadcast(update);
            var now = Time.unscaledTimeAsDouble;
            // A successful release starts the pickup cooldown and tells the carrier how long it
            // lasts.
            state.Energy.StartCooldown(Ability.Carry, now);
            SyncPickupCooldown(subject, state, now);
            return true;
        }

        private void SyncPickupCooldown(ulong subject, GhostPeer state, double now)
        {
            network.ToClient(subject, new Packet
            {
                Type = Message.CooldownSync, Round = epoch, Ability = Ability.Carry,
                Value = state.Energy.Remaining(Ability.Carry, now)
            });
        }

        private void PublishCarriedItem(ulong subject, GhostPeer state)
        {
            if (!carry.HasItem(subject)) return;
            var update = carry.Move(subject, round, state.Position + state.Platform.Displacement,
                state.Heading, ++state.CarryPoseRevision);
            if (update != null) network.Broadcast(update, true);
        }

        /// <summary>
        /// Unknown abilities, another generation, and action numbers not above the last are dropped
        /// without reply. LastAction advances before validation, so a retry with the same number
        /// never runs twice.
        /// </summary>
        private void UseAbility(ulong sender, GhostPeer state, Packet message)
        {
            if (message.Ability != Ability.Door && message.Ability != Ability.Wall
                && message.Ability != Ability.Light && message.Ability != Ability.Carry
                || state.Generation != message.Number || message.Motion <= state.LastAction) return;
            state.LastAction = message.Motion;
            var now = Time.unscaledTimeAsDouble;
            // Same availability rule as the client's HasRule, but using the live AllReady value.
            var available = network.AllReady || (!rules.RequireAll && message.Ability == Ability.Door);
            var failure = !state.IsCurrent(sender) ? Failure.Position
                : !available ? Failure.Unavailable : Failure.None;
            var passage = false;
            if (failure == Failure.None)
                failure = Execute(sender, state, message, now, out passage);
            // Energy is committed only for successful non-passage actions. Passages (entrances,
            // elevator buttons, carried-item use, drop or throw) cost nothing and get no
            // InteractionResult when they succeed.
            if (failure == Failure.None && !passage) state.Energy.Commit(message.Ability, now);
            if (passage && failure == Failure.None) return;
            network.ToClient(sender, new Packet
            {
                Type = Message.InteractionResult, Round = epoch, Ability = message.Ability,
                Failure = failure, Value = failure == Failure.Cooldown
                    ? state.Energy.Remaining(message.Ability, now) : state.Energy.Value
            });
        }

        /// <summary>
        /// First checks that the reported eye is plausible: last pose within 1.6 s, eye 0.1 to 2.8
        /// units above the feet and within 1.8 horizontally, direction of length near 1, and a
        /// clear line from chest height to the eye.
        /// </summary>
        private Failure Execute(ulong sender, GhostPeer state, Packet message, double now, out bool passage)
        {
            passage = false;
            var eye = GhostWorld.VectorOf(message.Position);
            var direction = GhostWorld.VectorOf(message.Direction);
            var feet = state.Position + state.Platform.Displacement;
            var height = eye - feet;
            var horizontal = height; horizontal.y = 0;
            if (now - state.Updated > 1.6 || height.y < 0.1f || height.y > MaxEyeHeight
                || horizontal.sqrMagnitude > 1.8f * 1.8f
                || direction.sqrMagnitude < 0.9f || direction.sqrMagnitude > 1.1f
                || Physics.Linecast(feet + Vector3.up * 0.85f, eye, GhostMotor.CollisionMask(round),
                QueryTriggerInteraction.Ignore))
                return Failure.Position;
            var ability = message.Ability;
            var range = rules[ability].Range;
            direction.Normalize();
            if (ability == Ability.Door)
            {
                if (!AimDoor(eye, direction, out var entrance, out var hit)) return Failure.Target;
                // Entrances and elevator buttons are handled before the lock and energy checks, so
                // they never use cooldown.
                if (entrance) { passage = true; return UseEntrance(sender, state, message, entrance, now); }
                if (GhostElevator.IsButton(hit.collider))
                {
                    passage = true;
                    return GhostElevator.TryUse(hit.collider, feet) ? Failure.None : Failure.Target;
                }
                if (AbilityWorld.IsDoorLocked(AbilityWorld.FindDoor(hit.collider))) return Failure.Locked;
                var doorFailure = state.Energy.Check(ability, now);
                if (doorFailure != Failure.None) return doorFailure;
                return GhostShipControls.TryUse(round, hit.collider)
                    || AbilityWorld.ToggleDoor(hit.collider) ? Failure.None : Failure.Target;
            }
            if (ability == Ability.Carry && carry.HasItem(sender))
            {
                passage = true;
                // Carry modes when an item is held: 2 uses it, 1 throws it from the eye along the
                // aim, and 0 drops it at the feet. Any other value fails.
                if (message.Preset == 2)
                {
                    var used = carry.Use(sender, state.Player, round, eye, direction, network.ServerTime);
                    if (used == null) return Failure.Target;
                    network.Broadcast(used);
                    return Failure.None;
                }
                var drop = message.Preset == 1;
                if (message.Preset != 0 && !drop) return Failure.Target;
                return ReleaseItem(sender, state, drop ? eye : feet + Vector3.up * 0.65f,
                    drop ? direction : Vector3.zero) ? Failure.None : Failure.Target;
            }
            // Pick-up, lamp and wall pay the cooldown and energy check before they aim.
            var cooldownFailure = state.Energy.Check(ability, now);
            if (cooldownFailure != Failure.None) return cooldownFailure;
            if (ability == Ability.Light) return FlickerLamp(eye, direction);
            // Wall uses the wall-specific ray; pick-up uses the general ray with its last argument
            // false.
            if (!(ability == Ability.Wall
                ? AbilityWorld.AimWall(round, eye, direction, range, out var wall)
                : AbilityWorld.Aim(round, eye, direction, range, out wall, ability == Ability.Door)))
                return Failure.Target;
            if (ability == Ability.Carry)
            {
                if (message.Preset != 0) return Failure.Target;
                var update = carry.Take(sender, wall.collider, epoch, network.ServerTime);
                if (update == null) return Failure.Target;
                network.Broadcast(update);
                PublishCarriedItem(sender, state);
                return Failure.None;
            }
            // Empty text means the preset is used. Non-empty text needs CustomWall and must
            // normalize, or the action fails as Target.
            var custom = string.Empty;
            if (!string.IsNullOrEmpty(message.Text) && (!rules.CustomWall
                || !WallText.TryNormalize(message.Text, out custom))) return Failure.Target;
            // A failed TryWrite is reported as Limit, and the message lasts WallSeconds of server
            // time.
            if (!walls.TryWrite(sender, epoch, wall, message.Preset, custom,
                network.ServerTime + rules.WallSeconds, out var effect)) return Failure.Limit;
            network.Broadcast(effect);
            return Failure.None;
        }

        private Failure FlickerLamp(Vector3 eye, Vector3 direction)
        {
            // On success the lamp's source position is broadcast with an end time LightSeconds
            // ahead.
            if (!lamps.TryTarget(eye, direction, rules[Ability.Light].Range,
                round.collidersAndRoomMaskAndDefault, network.ServerTime, out var source))
                return Failure.Target;
            network.Broadcast(new Packet
            {
                Type = Message.WorldEffect, Ability = Ability.Light, Round = epoch,
                Position = GhostWorld.PointOf(source), Until = network.ServerTime + rules.LightSeconds
            });
            return Failure.None;
        }

        /// <summary>
        /// Entrance passes have their own 0.6 s cooldown. The teleport result goes only to the
        /// passing client; others learn of it through presence.
        /// </summary>
        private Failure UseEntrance(ulong sender, GhostPeer state, Packet request,
            EntranceTeleport entrance, double now)
        {
            if (now < state.NextEntrance || request.Target > uint.MaxValue
                || !GhostEntrance.TryPass(state.Player, round, entrance, out var result))
                return Failure.Target;
            state.NextEntrance = now + 0.6;
            state.Position = GhostWorld.VectorOf(result.Position);
            state.Platform.Track(state.Position);
            state.Heading = result.Value;
            state.Updated = now;
            // LastPose is raised to the pose sent with this request, so poses sent before the
            // teleport are dropped. The uint.MaxValue check above makes this cast lossless.
            state.LastPose = Math.Max(state.LastPose, (uint)request.Target);
            result.Round = epoch; result.Number = state.Generation;
            network.ToClient(sender, result);
            PublishPresence(sender, state);
            PublishCarriedItem(sender, state);
            GhostEntrance.Animate(entrance);
            return Failure.None;
        }

        /// <summary>
        /// Writes two outputs: short HUD feedback for some failures, shown for 2 s, and a tip
        /// notification for every outcome.
        /// </summary>
        private void Report(Packet message)
        {
            var ru = config.Language.Value == "ru";
            switch (message.Failure)
            {
                case Failure.Locked: Feedback(ru ? "Дверь заперта" : "Door locked"); break;
                case Failure.Position: Feedback(ru ? "Хост проверяет позицию" : "Host is checking your position"); break;
                case Failure.Cooldown: Feedback((ru ? "Готово через " : "Ready in ") + Mathf.CeilToInt(message.Value) + "s"); break;
                case Failure.Unavailable: Feedback(ru ? "Действие недоступно в этом лобби" : "Action unavailable in this lobby"); break;
                case Failure.Energy: Feedback(ru ? "Недостаточно энергии" : "Not enough energy"); break;
                case Failure.Target: Feedback(ru ? "Цель недоступна" : "Target unavailable"); break;
            }
            var type = message.Ability == Ability.Wall ? "Wall message"
                : message.Ability == Ability.Light ? "Lamp flicker"
                : message.Ability == Ability.Carry ? "Pick up" : "Door";
            switch (message.Failure)
            {
                case Failure.None: Notify($"{type} used. Energy: {Mathf.FloorToInt(message.Value)}."); break;
                case Failure.Cooldown: Notify($"{type} ready in {Mathf.CeilToInt(message.Value)}s."); break;
                case Failure.Energy: Notify("Not enough ghost energy."); break;
                case Failure.Locked: Notify(ru ? "Дверь заперта." : "Door locked."); break;
                case Failure.Position: Notify("Wait for the host to confirm your position, or re-enter Ghost Mode."); break;
                case Failure.Limit: Notify("Too many active wall messages."); break;
                case Failure.Unavailable: Notify($"{type} is unavailable in this lobby."); break;
                default: Notify("No valid target for " + type.ToLowerInvariant() + "."); break;
            }
        }

        private void Feedback(string message)
        {
            // Setting nextHint to 0 shows the new feedback on the next hint refresh.
            feedback = message; feedbackUntil = Time.unscaledTimeAsDouble + 2; nextHint = 0;
        }

        private void Notify(string message)
        {
            // Notifications less than 0.8 s apart are dropped, not queued; each shown one is also
            // logged at debug level.
            if (Time.unscaledTimeAsDouble < nextNotice) return;
            nextNotice = Time.unscaledTimeAsDouble + 0.8;
            if (HUDManager.Instance) HUDManager.Instance.DisplayTip("Ghost Mode", message, false, false, "LC_Tip1");
            Debug(message);
        }

        internal static bool BindingPressed(string binding)
        {
            return Binding(binding)?.wasPressedThisFrame == true;
        }

        /// <summary>
        /// MouseLeft and MouseRight match case-insensitively. Other names are parsed as Key, and
        /// only values strictly between Key.None and Key.OEM1 are looked up; anything else returns
        /// null.
        /// </summary>
        private static ButtonControl Binding(string binding)
        {
            if (string.Equals(binding, "MouseLeft", StringComparison.OrdinalIgnoreCase))
                return Mouse.current?.leftButton;
            if (string.Equals(binding, "MouseRight", StringComparison.OrdinalIgnoreCase))
                return Mouse.current?.rightButton;
            var keyboard = Keyboard.current;
            return keyboard != null && Enum.TryParse(binding, true, out Key key)
                && key > Key.None && key < Key.OEM1 ? keyboard[key] : null;
        }

        private static bool KeyHeld(Key key)
        {
            var keyboard = Keyboard.current;
            return keyboard != null && key > Key.None && key < Key.OEM1 && keyboard[key].isPressed;
        }

        private static bool KeyPressed(Key key)
        {
            var keyboard = Keyboard.current;
            return keyboard != null && key > Key.None && key < Key.OEM1 && keyboard[key].wasPressedThisFrame;
        }

        /// <summary>
        /// Host record for one client's ghost. Positions are feet positions relative to Platform,
        /// whose Displacement adds any elevator cabin movement since the last Track.
        /// </summary>
        private sealed class GhostPeer
        {
            public readonly GhostEnergy Energy;
            public PlayerControllerB Player;
            public bool Active;
            public uint Generation, LastPose, LastAction, PresenceRevision;
            public uint CarryPoseRevision;
            public Vector3 Position;
            public float Heading;
            public double Updated, NextEntrance, NextCorrection, NextReveal, RevealUntil, NextVoiceWindow;
            public double VoiceWindowUntil;
            public bool AllowsVoice, VoiceRelaying;
            public bool SpawnedFromPit;
            public GhostElevator.CabinAnchor Platform;

            public GhostPeer(GhostEnergy energy)
            {
                Energy = energy;
            }

            /// <summary>
            /// Current means active, with the same player still spawned, dead and holding this
            /// client id; a respawn or id change ends it.
            /// </summary>
            public bool IsCurrent(ulong id)
            {
                return Active && Player && Player.IsSpawned && Player.isPlayerDead
                    && Player.actualClientId == id;
            }
        }
    }
}
