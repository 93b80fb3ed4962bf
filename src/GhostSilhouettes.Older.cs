/*
 * Shows other dead players as local figures. Capture keeps an avatar for each living player, and
 * Apply turns packets keyed by Target into figures, dropping any whose Motion revision is not
 * newer. Tick eases each figure toward its latest reported position and heading and removes
 * figures that are stale, out of date or no longer valid. Clear drops figures and revisions, while
 * Reset also disposes the kept avatars.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ZendeRen
{
    /// <summary>
    /// Shows remote ghosts as local figures built from each dead player's captured
    /// avatar, smoothed toward the positions and headings they report.
    /// </summary>
    internal sealed class GhostSilhouettes
    {
        /// <summary>
        /// Seconds of unscaled time without an accepted packet before Tick removes a figure.
        /// </summary>
        private const double Timeout = 1.5;
        private readonly Dictionary<ulong, Figure> figures = new Dictionary<ulong, Figure>();
        /// <summary>
        /// Last accepted Motion per id. It survives Remove, so after a removal the id still rejects
        /// older packets until Clear.
        /// </summary>
        private readonly Dictionary<ulong, uint> revisions = new Dictionary<ulong, uint>();
        /// <summary>
        /// Collected during enumeration and removed afterwards, since the dictionary cannot change
        /// while it is being iterated.
        /// </summary>
        private readonly List<ulong> expired = new List<ulong>();
        private readonly Dictionary<PlayerControllerB, GhostAvatar> appearances =
            new Dictionary<PlayerControllerB, GhostAvatar>();

        /// <summary>
        /// Captures a living player's avatar so a figure can be built after death.
        /// </summary>
        public void Capture(PlayerControllerB player)
        {
            // Only living, controlled players are captured, so an avatar reflects how the player
            // looked before death.
            if (!player || player.isPlayerDead || !player.isPlayerControlled)
                return;
            GhostAvatar fresh = GhostAvatar.Capture(player);
            if (fresh == null)
                return;
            GhostAvatar stale;
            if (appearances.TryGetValue(player, out stale))
            {
                // Remove a figure built from the old avatar before disposing it.
                Remove(player.actualClientId);
                stale.Dispose();
            }
            appearances[player] = fresh;
        }

        public void Apply(Packet update, PlayerControllerB player)
        {
            uint latest;
            // Example: with latest at 7, packets with Motion 7 or 5 are dropped and 8 is accepted.
            if (revisions.TryGetValue(update.Target, out latest) &&
                update.Motion <= latest)
                return;
            // Recorded even for packets that only remove the figure.
            revisions[update.Target] = update.Motion;
            // A cleared Flag, or a player that is gone or alive, removes the figure.
            if (!update.Flag || !player || !player.isPlayerDead)
            {
                Remove(update.Target);
                return;
            }
            Vector3 position = GhostWorld.VectorOf(update.Position);
            // The sender's heading is the figure's yaw.
            Quaternion heading = Quaternion.Euler(0f, update.Value, 0f);
            Figure figure;
            // An existing figure built for another player under the same id is rebuilt.
            if (figures.TryGetValue(update.Target, out figure) &&
                figure.Player != player)
            {
                // The id now belongs to another player.
                Remove(update.Target);
                figure = null;
            }
            if (figure == null)
            {
                GhostAvatar avatar;
                // Without a retained avatar, capture one now.
                if (!appearances.TryGetValue(player, out avatar))
                {
                    // If capture fails, no figure is created, but the revision stays recorded.
                    avatar = GhostAvatar.Capture(player);
                    if (avatar == null)
                        return;
                    appearances[player] = avatar;
                }
                GameObject visual = new GameObject("DeadButEmployed ghost silhouette");
                visual.transform.SetPositionAndRotation(position, heading);
                // Attach returns the materials the figure owns and destroys together with its
                // visual.
                figure = new Figure(visual, player, avatar.Attach(visual.transform));
                figures.Add(update.Target, figure);
            }
            figure.Position = position;
            figure.Heading = heading;
            // LastSeen uses local unscaled time, while Until is compared with the server time
            // passed to Tick.
            figure.LastSeen = Time.unscaledTimeAsDouble;
            figure.Until = update.Until;
        }

        public void Tick(double serverTime)
        {
            double now = Time.unscaledTimeAsDouble;
            // Frame-rate independent smoothing: at 60 fps the blend is about 0.23 of the remaining
            // gap per frame.
            float blend = 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime);
            expired.Clear();
            foreach (KeyValuePair<ulong, Figure> entry in figures)
            {
                Figure figure = entry.Value;
                // An Until of 0 or less means no deadline, and an id now owned by a different
                // client also expires the figure.
                if (!figure.Visual || !figure.Player || !figure.Player.IsSpawned ||
                    !figure.Player.isPlayerDead ||
                    figure.Player.actualClientId != entry.Key ||
                    now - figure.LastSeen > Timeout ||
                    figure.Until > 0 && serverTime >= figure.Until)
                {
                    expired.Add(entry.Key);
                    continue;
                }
                Transform transform = figure.Visual.transform;
                // Snap across jumps of more than three units, otherwise smooth.
                transform.SetPositionAndRotation(
                    (transform.position - figure.Position).sqrMagnitude > 9f
                        ? figure.Position
                        : Vector3.Lerp(transform.position, figure.Position, blend),
                    Quaternion.Slerp(transform.rotation, figure.Heading, blend));
            }
            // Removed after the loop, because removing during enumeration would invalidate it.
            foreach (ulong id in expired)
                Remove(id);
        }

        // Removes every figure; retained avatars stay.
        public void Clear()
        {
            // Revisions are cleared too, so any Motion value is accepted again afterwards.
            foreach (Figure figure in figures.Values)
                figure.Destroy();
            figures.Clear();
            revisions.Clear();
            expired.Clear();
        }

        // Removes every figure and disposes the retained avatars.
        public void Reset()
        {
            // Figures are destroyed before their avatars are disposed.
            Clear();
            foreach (GhostAvatar avatar in appearances.Values)
                avatar.Dispose();
            appearances.Clear();
        }

        /// <summary>
        /// Unknown ids are ignored, so repeated removals do nothing.
        /// </summary>
        private void Remove(ulong id)
        {
            Figure figure;
            if (!figures.TryGetValue(id, out figure))
            {
                return;
            }
            figure.Destroy();
            figures.Remove(id);
        }

        private sealed class Figure
        {
            public readonly GameObject Visual;
            public readonly PlayerControllerB Player;
            /// <summary>
            /// Materials created for this figure by Attach, owned by it and destroyed in Destroy.
            /// </summary>
            private readonly Material[] materials;
            public Vector3 Position;
            public Quaternion Heading;
            public double LastSeen;
            public double Until;
            public Figure(GameObject visual, PlayerControllerB player, Material[] materials)
            {
                Visual = visual;
                Player = player;
                this.materials = materials;
            }

            /// <summary>
            /// Deactivates the visual first, because Object.Destroy only takes effect later in the
            /// frame.
            /// </summary>
            public void Destroy()
            {
                if (Visual)
                {
                    Visual.SetActive(false);
                    UnityEngine.Object.Destroy(Visual);
                }
                foreach (Material material in materials)
                    if (material)
                        UnityEngine.Object.Destroy(material);
            }

        }
    }
}
