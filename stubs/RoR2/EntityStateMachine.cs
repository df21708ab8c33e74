// Stand-in for the game's RoR2.EntityStateMachine: runs one EntityState at a time on a GameObject,
// with a queued next state, interrupt priorities and a main state to fall back to.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        // The components states read, found once.
        public struct CommonComponentCache
        {
            public CharacterBody characterBody;
            public HealthComponent healthComponent;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public InputBankTest inputBank;
            public SkillLocator skillLocator;
            public ModelLocator modelLocator;
            public Rigidbody rigidbody;
            public RigidbodyMotor rigidbodyMotor;

            public CommonComponentCache(GameObject go)
            {
                characterBody = go.GetComponent<CharacterBody>();
                healthComponent = go.GetComponent<HealthComponent>();
                characterMotor = go.GetComponent<CharacterMotor>();
                characterDirection = go.GetComponent<CharacterDirection>();
                inputBank = go.GetComponent<InputBankTest>();
                skillLocator = go.GetComponent<SkillLocator>();
                modelLocator = go.GetComponent<ModelLocator>();
                rigidbody = go.GetComponent<Rigidbody>();
                rigidbodyMotor = go.GetComponent<RigidbodyMotor>();
            }
        }

        public string customName = "";
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Idle));
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));

        [NonSerialized] public EntityState state;
        [NonSerialized] public EntityState nextState;
        [NonSerialized] public CommonComponentCache commonComponents;
        [NonSerialized] private bool started;

        // Every state change on the authority is written and read back like a sync message would be.
        public static int syncedStates;

        private void Awake()
        {
            commonComponents = new CommonComponentCache(gameObject);
            state = new Uninitialized { outer = this };
        }

        private void Start()
        {
            commonComponents = new CommonComponentCache(gameObject);
            started = true;
            if (nextState != null) { EntityState n = nextState; nextState = null; SetState(n); }
            else if (state is Uninitialized)
            {
                EntityState s = initialStateType.Instantiate() ?? new Idle();
                SetState(s);
            }
        }

        private void FixedUpdate()
        {
            if (!started) return;
            if (nextState != null) { EntityState n = nextState; nextState = null; SetState(n); }
            state?.FixedUpdate();
        }

        private void Update()
        {
            if (!started) return;
            state?.Update();
        }

        private void OnDestroy()
        {
            if (state != null && !(state is Uninitialized)) { EntityState s = state; state = new Uninitialized { outer = this }; s.OnExit(); }
        }

        // Leaves the current state and enters the new one now.
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            if (ActorUtil.HasEffectiveAuthority(gameObject)) Sync(newState);
            if (state != null && !(state is Uninitialized)) state.OnExit();
            state = newState;
            newState.OnEnter();
        }

        // The state goes out as its registered index and its sync bytes, and comes back through
        // a reader into a copy, which is dropped. A state type that no content pack registered
        // cannot be sent.
        private static void Sync(EntityState s)
        {
            try
            {
                int stateIndex = EntityStateCatalog.GetStateIndex(s.GetType());
                if (stateIndex < 0) { Debug.LogError("EntityStateMachine: state " + s.GetType().FullName + " is not registered"); return; }
                var w = new NetworkWriter();
                w.Write((short)stateIndex);
                s.OnSerialize(w);
                byte[] bytes = w.ToArray();
                var r = new NetworkReader(bytes);
                var copy = (EntityState)Activator.CreateInstance(EntityStateCatalog.GetStateType(r.ReadInt16()));
                copy.OnDeserialize(r);
                if (r.Position != bytes.Length) Debug.LogWarning("EntityStateMachine: " + s.GetType().Name + " read " + r.Position + " of " + bytes.Length + " sync bytes");
                syncedStates++;
            }
            catch (Exception e)
            {
                Debug.LogWarning("EntityStateMachine: state sync of " + s.GetType().Name + " failed: " + e.Message);
            }
        }

        // Queues a state to start on the next fixed step.
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current is Uninitialized || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        // Queues the state only if the current (or queued) one accepts that priority.
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine m in gameObject.GetComponents<EntityStateMachine>())
                if (string.Equals(m.customName, customName, StringComparison.Ordinal)) return m;
            return null;
        }
    }
}
