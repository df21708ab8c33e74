// Stand-in for the game's RoR2.BuffDef, BuffIndex and BuffCatalog: buff definitions and the
// catalog that numbers them (filled from the content packs by the host).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex
    {
        None = -1
    }

    public class BuffDef : ScriptableObject
    {
        [System.NonSerialized] public BuffIndex buffIndex = BuffIndex.None;
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
    }

    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs = new BuffDef[0];
        private static readonly Dictionary<string, BuffIndex> byName = new Dictionary<string, BuffIndex>();

        // Numbers the definitions in array order.
        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            foreach (BuffDef d in buffDefs) if (d) d.buffIndex = BuffIndex.None;
            buffDefs = (BuffDef[])(newBuffDefs ?? new BuffDef[0]).Clone();
            byName.Clear();
            for (int i = 0; i < buffDefs.Length; i++)
            {
                if (!buffDefs[i]) continue;
                buffDefs[i].buffIndex = (BuffIndex)i;
                if (buffDefs[i].name != null) byName[buffDefs[i].name] = (BuffIndex)i;
            }
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            int i = (int)buffIndex;
            return i >= 0 && i < buffDefs.Length ? buffDefs[i] : null;
        }

        public static BuffIndex FindBuffIndex(string buffName)
        {
            BuffIndex i;
            return buffName != null && byName.TryGetValue(buffName, out i) ? i : BuffIndex.None;
        }
    }
}
