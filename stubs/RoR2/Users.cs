// Stand-in for the game's players: UserProfile, Loadout/BodyLoadoutManager (skill variants and
// skin per body), LocalUser/LocalUserManager and NetworkUser.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        /// <summary>
        /// Sets each of the body's skill slots (its GenericSkills in component order) to the
        /// family variant this loadout picks, and applies the picked skin to its model.
        /// </summary>
        public void ApplyToBody(CharacterBody body)
        {
            if (!body) return;
            BodyIndex bi = body.bodyIndex != BodyIndex.None ? body.bodyIndex : BodyCatalog.FindBodyIndex(body.gameObject);
            if (bi == BodyIndex.None) return;
            GenericSkill[] slots = body.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                SkillFamily f = slots[i].skillFamily;
                if (!f || f.variants == null || f.variants.Length == 0) continue;
                uint v = bodyLoadoutManager.GetSkillVariant(bi, i);
                SkillDef d = f.variants[v < f.variants.Length ? v : 0].skillDef;
                if (d && slots[i].baseSkill != d) slots[i].SetBaseSkill(d);
            }
            ModelLocator ml = body.GetComponent<ModelLocator>();
            ModelSkinController skins = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)bodyLoadoutManager.GetSkinIndex(bi));
        }
    }

    public class BodyLoadoutManager
    {
        sealed class BodyLoadout
        {
            public uint skin;
            public readonly Dictionary<int, uint> variants = new Dictionary<int, uint>();
        }

        readonly Dictionary<BodyIndex, BodyLoadout> bodies = new Dictionary<BodyIndex, BodyLoadout>();

        BodyLoadout For(BodyIndex b)
        {
            if (!bodies.TryGetValue(b, out BodyLoadout l)) bodies[b] = l = new BodyLoadout();
            return l;
        }

        /// <summary>The variant picked for a skill slot (the body prefab's GenericSkill index); 0 when never set.</summary>
        public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            => bodies.TryGetValue(bodyIndex, out BodyLoadout l) && l.variants.TryGetValue(skillSlot, out uint v) ? v : 0u;

        public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant)
        {
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            if (skillSlot < 0 || skillSlot >= slots.Length) throw new ArgumentOutOfRangeException(nameof(skillSlot));
            SkillFamily f = slots[skillSlot].skillFamily;
            if (f && f.variants != null && skillVariant >= f.variants.Length) throw new ArgumentOutOfRangeException(nameof(skillVariant));
            For(bodyIndex).variants[skillSlot] = skillVariant;
        }

        public uint GetSkinIndex(BodyIndex bodyIndex) => bodies.TryGetValue(bodyIndex, out BodyLoadout l) ? l.skin : 0u;

        public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) { For(bodyIndex).skin = skinIndex; }
    }

    public class UserProfile
    {
        public string name;
        public readonly Loadout loadout = new Loadout();

        public UserProfile(string name) { this.name = name; }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;

        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;

        BodyIndex CurrentBodyIndex()
        {
            CharacterBody b = cachedBody;
            if (b) return b.bodyIndex;
            return currentNetworkUser ? currentNetworkUser.bodyIndexPreference : BodyIndex.None;
        }

        /// <summary>
        /// Host entry: picks variant for skill slot (the body's GenericSkill index: 0 primary ..
        /// 3 special, 4+ extra slots) in this user's loadout and applies it to the live body.
        /// </summary>
        public void SetLoadoutSkillVariant(int skillSlot, uint variant)
        {
            userProfile.loadout.bodyLoadoutManager.SetSkillVariant(CurrentBodyIndex(), skillSlot, variant);
            userProfile.loadout.ApplyToBody(cachedBody);
        }

        /// <summary>Host entry: picks the skin for the current body and applies it to the live body.</summary>
        public void SetLoadoutSkin(uint skinIndex)
        {
            userProfile.loadout.bodyLoadoutManager.SetSkinIndex(CurrentBodyIndex(), skinIndex);
            userProfile.loadout.ApplyToBody(cachedBody);
        }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();

        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        /// <summary>
        /// Host entry: signs in a local player with a fresh profile and gives it a NetworkUser,
        /// spawned on the local connection as its player object.
        /// </summary>
        public static LocalUser AddLocalUser(string profileName)
        {
            var lu = new LocalUser { userProfile = new UserProfile(profileName) };
            users.Add(lu);
            var go = new GameObject("NetworkUser");
            go.AddComponent<NetworkIdentity>();
            NetworkUser nu = go.AddComponent<NetworkUser>();
            nu.localUser = lu;
            lu.currentNetworkUser = nu;
            if (NetworkServer.active) NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, go, (short)(users.Count - 1));
            return lu;
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();

        [NonSerialized] public LocalUser localUser;
        [NonSerialized] public CharacterMaster master;
        [NonSerialized] public BodyIndex bodyIndexPreference = BodyIndex.None;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        /// <summary>Sets the survivor this user picks (by body index).</summary>
        public void SetBodyPreference(BodyIndex bodyIndex) { bodyIndexPreference = bodyIndex; }
    }
}
