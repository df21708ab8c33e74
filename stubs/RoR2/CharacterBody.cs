// Stand-in for the game's RoR2.CharacterBody: a character's base stats, the stats computed from
// them (level, buffs, R2API's stat hook), buffs with counts and timers, and its component links.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags
        {
            Masterless = 4,
            ImmuneToExecutes = 2048
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);
        public static event Action<CharacterBody> onBodyStartGlobal;

        // What the prefab says.
        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public Transform coreTransform;
        public Transform aimOriginTransform;
        public bool isChampion;

        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public int baseJumpCount = 1;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseArmor;
        public float sprintingSpeedMultiplier = 1.45f;

        // Computed by RecalculateStats.
        [NonSerialized] public float level = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        [NonSerialized] private bool statsDirty = true;

        // Links, set by the master or found on the object.
        [NonSerialized] public CharacterMaster master;
        public Inventory inventory => master ? master.inventory : null;
        public float radius { get; private set; } = 1f;
        /// <summary>
        /// Never assigned in this stub, so it is always false; in the game it is true while the
        /// body carries an elite buff.
        /// </summary>
        public bool isElite { get; }
        /// <summary>
        /// Never assigned in this stub, so it is always false; in the game it follows the master's
        /// boss flag.
        /// </summary>
        public bool isBoss { get; }
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool hasEffectiveAuthority => ActorUtil.HasEffectiveAuthority(gameObject);
        public bool isFlying => !characterMotor || characterMotor.isFlying;
        [field: NonSerialized] public float aimTimer { get; private set; }

        [NonSerialized] private bool _isSprinting;
        public bool isSprinting
        {
            get => _isSprinting;
            set { if (_isSprinting != value) { _isSprinting = value; statsDirty = true; RecalculateStats(); } }
        }

        public HealthComponent healthComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public Rigidbody rigidbody { get; private set; }

        // The hurtboxes live on the model.
        public HurtBoxGroup hurtBoxGroup
        {
            get
            {
                Transform m = modelLocator ? modelLocator.modelTransform : null;
                HurtBoxGroup g = m ? m.GetComponent<HurtBoxGroup>() : null;
                return g ? g : GetComponentInChildren<HurtBoxGroup>();
            }
        }

        public HurtBox mainHurtBox
        {
            get
            {
                HurtBoxGroup g = hurtBoxGroup;
                if (g && g.mainHurtBox) return g.mainHurtBox;
                return GetComponentInChildren<HurtBox>();
            }
        }

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition + Vector3.up * 0.5f;

        public Vector3 footPosition
        {
            get
            {
                CapsuleCollider c = GetComponent<CapsuleCollider>();
                if (!c) return transform.position;
                return transform.TransformPoint(c.center) - Vector3.up * (c.height * 0.5f * transform.lossyScale.y);
            }
        }

        // Buffs: stack counts, and timers that remove their stack when they run out.
        [NonSerialized] private readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        private sealed class TimedBuff { public BuffDef def; public float timer; }
        [NonSerialized] private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        private void Awake()
        {
            FindComponents();
            instancesList.Add(this);
        }

        private void FindComponents()
        {
            healthComponent = GetComponent<HealthComponent>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            modelLocator = GetComponent<ModelLocator>();
            teamComponent = GetComponent<TeamComponent>();
            rigidbody = GetComponent<Rigidbody>();
            CapsuleCollider cap = GetComponent<CapsuleCollider>();
            SphereCollider sph = GetComponent<SphereCollider>();
            if (cap) radius = cap.radius;
            else if (sph) radius = sph.radius;
        }

        private void Start()
        {
            FindComponents();
            RecalculateStats();
            if (healthComponent) healthComponent.ResetToFull();
            onBodyStartGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (aimTimer > 0f) aimTimer = Mathf.Max(0f, aimTimer - dt);
            if (NetworkServer.active)
            {
                for (int i = timedBuffs.Count - 1; i >= 0; i--)
                {
                    TimedBuff t = timedBuffs[i];
                    t.timer -= dt;
                    if (t.timer <= 0f)
                    {
                        timedBuffs.RemoveAt(i);
                        RemoveBuff(t.def);
                    }
                }
            }
            if (statsDirty) RecalculateStats();
        }

        private void OnDestroy()
        {
            instancesList.Remove(this);
        }

        public void SetAimTimer(float duration) { aimTimer = Mathf.Max(aimTimer, duration); }

        public bool RollCrit() => ActorUtil.CheckRoll(crit, master);

        // ---- Buffs ----
        public void AddBuff(BuffDef buffDef)
        {
            // Unlike the game, where AddBuff and RemoveBuff act only on the server and log a
            // warning when a client calls them, this stub has no server check.
            if (!buffDef) return;
            int n;
            buffs.TryGetValue(buffDef, out n);
            if (n > 0 && !buffDef.canStack) return;
            buffs[buffDef] = n + 1;
            statsDirty = true;
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            int n;
            if (!buffs.TryGetValue(buffDef, out n) || n <= 0) return;
            if (n == 1) buffs.Remove(buffDef);
            else buffs[buffDef] = n - 1;
            statsDirty = true;
        }

        // A stackable buff gets a new stack with its own timer; a single one has its timer raised.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || !NetworkServer.active) return;
            if (!buffDef.canStack)
            {
                foreach (TimedBuff t in timedBuffs)
                    if (t.def == buffDef) { t.timer = Mathf.Max(t.timer, duration); return; }
                if (HasBuff(buffDef)) { timedBuffs.Add(new TimedBuff { def = buffDef, timer = duration }); return; }
            }
            timedBuffs.Add(new TimedBuff { def = buffDef, timer = duration });
            AddBuff(buffDef);
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            int n;
            return buffDef && buffs.TryGetValue(buffDef, out n) ? n : 0;
        }

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        // The buffs present, with their counts (for status printing).
        public IEnumerable<KeyValuePair<BuffDef, int>> activeBuffs => buffs;

        // ---- Stats ----
        public void MarkAllStatsDirty() { statsDirty = true; }

        // Base + level growth, then R2API's additions and multipliers, then sprint.
        public void RecalculateStats()
        {
            statsDirty = false;
            // The game refreshes level from the team's level on each recalculation; here nothing
            // updates it, so it stays at 1 unless something else sets it.
            float lv = level - 1f;
            var a = new RecalculateStatsAPI.StatHookEventArgs();
            // Of the hook's arguments, only baseRegenAdd and moveSpeedReductionMultAdd are read
            // below; with R2API in the game, all of its additions and multipliers take effect,
            // including health, damage, attack speed, crit and armor.
            RecalculateStatsAPI.Invoke(this, a);

            float oldMaxHealth = maxHealth;
            // Unlike the game, which also draws on the inventory's items and the body's buffs,
            // these stats come from the base and level values alone; the only item that counts is
            // the secondary's extra charges.
            maxHealth = Mathf.Max(1f, baseMaxHealth + levelMaxHealth * lv);
            regen = baseRegen + levelRegen * lv + a.baseRegenAdd;
            float speed = baseMoveSpeed;
            speed /= 1f + Mathf.Max(0f, a.moveSpeedReductionMultAdd);
            if (_isSprinting) speed *= sprintingSpeedMultiplier;
            moveSpeed = Mathf.Max(0f, speed);
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpCount = Mathf.Max(0, baseJumpCount);
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            armor = baseArmor;

            // A higher maximum keeps the same missing health.
            if (healthComponent && oldMaxHealth > 0f && maxHealth > oldMaxHealth && healthComponent.alive)
                healthComponent.health += maxHealth - oldMaxHealth;
            if (healthComponent && healthComponent.health > maxHealth) healthComponent.health = maxHealth;
            // Each Backup Magazine held gives the secondary one more charge.
            if (skillLocator && skillLocator.secondary) skillLocator.secondary.bonusStockFromBody = inventory ? inventory.GetItemCount(RoR2Content.Items.SecondarySkillMagazine) : 0;
        }

        public override string ToString() => name;
    }

    // Stand-in for the game's RoR2.RigidbodyMotor: moves a rigidbody body by its moveVector.
    public class RigidbodyMotor : MonoBehaviour
    {
        public Vector3 moveVector;

        private void FixedUpdate()
        {
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb && !rb.isKinematic) rb.velocity = moveVector;
            else transform.position += moveVector * Time.fixedDeltaTime;
        }
    }
}
