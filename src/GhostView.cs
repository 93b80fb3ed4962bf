/*
 * Switches the local dead player's view from the spectator camera to their own gameplay camera for
 * ghost play, then switches it back. The constructor records the cameras' tags, enabled state and
 * local pose, the audio listener's parent and pose, and the spectated player. Enter copies the
 * spectator's heading, removes its MainCamera tag, activates the gameplay camera and moves the
 * listener onto it. Look, Face and SetCrouched then drive yaw, pitch and height. Restore always
 * disposes the helpers, and only while the player is still dead does it put the recorded state
 * back.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace ZendeRen
{
    sealed class GhostView
    {
        readonly PlayerControllerB player;
        readonly StartOfRound round;
        readonly Camera camera;
        /// <summary>
        /// Uses the round's active camera unless that is already the gameplay camera, in which case
        /// it falls back to spectateCamera.
        /// </summary>
        readonly Camera spectator;
        readonly string cameraTag;
        readonly string spectatorTag;
        readonly bool cameraWasEnabled;
        readonly Vector3 cameraPosition;
        readonly Quaternion cameraRotation;
        readonly AudioListener listener;
        readonly Transform listenerParent;
        readonly Vector3 listenerPosition;
        readonly Quaternion listenerRotation;
        readonly PlayerControllerB spectatedPlayer;
        readonly GhostEnvironment environment;
        readonly GhostNightVision nightVision;
        readonly GhostPresentation presentation;
        /// <summary>
        /// Yaw is kept in 0 to 360 degrees and pitch in -80 to 80 degrees.
        /// </summary>
        float yaw;
        float pitch;

        public GhostView(PlayerControllerB player, StartOfRound round, bool illuminateInterior)
        {
            this.player = player;
            this.round = round;
            camera = player.gameplayCamera;
            spectator = round.activeCamera && round.activeCamera != camera ? round.activeCamera : round.spectateCamera;
            cameraTag = camera.tag;
            spectatorTag = spectator.tag;
            cameraWasEnabled = camera.enabled;
            cameraPosition = camera.transform.localPosition;
            cameraRotation = camera.transform.localRotation;
            spectatedPlayer = player.spectatedPlayerScript;
            environment = new GhostEnvironment(round);
            presentation = new GhostPresentation(camera);
            if (illuminateInterior)
            {
                // Night vision exists only when illuminateInterior is set. Later uses go through
                // null checks.
                nightVision = new GhostNightVision(camera);
            }
            listener = player.activeAudioListener;
            if (listener)
            {
                listenerParent = listener.transform.parent;
                listenerPosition = listener.transform.localPosition;
                listenerRotation = listener.transform.localRotation;
            }
        }

        public bool IsCurrent => round && camera && round.activeCamera == camera;
        public Quaternion Heading => Quaternion.Euler(0, yaw, 0);

        public void Enter()
        {
            yaw = spectator.transform.eulerAngles.y;
            // DeltaAngle maps eulerAngles.x from 0 to 360 into -180 to 180 before clamping: 350
            // becomes -10, and 270 becomes -90, clamped to -80.
            pitch = Mathf.Clamp(Mathf.DeltaAngle(0, spectator.transform.eulerAngles.x), -80, 80);
            player.spectatedPlayerScript = null;
            // Removing the tag keeps Camera.main from resolving to the spectator camera.
            if (spectator.CompareTag("MainCamera"))
            {
                spectator.tag = "Untagged";
            }
            // Restores the original local height, undoing any crouch offset.
            camera.transform.localPosition = cameraPosition;
            camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
            round.SwitchCamera(camera);
            // Hear the world from the ghost's camera.
            if (listener)
            {
                player.ChangeAudioListenerToObject(camera.gameObject);
            }
            UpdateEnvironment();
        }

        // Eases the camera down while crouched and back up when standing.
        public void SetCrouched(bool crouched)
        {
            // The drop is 0.48 units at 4 units per second, so the full move takes 0.12 s. It has
            // to be called every frame to finish.
            var target = cameraPosition - Vector3.up * (crouched ? 0.48f : 0);
            camera.transform.localPosition = Vector3.MoveTowards(camera.transform.localPosition, target, 4 * Time.deltaTime);
        }

        public void UpdateEnvironment()
        {
            // Only a gameplay camera that is actually rendering may light up.
            nightVision?.SetInside(IsCurrent && player.isInsideFactory);
            environment.Follow(player, camera);
            presentation.Tick();
        }

        public void HideSpectator()
        {
            presentation.HideSpectator();
        }

        public void FadePassage()
        {
            presentation.FadePassage();
        }

        public void PlayVoiceCue()
        {
            presentation.PlayVoiceCue();
        }

        public void Face(float heading)
        {
            // Repeat wraps the heading: -30 becomes 330 and 370 becomes 10.
            yaw = Mathf.Repeat(heading, 360);
            camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
        }

        // Keep the given heading but level the view.
        public void FaceEntrance(float heading)
        {
            pitch = 0;
            Face(heading);
        }

        public void Look(Vector2 input)
        {
            var look = IngamePlayerSettings.Instance;
            // With lookSensitivity 10, each input unit turns 0.08 degrees. Without a settings
            // instance the rate is 0.13.
            float sensitivity = look ? look.settings.lookSensitivity * 0.008f : 0.13f;
            float x = look && look.flipCamera ? -input.x : input.x;
            float y = look && look.settings.invertYAxis ? -input.y : input.y;
            yaw = Mathf.Repeat(yaw + x * sensitivity, 360);
            // Pitch subtracts the vertical input, so positive y tilts the view upward.
            pitch = Mathf.Clamp(pitch - y * sensitivity, -80, 80);
            camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
        }

        /// <summary>
        /// The helpers are disposed even when the player is no longer dead. Everything after that
        /// runs only when stillDead is true.
        /// </summary>
        public void Restore(bool stillDead)
        {
            presentation.Dispose();
            nightVision?.Dispose();
            environment.Restore();
            if (!stillDead)
            {
                return;
            }
            // The recorded spectated player is given back only if no one else is being spectated
            // and they are still alive.
            if (player && !player.spectatedPlayerScript && spectatedPlayer && !spectatedPlayer.isPlayerDead)
            {
                player.spectatedPlayerScript = spectatedPlayer;
            }
            // The listener is moved back only if it is still under the gameplay camera. It falls
            // back to the spectator transform, then to no parent.
            if (listener && camera && listener.transform.parent == camera.transform)
            {
                listener.transform.SetParent(listenerParent ? listenerParent : spectator ? spectator.transform : null, false);
                listener.transform.localPosition = listenerPosition;
                listener.transform.localRotation = listenerRotation;
            }
            if (camera)
            {
                camera.transform.localPosition = cameraPosition;
                camera.transform.localRotation = cameraRotation;
                // IsCurrent is read before the switch below, so a gameplay camera that is still
                // active ends up disabled.
                camera.enabled = !IsCurrent && cameraWasEnabled;
                camera.tag = cameraTag;
            }
            if (spectator)
            {
                if (round && round.activeCamera == camera)
                {
                    // Switches only if the gameplay camera is still the active one, leaving any
                    // camera chosen since untouched.
                    round.SwitchCamera(spectator);
                }
                spectator.tag = spectatorTag;
            }
            // Follow whoever the player is now spectating, if they are alive.
            var nowSpectated = player ? player.spectatedPlayerScript : null;
            if (nowSpectated && !nowSpectated.isPlayerDead)
            {
                environment.FollowSpectator(nowSpectated);
            }
        }
    }
}
