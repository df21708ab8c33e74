// Stand-in for the game's catalogs (BodyCatalog, SurvivorCatalog, MasterCatalog, SkillCatalog,
// EffectCatalog, ItemCatalog, ViewablesCatalog, ColorCatalog): each is filled
// by ContentManager from the loaded content packs and indexes its entries in pack order.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum MasterIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        static readonly Dictionary<string, BodyIndex> byName = new Dictionary<string, BodyIndex>();

        internal static void SetBodyPrefabs(GameObject[] list)
        {
            prefabs = list;
            byName.Clear();
            for (int i = 0; i < list.Length; i++)
            {
                CharacterBody b = list[i].GetComponent<CharacterBody>();
                if (b) b.bodyIndex = (BodyIndex)i;
                byName[list[i].name] = (BodyIndex)i;
            }
        }

        public static GameObject GetBodyPrefab(BodyIndex i) => (int)i >= 0 && (int)i < prefabs.Length ? prefabs[(int)i] : null;

        /// <summary>The skill slots of a body: its prefab's GenericSkills in component order.</summary>
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex i)
        {
            GameObject p = GetBodyPrefab(i);
            return p ? p.GetComponents<GenericSkill>() : new GenericSkill[0];
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            if (bodyName == null) return BodyIndex.None;
            if (bodyName.EndsWith("(Clone)")) bodyName = bodyName.Substring(0, bodyName.Length - 7);
            return byName.TryGetValue(bodyName, out BodyIndex i) ? i : BodyIndex.None;
        }

        /// <summary>Finds a body prefab or an instance of one.</summary>
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            int at = Array.IndexOf(prefabs, bodyObject);
            if (at >= 0) return (BodyIndex)at;
            CharacterBody b = bodyObject.GetComponent<CharacterBody>();
            if (b && b.bodyIndex != BodyIndex.None) return b.bodyIndex;
            return FindBodyIndex(bodyObject.name);
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] defs = new SurvivorDef[0];

        internal static void SetSurvivorDefs(SurvivorDef[] list) { defs = list; }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;

        /// <summary>By the def's cachedName.</summary>
        public static SurvivorIndex FindSurvivorIndex(string name)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].cachedName == name) return (SurvivorIndex)i;
            return SurvivorIndex.None;
        }
    }

    public static class MasterCatalog
    {
        static GameObject[] prefabs = new GameObject[0];

        public static int masterCount => prefabs.Length;

        internal static void SetEntries(GameObject[] list) { prefabs = list; }

        public static GameObject GetMasterPrefab(MasterIndex i) => (int)i >= 0 && (int)i < prefabs.Length ? prefabs[(int)i] : null;

        public static MasterIndex FindMasterIndex(string name)
        {
            for (int i = 0; i < prefabs.Length; i++) if (prefabs[i].name == name) return (MasterIndex)i;
            return MasterIndex.None;
        }

        public static GameObject FindMasterPrefab(string name) => GetMasterPrefab(FindMasterIndex(name));
    }

    public static class SkillCatalog
    {
        static SkillDef[] defs = new SkillDef[0];

        internal static void SetSkillDefs(SkillDef[] d) { defs = d; }

        public static int FindSkillIndex(SkillDef d) => Array.IndexOf(defs, d);
    }

    public static class EntityStateCatalog
    {
        static Type[] types = new Type[0];
        static readonly Dictionary<Type, int> index = new Dictionary<Type, int>();

        internal static void SetStateTypes(Type[] list)
        {
            types = list;
            index.Clear();
            for (int i = 0; i < list.Length; i++) index[list[i]] = i;
        }

        /// <summary>The registered index of a state type, or -1 when no content pack registered it.</summary>
        public static int GetStateIndex(Type t) => t != null && index.TryGetValue(t, out int i) ? i : -1;
        public static Type GetStateType(int i) => i >= 0 && i < types.Length ? types[i] : null;
    }

    public static class ViewablesCatalog
    {
        // A node of the unlockables tree (kept as an object only).
        public class Node
        {
            /// <summary>
            /// The name and folder flag are dropped here, whereas the game's node keeps both.
            /// </summary>
            public Node(string name, bool isFolder) { }
        }
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { Tier1Item, Tier2Item, Tier3Item }

        public static Color32 GetColor(ColorIndex i)
        {
            switch (i)
            {
                case ColorIndex.Tier2Item: return new Color32(119, 255, 23, 255);
                case ColorIndex.Tier3Item: return new Color32(231, 84, 58, 255);
                default: return new Color32(255, 255, 255, 255);
            }
        }
    }
}
