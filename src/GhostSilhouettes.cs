/*
 * Keeps a visible ghost figure for each dead player, keyed by client id and driven by incoming
 * packets. PrepareLivingPlayers runs at most once per second and captures a GhostAvatar appearance
 * for each living player whose appearance key has changed. Apply drops packets whose Motion
 * revision is not newer, then creates or reuses a Figure tied to the cached appearance. Tick
 * animates every figure each frame and drops stale ones. Clear hides the figures but keeps
 * appearances, while Reset also disposes the appearances.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace ZendeRen
{
    // Captures each living player's appearance so that, once dead, they can be shown as a ghost with the
    // same look every client already has locally.
    sealed class GhostSilhouettes
    {
        readonly ManualLogSource log;
        /// <summary>
        /// Keyed by the packet's Target, which Tick compares with the player's actualClientId.
        /// </summary>
        readonly Dictionary<ulong, Figure> figures = new();
        /// <summary>
        /// The highest Motion accepted per target. It outlives a removed figure, so older packets
        /// stay rejected until Clear.
        /// </summary>
        readonly Dictionary<ulong, uint> revisions = new();
        /// <summary>
        /// Scratch list reused by Tick so that removal happens after the dictionary has been
        /// enumerated.
        /// </summary>
        readonly List<ulong> expired = new();
        /// <summary>
        /// Appearances are owned here and disposed when replaced in Capture or on Reset.
        /// </summary>
        readonly Dictionary<PlayerControllerB, GhostAvatar> appearances = new();
        readonly Dictionary<PlayerControllerB, int> appearanceKeys = new();
        /// <summary>
        /// Unscaled time before which PrepareLivingPlayers does nothing.
        /// </summary>
        double nextPrepare;
        /// <summary>
        /// Seconds without a packet before Tick drops a figure.
        /// </summary>
        const double Timeout = 1.5;

        public GhostSilhouettes(ManualLogSource log)
        {
            this.log = log;
        }

        public void PrepareLivingPlayers(StartOfRound round)
        {
            if (!round || round.allPlayerScripts == null || Time.unscaledTimeAsDouble < nextPrepare)
            {
                return;
            }
            // The throttle is one second: a scan at 10.2 s blocks the next one until 11.2 s.
            nextPrepare = Time.unscaledTimeAsDouble + 1;

            // Capture as each living player's appearance becomes known, rather than waiting until their death.
            // Observers need this before the death packet arrives, and repeated captures are skipped unless the
            // visible state changes.
            foreach (var player in round.allPlayerScripts)
            {
                if (!player || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }
                var key = GhostAvatar.AppearanceKey(player);
                if (!appearanceKeys.TryGetValue(player, out var previous) || key != previous)
                {
                    Capture(player);
                }
            }
        }

        public void Capture(PlayerControllerB player)
        {
            if (!player || player.isPlayerDead || !player.isPlayerControlled)
            {
                return;
            }

            // A null result means the capture failed (the reason is logged as a warning), and any
            // earlier appearance is kept.
            var appearance = GhostAvatar.Capture(player, message => log.LogWarning(message));
            if (appearance == null)
            {
                return;
            }

            // The figure for this client id shares the appearance disposed just below, so it is
            // hidden and dropped first.
            Remove(player.actualClientId);
            if (appearances.TryGetValue(player, out var previous))
            {
                previous.Dispose();
            }
            appearances[player] = appearance;
            var key = GhostAvatar.AppearanceKey(player);
            // Logs only when the key differs from the last capture, so repeated captures of an
            // unchanged look stay quiet.
            if (!appearanceKeys.TryGetValue(player, out var previousKey) || key != previousKey)
            {
                log.LogInfo($"Prepared ghost appearance: {appearance.Description}.");
            }
            appearanceKeys[player] = key;
        }

        public void Apply(Packet update, PlayerControllerB player)
        {
            // Out-of-order or repeated packets are ignored: with 7 already seen, a Motion of 5 or
            // 7 is dropped and 8 is accepted.
            if (revisions.TryGetValue(update.Target, out var seen) && update.Motion <= seen)
            {
                return;
            }
            // The revision is recorded even when the packet ends up removing the figure.
            revisions[update.Target] = update.Motion;

            if (!update.Flag || !player || !player.isPlayerDead)
            {
                Remove(update.Target);
                return;
            }
            // Never reuse a figure across different players: after a reconnect the target id may belong to
            // a different player object.
            if (figures.TryGetValue(update.Target, out var figure) && figure.Player != player)
            {
                Remove(update.Target);
                figure = null;
            }
            if (figure == null)
            {
                // Capture refuses dead players, so a player with no cached appearance is captured
                // directly here as a fallback. That path does not record an appearance key.
                if (!appearances.TryGetValue(player, out var look))
                {
                    look = GhostAvatar.Capture(player, message => log.LogWarning(message));
                    if (look == null)
                    {
                        // Without an appearance no figure is made. This revision is already
                        // recorded, so only a newer packet tries again.
                        return;
                    }
                    appearances[player] = look;
                }
                figure = new Figure(look, player);
                figures.Add(update.Target, figure);
            }

            // Tick reads this stored packet every frame. LastSeen feeds the Timeout check.
            figure.Update = update;
            figure.LastSeen = Time.unscaledTimeAsDouble;
        }

        public void Tick(double serverTime)
        {
            double now = Time.unscaledTimeAsDouble;
            // Frame-rate-independent smoothing factor. At 60 fps the frame time is about 0.0167 s,
            // exp(-0.267) ≈ 0.766 and the blend is about 0.23. At 30 fps the blend is about 0.41.
            float blend = 1 - Mathf.Exp(-16 * Time.unscaledDeltaTime);
            expired.Clear();
            foreach (var entry in figures)
            {
                var figure = entry.Value;
                var packet = figure.Update;
                // Drop figures whose player is gone, alive again, reassigned or no longer updated.
                if (!figure.Player || !figure.Player.IsSpawned || !figure.Player.isPlayerDead
                    || figure.Player.actualClientId != entry.Key || now - figure.LastSeen > Timeout
                    || packet.Until <= serverTime)
                {
                    // For example, a last packet at 20.0 s and now = 21.6 s gives 1.6 > Timeout,
                    // so the figure is dropped. It also goes once the packet's Until is at or
                    // before serverTime.
                    expired.Add(entry.Key);
                    continue;
                }

                // The packet's Value is used as the yaw in degrees and Progress as the GhostMotion
                // state.
                figure.Avatar.Animate(GhostWorld.VectorOf(packet.Position), Quaternion.Euler(0, packet.Value, 0),
                    (GhostMotion)packet.Progress, packet.Pitch, packet.Ready, blend);
            }

            foreach (var id in expired)
            {
                Remove(id);
            }
        }

        /// <summary>
        /// Appearances and keys survive, so captured looks are reused. Revisions are reset so that
        /// low Motion values are accepted again.
        /// </summary>
        public void Clear()
        {
            foreach (var figure in figures.Values)
            {
                figure.Avatar.Hide();
            }
            figures.Clear();
            revisions.Clear();
            expired.Clear();
        }

        /// <summary>
        /// Setting nextPrepare to zero lets the next PrepareLivingPlayers call scan straight away.
        /// </summary>
        public void Reset()
        {
            Clear();
            foreach (var appearance in appearances.Values)
            {
                appearance.Dispose();
            }
            appearances.Clear();
            appearanceKeys.Clear();
            nextPrepare = 0;
        }

        /// <summary>
        /// An unknown id does nothing.
        /// </summary>
        void Remove(ulong id)
        {
            if (!figures.TryGetValue(id, out var figure))
            {
                return;
            }

            figure.Avatar.Hide();
            figures.Remove(id);
        }

        /// <summary>
        /// One shown ghost. Apply rewrites Update and LastSeen, and Tick reads them.
        /// </summary>
        sealed class Figure
        {
            public readonly GhostAvatar Avatar;
            public readonly PlayerControllerB Player;
            public Packet Update;
            public double LastSeen;

            public Figure(GhostAvatar avatar, PlayerControllerB player)
            {
                Avatar = avatar;
                Player = player;
            }
        }
    }
}
