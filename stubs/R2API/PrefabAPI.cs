// Stand-in for R2API's PrefabAPI: a renamed copy of a prefab that stays a prefab (inactive in the
// hierarchy, its components not running).
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        /// <summary>Prefabs registered for the network, handed to ClientScene when content loads.</summary>
        public static IReadOnlyList<GameObject> NetworkPrefabs => networkPrefabs;

        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            // Cloned straight under the prefab holder, so no Awake runs on the copy.
            GameObject clone = Object.Instantiate(g, RoR2.LegacyResourcesAPI.PrefabHolder);
            clone.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }

        public static void RegisterNetworkPrefab(GameObject g)
        {
            if (g && !networkPrefabs.Contains(g)) networkPrefabs.Add(g);
        }
    }
}
