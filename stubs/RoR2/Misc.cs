// Stand-in for small game helpers: LayerIndex (the game's physics layers), Util's look rotation,
// and RoR2.Networking's namespace.
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public readonly int intVal;
        LayerIndex(int v) { intVal = v; }

        public LayerMask mask => (LayerMask)(intVal >= 0 ? 1 << intVal : 0);

        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex debris = new LayerIndex(13);
        public static readonly LayerIndex entityPrecise = new LayerIndex(22);
        public static readonly LayerIndex noCollision = new LayerIndex(24);
        public static readonly LayerIndex ui = new LayerIndex(5);

        /// <summary>The game's layer collision matrix: noCollision collides with nothing (queries still see it).</summary>
        public static void ApplyCollisionMatrix()
        {
            for (int i = 0; i < 32; i++) Physics.IgnoreLayerCollision(noCollision.intVal, i);
        }
    }

    public static class Util
    {
        /// <summary>A look rotation that tolerates a zero forward (identity then).</summary>
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }
    }
}

namespace RoR2.Networking
{
    /// <summary>The game's network session; here it only gives the namespace that the code imports.</summary>
    public static class NetworkManagerSystem { }
}
