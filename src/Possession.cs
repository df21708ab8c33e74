/*
 * Keeps a server-side list of enemy bodies bound to one character body, each with an expiry time
 * and a boss flag, and copies that list to clients. The server adds, extends and drops links
 * through Possess, Extend, RefreshAll and Release, and expires them each fixed step. Each change
 * sets dirty bit 1, so OnSerialize sends the whole list; clients rebuild their copy in
 * OnDeserialize and raise Released for bodies that left it. Hand-registered commands let the
 * owning client ask for locks, tendrils and the release cue, which the server checks and passes on
 * through RPCs; sew effects also go out by RPC. While links exist, the server also samples the
 * owner's motion into MirrorVelocity and MirrorJump.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using R2API;
using RoR2;
using BepInEx.Logging;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod
{
    // Holds the set of enemies bound by the owner's shadows, replicates it to clients,
    // and measures the owner's motion so bound targets can follow it.
    public sealed class Possession : NetworkBehaviour
    {
        /// <summary>
        /// Only the server's copy is authoritative. Clients replace theirs wholesale in
        /// OnDeserialize, and the list is serialized in insertion order.
        /// </summary>
        public readonly List<Link> Links = new();
        public CharacterBody body;
        /// <summary>
        /// Every enabled instance; OnEnable adds it and OnDisable removes it.
        /// </summary>
        public static readonly List<Possession> All = new();

        /// <summary>
        /// One bound body. The net id lets a client resolve the victim later if the body had not
        /// spawned locally yet. Left goes negative after expiry; serialization clamps it to zero.
        /// </summary>
        public sealed class Link
        {
            public CharacterBody victim;
            public NetworkInstanceId id;
            public float until;
            public bool boss;
            public float Left => until - Time.time;
        }

        /// <summary>
        /// Locked is raised on the server by Possess and on clients by the lock RPC; the bool says
        /// the link is new. Released is raised by DropAt on the server and by OnDeserialize on
        /// clients.
        /// </summary>
        public static event System.Action<Possession, CharacterBody, bool> Locked;
        public static event System.Action<Possession, CharacterBody> Released;

        // State for the lock cue, advanced by LockCue.Pump while cues are pending.
        internal int cueStep, cuePending;
        internal float cuePlayed = -9f, cueLastLock = -9f;
        internal bool cueNewBurst = true;

        private void Update()
        {
            // Pump runs only while cues are pending.
            if (cuePending > 0) LockCue.Pump(this);
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
            // On the server, each link goes through DropAt, so marks are removed and Released
            // fires. Clients only clear their copy and raise no events.
            if (NetworkServer.active) ReleaseAll();
            else Links.Clear();
        }

        public static Possession For(CharacterBody b)
        {
            // Returns null for a missing or destroyed body and for a body without this component.
            return b ? b.GetComponent<Possession>() : null;
        }

        public int Count => Links.Count;

        public bool Has(CharacterBody v)
        {
            foreach (var l in Links)
                if (l.victim == v) return true;
            return false;
        }

        public Link Find(CharacterBody v)
        {
            foreach (var l in Links)
                if (l.victim == v) return l;
            return null;
        }

        // Living enemies with a hurtbox only; immobile masterless props are skipped.
        public static bool CanPossess(CharacterBody owner, CharacterBody v)
        {
            // Example: a body flagged Masterless with no master, zero base move speed and no
            // champion flag is refused. If any one of those differs, the check falls through to
            // the friendly-fire test.
            if (!owner || !v || v == owner || !v.healthComponent || !v.healthComponent.alive)
                return false;
            if (!v.teamComponent || !owner.teamComponent) return false;
            var team = v.teamComponent.teamIndex;
            if (team == owner.teamComponent.teamIndex) return false;
            if (team == TeamIndex.Neutral || team == TeamIndex.None) return false;
            if (!v.mainHurtBox) return false;
            if ((v.bodyFlags & RoR2.CharacterBody.BodyFlags.Masterless) != 0 && !v.master
                && v.baseMoveSpeed <= 0f && !v.isChampion)
                return false;
            // The last word goes to the friendly-fire rule for a direct hit from the owner's team
            // on this body.
            return FriendlyFireManager.ShouldDirectHitProceed(v.healthComponent,
                owner.teamComponent.teamIndex);
        }

        public static bool IsBoss(CharacterBody b)
        {
            return b && (b.isChampion || b.isBoss);
        }

        // True only when a new link was made; an existing link is just extended.
        public bool Possess(CharacterBody victim, float seconds = -1)
        {
            // Clients always get false. A negative duration, which is the default of -1, means the
            // configured length.
            if (!NetworkServer.active || !CanPossess(body, victim)) return false;
            if (seconds < 0) seconds = Tuning.PossessSeconds.Value;

            var l = Find(victim);
            bool fresh = l == null;
            if (fresh)
            {
                // A body without a NetworkIdentity cannot be sent to clients, so no link is made.
                var id = victim.GetComponent<NetworkIdentity>();
                if (!id) return false;
                l = new Link { victim = victim, id = id.netId, boss = IsBoss(victim) };
                Links.Add(l);
                PossessedMark.Add(victim, this);
                // Bosses are only slowed.
                if (l.boss) victim.AddTimedBuff(ShikaBuffs.Slowed, Tuning.BossSlowSeconds.Value);
            }
            // Max never shortens a link. With 5 s left, a 3 s Possess keeps 5 s. A fresh link
            // starts at until 0, so it gets now plus seconds.
            l.until = Mathf.Max(l.until, Time.time + seconds);
            // Bit 1 is the only bit OnSerialize and OnDeserialize treat as "link list changed".
            SetDirtyBit(1u);
            // Locked fires on extensions too, with fresh false.
            RaiseLocked(victim, fresh);
            // Tell clients about the lock so they raise the same event.
            RpcSend(kRpcLock, w =>
            {
                w.Write(victim.gameObject);
                w.Write(fresh);
            });
            Combat.Trace?.Invoke("POSSESS " + victim.name + " fresh=" + fresh
                + " boss=" + l.boss + " until=+" + (l.until - Time.time).ToString("0.0")
                + " count=" + Links.Count);
            return fresh;
        }

        public void Extend(CharacterBody victim, float seconds)
        {
            var l = Find(victim);
            // Unlike Possess, this does not call CanPossess and sends no lock RPC.
            if (!NetworkServer.active || l == null) return;
            var t = Time.time + seconds;
            // Changes under 50 ms are skipped to avoid marking the object dirty for nothing. With
            // until 10.00, a new end at 10.03 is ignored and 10.06 is applied.
            if (t > l.until + 0.05f) { l.until = t; SetDirtyBit(1u); }
        }

        // Pushes every link's expiry to at least now + seconds.
        public void RefreshAll(float seconds)
        {
            if (!NetworkServer.active) return;
            foreach (var l in Links)
            {
                var t = Time.time + seconds;
                // Same 50 ms threshold as Extend, applied to every link.
                if (t > l.until + 0.05f) { l.until = t; SetDirtyBit(1u); }
            }
        }

        public void Release(CharacterBody victim)
        {
            if (!NetworkServer.active) return;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Links.Count - 1; i >= 0; i--)
                if (Links[i].victim == victim) DropAt(i);
        }

        public void ReleaseAll()
        {
            for (int i = Links.Count - 1; i >= 0; i--) DropAt(i);
        }

        private void DropAt(int i)
        {
            // The link is removed before Released fires, so handlers already see the shorter list.
            // For a destroyed victim, the mark removal and the event are skipped.
            var l = Links[i];
            Links.RemoveAt(i);
            SetDirtyBit(1u);
            if (l.victim)
            {
                PossessedMark.Remove(l.victim, this);
                RaiseReleased(l.victim);
            }
            Combat.Trace?.Invoke("POSSESS_END " + (l.victim ? l.victim.name : "(gone)")
                + " count=" + Links.Count);
        }

        private void RaiseLocked(CharacterBody v, bool fresh)
        {
            // A throwing handler is logged and not rethrown, so it cannot break Possess or DropAt
            // halfway through.
            try { Locked?.Invoke(this, v, fresh); }
            catch (Exception e) { Plugin.Log.LogWarning("SHIKAMARU_POSSESS locked event " + e); }
        }

        private void RaiseReleased(CharacterBody v)
        {
            try { Released?.Invoke(this, v); }
            catch (Exception e) { Plugin.Log.LogWarning("SHIKAMARU_POSSESS released event " + e); }
        }

        // Sent only on change.
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            // Updates start with the dirty mask. If bit 1 is clear, no list follows, and the
            // return value reports whether any other bit is dirty. Initial sends carry no mask and
            // always include the list.
            if (!initial)
            {
                w.WritePackedUInt32(syncVarDirtyBits);
                if ((syncVarDirtyBits & 1u) == 0u) return syncVarDirtyBits != 0u;
            }
            // The layout is a packed count, then for each link its net id and one 16-bit word.
            // OnDeserialize reads it in the same order.
            w.WritePackedUInt32((uint)Links.Count);
            foreach (var l in Links)
            {
                w.Write(l.id);
                // Remaining time in hundredths of a second, boss flag in the top bit.
                w.Write((ushort)(Mathf.Clamp(Mathf.RoundToInt(l.Left * 100f), 0, 0x7fff)
                    | (l.boss ? 0x8000 : 0)));
            }
            return true;
        }

        /// <summary>
        /// A shared scratch list of the victims held before an update. It is used only inside
        /// OnDeserialize.
        /// </summary>
        private readonly static List<CharacterBody> gone = new();

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            // The mask is read only for updates, matching OnSerialize.
            if (!initial && (r.ReadPackedUInt32() & 1u) == 0u) return;

            gone.Clear();
            foreach (var l in Links)
                if (l.victim) gone.Add(l.victim);

            int n = (int)r.ReadPackedUInt32();
            // Capacity is capped at 4096 so a large count read from the stream cannot force a huge
            // allocation. The loop reads the whole payload even on the host, so the reader stays
            // in step.
            var next = new List<Link>(Mathf.Min(n, 4096));
            for (int i = 0; i < n; i++)
            {
                var l = new Link { id = r.ReadNetworkId() };
                ushort packed = r.ReadUInt16();
                // Expiry is rebuilt from the client's own clock, so it is off by the transit delay
                // and the 10 ms rounding.
                l.until = Time.time + (packed & 0x7fff) * 0.01f;
                l.boss = (packed & 0x8000) != 0;
                var go = ClientScene.FindLocalObject(l.id);
                // The victim stays null if the object is not spawned here yet; FixedUpdate retries
                // it by id.
                l.victim = go ? go.GetComponent<CharacterBody>() : null;
                next.Add(l);
            }

            // The host already holds the authoritative list.
            if (NetworkServer.active) return;

            Links.Clear();
            Links.AddRange(next);

            // Whatever is left in gone was held before but is missing now, so each of those gets
            // Released. New links raise no Locked here; that comes from the lock RPC.
            foreach (var l in Links) gone.Remove(l.victim);
            foreach (var v in gone) RaiseReleased(v);
        }

        // Hashes for the hand-registered commands and RPCs.
        private const int kCmdLock = 1511784449, kCmdTendril = 1511784450,
            kRpcLock = 1511784451, kRpcTendril = 1511784452, kRpcSew = 1511784453,
            kCmdReleaseCue = 1511784454, kRpcReleaseCue = 1511784455;

        /// <summary>
        /// Registers the handlers once for the type. Commands act only on the server. RPC handlers
        /// read their payload first and then skip the host, which already did the work when it sent
        /// the RPC.
        /// </summary>
        static Possession()
        {
            RegisterCommandDelegate(typeof(Possession), kCmdLock, (o, r) =>
            {
                if (NetworkServer.active)
                    ((Possession)o).ServerLock(r.ReadGameObject(), r.ReadVector3());
            });
            RegisterCommandDelegate(typeof(Possession), kCmdTendril, (o, r) =>
            {
                if (NetworkServer.active)
                    ((Possession)o).ServerTendril(TendrilPacket.Read(r));
            });
            RegisterCommandDelegate(typeof(Possession), kCmdReleaseCue, (o, r) =>
            {
                if (NetworkServer.active) ((Possession)o).ServerReleaseCue();
            });
            RegisterRpcDelegate(typeof(Possession), kRpcReleaseCue, (o, r) =>
            {
                var p = (Possession)o;
                // The held count is only used in the cue's log line.
                int n = r.ReadUInt16();
                if (!NetworkServer.active) p.PlayReleaseCue(n);
            });
            RegisterRpcDelegate(typeof(Possession), kRpcLock, (o, r) =>
            {
                var p = (Possession)o;
                var go = r.ReadGameObject();
                bool fresh = r.ReadBoolean();
                // The host skips this because it already raised Locked inside Possess.
                if (NetworkServer.active || !go) return;
                var b = go.GetComponent<CharacterBody>();
                if (b) p.RaiseLocked(b, fresh);
            });
            RegisterRpcDelegate(typeof(Possession), kRpcTendril, (o, r) =>
            {
                var p = (Possession)o;
                var k = TendrilPacket.Read(r);
                // The owner is skipped as well, since it drew its own tendril locally.
                if (!NetworkServer.active && !p.Owner) ShadowTendril.Receive(p, k);
            });
            RegisterRpcDelegate(typeof(Possession), kRpcSew, (o, r) =>
            {
                var p = (Possession)o;
                // The field order must match the writer in Part: count byte, mode byte, total
                // ushort, per-target fields, then from, fwd and seed.
                int count = r.ReadByte();
                var mode = (SewMode)r.ReadByte();
                int total = r.ReadUInt16();
                var list = new List<SewTarget>(count);
                for (int i = 0; i < count; i++)
                    list.Add(new SewTarget { go = r.ReadGameObject(), p = r.ReadVector3(),
                        r = r.ReadSingle(), held = r.ReadBoolean() });
                var from = r.ReadVector3();
                var fwd = r.ReadVector3();
                int seed = r.ReadInt32();
                // The host already built its copy in Part.
                if (!NetworkServer.active)
                    SewingFx.Erupt(p.body, list, from, fwd, seed, mode, total);
            });
        }

        public static bool MirrorFacing = false;
        /// <summary>
        /// Shared tuning for Mirror. MirrorCap is the lowest horizontal speed cap. MirrorIgnore is
        /// the speed above which one step counts as a teleport. MirrorVertical clamps vertical
        /// speed.
        /// </summary>
        public static float MirrorCap = 14f;
        public static float MirrorIgnore = 60f;
        public static float MirrorVertical = 22f;
        /// <summary>
        /// mirrorAt is the last sampled position, and mirrorRaw is the smoothed velocity. mirrorVy
        /// is the last raw vertical speed, kept for jump detection. mirrorJumpAt and
        /// mirrorRemoteJumps record the last jump seen.
        /// </summary>
        private Vector3 mirrorAt, mirrorRaw;
        private bool mirrorPrimed;
        private float mirrorVy, mirrorJumpAt = -9f;
        private int mirrorRemoteJumps;
        private WallRun mirrorWall;

        // The owner's measured velocity and jumps, for bound targets to follow.
        public Vector3 MirrorVelocity { get; private set; }
        /// <summary>
        /// MirrorJump is the clamped launch speed of the last jump. MirrorJumpSerial goes up by one
        /// per jump, so followers can spot a new jump by comparing serials.
        /// </summary>
        public float MirrorJump { get; private set; }
        public int MirrorJumpSerial { get; private set; }

        /// <summary>
        /// Called only from the server's FixedUpdate while links exist. With motor authority it
        /// samples the motor's transient position; otherwise it uses the transform position.
        /// </summary>
        private void Mirror(float dt)
        {
            var m = body.characterMotor;
            bool authority = m && m.hasEffectiveAuthority
                && m.Motor != null;
            Vector3 at = authority
                ? m.Motor.TransientPosition
                : transform.position;

            // Velocity needs two samples. The first call after links appear only stores the
            // position and zeroes the outputs, and FixedUpdate resets the primed flag when the
            // list empties.
            if (!mirrorPrimed)
            {
                mirrorPrimed = true;
                mirrorRemoteJumps = ShikamaruRemoteMotion.For(body).JumpSerial;
                mirrorAt = at; mirrorRaw = MirrorVelocity = Vector3.zero;
                mirrorVy = 0f;
                return;
            }
            // Example: moving 0.4 m in a 0.02 s step gives 20 m/s.
            Vector3 inst = (at - mirrorAt) / dt;
            mirrorAt = at;
            // Teleport-sized jumps in position are ignored.
            if (inst.sqrMagnitude > MirrorIgnore * MirrorIgnore)
            {
                mirrorRaw = MirrorVelocity = Vector3.zero;
                mirrorVy = 0f; return;
            }
            // Remote positions are smoothed; authoritative ones are used directly.
            mirrorRaw = authority ? inst : Vector3.Lerp(mirrorRaw, inst,
                1f - Mathf.Exp(-dt * 22f));

            // Jump: a sharp upward kick off the wall, or a new remote jump serial.
            bool wall = OnWall;
            float kick = 0f;
            if (authority)
            {
                // A jump needs the owner off the wall, upward speed over 5, a rise of more than 5
                // since the last step, and 0.15 s since the last jump, so one jump is not counted
                // on two steps. Example: vertical speed going from 0 to 14 gives a kick of 14.
                if (!wall && inst.y > 5f && inst.y - mirrorVy > 5f
                    && Time.time - mirrorJumpAt > 0.15f)
                    kick = inst.y;
            }
            else
            {
                var motion = ShikamaruRemoteMotion.For(body);
                if (motion.JumpSerial != mirrorRemoteJumps)
                {
                    mirrorRemoteJumps = motion.JumpSerial;
                    // A remote jump is known only by its serial, so jumpPower is used as its
                    // strength.
                    if (!wall) kick = body.jumpPower;
                }
            }
            mirrorVy = inst.y;
            if (kick > 0f)
            {
                mirrorJumpAt = Time.time;
                // Example: with jumpPower 15 the range is 12 to 22.5. A kick of 14 stays 14, and a
                // kick of 30 becomes 22.5.
                MirrorJump = Mathf.Clamp(kick, body.jumpPower * 0.8f, body.jumpPower * 1.5f);
                MirrorJumpSerial++;
                Combat.Trace?.Invoke("MIRROR_JUMP v=" + MirrorJump.ToString("0.0")
                    + " links=" + Links.Count);
            }

            Vector3 horiz = new(mirrorRaw.x, 0f, mirrorRaw.z);
            // Example: moveSpeed 7, not sprinting, multiplier 1.45 gives about 12.7, so the floor
            // of 14 applies.
            float cap = Mathf.Max(MirrorCap, body.moveSpeed
                * (body.isSprinting ? 1.25f : body.sprintingSpeedMultiplier * 1.25f));
            horiz = Vector3.ClampMagnitude(horiz, cap);
            // Horizontal speeds under about 0.14 m/s are zeroed.
            if (horiz.sqrMagnitude < 0.02f) horiz = Vector3.zero;
            // Vertical speed is zero on a wall and otherwise clamped to ±MirrorVertical.
            horiz.y = wall ? 0f : Mathf.Clamp(mirrorRaw.y, -MirrorVertical, MirrorVertical);
            MirrorVelocity = horiz;
        }

        public bool OnWall
        {
            get
            {
                // Looked up lazily and looked up again if the cached component is gone.
                if (!mirrorWall) mirrorWall = GetComponent<WallRun>();
                return mirrorWall && mirrorWall.ViewRunning;
            }
        }

        public bool MirrorHeld
        {
            get
            {
                if (!weapon) weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                // True while the weapon machine is in ShadowChoke or ChokeRelease.
                return weapon && (weapon.state is ShadowChoke || weapon.state is ChokeRelease);
            }
        }

        private EntityStateMachine weapon;

        private void FixedUpdate()
        {
            if (NetworkServer.active)
            {
                // Sampling stops when there are no links, and priming resets so the next link
                // starts fresh.
                if (body && Links.Count > 0) Mirror(Time.fixedDeltaTime);
                else mirrorPrimed = false;

                // Links end when the owner or the victim dies, or when time runs out.
                bool dead = !body || !body.healthComponent || !body.healthComponent.alive;
                for (int i = Links.Count - 1; i >= 0; i--)
                {
                    var l = Links[i];
                    if (dead || !l.victim || !l.victim.healthComponent
                        || !l.victim.healthComponent.alive || Time.time >= l.until)
                        DropAt(i);
                }
            }
            else
            {
                // Resolve victims that were not yet spawned locally when the list arrived.
                for (int i = Links.Count - 1; i >= 0; i--)
                {
                    var l = Links[i];
                    if (!l.victim)
                    {
                        var go = ClientScene.FindLocalObject(l.id);
                        if (go) l.victim = go.GetComponent<CharacterBody>();
                    }
                }
            }
        }

        /// <summary>
        /// True on the side that controls the owner's body.
        /// </summary>
        public bool Owner => body && body.hasEffectiveAuthority;

        // Builds the message header for a hand-registered command or RPC.
        private NetworkWriter Head(short msg, int hash)
        {
            // The header is a zero short, the message type, the hash that selects the registered
            // delegate, and this object's netId, which lets the receiver find the instance.
            var w = new NetworkWriter();
            w.Write((short)0);
            w.Write(msg);
            w.WritePackedUInt32((uint)hash);
            w.Write(GetComponent<NetworkIdentity>().netId);
            return w;
        }

        private void RpcSend(int hash, Action<NetworkWriter> payload)
        {
            // Only the server sends. The payload is appended after the header and goes out on
            // channel 0.
            if (!NetworkServer.active) return;
            var w = Head(MsgType.Rpc, hash);
            payload(w);
            SendRPCInternal(w, 0, "ShikamaruRpc");
        }

        // The server re-checks the request before locking.
        public void RequestLock(CharacterBody victim, Vector3 head)
        {
            // Only the owner may ask. On the host the lock runs directly, with no round trip.
            if (!victim || !Owner) return;
            if (NetworkServer.active)
            {
                ServerLock(victim.gameObject, head);
                return;
            }
            var w = Head(MsgType.Command, kCmdLock);
            w.Write(victim.gameObject);
            w.Write(head);
            SendCommandInternal(w, 0, "CmdLock");
        }

        private void ServerLock(GameObject go, Vector3 head)
        {
            var v = go ? go.GetComponent<CharacterBody>() : null;
            if (!CanPossess(body, v)) return;
            // Example: a tendril length of 20 allows 85 m between the two cores.
            float reach = Tuning.TendrilLength.Value * 3f + 25f;
            if ((v.corePosition - body.corePosition).magnitude > reach)
            {
                Combat.Trace?.Invoke("LOCK_REJECT far " + v.name);
                return;
            }
            // Horizontal distance between the target and the reported tendril head.
            var offset = v.corePosition - head;
            offset.y = 0f;
            // Only horizontal distance counts; height differences are ignored.
            if (offset.magnitude > 32f)
            {
                Combat.Trace?.Invoke("LOCK_REJECT head " + v.name);
                return;
            }
            // Uses the default duration. Possess runs CanPossess again.
            Possess(v);
        }

        public void SendTendril(TendrilPacket k)
        {
            // Owner only. On the host the packet is handled directly.
            if (!Owner) return;
            if (NetworkServer.active)
            {
                ServerTendril(k);
                return;
            }
            var w = Head(MsgType.Command, kCmdTendril);
            k.Write(w);
            SendCommandInternal(w, 0, "CmdTendril");
        }

        public void RequestReleaseCue()
        {
            if (!Owner) return;
            if (NetworkServer.active) ServerReleaseCue();
            else
            {
                var w = Head(MsgType.Command, kCmdReleaseCue);
                SendCommandInternal(w, 0, "CmdReleaseCue");
            }
        }

        private int AliveLinks()
        {
            int n = 0;
            foreach (var l in Links)
                if (l.victim && l.victim.healthComponent && l.victim.healthComponent.alive) n++;
            return n;
        }

        private void ServerReleaseCue()
        {
            int n = AliveLinks();
            // The cue plays only with at least one live victim and a live owner.
            bool play = n > 0 && body && body.healthComponent && body.healthComponent.alive;
            Combat.Trace?.Invoke("M2_RELEASECUE server held=" + n + " alive=" + (body
                && body.healthComponent && body.healthComponent.alive) + " play=" + play);
            if (!play) return;
            PlayReleaseCue(n);
            // The host played the cue above. Clients play it from the RPC, whose count is capped
            // to fit a ushort.
            RpcSend(kRpcReleaseCue, w => w.Write((ushort)Mathf.Min(n, 0xffff)));
        }

        private void PlayReleaseCue(int n)
        {
            uint id = Snd.Sfx("M2Release", body ? body.gameObject : gameObject);
            if (Tuning.Verbose.Value)
                Plugin.Log.LogInfo("SHIKAMARU_RELEASECUE play held=" + n + " id=" + id
                    + " owner=" + (body ? body.name : "?") + " mine=" + Owner
                    + " server=" + NetworkServer.active + " t=" + Time.time.ToString("0.000"));
        }

        private void ServerTendril(TendrilPacket k)
        {
            // The owner already applied its own tendril locally.
            if (!Owner) ShadowTendril.Receive(this, k);
            // Sent to every client; receivers skip the host and the owner.
            RpcSend(kRpcTendril, w => k.Write(w));
        }

        // The target list goes out in packets of 40; each packet carries the total count
        // and its own seed.
        public void ServerSewFx(List<SewTarget> list, Vector3 from, Vector3 fwd)
        {
            // Capped at 65535 so the total fits the ushort written in Part.
            int count = Mathf.Min(list.Count, 0xffff);
            // Each packet gets seed plus its offset, so packets differ.
            int seed = UnityEngine.Random.Range(1, 0x1000000);
            bool held = false;
            foreach (var t in list) held |= t.held;
            // The at == 0 test sends one packet even for an empty list. Example: 95 targets go out
            // as 40, 40 and 15 at offsets 0, 40 and 80. Only the first packet has First, and every
            // packet has Holding if any target is held.
            for (int at = 0; at == 0 || at < count; at += 40)
                Part(list, at, Mathf.Min(40, count - at), count,
                    (held ? SewMode.Holding : 0) | (at == 0 ? SewMode.First : 0),
                    from, fwd, seed + at);
        }

        private void Part(List<SewTarget> list, int at, int n, int total, SewMode mode,
            Vector3 from, Vector3 fwd, int seed)
        {
            // n is at most 40, so it fits the count byte.
            var part = list.GetRange(at, n);
            SewingFx.Erupt(body, part, from, fwd, seed, mode, total);
            RpcSend(kRpcSew, w =>
            {
                w.Write((byte)n);
                w.Write((byte)mode);
                w.Write((ushort)total);
                for (int i = 0; i < n; i++)
                {
                    var t = part[i];
                    // Only objects with a NetworkIdentity can be sent; others go as null.
                    w.Write(t.go && t.go.GetComponent<NetworkIdentity>() ? t.go : null);
                    w.Write(t.p);
                    w.Write(t.r);
                    w.Write(t.held);
                }
                w.Write(from);
                w.Write(fwd);
                w.Write(seed);
            });
        }
    }
}
