// Stand-in for the game's items: ItemDef, ItemIndex, ItemCatalog (filled from the
// content packs) and the game's own content pack RoR2Content with its items and base prefabs.
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public string nameToken;
        public Sprite pickupIconSprite;
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
    }

    public static class ItemCatalog
    {
        static ItemDef[] defs = new ItemDef[0];

        public static int itemCount => defs.Length;

        internal static void SetItemDefs(ItemDef[] list)
        {
            defs = list;
            for (int i = 0; i < list.Length; i++) list[i].itemIndex = (ItemIndex)i;
        }

        public static ItemDef GetItemDef(ItemIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;

    }

    /// <summary>
    /// The game's own content: its items, buffs, the base bodies and masters the host spawns, and the
    /// effects mods reuse. ContentManager runs it before every mod's provider.
    /// </summary>
    public class RoR2Content : IContentPackProvider
    {
        public static class Items
        {
            public static ItemDef SecondarySkillMagazine;
        }

        public static class Buffs
        {
            /// <summary>While on a body, it takes no damage (HealthComponent checks it).</summary>
            public static BuffDef HiddenInvincibility;
        }

        readonly ContentPack pack = new ContentPack();
        public string identifier => "RoR2.BaseContent";

        static ItemDef Item(string name)
        {
            ItemDef d = ScriptableObject.CreateInstance<ItemDef>();
            d.name = name;
            d.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            // The icon is left to the asset loader (Addressables), as the game does.
            return d;
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.identifier = identifier;
            if (!Items.SecondarySkillMagazine) Items.SecondarySkillMagazine = Item("SecondarySkillMagazine");
            Language.AddToken(null, Items.SecondarySkillMagazine.nameToken, "Backup Magazine");
            pack.itemDefs.Add(new[] { Items.SecondarySkillMagazine });
            if (!Buffs.HiddenInvincibility)
            {
                Buffs.HiddenInvincibility = ScriptableObject.CreateInstance<BuffDef>();
                Buffs.HiddenInvincibility.name = "bdHiddenInvincibility";
                Buffs.HiddenInvincibility.isHidden = true;
            }
            pack.buffDefs.Add(new[] { Buffs.HiddenInvincibility });
            var bodies = new List<GameObject>();
            foreach (string b in LegacyResourcesAPI.BodyNames) bodies.Add(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + b));
            pack.bodyPrefabs.Add(bodies.ToArray());
            var masters = new List<GameObject>();
            foreach (string m in LegacyResourcesAPI.MasterNames) masters.Add(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + m));
            pack.masterPrefabs.Add(masters.ToArray());
            pack.effectDefs.Add(new[] { new EffectDef(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick")) });
            pack.entityStateTypes.Add(new[] { typeof(EntityStates.Idle), typeof(EntityStates.SpawnTeleporterState), typeof(EntityStates.GenericCharacterMain),
                typeof(EntityStates.GenericCharacterDeath), typeof(EntityStates.FrozenState) });
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
