/*
 * Builds the character's five skill definitions and installs them into the body's skill slots.
 * Make creates each SkillDef with shared defaults, registers its name and description text with
 * LanguageAPI and adds it to Plugin.Skills. Build then changes some fields after Make returns, so
 * those changes replace the defaults. Description text is put together from Tuning values once,
 * when Build runs. Assign wraps each slot's definitions in a new SkillFamily, writes it into the
 * slot by reflection and records it in Plugin.Families.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
namespace ShikamaruMod
{
    public static class SkillSetup
    {
        /// <summary>
        /// These fields are set by Build and stay null until it has run.
        /// </summary>
        public static SkillDef Kunai, Possess, Chute, Flash, Arts;
        /// <summary>
        /// T lets a caller get a subclass such as HandsSkillDef back with its extra fields. For key
        /// "m1", name and skillName become "Shikamaru_m1", the name token "SHIKAMARU_SKILL_M1" and
        /// the description token "SHIKAMARU_SKILL_M1_DESC". The defaults give one charge, spent on
        /// each use.
        /// </summary>
        private static T Make<T>(string key, string title, string description, System.Type state, string machine, float cooldown, string icon) where T : SkillDef
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = d.skillName = "Shikamaru_" + key;
            d.skillNameToken = "SHIKAMARU_SKILL_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(icon);
            d.activationState = new SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            d.baseRechargeInterval = cooldown;
            d.baseMaxStock = 1;
            d.rechargeStock = 1;
            d.requiredStock = 1;
            d.stockToConsume = 1;
            d.fullRestockOnAssign = false;
            d.resetCooldownTimerOnUse = false;
            d.beginSkillCooldownOnSkillEnd = false;
            d.isCombatSkill = true;
            d.mustKeyPress = false;
            d.interruptPriority = InterruptPriority.Skill;
            d.cancelSprintingOnActivation = true;
            d.canceledFromSprinting = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            Plugin.Skills.Add(d);
            return d;
        }
        /// <summary>
        /// The "0" format rounds to a whole number, so 1.5 gives "150%" and 0.333 gives "33%".
        /// </summary>
        private static string Pct(float v) { return (v * 100f).ToString("0") + "%"; }
        public static void Build(GameObject body)
        {
            Kunai = Make<HandsSkillDef>("m1", "Chakra Kunai", "Throw a kunai for <style=cIsDamage>" + Pct(Tuning.M1Damage.Value) + "</style> damage. Every third hit on a target sticks a <style=cIsUtility>Paper Bomb</style>: it explodes after " + Tuning.BombSeconds.Value.ToString("0") + " s, or at once from Sewing, Neck Binding or the target's death, for <style=cIsDamage>" + Pct(Tuning.BombDamage.Value) + "</style>.", typeof(KunaiThrow), "Weapon", 0f, "m1_kunai");
            // With no stock required or consumed and a zero cooldown, the kunai can be thrown
            // again at once. The Any priority lets other skills interrupt it.
            Kunai.stockToConsume = 0; Kunai.requiredStock = 0;
            Kunai.interruptPriority = InterruptPriority.Any;
            // The base recharge comes from TendrilCooldown, not from a setting named after this
            // skill.
            Possess = Make<PossessionSkillDef>("m2", "Shadow Possession", "<style=cIsUtility>Hold</style> to steer your shadow over the ground. Enemies whose shadow it touches, or who share a real shadow with it, are <style=cIsUtility>possessed</style> for " + Tuning.PossessSeconds.Value.ToString("0") + " s: they can only <style=cIsUtility>copy your movement and jumps</style> (bosses are only slowed). Each new catch or new shadow refreshes its length. Can be cast from a wall. <style=cIsUtility>Jump</style> or <style=cIsUtility>Shift</style> cancels. Extra secondary charges <style=cIsUtility>split the shadow</style> at every catch into forks that hunt down more enemies.", typeof(PossessionStance), "Weapon", Tuning.TendrilCooldown.Value, "m2_possession");
            Possess.hideStockCount = true;
            // mustKeyPress keeps a held button from recasting. Cooldown starts only when the
            // stance ends, so time spent holding does not count toward it.
            Possess.mustKeyPress = true; Possess.beginSkillCooldownOnSkillEnd = true;
            Possess.interruptPriority = InterruptPriority.Skill;
            Chute = Make<SkillDef>("shift", "Kunai Parachute", "Backflip, <style=cIsUtility>briefly untouchable</style>, and send up a kunai parachute. It drifts down for " + Tuning.ChuteSeconds.Value.ToString("0") + " s over a <style=cIsUtility>moving real shadow</style> that links every enemy standing in it.", typeof(ChuteFlip), "Body", Tuning.FlipCooldown.Value, "shift_parachute");
            Flash = Make<SkillDef>("shift_alt", "Flash Bomb", "Backflip, <style=cIsUtility>briefly untouchable</style>, and toss a flash bomb. For " + Tuning.FlashSeconds.Value.ToString("0") + " s its low light <style=cIsUtility>stretches nearby enemy shadows</style> into long strips, easy to catch.", typeof(FlashFlip), "Body", Tuning.FlipCooldown.Value, "shift_flash");
            // Both utility variants get the same changes. They are not combat skills, they keep
            // sprinting, and PrioritySkill gives them a higher interrupt priority than the
            // Skill-level defaults.
            foreach (var d in new[] { Chute, Flash }) { d.mustKeyPress = true; d.isCombatSkill = false; d.interruptPriority = InterruptPriority.PrioritySkill; d.cancelSprintingOnActivation = false; }
            // The text names a range from SewCooldown to ChokeCooldown, but the definition is
            // built with SewCooldown as its base recharge.
            Arts = Make<ArtsSkillDef>("r", "Shadow Sewing", "<style=cIsUtility>Tap</style>: shadow cords pierce enemies ahead and every possessed enemy, <style=cIsDamage>" + Tuning.SewHits.Value + "x" + Pct(Tuning.SewDamage.Value) + "</style>. <style=cIsUtility>Hold</style> with enemies possessed: <style=cIsUtility>Neck Binding</style>, up to <style=cIsDamage>" + Pct(Tuning.ChokeSnapDamage.Value) + "</style>; a full squeeze <style=cIsDamage>kills</style> non-bosses at " + Pct(Tuning.ChokeExecute.Value) + " health or less. Recharges in " + Tuning.SewCooldown.Value.ToString("0") + " to " + Tuning.ChokeCooldown.Value.ToString("0") + " s. Both set off Paper Bombs.", typeof(ShadowArts), "Weapon", Tuning.SewCooldown.Value, "r_sewing");
            ((ArtsSkillDef)Arts).held = Media.Icon("r_neck");
            Arts.mustKeyPress = true;
            Arts.interruptPriority = InterruptPriority.PrioritySkill;
            Arts.cancelSprintingOnActivation = false;
            // passive + loadout
            var skills = body.GetComponent<SkillLocator>();
            // The passive is set on the body's existing SkillLocator entry and has no SkillDef of
            // its own.
            skills.passiveSkill.enabled = true;
            skills.passiveSkill.skillNameToken = "SHIKAMARU_PASSIVE";
            skills.passiveSkill.skillDescriptionToken = "SHIKAMARU_PASSIVE_DESC";
            skills.passiveSkill.icon = Media.Icon("passive_network");
            LanguageAPI.Add("SHIKAMARU_PASSIVE", "Shadow Network");
            LanguageAPI.Add("SHIKAMARU_PASSIVE_DESC", "In real shadow your own shadow reaches <style=cIsUtility>" + Pct(Tuning.ShadeReach.Value) + " further</style> and you <style=cIsHealing>regenerate " + Tuning.ShadeRegen.Value.ToString("0.#") + " hp/s</style> more.");
            Assign(skills.primary, "Primary", new[] { Kunai });
            Assign(skills.secondary, "Secondary", new[] { Possess });
            // The utility slot is the only one here with two variants, Chute first, then Flash.
            Assign(skills.utility, "Utility", new[] { Chute, Flash });
            Assign(skills.special, "Special", new[] { Arts });
            // The two callbacks let VoiceLoadout add the families and skills it creates to the
            // same Plugin lists that Make and Assign use.
            VoiceLoadout.Register(body, "SHIKAMARU", Media.Icon("voice_jp"), Media.Icon("voice_en"), f => Plugin.Families.Add(f), d => Plugin.Skills.Add(d));
        }
        /// <summary>
        /// The order of defs becomes the order of the family's variants. Each call makes a new
        /// SkillFamily, so calling it twice for one slot replaces the earlier family on that slot
        /// while both stay in Plugin.Families.
        /// </summary>
        private static void Assign(GenericSkill s, string slot, params SkillDef[] defs)
        {
            var f = ScriptableObject.CreateInstance<SkillFamily>();
            f.name = "ShikamaruFamily" + slot;
            f.variants = new SkillFamily.Variant[defs.Length];
            for (int i = 0; i < defs.Length; i++)
                f.variants[i] = new SkillFamily.Variant { skillDef = defs[i], viewableNode = new ViewablesCatalog.Node(defs[i].skillName, false) };
            // The family is written into GenericSkill's non-public instance field "_skillFamily"
            // through reflection rather than through a public member.
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(s, f);
            Plugin.Families.Add(f);
        }
    }
}
