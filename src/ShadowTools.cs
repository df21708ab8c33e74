/*
 * Builds the two throwable prefabs and the base behaviour they share. Each prefab starts as a
 * throwaway prototype carrying a NetworkIdentity plus its tool component, and is then cloned as a
 * networked prefab and registered in Plugin.NetworkPrefabs. At runtime the server calls Setup and
 * then spawns. The initial sync carries owner, start, direction and elapsed age, and each instance
 * then runs Begin once, Tick every frame and End when disabled.
 */
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod
{
    /// <summary>The two backflip throwables, a parachute and a flash bomb, each built as a
    /// networked prefab.</summary>
    public static class ShadowTools
    {
        public static GameObject ChutePrefab;
        public static GameObject FlashPrefab;

        public static void Build()
        {
            ChutePrefab = Make("TellanixShikamaruParachute", o => { o.AddComponent<KunaiParachute>(); });
            FlashPrefab = Make("TellanixShikamaruFlashBomb", o => { o.AddComponent<FlashBomb>(); });
        }

        /// <summary>
        /// The prototype only serves as a clone source. It is destroyed right after cloning, so
        /// only the clone p survives and is registered.
        /// </summary>
        private static GameObject Make(string name, System.Action<GameObject> add)
        {
            var proto = new GameObject(name);
            proto.AddComponent<NetworkIdentity>();
            add(proto);
            var p = PrefabAPI.InstantiateClone(proto, name, true);
            Object.DestroyImmediate(proto);
            Plugin.NetworkPrefabs.Add(p);
            return p;
        }
    }

    /// <summary>Networked throwable base: replicate the spawn struct, animate locally from t0.</summary>
    public abstract class ShadowTool : NetworkBehaviour
    {
        protected GameObject ownerObj;
        protected Vector3 from, dir;
        protected float t0;
        private bool ready, begun;

        public CharacterBody Owner => ownerObj ? ownerObj.GetComponent<CharacterBody>() : null;
        protected float Age => Time.time - t0;

        public void Setup(CharacterBody owner, Vector3 start, Vector3 direction)
        {
            ownerObj = owner.gameObject; from = start; dir = direction; t0 = Time.time; ready = true;
            Combat.Trace?.Invoke("TOOL " + name + " owner=" + owner.name);
        }

        // Replicate the spawn struct by hand.
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            if (!initial) { w.WritePackedUInt32(syncVarDirtyBits); return syncVarDirtyBits != 0u; }
            w.Write(ownerObj); w.Write(from); w.Write(dir); w.Write(Age);
            return true;
        }
        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            if (!initial) { r.ReadPackedUInt32(); return; }
            ownerObj = r.ReadGameObject(); from = r.ReadVector3(); dir = r.ReadVector3();
            // Rebuilding t0 from the sent age puts the client's clock in line with the server's. A
            // tool that was already flying when its copy arrived resumes mid-animation instead of
            // starting over.
            t0 = Time.time - r.ReadSingle();
            ready = true;
        }

        private void Update()
        {
            if (!ready) return;
            if (!begun) { begun = true; Begin(); }
            Tick();
            bool ownerGone = !ownerObj || !Owner || !Owner.healthComponent || !Owner.healthComponent.alive;
            // The 0.5 s grace keeps a new tool alive for a moment even if the owner check fails at
            // first. Only the server destroys across the network. A client destroys its own copy
            // only once it is two seconds past Life, as a fallback when the server's destroy has
            // not arrived by then.
            if (Age >= Life || (ownerGone && Age > 0.5f))
            {
                if (NetworkServer.active) NetworkServer.Destroy(gameObject);
                else if (Age > Life + 2f) Destroy(gameObject);
            }
        }
        /// <summary>
        /// End runs only after Begin, so a tool disabled before its first Update does not undo
        /// setup it never did.
        /// </summary>
        private void OnDisable() { if (begun) End(); }

        protected abstract void Begin();
        protected abstract void Tick();
        protected abstract void End();
        protected abstract float Life { get; }
    }
}
