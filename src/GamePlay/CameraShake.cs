using Core.Infrastructure.Foundation;
using PrimeTween;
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
            if (camera == null) return;

            ShakeSettings settings = type == CameraShakeType.SecretRoom
                ? new ShakeSettings(new Vector3(0.3f, 0.3f, 0f), 0.6f)
                : new ShakeSettings(new Vector3(0.05f, 0.05f, 0f), 0.15f);
            Tween.ShakeLocalPosition(camera.transform, settings);
        }
    }
}
