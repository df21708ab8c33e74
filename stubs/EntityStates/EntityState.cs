// Stand-in for the game's EntityStates.EntityState family: the state objects an EntityStateMachine
// runs (OnEnter, FixedUpdate/Update, OnExit), with the body's components at hand, interrupt
// priorities and the OnSerialize/OnDeserialize pair used for state sync.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    // Order matters: a state can be interrupted by a new state of at least its minimum priority.
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Death
    }

    // A state type kept as data (a skill's activationState, a machine's main state).
    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;

        public SerializableEntityStateType(Type stateType) { _typeName = stateType != null ? stateType.AssemblyQualifiedName : null; }

        public Type stateType => Resolve(_typeName);

        // By name, also in assemblies loaded from a path (a plug-in); looked up once per name.
        private static readonly System.Collections.Generic.Dictionary<string, Type> types = new System.Collections.Generic.Dictionary<string, Type>();

        private static Type Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Type t;
            if (types.TryGetValue(name, out t)) return t;
            t = Type.GetType(name, false);
            if (t == null)
            {
                string full = name.Split(',')[0].Trim();
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    if ((t = asm.GetType(full, false)) != null) break;
            }
            if (t != null) types[name] = t;
            return t;
        }

        // A new instance of the type, or null when none is set.
        public EntityState Instantiate()
        {
            Type t = stateType;
            return t != null && typeof(EntityState).IsAssignableFrom(t) ? (EntityState)Activator.CreateInstance(t) : null;
        }

        public override string ToString() => stateType != null ? stateType.Name : "(none)";
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected bool isAuthority => outer && ActorUtil.HasEffectiveAuthority(outer.gameObject);

        // The body's components, looked up once per machine.
        protected CharacterBody characterBody => outer ? outer.commonComponents.characterBody : null;
        protected HealthComponent healthComponent => outer ? outer.commonComponents.healthComponent : null;
        protected CharacterMotor characterMotor => outer ? outer.commonComponents.characterMotor : null;
        protected CharacterDirection characterDirection => outer ? outer.commonComponents.characterDirection : null;
        protected InputBankTest inputBank => outer ? outer.commonComponents.inputBank : null;
        protected SkillLocator skillLocator => outer ? outer.commonComponents.skillLocator : null;
        protected ModelLocator modelLocator => outer ? outer.commonComponents.modelLocator : null;
        protected Rigidbody rigidbody => outer ? outer.commonComponents.rigidbody : null;
        protected RigidbodyMotor rigidbodyMotor => outer ? outer.commonComponents.rigidbodyMotor : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }

        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;

        protected Animator GetModelAnimator()
        {
            Transform t = GetModelTransform();
            return t ? t.GetComponent<Animator>() : null;
        }

        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            Animator a = GetModelAnimator();
            if (a) a.CrossFadeInFixedTime(animationStateName, crossfadeDuration, a.GetLayerIndex(layerName));
        }

        public override string ToString() => GetType().Name;
    }

    // A state on a character: the body's attack speed read at entry, aim helpers.
    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody b = characterBody;
            if (b) attackSpeedStat = b.attackSpeed;
        }

        protected Ray GetAimRay()
        {
            if (inputBank) return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            return new Ray(transform.position, transform.forward);
        }

        // Turns the body toward the aim for a while (the direction component follows the aim).
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            StartAimMode(GetAimRay(), duration, snap);
        }

        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection && aimRay.direction != Vector3.zero)
            {
                Vector3 flat = aimRay.direction;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0f)
                {
                    if (snap) characterDirection.forward = flat.normalized;
                    characterDirection.moveVector = flat.normalized;
                }
            }
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }

    // A state started by a skill: knows its slot and whether that slot's key is held.
    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;

        public bool IsKeyDownAuthority()
        {
            if (!activatorSkillSlot || !inputBank || !skillLocator) return false;
            switch (skillLocator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return inputBank.skill1.down;
                case SkillSlot.Secondary: return inputBank.skill2.down;
                case SkillSlot.Utility: return inputBank.skill3.down;
                case SkillSlot.Special: return inputBank.skill4.down;
                default: return false;
            }
        }
    }

    // Nothing happens; idle machines rest here.
    public class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    // The placeholder a machine holds before its first real state.
    public class Uninitialized : EntityState { }

    // A spawning body (drops in, then goes to the main state).
    public class SpawnTeleporterState : BaseState
    {
        public static float duration = 0.5f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Frozen solid (the mod only tests for it; nothing here freezes a body).
    public class FrozenState : BaseState { }
}
