// Stand-in for the collider Unity's GameObject.CreatePrimitive adds to a sphere. CreatePrimitive runs
// it after the render part's builder.
namespace UnityEngine
{
    public static class PhysicsPrimitives
    {
        public static void Build(GameObject go, PrimitiveType type) { go.AddComponent<SphereCollider>(); }
    }
}
