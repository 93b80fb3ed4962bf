using GameNetcodeStuff;
using UnityEngine;

namespace ZendeRen
{
    /// <summary>
    /// The ghost's own view: the player's gameplay camera turned by the ghost's yaw and
    /// pitch. Restoring returns the previous camera, tags and audio listener while the
    /// player is still dead.
    /// </summary>
    internal sealed class GhostView
    {
        private readonly PlayerControllerB player;
        private readonly StartOfRound round;
        private readonly Camera camera;
        private readonly Camera spectator;
        private readonly string cameraTag;
        private readonly string spectatorTag;
        private readonly bool cameraWasEnabled;
        private readonly Vector3 cameraPosition;
        private readonly Quaternion cameraRotation;
        private readonly AudioListener listener;
        private readonly Transform listenerParent;
        private readonly Vector3 listenerPosition;
        private readonly Quaternion listenerRotation;
        private readonly PlayerControllerB spectatedPlayer;
        private readonly GhostEnvironment environment;
        private float yaw;
        private float pitch;

        public GhostView(PlayerControllerB player, StartOfRound round)
        {
            this.player = player;
            this.round = round;
            camera = player.gameplayCamera;
            // Uses the active camera unless it is already the gameplay camera. In that case it
            // uses the spectate camera.
            spectator = round.activeCamera && round.activeCamera != camera
                ? round.activeCamera : round.spectateCamera;
            // Tags, enabled state, local pose and the spectated player are saved for Restore.
            cameraTag = camera.tag;
            spectatorTag = spectator.tag;
            cameraWasEnabled = camera.enabled;
            cameraPosition = camera.transform.localPosition;
            cameraRotation = camera.transform.localRotation;
            spectatedPlayer = player.spectatedPlayerScript;
            environment = new GhostEnvironment(round);
            listener = player.activeAudioListener;
            if (listener)
            {
                listenerParent = listener.transform.parent;
                listenerPosition = listener.transform.localPosition;
                listenerRotation = listener.transform.localRotation;
            }
        }

        public bool IsCurrent
        {
            get { return round && camera && round.activeCamera == camera; }
        }

        public Quaternion Heading
        {
            get { return Quaternion.Euler(0f, yaw, 0f); }
        }

        public void Enter()
        {
            // The active spectator (or ship camera) faces its own direction; inherit that
            // rather than snapping to a fixed north.
            yaw = spectator.transform.eulerAngles.y;
            // DeltaAngle maps 0..360 to -180..180. For example, 350 becomes -10 before the ±80
            // clamp.
            pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, spectator.transform.eulerAngles.x), -80f, 80f);
            // The ghost must not be pinned to whoever its body followed.
            player.spectatedPlayerScript = null;
            // At most one scene camera may carry MainCamera. Step the current holder down
            // before switching to the ghost's camera.
            if (spectator.CompareTag("MainCamera"))
                spectator.tag = "Untagged";
            // Reset the camera to its original local position and apply the ghost's rotation.
            camera.transform.localPosition = cameraPosition;
            // World rotation with no roll, so the view stays level whatever the body's parent is
            // doing.
            camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            // Switched only after the old holder has lost its MainCamera tag.
            round.SwitchCamera(camera);
            // Move the audio listener to the ghost's camera.
            if (listener)
                player.ChangeAudioListenerToObject(camera.gameObject);
            UpdateEnvironment();
        }

        public void UpdateEnvironment()
        {
            environment.Follow(player, camera);
        }

        /// <summary>
        /// Sets the body to a specific heading, keeping the current pitch, so the
        /// camera and the locomotion always agree on which way is forward.
        /// </summary>
        public void Face(float heading)
        {
            // Keeps yaw in 0..360. For example, -30 becomes 330.
            yaw = Mathf.Repeat(heading, 360f);
            camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        /// <summary>
        /// Turns the ghost camera with the game's look sensitivity, flip-camera and
        /// invert-Y settings, clamping pitch to -80..80 degrees.
        /// </summary>
        public void Look(Vector2 input)
        {
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            // With a sensitivity setting of 10, the scale is 0.08 degrees per input unit. Without
            // settings the scale is 0.13.
            float sensitivity = settings ? settings.settings.lookSensitivity * 0.008f : 0.13f;
            float turn = settings && settings.flipCamera ? -input.x : input.x;
            float tilt = settings && settings.settings.invertYAxis ? -input.y : input.y;
            yaw = Mathf.Repeat(yaw + turn * sensitivity, 360f);
            // Positive input lowers the pitch, and a lower pitch looks up.
            pitch = Mathf.Clamp(pitch - tilt * sensitivity, -80f, 80f);
            camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        public void Restore(bool stillDead)
        {
            // The environment is always restored. Camera, tags and listener are handed back only
            // to a player who is still dead.
            environment.Restore();
            if (!stillDead)
                return;
            // Re-pins the earlier target only if nothing else was chosen meanwhile and that player
            // is still alive.
            if (player && !player.spectatedPlayerScript &&
                spectatedPlayer && !spectatedPlayer.isPlayerDead)
                player.spectatedPlayerScript = spectatedPlayer;
            // The listener is moved back only if it is still on the ghost camera.
            if (listener && camera && listener.transform.parent == camera.transform)
            {
                listener.transform.SetParent(
                    listenerParent ? listenerParent
                        : spectator ? spectator.transform : null, false);
                listener.transform.localPosition = listenerPosition;
                listener.transform.localRotation = listenerRotation;
            }
            if (camera)
            {
                camera.transform.localPosition = cameraPosition;
                camera.transform.localRotation = cameraRotation;
                // Evaluated before the switch below. While the ghost camera is still active it is
                // left disabled.
                camera.enabled = !IsCurrent && cameraWasEnabled;
                camera.tag = cameraTag;
            }
            if (spectator)
            {
                if (round && round.activeCamera == camera)
                    round.SwitchCamera(spectator);
                // The tag goes back after the switch, so MainCamera is never on two cameras at
                // once.
                spectator.tag = spectatorTag;
            }
            // Follow the audio environment of a living spectated player again.
            PlayerControllerB followed = player ? player.spectatedPlayerScript : null;
            if (followed && !followed.isPlayerDead)
                environment.FollowSpectator(followed);
        }
    }
}
