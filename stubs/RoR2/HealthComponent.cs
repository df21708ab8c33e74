// Stand-in for the game's RoR2.HealthComponent and its damage types (DamageInfo, DamageType,
// DamageTypeCombo, DamageReport, DamageDealtMessage, GlobalEventManager): health,
// damage with armour, death events and regeneration.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        BypassArmor = 2,
        BypassOneShotProtection = 64
    }

    [Flags]
    public enum DamageTypeExtended : uint
    {
        Generic = 0
    }

    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0,
        Primary = 1,
        Special = 8
    }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        /// <summary>
        /// The extended argument is dropped; unlike the game's DamageTypeCombo, this stub has no
        /// field for extended damage flags, so they never reach TakeDamage.
        /// </summary>
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type;
            damageSource = source;
        }

        public override string ToString() => damageType + "/" + damageSource;
    }

    public enum DamageColorIndex : byte
    {
        Default
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HurtBox inflictedHurtbox;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    // What clients are told about each dealt damage (who hit whom).
    public class DamageDealtMessage
    {
        public GameObject victim;
        public GameObject attacker;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;

        // The scene's manager, made on first use.
        public static GlobalEventManager instance
        {
            get
            {
                if (!_instance) _instance = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
                return _instance;
            }
        }

        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        private void Awake() { if (!_instance) _instance = this; }

        // On-hit effects of a landed hit on an enemy: none without items.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        // Effects of any landed hit, enemy or not: none without items.
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void ServerDamageDealt(DamageReport report)
        {
            onServerDamageDealt?.Invoke(report);
            DamageInfo di = report.damageInfo;
            var m = new DamageDealtMessage
            {
                victim = report.victim ? report.victim.gameObject : null,
                attacker = di.attacker
            };
            onClientDamageNotified?.Invoke(m);
        }

        internal static void ServerCharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        [NonSerialized] public float health = -1f;

        [NonSerialized] private CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullCombinedHealth => fullHealth;
        /// <summary>
        /// Here combined health is health alone; the game adds shield and barrier, and
        /// fullCombinedHealth likewise has no shield part in this stub.
        /// </summary>
        public float combinedHealth => health;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        [NonSerialized] private bool deathSent;

        // Full health (the body's Start calls this once its stats exist).
        public void ResetToFull()
        {
            health = fullHealth;
            deathSent = false;
        }

        // A health component without a body starts full here (a body does it after its stats).
        private void Start() { if (health < 0f && !body) ResetToFull(); }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !alive) return;
            // Regeneration (hp per second).
            float r = body ? body.regen : 0f;
            if (r > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + r * Time.fixedDeltaTime);
        }

        private bool Invincible()
        {
            if (!body) return false;
            BuffDef hidden = RoR2Content.Buffs.HiddenInvincibility;
            return hidden && body.HasBuff(hidden);
        }

        // Server: armour, crit, health, force, reports and death.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo == null) return;
            if (!alive || Invincible()) { damageInfo.rejected = true; return; }

            float amount = damageInfo.damage;
            // A crit always doubles the damage here; the game uses the attacker body's crit
            // multiplier and falls back to two only when there is no attacker body.
            if (damageInfo.crit) amount *= 2f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0 && body)
            {
                float armor = body.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            amount = Mathf.Max(0f, amount);

            // All damage comes straight off health; the game takes it from barrier and shield
            // before health, and neither exists in this stub.
            health -= amount;
            if (health < 0f) health = 0f;

            ApplyForce(damageInfo);

            var report = new DamageReport(damageInfo, this, amount);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) Death(report);
        }

        private void ApplyForce(DamageInfo damageInfo)
        {
            if (damageInfo.force == Vector3.zero || !body) return;
            if (body.characterMotor) body.characterMotor.ApplyForce(damageInfo.force, false, false);
            else if (body.rigidbody && !body.rigidbody.isKinematic) body.rigidbody.velocity += damageInfo.force / Mathf.Max(1f, body.rigidbody.mass);
        }

        private void Death(DamageReport report)
        {
            if (deathSent) return;
            deathSent = true;
            CharacterDeathBehavior d = GetComponent<CharacterDeathBehavior>();
            if (d) d.OnDeath();
            GlobalEventManager.ServerCharacterDeath(report);
        }

        // Server: kills the body outright, credited to the killer.
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default(DamageTypeCombo))
        {
            if (!NetworkServer.active || !alive) return;
            var di = new DamageInfo
            {
                attacker = killerOverride,
                damage = combinedHealth,
                damageType = damageType
            };
            float before = combinedHealth;
            health = 0f;
            var report = new DamageReport(di, this, before);
            GlobalEventManager.ServerDamageDealt(report);
            Death(report);
        }
    }
}
