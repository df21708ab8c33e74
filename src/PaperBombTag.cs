/*
 * Tracks paper bombs on each victim body, one entry per owning body, and turns kunai hits, direct
 * sticks and detonation requests into area blasts on the server. The static entry points find or
 * add the tag on the victim and then edit that owner's entry. FixedUpdate later fires queued or
 * expired bombs through Boom, and Sync keeps the Bombed buff stacks matched to the stuck entries.
 * A static registry of enabled tags lets DetonateAll reach every victim, and a shared step marker
 * lets only one fuse expire per fixed step. The victim's death or destruction sets off any bombs
 * still stuck.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using BepInEx;
using BepInEx.Configuration;
using Path = System.IO.Path;

namespace ShikamaruMod
{
    /// <summary>
    /// Paper Bombs stuck on one body, one entry per owner.
    /// Each entry detonates on its own owner's signal, or by its own fuse.
    /// </summary>
    public sealed class PaperBombTag : MonoBehaviour
    {
        /// <summary>
        /// Per-owner state on one victim. hits counts kunai hits toward the next stick, and until
        /// is the fixed-time fuse deadline. pending marks a detonation due at boomAt, and stuck
        /// says a bomb is attached right now.
        /// </summary>
        private sealed class Entry
        {
            public CharacterBody owner;
            public int hits;
            public float until;
            public bool stuck;
            public bool pending;
            public float boomAt;
        }

        /// <summary>
        /// Entries are only ever added, never removed here, so an owner's hit count survives its
        /// bombs going off and being stuck again.
        /// </summary>
        private readonly List<Entry> list = new List<Entry>();
        private CharacterBody body;
        /// <summary>
        /// Number of Bombed stacks that Sync has added to body and not yet taken back; each Sync
        /// compares it to the stuck count.
        /// </summary>
        private int buffs;
        /// <summary>
        /// Victim position from the latest server FixedUpdate, which OnDestroy uses once the body
        /// may be gone; zero means it was never recorded.
        /// </summary>
        private Vector3 lastPos;
        /// <summary>
        /// Every enabled tag, added and removed by OnEnable and OnDisable, so DetonateAll can reach
        /// bombs on any victim.
        /// </summary>
        private static readonly List<PaperBombTag> all = new List<PaperBombTag>();
        /// <summary>
        /// Fixed time of the last fuse expiry. Starting at -1 lets the first step claim a turn,
        /// since fixed time is never negative.
        /// </summary>
        private static float fuseStep = -1f;

        /// <summary>
        /// The cached body may be null if the object has no CharacterBody; Sync and FixedUpdate
        /// test it before use.
        /// </summary>
        private void OnEnable() { all.Add(this); body = GetComponent<CharacterBody>(); }
        private void OnDisable() { all.Remove(this); }

        // When the victim leaves the world the pending boom has nowhere left to fire,
        // so every stuck entry with a living owner goes off at the last known spot.
        private void OnDestroy()
        {
            // Skips the blast when not on the server, outside a live run or stage, while the scene
            // is unloading, or when no position was ever recorded.
            if (!NetworkServer.active || !Run.instance || !gameObject.scene.isLoaded || !Stage.instance || lastPos == Vector3.zero)
            {
                return;
            }

            foreach (Entry e in list)
            {
                if (e.stuck && e.owner)
                {
                    // Clearing the flags first means the entry no longer counts as stuck. Entries
                    // that OnDeath already cleared fail the test above, so a dying victim does not
                    // blow a second time here.
                    e.stuck = e.pending = false;
                    Boom(e.owner, null, lastPos);
                }
            }
        }

        /// <summary>
        /// Find-or-create: returns the owner's entry, adding one with zero hits and no bomb on
        /// first contact, so callers never get null.
        /// </summary>
        private Entry For(CharacterBody owner)
        {
            foreach (Entry e in list)
            {
                if (e.owner == owner)
                {
                    return e;
                }
            }

            Entry created = new Entry { owner = owner };
            list.Add(created);
            return created;
        }

        /// <summary>
        /// Returns the tag on v and adds one only when add is true, so read-only callers that pass
        /// false never attach a component to the body they ask about.
        /// </summary>
        private static PaperBombTag On(CharacterBody v, bool add)
        {
            if (!v)
            {
                return null;
            }

            PaperBombTag tag = v.GetComponent<PaperBombTag>();
            return tag ? tag : (add ? v.gameObject.AddComponent<PaperBombTag>() : null);
        }

        /// <summary>
        /// One kunai hit. Every Nth hit by the same owner on the same target arms it,
        /// unless that owner's bomb is already stuck there.
        /// </summary>
        public static void KunaiHit(CharacterBody owner, CharacterBody victim)
        {
            if (!NetworkServer.active || !owner || !victim || !victim.healthComponent || !victim.healthComponent.alive)
            {
                return;
            }

            Entry e = On(victim, true).For(owner);
            // Hits are not counted while this owner's bomb is on the target, so the next cycle
            // starts only after it goes off.
            if (e.stuck)
            {
                return;
            }

            ++e.hits;
            // With BombEvery at 3, hits go 1, 2, 3. The third resets the count to 0 and sticks a
            // bomb, and counting resumes only once that bomb is gone.
            if (e.hits >= Tuning.BombEvery.Value)
            {
                e.hits = 0;
                Stick(owner, victim);
            }
        }

        /// <summary>
        /// Attaches the owner's bomb without counting hits, so other code can call it directly as
        /// well as through KunaiHit. A second stick while one is on is ignored and does not refresh
        /// the fuse.
        /// </summary>
        public static void Stick(CharacterBody owner, CharacterBody victim)
        {
            if (!NetworkServer.active || !owner || !victim)
            {
                return;
            }

            PaperBombTag tag = On(victim, true);
            Entry e = tag.For(owner);
            if (e.stuck)
            {
                return;
            }

            // The fuse starts now. FixedUpdate fires the bomb once fixed time reaches until,
            // unless a detonation has been queued first.
            e.until = Time.fixedTime + Tuning.BombSeconds.Value;
            e.pending = false;
            e.stuck = true;
            tag.Sync();
            Fx.EmitRoot(PaperBombFx.StickFx, victim.corePosition, 1f, Vector3.zero, 0f, victim.gameObject);
            Combat.Trace?.Invoke("BOMB_STICK " + victim.name);
        }

        /// <summary>
        /// Returns progress toward the next stick, or 0 if the victim has no tag or no entry for
        /// this owner. It does not say whether a bomb is attached.
        /// </summary>
        public static int Count(CharacterBody owner, CharacterBody victim)
        {
            PaperBombTag tag = On(victim, false);
            if (!tag)
            {
                return 0;
            }

            foreach (Entry e in tag.list)
            {
                if (e.owner == owner)
                {
                    return e.hits;
                }
            }

            return 0;
        }

        public static bool Has(CharacterBody owner, CharacterBody victim)
        {
            PaperBombTag tag = On(victim, false);
            if (!tag)
            {
                return false;
            }

            foreach (Entry e in tag.list)
            {
                if (e.stuck && e.owner == owner)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Queues the owner's bomb on this victim. Returns false if there is none.</summary>
        public static bool Detonate(CharacterBody owner, CharacterBody victim, float delay = 0f)
        {
            if (!NetworkServer.active)
            {
                return false;
            }

            PaperBombTag tag = On(victim, false);
            if (!tag)
            {
                return false;
            }

            foreach (Entry e in tag.list)
            {
                // Entries that are already pending are skipped, so a repeat call keeps the first
                // boomAt and returns false. DetonateAll counts only true returns.
                if (e.stuck && e.owner == owner && !e.pending)
                {
                    e.pending = true;
                    // The blast itself happens in the victim's FixedUpdate at or after boomAt;
                    // with delay 0 that is the next server fixed step.
                    e.boomAt = Time.fixedTime + delay;
                    return true;
                }
            }

            return false;
        }

        /// <summary>Queues every bomb this owner has laid, wherever it is.</summary>
        public static int DetonateAll(CharacterBody owner, float stagger = 0f)
        {
            // Works on a copy of the registry. done grows only when a queue succeeds, so with
            // stagger 0.2 and bombs on three of five victims the delays are 0, 0.2 and 0.4.
            PaperBombTag[] snap = all.ToArray();
            int done = 0;
            foreach (PaperBombTag tag in snap)
            {
                if (tag && tag.body && Detonate(owner, tag.body, done * stagger))
                {
                    ++done;
                }
            }

            // Returns the number of bombs queued. This method does no server check of its own, but
            // every Detonate call it makes does.
            return done;
        }

        /// <summary>
        /// Each stuck bomb blasts at once at the corpse's core position, with no fuse or delay. An
        /// entry whose owner is gone still reaches Boom, which returns without a blast.
        /// </summary>
        public static void OnDeath(DamageReport r)
        {
            if (!NetworkServer.active || r == null || !r.victimBody)
            {
                return;
            }

            PaperBombTag tag = On(r.victimBody, false);
            if (!tag)
            {
                return;
            }

            foreach (Entry e in tag.list.ToArray())
            {
                if (e.stuck)
                {
                    e.stuck = e.pending = false;
                    Boom(e.owner, r.victimBody, r.victimBody.corePosition);
                }
            }

            tag.Sync();
        }

        /// <summary>
        /// Brings the Bombed stacks this component added into line with the number of stuck
        /// entries. With two owners stuck and buffs at 0 it adds two stacks; when one bomb goes off
        /// it removes one. If the body no longer has the buff, removal is skipped but buffs still
        /// drops, so the counter settles.
        /// </summary>
        private void Sync()
        {
            if (!body)
            {
                return;
            }

            int want = 0;
            foreach (Entry e in list)
            {
                if (e.stuck)
                {
                    ++want;
                }
            }

            while (buffs < want)
            {
                body.AddBuff(ShikaBuffs.Bombed);
                ++buffs;
            }

            while (buffs > want)
            {
                if (body.HasBuff(ShikaBuffs.Bombed))
                {
                    body.RemoveBuff(ShikaBuffs.Bombed);
                }

                --buffs;
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            bool changed = false;
            if (body)
            {
                // Recorded on every server step so OnDestroy can blast where the victim was last
                // seen.
                lastPos = body.corePosition;
            }

            foreach (Entry e in list.ToArray())
            {
                if (!e.stuck)
                {
                    continue;
                }

                // When the owner is gone, the bomb is cleared without a blast.
                if (!e.owner)
                {
                    e.stuck = false;
                    changed = true;
                }
                else if (e.pending && Time.fixedTime >= e.boomAt)
                {
                    // A queued detonation comes before the fuse, and a pending bomb never expires
                    // by fuse, so only boomAt sets its timing.
                    e.stuck = e.pending = false;
                    changed = true;
                    Boom(e.owner, body, body.corePosition);
                }
                else if (!e.pending && Time.fixedTime >= e.until && FuseTurn())
                {
                    // Because && stops early, only a bomb that is really due uses up the turn in
                    // FuseTurn. If several expire in the same step across all victims, one goes
                    // off and the rest stay stuck and retry, so three due together fire on three
                    // consecutive steps.
                    e.stuck = false;
                    changed = true;
                    Combat.Trace?.Invoke("BOMB_EXPIRE " + body.name);
                    Boom(e.owner, body, body.corePosition);
                }
            }

            if (changed)
            {
                // Sync runs once per step after all entries are handled, not once per entry.
                Sync();
            }
        }

        /// <summary>
        /// Only one expiry goes off per fixed step across all tags.
        /// </summary>
        private static bool FuseTurn()
        {
            if (fuseStep == Time.fixedTime)
            {
                return false;
            }

            fuseStep = Time.fixedTime;
            return true;
        }

        private static void Boom(CharacterBody owner, CharacterBody victim, Vector3 p)
        {
            if (!owner)
            {
                return;
            }

            // The effect and the damage both use BombRadius around p. The victim argument only
            // names the trace line, which prints (gone) when it is null.
            Combat.Source = "PaperBomb";
            Fx.Emit(PaperBombFx.BlastFx, p, Tuning.BombRadius.Value, Vector3.zero, 0f);
            int hits = Combat.Blast(owner, p, Tuning.BombRadius.Value, Tuning.BombDamage.Value,
                                    Tuning.BombProc.Value, 700f,
                                    DamageType.Generic, null, null, 0.15f, DamageSource.Primary, false);
            Combat.Trace?.Invoke("BOMB_BLAST " + (victim ? victim.name : "(gone)") + " hits=" + hits);
        }
    }
}
