// Stand-in for the game's resource loads (RoR2.LegacyResourcesAPI; Addressables comes here too):
// it BUILDS the plain base prefabs that callers clone (survivor bodies, a display, monster
// masters, an explosion effect, an item icon), once each, cached. Prefabs live under an inactive
// holder, so as in Unity their components do not run until they are instantiated.
using System.Collections.Generic;
using EntityStates;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        static GameObject holder;
        static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();

        /// <summary>Bodies under "Prefabs/CharacterBodies/": two survivors, a small monster and a boss (isChampion).</summary>
        public static readonly string[] BodyNames = { "CommandoBody", "MercBody", "LemurianBody", "TitanBody" };
        /// <summary>Masters under "Prefabs/CharacterMasters/", with the AI that drives each body.</summary>
        public static readonly string[] MasterNames = { "MercMonsterMaster", "LemurianMaster", "TitanMaster" };

        /// <summary>The inactive parent of every prefab (rebuilt if a host reset destroyed it).</summary>
        public static Transform PrefabHolder
        {
            get
            {
                if (!holder)
                {
                    cache.Clear();
                    holder = new GameObject("PrefabHolder");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                return holder.transform;
            }
        }

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            _ = PrefabHolder;
            if (path == null) return null;
            if (cache.TryGetValue(path, out UnityEngine.Object o) && o) return o as T;
            UnityEngine.Object built = Build(path);
            if (built) cache[path] = built;
            return built as T;
        }

        /// <summary>Addressables' loads: the same prefabs by path, and item icons by their .png key.</summary>
        internal static T LoadAddressable<T>(string key)
        {
            if (key == null) return default;
            UnityEngine.Object o = null;
            // Only Sprite keys ending in .png and UnityEngine.Object types are answered; any other
            // key or type gives default, whereas the game's Addressables resolves keys through its
            // catalog.
            if (typeof(T) == typeof(Sprite) && key.EndsWith(".png")) o = Icon(key);
            else if (typeof(UnityEngine.Object).IsAssignableFrom(typeof(T))) o = Load<UnityEngine.Object>(key.EndsWith(".prefab") ? key.Substring(0, key.Length - 7) : key);
            return o is T t ? t : default;
        }

        static UnityEngine.Object Build(string path)
        {
            string name = path.Substring(path.LastIndexOf('/') + 1);
            if (path.StartsWith("Prefabs/CharacterBodies/"))
            {
                switch (name)
                {
                    case "CommandoBody": return Body(name, 110f, 7f, 0.5f, 1.82f, false);
                    case "MercBody": return Body(name, 110f, 7f, 0.5f, 1.82f, false);
                    case "LemurianBody": return Body(name, 80f, 6f, 0.6f, 1.9f, false);
                    case "TitanBody": return Body(name, 2100f, 5f, 1.6f, 7f, true);
                }
            }
            else if (path.StartsWith("Prefabs/CharacterMasters/"))
            {
                switch (name)
                {
                    case "MercMonsterMaster": return Master(name, "MercBody");
                    case "LemurianMaster": return Master(name, "LemurianBody");
                    case "TitanMaster": return Master(name, "TitanBody");
                }
            }
            else if (path == "Prefabs/CharacterDisplays/CommandoDisplay") return Display(name);
            else if (path == "Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick") return Explosion(name);
            return null;
        }

        static GameObject Node(string name, Transform parent, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        static Material Mat(string name, Color c)
        {
            var m = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = name };
            m.color = c;
            return m;
        }

        // The model: a skinned mesh, a few named bones, a hurt box, CharacterModel and ChildLocator.
        static GameObject Model(string name, Transform parent, float height, float radius, CharacterBody body, bool withHurtBox)
        {
            GameObject model = Node(name, parent, Vector3.zero);
            var bones = new List<ChildLocator.NameTransformPair>();
            void Bone(string n, Vector3 p) { bones.Add(new ChildLocator.NameTransformPair { name = n, transform = Node(n, model.transform, p).transform }); }
            Bone("Pelvis", new Vector3(0f, height * 0.5f, 0f));
            Bone("Chest", new Vector3(0f, height * 0.7f, 0f));
            Bone("Head", new Vector3(0f, height * 0.9f, 0f));
            Bone("HandL", new Vector3(-radius, height * 0.55f, 0.2f));
            Bone("HandR", new Vector3(radius, height * 0.55f, 0.2f));
            Bone("MuzzleLeft", new Vector3(-radius, height * 0.55f, 0.5f));
            Bone("MuzzleRight", new Vector3(radius, height * 0.55f, 0.5f));
            Bone("FootL", new Vector3(-0.2f, 0f, 0f));
            Bone("FootR", new Vector3(0.2f, 0f, 0f));

            GameObject meshGo = Node(name + "Mesh", model.transform, Vector3.zero);
            SkinnedMeshRenderer smr = meshGo.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = new Mesh { name = name + "Mesh" };
            smr.sharedMaterial = Mat("mat" + name, new Color(0.8f, 0.7f, 0.55f));
            model.AddComponent<Animator>();

            if (withHurtBox)
            {
                GameObject hurtGo = Node("MainHurtbox", model.transform, new Vector3(0f, height * 0.5f, 0f));
                hurtGo.layer = LayerIndex.entityPrecise.intVal;
                CapsuleCollider hc = hurtGo.AddComponent<CapsuleCollider>();
                hc.radius = radius;
                hc.height = height;
                HurtBox hurt = hurtGo.AddComponent<HurtBox>();
                hurt.isBullseye = true;
                HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
                group.hurtBoxes = new[] { hurt };
                group.mainHurtBox = hurt;
                hurt.hurtBoxGroup = group;
                hurt.healthComponent = body ? body.GetComponent<HealthComponent>() : null;
            }

            CharacterModel cm = model.AddComponent<CharacterModel>();
            cm.body = body;
            cm.itemDisplayRuleSet = Rules(name);
            model.AddComponent<ChildLocator>().transformPairs = bones.ToArray();
            return model;
        }

        // One rule group per base item (the magazine).
        static ItemDisplayRuleSet Rules(string model)
        {
            var r = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            r.name = "idrs" + model;
            r.runtimeItemRuleGroups = new[] { new DisplayRuleGroup() };
            r.runtimeEquipmentRuleGroups = new DisplayRuleGroup[0];
            return r;
        }

        static GameObject Body(string name, float health, float speed, float radius, float height, bool champion)
        {
            GameObject go = Node(name, PrefabHolder, Vector3.zero);
            go.AddComponent<NetworkIdentity>();
            CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
            cap.radius = radius;
            cap.height = height;
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * 0.3f;
            body.baseMoveSpeed = speed;
            body.baseDamage = champion ? 40f : 12f;
            body.levelDamage = body.baseDamage * 0.2f;
            body.isChampion = champion;
            body.coreTransform = go.transform;
            body.aimOriginTransform = Node("AimOrigin", go.transform, new Vector3(0f, height * 0.3f, 0f)).transform;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();

            GameObject modelBase = Node("ModelBase", go.transform, new Vector3(0f, -height * 0.5f, 0f));
            GameObject model = Model("mdl" + name.Replace("Body", ""), modelBase.transform, height, radius, body, true);
            ModelLocator ml = go.AddComponent<ModelLocator>();
            ml.modelBaseTransform = modelBase.transform;
            ml.modelParentTransform = modelBase.transform;
            ml.modelTransform = model.transform;
            CharacterDirection dir = go.AddComponent<CharacterDirection>();
            dir.targetTransform = modelBase.transform;

            SkillLocator skills = go.AddComponent<SkillLocator>();
            skills.primary = go.AddComponent<GenericSkill>();
            skills.secondary = go.AddComponent<GenericSkill>();
            skills.utility = go.AddComponent<GenericSkill>();
            skills.special = go.AddComponent<GenericSkill>();

            EntityStateMachine bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            // Bodies arrive through the spawn state, which then hands over to the main state.
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(SpawnTeleporterState));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            EntityStateMachine weapon = go.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));

            CharacterDeathBehavior death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weapon };
            SetStateOnHurt hurtState = go.AddComponent<SetStateOnHurt>();
            hurtState.targetStateMachine = bodyMachine;
            hurtState.idleStateMachine = new[] { weapon };

            CameraTargetParams ctp = go.AddComponent<CameraTargetParams>();
            var ccp = ScriptableObject.CreateInstance<CharacterCameraParams>();
            ccp.name = "ccpStandard";
            ccp.data = CharacterCameraParamsData.basic;
            if (champion) ccp.data.idealLocalCameraPos = new Vector3(0f, 0f, -20f);
            ctp.cameraParams = ccp;
            ctp.cameraPivotTransform = Node("CameraPivot", go.transform, Vector3.zero).transform;
            return go;
        }

        static GameObject Display(string name)
        {
            GameObject go = Node(name, PrefabHolder, Vector3.zero);
            // A display shows the model only: no hurt box.
            Model("mdlCommando", go.transform, 1.82f, 0.5f, null, false);
            return go;
        }

        static GameObject Master(string name, string bodyName)
        {
            GameObject go = Node(name, PrefabHolder, Vector3.zero);
            go.AddComponent<NetworkIdentity>();
            CharacterMaster master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = Load<GameObject>("Prefabs/CharacterBodies/" + bodyName);
            master.teamIndex = TeamIndex.Monster;
            go.AddComponent<Inventory>();
            go.AddComponent<BaseAI>();
            // Tried in order: the first whose skill is ready and whose range holds is used.
            Driver(go, SkillSlot.Special, 0f, 15f, AISkillDriver.MovementType.ChaseMoveTarget);
            Driver(go, SkillSlot.Utility, 0f, 8f, AISkillDriver.MovementType.FleeMoveTarget);
            Driver(go, SkillSlot.Secondary, 0f, 20f, AISkillDriver.MovementType.ChaseMoveTarget);
            Driver(go, SkillSlot.Primary, 0f, 30f, AISkillDriver.MovementType.StrafeMovetarget);
            Driver(go, SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget);
            return go;
        }

        static void Driver(GameObject go, SkillSlot slot, float min, float max, AISkillDriver.MovementType move)
        {
            AISkillDriver d = go.AddComponent<AISkillDriver>();
            d.skillSlot = slot;
            d.requireSkillReady = slot != SkillSlot.None;
            d.minDistance = min;
            d.maxDistance = max;
            d.movementType = move;
        }

        static GameObject Explosion(string name)
        {
            GameObject go = Node(name, PrefabHolder, Vector3.zero);
            EffectComponent ec = go.AddComponent<EffectComponent>();
            ec.applyScale = true;
            go.AddComponent<DestroyOnTimer>().duration = 1.5f;
            Light l = Node("Point Light", go.transform, Vector3.zero).AddComponent<Light>();
            l.range = 8f;
            l.intensity = 6f;
            l.color = new Color(1f, 0.65f, 0.3f);
            return go;
        }

        // An item icon: a 64x64 sprite named after the file.
        static Sprite Icon(string key)
        {
            if (cache.TryGetValue(key, out UnityEngine.Object o) && o) return o as Sprite;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 64];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(230, 200, 120, 255);
            tex.SetPixels32(px);
            tex.Apply();
            string file = key.Substring(key.LastIndexOf('/') + 1).Replace(".png", "");
            tex.name = file;
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            s.name = file;
            cache[key] = s;
            return s;
        }
    }
}
