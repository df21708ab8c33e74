// Stand-in for MonoMod's generated On.RoR2 hooks on the camera types: a static event per method;
// the stand-in method runs the chain (newest hook outermost, the last orig calls the real body).
using System.Collections.Generic;
using UnityEngine;

namespace On.RoR2
{
    public static class CameraTargetParams
    {
        public delegate void orig_Update(global::RoR2.CameraTargetParams self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.CameraTargetParams self);

        static readonly List<hook_Update> updateHooks = new List<hook_Update>();

        public static event hook_Update Update
        {
            add { if (value != null) updateHooks.Add(value); }
            remove { updateHooks.Remove(value); }
        }

        /// <summary>
        /// MonoMod's hook detours the method itself, so every call runs the hooks. Here the chain
        /// runs only through RunUpdate, given the body that ends it, and RunRaycast works the same
        /// way.
        /// </summary>
        internal static void RunUpdate(global::RoR2.CameraTargetParams self, orig_Update body)
        {
            hook_Update[] chain = updateHooks.ToArray();
            Call(chain, chain.Length - 1, body, self);
        }

        static void Call(hook_Update[] chain, int i, orig_Update body, global::RoR2.CameraTargetParams self)
        {
            if (i < 0) body(self);
            else chain[i](s => Call(chain, i - 1, body, s), self);
        }
    }

    public static class CameraRigController
    {
        public delegate float orig_Raycast(global::RoR2.CameraRigController self, Ray ray, float maxDistance, float wallCushion);
        public delegate float hook_Raycast(orig_Raycast orig, global::RoR2.CameraRigController self, Ray ray, float maxDistance, float wallCushion);

        static readonly List<hook_Raycast> raycastHooks = new List<hook_Raycast>();

        public static event hook_Raycast Raycast
        {
            add { if (value != null) raycastHooks.Add(value); }
            remove { raycastHooks.Remove(value); }
        }

        internal static float RunRaycast(global::RoR2.CameraRigController self, Ray ray, float maxDistance, float wallCushion, orig_Raycast body)
        {
            hook_Raycast[] chain = raycastHooks.ToArray();
            return Call(chain, chain.Length - 1, body, self, ray, maxDistance, wallCushion);
        }

        static float Call(hook_Raycast[] chain, int i, orig_Raycast body, global::RoR2.CameraRigController self, Ray ray, float max, float cushion)
        {
            if (i < 0) return body(self, ray, max, cushion);
            return chain[i]((s, r, m, c) => Call(chain, i - 1, body, s, r, m, c), self, ray, max, cushion);
        }
    }
}
