// Stand-in helpers for the game's RoR2.Util authority and roll checks, used by the actor stand-ins
// (RoR2.Util itself is game-world's).
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class ActorUtil
    {
        // One process: the server has authority over everything it runs; an object with a network
        // identity has it once the identity says so (or while it is not spawned yet).
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (!gameObject) return false;
            NetworkIdentity id = gameObject.GetComponent<NetworkIdentity>();
            if (!id || id.netId.IsEmpty()) return true;
            return id.hasAuthority || NetworkServer.active;
        }

        // A percent chance (0-100) on the seeded random.
        public static bool CheckRoll(float percentChance, CharacterMaster master = null)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            return Random.Range(0f, 100f) < percentChance;
        }
    }
}
