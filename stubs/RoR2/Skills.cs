// Stand-in for the game's RoR2.Skills.SkillDef and SkillFamily, and RoR2.GenericSkill, SkillLocator
// and SkillSlot: skills with stocks and cooldowns that start their state on a named state machine.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool fullRestockOnAssign = true;
        public bool resetCooldownTimerOnUse;
        public bool hideStockCount;
        public bool hideCooldown;

        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;

        protected bool HasRequiredStockAndDelay(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool IsReady(GenericSkill skillSlot) => HasRequiredStockAndDelay(skillSlot);

        // Ready, and its machine would take the state now.
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            if (!skillSlot || !IsReady(skillSlot)) return false;
            EntityStateMachine m = skillSlot.stateMachine;
            return m && !m.HasPendingState() && m.CanInterruptState(interruptPriority);
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState s = activationState.Instantiate();
            if (s is BaseSkillState b) b.activatorSkillSlot = skillSlot;
            return s;
        }

        // Starts the state, spends stock, stops sprinting if asked.
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState s = InstantiateNextState(skillSlot);
            if (s != null) skillSlot.stateMachine.SetInterruptState(s, interruptPriority);
            CharacterBody b = skillSlot.characterBody;
            if (cancelSprintingOnActivation && b) b.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        // Recharges; a sprint-cancelled skill leaves its state when the body sprints.
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            skillSlot.RunRecharge(deltaTime);
            CharacterBody b = skillSlot.characterBody;
            EntityStateMachine m = skillSlot.stateMachine;
            if (canceledFromSprinting && b && b.isSprinting && m && m.state != null && m.state.GetType() == activationState.stateType)
                m.SetNextStateToMain();
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];

        /// <summary>
        /// The default here is always the first variant, or null when there are no variants; the
        /// game's SkillFamily instead picks the variant at its defaultVariantIndex field.
        /// </summary>
        public SkillDef defaultSkillDef => variants != null && variants.Length > 0 ? variants[0].skillDef : null;

    }
}

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    // One skill slot on a body: the family's chosen skill (or an override), its stock and cooldown.
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;

        [NonSerialized] public int stock;
        [NonSerialized] public float rechargeStopwatch;
        [NonSerialized] public float cooldownScale = 1f;
        [NonSerialized] public float flatCooldownReduction;
        [NonSerialized] public int bonusStockFromBody;

        private SkillDef _baseSkill;
        [NonSerialized] private SkillDef assigned;
        [NonSerialized] private EntityStateMachine _stateMachine;
        [NonSerialized] private CharacterBody _body;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill => _baseSkill ? _baseSkill : (_skillFamily ? _skillFamily.defaultSkillDef : null);
        public SkillDef skillDef
        {
            get
            {
                SkillDef d = baseSkill;
                if (d != assigned) Assign(d);
                return d;
            }
        }

        // Assigns the current skill if it changed (family set late, loadout).
        private void Refresh() { _ = skillDef; }

        public CharacterBody characterBody => _body ? _body : (_body = GetComponent<CharacterBody>());
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;

        public EntityStateMachine stateMachine
        {
            get
            {
                SkillDef d = skillDef;
                string n = d ? d.activationStateMachineName : null;
                if (!_stateMachine || _stateMachine.customName != n) _stateMachine = EntityStateMachine.FindByCustomName(gameObject, n);
                return _stateMachine;
            }
        }

        public int maxStock => skillDef ? Mathf.Max(0, skillDef.GetMaxStock(this) + bonusStockFromBody) : 0;
        public float baseRechargeInterval => skillDef ? skillDef.GetRechargeInterval(this) : 0f;

        // The scaled cooldown, never below 0.5 s (and never above the base).
        public float finalRechargeInterval
        {
            get
            {
                float b = baseRechargeInterval;
                return Mathf.Min(b, Mathf.Max(0.5f, b * cooldownScale - flatCooldownReduction));
            }
        }

        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        private void Awake() { Refresh(); }

        private void Assign(SkillDef d)
        {
            SkillDef old = assigned;
            assigned = d;
            _stateMachine = null;
            if (d && (d.fullRestockOnAssign || old == null)) stock = maxStock;
            rechargeStopwatch = 0f;
        }

        // The loadout's choice for this slot.
        public void SetBaseSkill(SkillDef newSkillDef)
        {
            _baseSkill = newSkillDef;
            Refresh();
        }

        private void FixedUpdate()
        {
            SkillDef d = skillDef;
            if (d) d.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        // Cooldown: one recharge adds the skill's recharge stock (while the skill's own state runs,
        // a skill that begins its cooldown at the end waits).
        public void RunRecharge(float dt)
        {
            SkillDef d = skillDef;
            if (!d || stock >= maxStock) return;
            if (d.beginSkillCooldownOnSkillEnd)
            {
                EntityStateMachine m = stateMachine;
                if (m && m.state != null && m.state.GetType() == d.activationState.stateType) return;
            }
            rechargeStopwatch += dt;
            float interval = finalRechargeInterval;
            if (rechargeStopwatch >= interval)
            {
                rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
                RestockSteplike();
            }
        }

        private void RestockSteplike()
        {
            SkillDef d = skillDef;
            stock = Mathf.Min(maxStock, stock + (d ? d.GetRechargeStock(this) : 1));
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }

        public void OnExecute() { if (skillDef) skillDef.OnExecute(this); }
    }

    // The body's skill slots.
    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }
}
