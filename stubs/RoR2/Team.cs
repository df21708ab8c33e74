// Stand-in for the game's RoR2.TeamIndex, TeamComponent, FriendlyFireManager, HurtBox and
// HurtBoxGroup: which side a body is on, and the colliders that take its hits.
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2
    }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set => _teamIndex = value;
        }
    }

    // Friendly fire is off: a direct hit lands only on another team (or a teamless target).
    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim) return false;
            CharacterBody b = victim.body;
            TeamIndex vt = b && b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None;
            return vt == TeamIndex.None || attackerTeamIndex == TeamIndex.None || vt != attackerTeamIndex;
        }
    }

    // A collider that takes hits for a health component.
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        private Collider _collider;

        private void Awake()
        {
            if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>();
            if (!hurtBoxGroup) hurtBoxGroup = GetComponentInParent<HurtBoxGroup>();
        }

        public Collider collider => _collider ? _collider : (_collider = GetComponent<Collider>());

        // The team of the body it belongs to, else none.
        public TeamIndex teamIndex
        {
            get
            {
                CharacterBody b = healthComponent ? healthComponent.body : null;
                return b && b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None;
            }
        }
    }

    // The model's hurtboxes, with the main one (aimed at, shown on the HUD).
    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;

        private void Awake()
        {
            if (hurtBoxes == null || hurtBoxes.Length == 0) hurtBoxes = GetComponentsInChildren<HurtBox>(true);
            foreach (HurtBox h in hurtBoxes) if (h) h.hurtBoxGroup = this;
            if (!mainHurtBox && hurtBoxes.Length > 0) mainHurtBox = hurtBoxes[0];
        }
    }
}
