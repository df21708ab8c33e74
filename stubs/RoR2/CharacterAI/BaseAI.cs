// Stand-in for the game's RoR2.CharacterAI.BaseAI and AISkillDriver: a plain monster brain on a
// master. Each fixed step it aims its body's input bank at the nearest living enemy body, walks
// toward it, and presses the skill of the first driver whose range and readiness hold (else primary).
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum MovementType { ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }

        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public MovementType movementType = MovementType.ChaseMoveTarget;
    }

    public class BaseAI : MonoBehaviour
    {
        public float enemySearchRange = 200f;
        public float stopDistance = 3f;
        [System.NonSerialized] public CharacterBody currentEnemy;
        [System.NonSerialized] public AISkillDriver selectedSkilldriverName;

        [System.NonSerialized] private CharacterMaster master;
        [System.NonSerialized] private float pressUntil;
        public const float KeyPressHold = 1f;

        private void Awake() { master = GetComponent<CharacterMaster>(); }

        public CharacterBody body => master ? master.GetBody() : null;

        // The nearest living body on another team within range.
        public CharacterBody FindEnemy(CharacterBody self)
        {
            CharacterBody best = null;
            float near = enemySearchRange * enemySearchRange;
            TeamIndex team = self.teamComponent ? self.teamComponent.teamIndex : TeamIndex.None;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || b == self || !b.healthComponent || !b.healthComponent.alive) continue;
                TeamIndex t = b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None;
                if (t == team && team != TeamIndex.None) continue;
                float d = (b.corePosition - self.corePosition).sqrMagnitude;
                if (d < near) { near = d; best = b; }
            }
            return best;
        }

        private void FixedUpdate()
        {
            if (!master) master = GetComponent<CharacterMaster>();
            CharacterBody self = body;
            if (!self || !self.inputBank || !self.healthComponent || !self.healthComponent.alive) return;
            InputBankTest bank = self.inputBank;
            currentEnemy = FindEnemy(self);
            if (!currentEnemy)
            {
                bank.moveVector = Vector3.zero;
                bank.PushSkills(false, false, false, false);
                bank.jump.PushState(false);
                return;
            }

            Vector3 to = currentEnemy.corePosition - self.corePosition;
            float dist = to.magnitude;
            // A key-press skill being held keeps its driver until it is let go.
            AISkillDriver driver = Time.fixedTime < pressUntil && selectedSkilldriverName ? selectedSkilldriverName : Choose(self, dist);
            selectedSkilldriverName = driver;

            Vector3 flat = new Vector3(to.x, 0f, to.z);
            Vector3 dir = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.zero;
            AISkillDriver.MovementType move = driver ? driver.movementType : AISkillDriver.MovementType.ChaseMoveTarget;
            switch (move)
            {
                case AISkillDriver.MovementType.FleeMoveTarget: bank.moveVector = -dir; break;
                case AISkillDriver.MovementType.StrafeMovetarget: bank.moveVector = Vector3.Cross(Vector3.up, dir); break;
                default: bank.moveVector = dist > stopDistance ? dir : Vector3.zero; break;
            }
            // Aim at the enemy.
            bank.aimDirection = currentEnemy.corePosition - bank.aimOrigin;
            bank.jump.PushState(false);

            // The button is held down, except for a key-press skill, which is held for
            // KeyPressHold seconds and then let go for a step, so it can fire again.
            SkillSlot slot = driver ? driver.skillSlot : SkillSlot.Primary;
            GenericSkill skill = self.skillLocator ? self.skillLocator.GetSkill(slot) : null;
            bool press = true;
            if (skill && skill.mustKeyPress)
            {
                if (Time.fixedTime >= pressUntil) pressUntil = Time.fixedTime + KeyPressHold;
                press = Time.fixedTime + Time.fixedDeltaTime < pressUntil;
            }
            bank.PushSkills(press && slot == SkillSlot.Primary, press && slot == SkillSlot.Secondary,
                press && slot == SkillSlot.Utility, press && slot == SkillSlot.Special);
        }

        // The first driver (in component order) whose distance and readiness fit.
        private AISkillDriver Choose(CharacterBody self, float dist)
        {
            AISkillDriver[] drivers = GetComponents<AISkillDriver>();
            foreach (AISkillDriver d in drivers)
            {
                if (!d.enabled) continue;
                if (dist < d.minDistance || dist > d.maxDistance) continue;
                if (d.requireSkillReady)
                {
                    GenericSkill s = self.skillLocator ? self.skillLocator.GetSkill(d.skillSlot) : null;
                    if (!s || !s.IsReady()) continue;
                }
                return d;
            }
            return null;
        }
    }
}
