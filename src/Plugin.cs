/*
 * Registers the Shikamaru survivor with the game as a BepInEx plugin. Awake binds the config and
 * loads media and sound, then builds the body, display and master prefabs. It then hands these to
 * the content system and hooks game events. The static fields are copied into a content pack only
 * when the game calls the nested Provider, so they must be filled by then. Once the game has
 * loaded, onLoad handlers compile this assembly's methods ahead of use, install visual and HUD
 * hooks, and log a ready line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace ShikamaruMod
{
    /// <summary>
    /// BepInEx loads the listed R2API modules before this plugin. The compatibility attribute
    /// requires every player in a networked game to run this mod at the same version.
    /// </summary>
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInPlugin("henry.Shikamaru", "Shikamaru", "0.5.1")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.sound")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id also serves as the content pack identifier in Provider.
        /// </summary>
        public const string Id = "henry.Shikamaru";
        public const string Version = "0.5.1";

        public static Plugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Set once by Build. The body-start handler and the ready log look this prefab up by body
        /// index.
        /// </summary>
        public static GameObject Body;
        public static GameObject Display;
        public static GameObject Master;
        public static SurvivorDef Survivor;
        /// <summary>
        /// These lists are read only when Provider loads its content, so anything added to them
        /// before that point ends up in the pack.
        /// </summary>
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public static readonly List<BuffDef> Buffs = new List<BuffDef>();
        /// <summary>
        /// Every entity state type this survivor uses, added to the content pack's entity state
        /// list.
        /// </summary>
        public static readonly System.Type[] StateTypes =
        {
            typeof(ShikamaruMain), typeof(ShikamaruDeath), typeof(KunaiThrow), typeof(PossessionStance),
            typeof(ChuteFlip), typeof(FlashFlip),
            typeof(ShadowArts), typeof(ShadowSewing), typeof(ShadowChoke), typeof(ChokeRelease), typeof(ShadowHeld)
        };

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config binding comes first because Build copies Tuning values into the body's stats.
            Tuning.Bind(Config);
            Media.Load();
            Snd.Init();
            WallRun.Install();
            gameObject.AddComponent<ShikamaruSelectionVoice>();
            Build();

            // Each time the game collects content providers, a new Provider is registered, and it
            // copies the static fields built above.
            ContentManager.collectContentPackProviders += add => add.Invoke(new Provider());
            // A victim's death sets off any paper bombs stuck on it.
            RoR2.GlobalEventManager.onCharacterDeathGlobal += PaperBombTag.OnDeath;

            RoR2.GlobalEventManager.onClientDamageNotified += Lines.OnDamageNotified;
            // A lock with fresh set plays the lock sound only when LockCue.Play returns true, and
            // it always speaks the Lock line. A lock without fresh plays the refresh sound
            // instead.
            Possession.Locked += (p, v, fresh) =>
            {
                if (!p.body || !v)
                {
                    return;
                }

                ShadowTendril.For(p);
                if (fresh)
                {
                    if (LockCue.Play(p))
                    {
                        Snd.Few("ShadowLock", v.gameObject, 4);
                    }
                }
                else
                {
                    Snd.Few("ShadowRefresh", v.gameObject, 4);
                }

                if (fresh)
                {
                    Lines.Say(p.body, "Lock", 1, 7f, 0.7f);
                }
            };
            Possession.Released += (p, v) =>
            {
                if (v)
                {
                    Snd.Few("ShadowEnd", v.gameObject, 2);
                }
            };
            ShadowEnvironment.Install();
            Logger.LogInfo("SHIKAMARU_BUILD " + Version + " path=" + Info.Location);
            // onLoad handlers run in the order they are added, so Prewarm runs before the installs
            // and the ready log.
            RoR2Application.onLoad += Prewarm;
            // Paper bomb rendering is warmed only for bodies made from this survivor's prefab,
            // matched by body index.
            CharacterBody.onBodyStartGlobal += body =>
            {
                if (body && body.bodyIndex == BodyCatalog.FindBodyIndex(Body))
                {
                    PaperBombFx.WarmRender(body);
                }
            };
            RoR2Application.onLoad += () =>
            {
                CharVisual.InstallRules();
                PaperBombFx.Watcher.Install();
                NodeBoard.Install();
                ShikamaruHud.Install();
                MagNotice.Install();
            };
            RoR2Application.onLoad += () => Logger.LogInfo("SHIKAMARU_READY body=" + BodyCatalog.FindBodyIndex(Body) + " skills=" + Skills.Count + " survivor=" + SurvivorCatalog.FindSurvivorIndex("Shikamaru") + " skins=" + (CharVisual.SharedSkins != null ? CharVisual.SharedSkins.Length : 0));
        }

        /// <summary>
        /// Loads sound lengths and paper bomb effects, then walks every type in this assembly and
        /// asks for each declared method's native function pointer. That forces each method to
        /// compile now rather than on its first call in play. Open generic types and methods,
        /// abstract methods and methods with no IL body are skipped, since they have no single body
        /// to compile.
        /// </summary>
        private static void Prewarm()
        {
            System.Diagnostics.Stopwatch total = System.Diagnostics.Stopwatch.StartNew();
            int methods = 0;
            try
            {
                Snd.LoadLengths();
                PaperBombFx.Prewarm();
                foreach (Type type in typeof(Plugin).Assembly.GetTypes())
                {
                    if (type.ContainsGenericParameters)
                    {
                        continue;
                    }

                    foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null)
                        {
                            continue;
                        }

                        // A method that fails here is skipped and not counted. Any other error
                        // ends the walk and is logged as a warning, and the count and elapsed time
                        // are logged either way.
                        try
                        {
                            method.MethodHandle.GetFunctionPointer();
                            methods++;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("SHIKAMARU_PREWARM " + ex.Message);
            }

            Log.LogInfo("SHIKAMARU_PREWARM methods=" + methods + " ms=" + total.ElapsedMilliseconds);
        }

        /// <summary>
        /// Language tokens that the body, survivor and skins refer to by these keys.
        /// </summary>
        private static void Tokens()
        {
            LanguageAPI.Add("SHIKAMARU_NAME", "Shikamaru Nara");
            LanguageAPI.Add("SHIKAMARU_SUBTITLE", "Shadow Strategist of the Leaf");
            LanguageAPI.Add("SHIKAMARU_DESCRIPTION", "Shikamaru Nara turns the battlefield's own shadows into a net.<color=#CCD3E0>\n\n< ! > Chakra Kunai: every third hit on a target sticks a Paper Bomb. It goes off on its own after a few seconds, or on your signal.\n\n< ! > Hold Shadow Possession and draw your shadow across enemy shadows and real shade. Whatever it touches is caught at once and must copy your movement.\n\n< ! > Kunai Parachute makes a moving shadow; Flash Bomb stretches every enemy's shadow.\n\n< ! > Tap R for Shadow Sewing. Hold R with enemies caught for Shadow Neck Binding. Both set off your Paper Bombs.</color>");
            LanguageAPI.Add("SHIKAMARU_OUTRO", "..and so he left, hoping for a day with nothing but clouds.");
            LanguageAPI.Add("SHIKAMARU_FAIL", "..and so he vanished. What a drag.");
            LanguageAPI.Add("SHIKAMARU_SKIN_JONIN", "Jonin");
            LanguageAPI.Add("SHIKAMARU_SKIN_GENIN", "Chunin");
        }

        private static void Build()
        {
            Tokens();
            Fx.Prepare();
            PaperBombFx.Prepare();
            ShikaBuffs.Build();
            ShadowTools.Build();

            // Cloning the Commando prefab keeps its components and state machines; the lines below
            // replace stats and add this survivor's parts.
            Body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "TellanixShikamaruBody");
            CharacterBody body = Body.GetComponent<CharacterBody>();
            body.baseNameToken = "SHIKAMARU_NAME";
            body.subtitleNameToken = "SHIKAMARU_SUBTITLE";
            body.baseMaxHealth = Tuning.BaseHealth.Value;
            // Per-level growth follows the base values: with a base health of 100, each level adds
            // 30 health, and with a base damage of 12, each level adds 2.4.
            body.levelMaxHealth = Tuning.BaseHealth.Value * 0.3f;
            body.baseDamage = Tuning.BaseDamage.Value;
            body.levelDamage = Tuning.BaseDamage.Value * 0.2f;
            body.baseArmor = Tuning.BaseArmor.Value;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseMoveSpeed = Tuning.MoveSpeed.Value;
            body.sprintingSpeedMultiplier = Tuning.SprintMultiplier.Value;
            body.baseAcceleration = Tuning.Acceleration.Value;
            body.baseJumpPower = Tuning.JumpPower.Value;
            // At least one jump, even if the config sets 0 or less.
            body.baseJumpCount = Mathf.Max(1, Tuning.JumpCount.Value);
            body.bodyColor = new Color(0.28f, 0.42f, 0.33f);
            body.portraitIcon = Media.Icon("portrait").texture;
            Body.GetComponent<CharacterMotor>().airControl = Tuning.AirControl.Value;

            // Only the state machine named Body gets the new main state; the clone's other
            // machines keep theirs.
            foreach (EntityStateMachine machine in Body.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == "Body")
                {
                    machine.mainStateType = new SerializableEntityStateType(typeof(ShikamaruMain));
                }
            }

            Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(ShikamaruDeath));
            Body.AddComponent<WallRun>();
            Body.AddComponent<ShikamaruRemoteMotion>();
            Body.AddComponent<Possession>();
            Body.AddComponent<ShadowPassive>();
            Body.AddComponent<TacticalCamera>();
            // The gameplay model gets the visuals with false, and the menu display below gets them
            // with true.
            CharVisual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject, false);
            SkillSetup.Build(Body);

            // The display clone is made without network registration, since it only serves as the
            // survivor's selection-screen model.
            Display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "ShikamaruDisplay", false);
            CharacterModel displayModel = Display.GetComponentInChildren<CharacterModel>(true);
            CharVisual.Build(displayModel ? displayModel.gameObject : Display, true);
            // Animators are disabled and lose their controllers, so nothing animates the display
            // model.
            foreach (Animator animator in Display.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
                animator.runtimeAnimatorController = null;
            }

            // Sound components on the display are matched by type name and destroyed at once, so
            // the menu model plays none of them.
            foreach (Component component in Display.GetComponentsInChildren<Component>(true))
            {
                if (component && (component.GetType().Name == "AkEvent" || component.GetType().Name == "AkAmbient" || component.GetType().Name == "PlaySoundOnEvent"))
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "ShikamaruSurvivor";
            // The ready log finds the survivor by this cachedName through
            // SurvivorCatalog.FindSurvivorIndex.
            Survivor.cachedName = "Shikamaru";
            Survivor.bodyPrefab = Body;
            Survivor.displayPrefab = Display;
            Survivor.displayNameToken = "SHIKAMARU_NAME";
            Survivor.descriptionToken = "SHIKAMARU_DESCRIPTION";
            Survivor.outroFlavorToken = "SHIKAMARU_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "SHIKAMARU_FAIL";
            Survivor.primaryColor = body.bodyColor;
            Survivor.desiredSortPosition = 117f;

            // The master is cloned from the Merc monster master and pointed at this body, so it
            // spawns Shikamaru.
            Master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"), "TellanixShikamaruMonsterMaster");
            Master.GetComponent<CharacterMaster>().bodyPrefab = Body;
        }

        /// <summary>
        /// Content pack provider the game calls in three phases. The first fills the pack from the
        /// static fields, the second copies it into the output the game supplies, and the third has
        /// no work. Each phase reports full progress and ends in one step.
        /// </summary>
        private sealed class Provider : IContentPackProvider
        {
            private readonly ContentPack pack = new ContentPack();
            public string identifier => Id;

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // The pack's identifier setter is not public, so the code fetches it through
                // reflection and calls it with the mod Id.
                pack.GetType().GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
                pack.bodyPrefabs.Add(new[] { Body });
                pack.survivorDefs.Add(new[] { Survivor });
                pack.masterPrefabs.Add(new[] { Master });
                // ToArray takes the lists' contents at this moment, so items added later do not
                // reach the pack.
                pack.skillDefs.Add(Skills.ToArray());
                pack.skillFamilies.Add(Families.ToArray());
                pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
                pack.buffDefs.Add(Buffs.ToArray());
                pack.effectDefs.Add(Fx.Effects.ToArray());
                pack.entityStateTypes.Add(StateTypes);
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
}
