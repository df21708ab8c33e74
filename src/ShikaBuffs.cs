/*
 * Creates the mod's BuffDefs, registers each in Plugin.Buffs and hooks stat recalculation. Build
 * must run before the static fields are read. Slowed reduces move speed and Shade adds regen that
 * grows with level; Bombed is the only stacking buff.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace ShikamaruMod {
    public static class ShikaBuffs {
        public static BuffDef Possessed;   // the shadow holds you
        public static BuffDef Bombed;      // stacked
        public static BuffDef Shade;
        public static BuffDef Slowed;
        public static BuffDef Counting;

        /// <summary>
        /// hidden defaults to false, so each buff built here is shown.
        /// </summary>
        private static BuffDef Make(string name, string icon, Color c, bool debuff, bool stack, bool hidden = false) {
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.iconSprite = Media.Icon(icon);
            b.buffColor = c;
            b.isDebuff = debuff;
            b.canStack = stack;
            b.isHidden = hidden;
            Plugin.Buffs.Add(b);
            return b;
        }

        public static void Build() {
            Possessed = Make("ShikamaruPossessed", "buff_possessed", new Color(0.72f, 0.68f, 0.85f), true, false);
            Bombed = Make("ShikamaruPaperBomb", "buff_bomb", new Color(1f, 0.82f, 0.45f), true, true);
            Shade = Make("ShikamaruShade", "buff_shade", Color.white, false, false);
            // Reuses the possessed icon with a darker tint.
            Slowed = Make("ShikamaruBound", "buff_possessed", new Color(0.5f, 0.45f, 0.7f), true, false);

            RecalculateStatsAPI.GetStatCoefficients += (b, a) => {
                if (!b) return;
                // R2API divides move speed by one plus this reduction, so adding 1 halves it.
                if (b.HasBuff(Slowed)) a.moveSpeedReductionMultAdd += 1f;
                if (b.HasBuff(Shade))
                    a.baseRegenAdd += Tuning.ShadeRegen.Value * (1f + 0.2f * (b.level - 1f));
            };
        }
    }
}
