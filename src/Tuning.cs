/*
 * Declares the config handles for body stats, skills, wall running and debugging. Bind registers
 * each one under a section and key with its default and description. Every field is null until
 * Bind runs with the plugin's ConfigFile, so Bind must run before any value is read. BepInEx keeps
 * a value already saved under the same section and key in place of the default.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

// Every number in one place, bound to the BepInEx config file.
namespace ShikamaruMod {
    public static class Tuning {
        /// <summary>
        /// Verbose turns on extra log lines; Forks decides whether extra secondary charges split
        /// the shadow.
        /// </summary>
        public static ConfigEntry<bool> Verbose, Forks;

        // Wall run
        public static ConfigEntry<float> WallSpeed, WallMinimumAngle;

        // Body
        public static ConfigEntry<float> BaseHealth, BaseArmor, BaseDamage;
        /// <summary>
        /// Movement values: speeds in metres per second, sprint as a multiplier and air control as
        /// a fraction.
        /// </summary>
        public static ConfigEntry<float> MoveSpeed, SprintMultiplier, Acceleration, JumpPower,
            AirControl;
        /// <summary>
        /// Counts total jumps, so the default 2 allows one in the air.
        /// </summary>
        public static ConfigEntry<int> JumpCount;

        // M1 Chakra Kunai
        public static ConfigEntry<float> M1Damage, M1Proc, M1Range;
        /// <summary>
        /// Counted per target: with 3, every third kunai hit on the same enemy sticks a bomb.
        /// </summary>
        public static ConfigEntry<int> BombEvery;
        /// <summary>
        /// Paper bomb fuse in seconds, blast coefficient, radius in metres and proc coefficient.
        /// </summary>
        public static ConfigEntry<float> BombSeconds, BombDamage, BombRadius, BombProc;

        // M2 Shadow Possession
        public static ConfigEntry<float> TendrilLength, TendrilSpeed, TendrilCooldown,
            PossessSeconds, BossSlowSeconds;

        // Passive, always on
        public static ConfigEntry<float> ShadeReach, ShadeRegen;

        // Shift (backflip and kunai parachute)
        public static ConfigEntry<float> FlipCooldown, FlipBack, FlipUp, FlipIframes;
        /// <summary>
        /// Duration of the kunai parachute and radius of the real shadow under it.
        /// </summary>
        public static ConfigEntry<float> ChuteSeconds, ChuteRadius;

        // Shift (low light flash)
        public static ConfigEntry<float> FlashSeconds, FlashRange, FlashStretch, FlashWidth;

        // R Shadow Sewing
        public static ConfigEntry<float> SewDamage, SewProc, SewRange, SewCone, SewCooldown;
        /// <summary>
        /// Whole number of needle hits each target takes.
        /// </summary>
        public static ConfigEntry<int> SewHits;

        // R Shadow Neck Binding (hold R)
        public static ConfigEntry<float> ChokeHold, ChokeSeconds, ChokeTickDamage, ChokeTickProc,
            ChokeSnapDamage, ChokeSnapProc, ChokeExecute, ChokeCooldown;

        /// <summary>
        /// The section and key strings form each entry's identity in the config file, so renaming
        /// either makes BepInEx treat it as a new entry at its default. Damage values are
        /// coefficients of base damage, where 1.0 means 100%.
        /// </summary>
        public static void Bind(ConfigFile c) {
            // Body section: base stats, then movement.
            BaseHealth = c.Bind("Body", "Base health", 110f,
                "Base max health (+30% per level like vanilla).");
            BaseArmor = c.Bind("Body", "Base armor", 0f, "Base armor.");
            BaseDamage = c.Bind("Body", "Base damage", 12f, "Base damage (+2.4/level).");
            MoveSpeed = c.Bind("Body", "Move speed", 7f,
                "Base move speed (m/s). Vanilla survivors 7.");
            SprintMultiplier = c.Bind("Body", "Sprint multiplier", 1.45f,
                "Sprint speed multiplier. Vanilla 1.45.");
            // Ground acceleration, at the vanilla default.
            Acceleration = c.Bind("Body", "Acceleration", 80f, "Ground acceleration. Vanilla 80.");
            JumpPower = c.Bind("Body", "Jump power", 16f, "Jump power. Vanilla 15-16.");
            JumpCount = c.Bind("Body", "Jump count", 2, "Jumps (2 = one air jump).");
            AirControl = c.Bind("Body", "Air control", 0.4f,
                "Air control (0-1). Commando 0.25.");

            // M1 section: kunai coefficient, proc and range, then the paper bomb entries.
            M1Damage = c.Bind("M1 Chakra Kunai", "Damage", 1.7f,
                "Kunai coefficient (170%).");
            M1Proc = c.Bind("M1 Chakra Kunai", "Proc coefficient", 1f, "Proc coefficient.");
            M1Range = c.Bind("M1 Chakra Kunai", "Range", 75f, "Range (m).");
            BombEvery = c.Bind("M1 Chakra Kunai", "Hits per paper bomb", 3,
                "Every Nth kunai hit on the same target sticks a paper bomb.");
            BombSeconds = c.Bind("M1 Chakra Kunai", "Paper bomb fuse seconds", 8f,
                "Seconds from sticking until a paper bomb explodes on its own.");
            BombDamage = c.Bind("M1 Chakra Kunai", "Paper bomb damage", 3.2f,
                "Blast coefficient (320%).");
            BombRadius = c.Bind("M1 Chakra Kunai", "Paper bomb radius", 7f, "Blast radius (m).");
            BombProc = c.Bind("M1 Chakra Kunai", "Paper bomb proc coefficient", 1f,
                "Blast proc coefficient.");

            // Shadow reach is a length budget in metres that running and holding spend.
            TendrilLength = c.Bind("M2 Shadow Possession", "Shadow reach", 40f,
                "Metres of shadow in the bar. Running spends it (less inside real shadow), " +
                "holding spends it slowly; every newly caught enemy or new real shadow refills it.");
            // Speed in metres per second of the shadow's leading end.
            TendrilSpeed = c.Bind("M2 Shadow Possession", "Shadow run speed", 25f,
                "Speed (m/s) of the shadow's head.");
            TendrilCooldown = c.Bind("M2 Shadow Possession", "Recharge", 3f,
                "Cooldown in seconds (after release).");
            // Seconds of possession lock, refreshed when the shadow touches the enemy again.
            PossessSeconds = c.Bind("M2 Shadow Possession", "Possession lock seconds", 10f,
                "Seconds an enemy stays possessed (re-touching refreshes it).");
            // Boolean switch; when off, extra charges have no effect at all.
            Forks = c.Bind("M2 Shadow Possession", "Extra charges split the shadow", true,
                "Extra secondary charges (Backup Magazine) fork the shadow at every new catch " +
                "or new real shadow. Off: extra charges do nothing (they never give extra casts).");
            // Bosses are slowed for this many seconds instead of being rooted.
            BossSlowSeconds = c.Bind("M2 Shadow Possession", "Boss slow seconds", 2f,
                "Bosses are linked, never rooted: seconds of half move speed on lock.");

            // Passive section: a fractional reach bonus and a regeneration rate, both active only
            // in real shadow.
            ShadeReach = c.Bind("Passive Shadow Network", "Reach bonus", 0.35f,
                "Extra shadow length while standing in real shadow (+35%).");
            ShadeRegen = c.Bind("Passive Shadow Network", "Regeneration", 2.5f,
                "Extra health regeneration (hp/s at level 1) while standing in real shadow.");

            // Shift section: one recharge shared by the backflip and flash variants, then the
            // backflip, parachute and flash values.
            FlipCooldown = c.Bind("Shift", "Recharge", 8f,
                "Cooldown in seconds (both variants).");
            FlipBack = c.Bind("Shift", "Backflip speed", 20f, "Backward speed (m/s).");
            FlipUp = c.Bind("Shift", "Backflip lift", 14f, "Upward speed (m/s).");
            FlipIframes = c.Bind("Shift", "Invulnerable seconds", 0.4f,
                "Invulnerability at the start of the flip.");
            ChuteSeconds = c.Bind("Shift", "Parachute seconds", 7f,
                "Seconds the kunai parachute drifts down.");
            ChuteRadius = c.Bind("Shift", "Parachute shadow radius", 8f,
                "Radius (m) of the real shadow below it.");
            FlashSeconds = c.Bind("Shift", "Flash seconds", 4f, "Seconds the low light burns.");
            FlashRange = c.Bind("Shift", "Flash range", 32f, "Range (m) of the low light.");
            FlashStretch = c.Bind("Shift", "Flash shadow length", 11f,
                "Length (m) enemy shadows are stretched to.");
            // A half width, so the full stretched shadow is twice this value across.
            FlashWidth = c.Bind("Shift", "Flash shadow width", 1.7f,
                "Half width (m) of the stretched shadows.");

            // R section: per-needle coefficient, hit count, proc, forward range, cone half angle
            // and recharge.
            SewDamage = c.Bind("R Shadow Sewing", "Needle damage", 1.6f,
                "Coefficient of each needle hit (160%).");
            SewHits = c.Bind("R Shadow Sewing", "Needle hits", 3, "Needle hits per target.");
            SewProc = c.Bind("R Shadow Sewing", "Proc coefficient", 1f,
                "Proc coefficient per needle hit.");
            SewRange = c.Bind("R Shadow Sewing", "Range", 24f, "Range (m) of the forward eruption.");
            SewCone = c.Bind("R Shadow Sewing", "Half angle", 26f,
                "Half angle (degrees) of the forward eruption.");
            SewCooldown = c.Bind("R Shadow Sewing", "Recharge", 7f, "Cooldown in seconds.");

            // Neck Binding entries: hold threshold, squeeze time, tick and snap coefficients,
            // execute fraction and recharge.
            ChokeHold = c.Bind("R Shadow Neck Binding", "Hold threshold", 0.2f,
                "Seconds R must be held (with at least one possessed enemy) before it becomes " +
                "Neck Binding.");
            ChokeSeconds = c.Bind("R Shadow Neck Binding", "Full squeeze seconds", 2.5f,
                "Seconds to the snap.");
            ChokeTickDamage = c.Bind("R Shadow Neck Binding", "Tick damage", 0.35f,
                "Coefficient of the first tick; ticks escalate to twice this.");
            ChokeTickProc = c.Bind("R Shadow Neck Binding", "Tick proc coefficient", 0.15f,
                "Proc coefficient per tick.");
            ChokeSnapDamage = c.Bind("R Shadow Neck Binding", "Snap damage", 14f,
                "Coefficient of the full snap (1400%); early release deals the fraction squeezed.");
            ChokeSnapProc = c.Bind("R Shadow Neck Binding", "Snap proc coefficient", 1f,
                "Proc coefficient of the snap.");
            // A health fraction between 0 and 1; 0.5 means half health or less.
            ChokeExecute = c.Bind("R Shadow Neck Binding", "Execute threshold", 0.5f,
                "A full snap kills ordinary enemies at or below this health fraction " +
                "(bosses are never executed).");
            ChokeCooldown = c.Bind("R Shadow Neck Binding", "Recharge", 12f,
                "Cooldown in seconds after a choke.");

            // AcceptableValueRange makes BepInEx keep the value between 2 and 25.
            WallSpeed = c.Bind("Wall Run", "Speed at base movement", 9f,
                new ConfigDescription("Wall-run speed (m/s) at base movement speed; scales " +
                    "with movement speed.", new AcceptableValueRange<float>(2f, 25f)));
            // Kept between −30 and 0 degrees.
            WallMinimumAngle = c.Bind("Wall Run", "Minimum travel angle", -12f,
                new ConfigDescription("Most downward diagonal (degrees) that keeps him on the " +
                    "wall.", new AcceptableValueRange<float>(-30f, 0f)));

            // Off by default.
            Verbose = c.Bind("Debug", "Verbose log", false,
                "Extra log lines for troubleshooting.");
        }
    }
}
