/*
 * Starts a PrimeTween local-position shake on the main camera rig: a large, long shake for a
 * secret room and a small, short one for every other type.
 */
using Core.Infrastructure.Foundation;
using PrimeTween;
using Unity.Cinemachine;
using UnityEngine;

namespace GamePlay
{
    public enum CameraShakeType
    {
        TileDestroyed,
        SecretRoom,
    }

    public static class CameraShake
    {
        public static void Shake(CameraShakeType type)
        {
            Camera camera = Camera.main;
            // Returns quietly when no camera is tagged main.
            if (camera == null) return;

            // Strength on x and y, then duration in seconds: 0.3 for 0.6 s versus 0.05 for 0.15 s.
            ShakeSettings settings = type == CameraShakeType.SecretRoom
                ? new ShakeSettings(new Vector3(0.3f, 0.3f, 0f), 0.6f)
                : new ShakeSettings(new Vector3(0.05f, 0.05f, 0f), 0.15f);
            // The brain puts the camera where the live virtual camera is each frame: shake that one.
            var live = camera.TryGetComponent(out CinemachineBrain brain) ? brain.ActiveVirtualCamera as CinemachineCamera : null;
            // Falls back to the camera's own transform when it has no brain or the active virtual
            // camera is not a CinemachineCamera.
            Tween.ShakeLocalPosition(live != null ? live.transform : camera.transform, settings);
        }
    }
}
