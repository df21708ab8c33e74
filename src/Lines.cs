/*
 * Plays short voice callouts for a character body, each throttled per key and per body, and
 * credits a kill when a body of the mod's own body index damages a victim that dies within half a
 * second. Say picks the skin-specific key and a duration, then asks Snd.Voice to play it.
 * OnDamageNotified queues one watch per victim's HealthComponent and creates the Runner on first
 * use. The Runner polls those watches every frame and says a kill line when a victim is no longer
 * alive.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShikamaruMod
{
    /// <summary>Short voice callouts, throttled per body.</summary>
    public static class Lines
    {
        // Voice line lengths, in seconds.
        static readonly Dictionary<string, float> Len = new Dictionary<string, float>
        {
            {"Lock", 1.0f}, {"Cast", 0.6f}, {"MultiLock", 1.4f}, {"Sew", 2.0f}, {"Neck", 1.3f}, {"Snap", 1.8f}, {"Flip", 0.7f},
            {"Chute", 1.6f}, {"Flash", 1.5f}, {"Bomb", 1.1f},
            {"Kill", 1.6f}, {"KillBoss", 2.3f},
            {"Atk1", 0.4f}, {"Atk2", 0.4f}, {"Atk3", 0.7f}, {"Dodge", 1.0f},
            {"Death", 2.2f},
            {"GLock", 1.5f}, {"GCast", 1.8f}, {"GNeck", 2.4f},
        };

        /// <summary>The "G"-prefixed key for a kid skin, the plain key otherwise.</summary>
        public static string Key(CharacterBody b, string key)
        {
            var v = CharVisual.Find(b);
            // For a kid skin, "Lock" becomes "GLock", which the table gives 1.5 s.
            return v && CharVisual.IsKid(v.ShownSkin) ? "G" + key : key;
        }

        static readonly Dictionary<string, float> last = new Dictionary<string, float>();

        public static bool Say(CharacterBody b, string key, int prio = 1, float gap = 0f, float chance = 1f)
        {
            if (!b) return false;
            // The throttle key joins the line key with the body's instance id, so each body keeps
            // its own gap per line.
            string k = key + b.GetInstanceID();
            if (gap > 0 && last.TryGetValue(k, out var t) && Time.time - t < gap) return false;
            if (chance < 1f && Random.value > chance) return false;
            var spoken = Key(b, key);
            // A spoken key missing from the table, such as "GSew", falls back to the plain "Sew"
            // (2.0 s); if neither is listed, the duration is 1.2 s.
            if (!Len.TryGetValue(spoken, out float len) && !Len.TryGetValue(key, out len)) len = 1.2f;
            if (!Snd.Voice(b, spoken, len, false, prio, Tuning.Verbose.Value)) return false;   // no matching take
            // The time is recorded only after a take actually played, so a failed attempt does not
            // start the gap.
            last[k] = Time.time;
            return true;
        }

        static readonly List<Pending> pending = new List<Pending>();
        sealed class Pending { public CharacterBody me; public HealthComponent hc; public float until; }

        // A rare extra sound on top of a swing.
        public static void Grunt(CharacterBody b, string key)
        { if (b && Random.value < 0.30f) Say(b, key, 0, 4f); }

        // DamageDealtMessage fires once per dealt damage, whatever the source,
        // so a victim dying shortly after is credited as a kill.
        static Runner runner;

        public static void OnDamageNotified(DamageDealtMessage m)
        {
            if (m == null || !m.attacker || !m.victim || !Plugin.Body) return;
            var me = m.attacker.GetComponent<CharacterBody>();
            if (!me || me.bodyIndex != BodyCatalog.FindBodyIndex(Plugin.Body)) return;
            var hc = m.victim.GetComponent<HealthComponent>();
            if (!hc || !hc.body) return;
            // Further hits on a victim already being watched leave the first watch's 0.5 s
            // deadline as it was.
            foreach (var p in pending) if (p.hc == hc) return;   // one watch per body
            pending.Add(new Pending { me = me, hc = hc, until = Time.time + 0.5f });
            if (!runner)
            {
                var g = new GameObject("ShikamaruLines");
                // The Runner survives scene loads, so watches queued before a load keep being
                // polled.
                Object.DontDestroyOnLoad(g);
                runner = g.AddComponent<Runner>();
            }
        }

        sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                // Walking backwards lets RemoveAt drop entries without skipping the next one.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var p = pending[i];
                    if (!p.hc || !p.me)
                    {
                        pending.RemoveAt(i);
                    }
                    else if (!p.hc.alive)
                    {
                        pending.RemoveAt(i);
                        var victim = p.hc.body;
                        if (Possession.IsBoss(victim)) Say(p.me, "KillBoss", 1, 10f);
                        else Say(p.me, "Kill", 0, 20f, victim && victim.isElite ? 0.5f : 0.06f);
                    }
                    else if (Time.time > p.until)
                    {
                        pending.RemoveAt(i);
                    }
                }
            }
        }
    }
}
