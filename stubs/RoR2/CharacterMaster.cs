// Stand-in for the game's RoR2.CharacterMaster, Inventory, PlayerCharacterMasterController,
// CharacterDeathBehavior and SetStateOnHurt: the master spawns and links its body; death puts the
// body's state machines into the right states.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.Monster;
        [NonSerialized] public Loadout loadout = new Loadout();

        [NonSerialized] private GameObject bodyInstanceObject;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                CharacterBody b = GetBody();
                if (b && b.teamComponent) b.teamComponent.teamIndex = value;
            }
        }

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        // Instantiates the body prefab and links it: master, team, loadout skills.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            GameObject go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            go.SetActive(true);
            CharacterBody b = go.GetComponent<CharacterBody>();
            if (b) b.master = this;
            TeamComponent t = go.GetComponent<TeamComponent>();
            if (t) t.teamIndex = _teamIndex;
            bodyInstanceObject = go;
            if (loadout != null && b) loadout.ApplyToBody(b);
            if (NetworkServer.active && go.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(go);
            return b;
        }
    }

    // Item stacks held by a master.
    public class Inventory : MonoBehaviour
    {
        [NonSerialized] private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
        public event Action onInventoryChanged;

        public int GetItemCount(ItemIndex itemIndex)
        {
            int n;
            return items.TryGetValue(itemIndex, out n) ? n : 0;
        }

        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;

        /// <summary>
        /// The game's GiveItem only works on the server and warns elsewhere; here items are given
        /// on any peer, and only a count of zero or less is refused.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (count <= 0) return;
            items[itemIndex] = GetItemCount(itemIndex) + count;
            Changed();
        }

        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }

        /// <summary>
        /// The game's RemoveItem does nothing when called off the server or with a count of zero or
        /// less; this stub has neither check, so a negative count raises the stack instead of
        /// lowering it.
        /// </summary>
        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            int n = GetItemCount(itemIndex) - count;
            if (n > 0) items[itemIndex] = n; else items.Remove(itemIndex);
            Changed();
        }

        private void Changed()
        {
            onInventoryChanged?.Invoke();
            CharacterMaster m = GetComponent<CharacterMaster>();
            CharacterBody b = m ? m.GetBody() : null;
            if (b) b.MarkAllStatsDirty();
        }
    }

    // Marks a master as the local player's: the host writes its body's input bank.
    public class PlayerCharacterMasterController : MonoBehaviour { }

    // On death: the death state on its machine, the other listed machines to Idle.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (!deathStateMachine) deathStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (deathStateMachine)
            {
                EntityState s = deathState.Instantiate() ?? new GenericCharacterDeath();
                deathStateMachine.SetNextState(s);
            }
            if (idleStateMachine != null)
                foreach (EntityStateMachine m in idleStateMachine)
                    if (m) m.SetNextState(new Idle());
        }
    }

    // The body's hurt-state machine and the machines it idles; nothing here stuns or freezes.
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        private void Awake()
        {
            if (!targetStateMachine) targetStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }
    }
}
