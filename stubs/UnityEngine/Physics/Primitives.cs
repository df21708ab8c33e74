// Stand-in for the colliders Unity's GameObject.CreatePrimitive adds: sphere, capsule (also for the
// cylinder), box for the cube, mesh collider for plane and quad. The host hooks it in with
// `Host.BuildPrimitive += PhysicsPrimitives.Build;` after the render part's builder.
namespace UnityEngine
{
    public static class PhysicsPrimitives
    {
        public static void Build(GameObject go, PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default:
                    var f = go.GetComponent<MeshFilter>();
                    go.AddComponent<MeshCollider>().sharedMesh = f && f.sharedMesh ? f.sharedMesh : RenderPrimitives.MeshFor(type);
                    break;
            }
        }
    }
}
