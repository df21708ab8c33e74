// Stand-in for the game's RoR2.ContentManagement: content pack providers hand their packs to
// ContentManager, which runs them in order and fills the catalogs from the packs.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    // The args' progress reports are not kept.
    public class LoadStaticContentAsyncArgs
    {
        public void ReportProgress(float fraction) { }
    }

    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new ContentPack();
        public void ReportProgress(float fraction) { }
    }

    public class FinalizeAsyncArgs
    {
        public void ReportProgress(float fraction) { }
    }

    /// <summary>An ordered set of named assets.</summary>
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();

        public void Add(T[] assets)
        {
            if (assets == null) return;
            foreach (T a in assets) if (a != null && !items.Contains(a)) items.Add(a);
        }

        public void CopyFrom(NamedAssetCollection<T> src) { items.Clear(); items.AddRange(src.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<RoR2.Skills.SkillDef> skillDefs = new NamedAssetCollection<RoR2.Skills.SkillDef>();
        public readonly NamedAssetCollection<RoR2.Skills.SkillFamily> skillFamilies = new NamedAssetCollection<RoR2.Skills.SkillFamily>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.itemDefs.CopyFrom(src.itemDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public static class ContentManager
    {
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        static readonly List<ContentPack> packs = new List<ContentPack>();

        /// <summary>
        /// Host entry: collects the providers (the game's own first), runs each provider's
        /// LoadStaticContentAsync, GenerateContentPackAsync and FinalizeAsync to completion and
        /// fills the catalogs from the packs. Returns the loaded packs.
        /// </summary>
        public static IReadOnlyList<ContentPack> LoadContent()
        {
            LayerIndex.ApplyCollisionMatrix();
            var providers = new List<IContentPackProvider> { new RoR2Content() };
            collectContentPackProviders?.Invoke(p => { if (p != null) providers.Add(p); });
            var loadArgs = new LoadStaticContentAsyncArgs();
            foreach (var p in providers) Drain(p.LoadStaticContentAsync(loadArgs));
            packs.Clear();
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drain(p.GenerateContentPackAsync(args));
                if (args.output.identifier == null) args.output.identifier = p.identifier;
                packs.Add(args.output);
            }
            var finArgs = new FinalizeAsyncArgs();
            foreach (var p in providers) Drain(p.FinalizeAsync(finArgs));
            FillCatalogs();
            return packs;
        }

        // Runs a coroutine-style enumerator to its end, nested enumerators included.
        static void Drain(IEnumerator e)
        {
            if (e == null) return;
            // Every step runs at once within this one call: a yielded null, YieldInstruction or
            // AsyncOperation is passed over instead of being waited on, unlike a coroutine started
            // in Unity, which resumes a step per frame and waits for such values.
            while (e.MoveNext())
                if (e.Current is IEnumerator inner) Drain(inner);
        }

        static T[] All<T>(Func<ContentPack, NamedAssetCollection<T>> pick)
        {
            var list = new List<T>();
            foreach (var p in packs) list.AddRange(pick(p));
            return list.ToArray();
        }

        static void FillCatalogs()
        {
            BuffCatalog.SetBuffDefs(All(p => p.buffDefs));
            ItemCatalog.SetItemDefs(All(p => p.itemDefs));
            SkillCatalog.SetSkillDefs(All(p => p.skillDefs));
            EffectCatalog.SetEntries(All(p => p.effectDefs));
            EntityStateCatalog.SetStateTypes(All(p => p.entityStateTypes));
            BodyCatalog.SetBodyPrefabs(All(p => p.bodyPrefabs));
            MasterCatalog.SetEntries(All(p => p.masterPrefabs));
            SurvivorCatalog.SetSurvivorDefs(All(p => p.survivorDefs));
            NetworkedPrefabs.Clear();
            NetworkedPrefabs.AddRange(All(p => p.networkedObjectPrefabs));
            foreach (var g in R2API.PrefabAPI.NetworkPrefabs) if (g && !NetworkedPrefabs.Contains(g)) NetworkedPrefabs.Add(g);
        }

        /// <summary>Every networked prefab from the packs and from PrefabAPI.</summary>
        public static readonly List<GameObject> NetworkedPrefabs = new List<GameObject>();
    }
}
