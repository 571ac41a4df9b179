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
}
