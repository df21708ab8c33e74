using System; using System.Collections.Generic; using System.Linq; using EntityStates; using RoR2; using ShikamaruMod; using UnityEngine; using UnityEngine.Networking;

namespace ShikamaruMod {
	/// <summary>
	/// The special's entry state. With nobody held by a shadow, or once the key is let go, it becomes the Sewing; held
	/// past the choke threshold while someone is held, it becomes the Choke.
	/// </summary>
	public sealed class ShadowArts : BaseSkillState {
		/// <summary>
		/// pending is set only when the entry state waited on a held victim; OnExit uses it so it
		/// returns the waiting time just once.
		/// </summary>
		bool pending, choke;
		public bool Pending { get { return pending; } }
		public override void OnExit() {
			if (isAuthority && pending) {
				GenericSkill s = ShadowChoke.Slot(characterBody, activatorSkillSlot);
				pending = false;
				// When the hold ends in the Sewing rather than the Choke, the time spent deciding
				// counts toward the recharge. A slot already at full stock is left alone.
				if (!choke && s && s.stock < s.maxStock) s.rechargeStopwatch += fixedAge;
			}
			base.OnExit();
		}
		public override void OnEnter() {
			base.OnEnter(); if (!isAuthority) return;
			TacticalCamera.WallHold(characterBody);
			Possession p = Possession.For(characterBody);
			// With no victim held, there is no choice to make, so the state goes straight to the
			// Sewing and pending stays false.
			if (!p || p.Count == 0) { outer.SetNextState(new ShadowSewing { activatorSkillSlot = activatorSkillSlot }); return; }
			pending = true;
		}
		public override void FixedUpdate() {
			base.FixedUpdate(); if (!isAuthority) return;
			Possession p = Possession.For(characterBody);
			if (!IsKeyDownAuthority() || !p || p.Count == 0) { outer.SetNextState(new ShadowSewing { activatorSkillSlot = activatorSkillSlot }); return; }
			if (fixedAge >= Tuning.ChokeHold.Value) { choke = true; outer.SetNextState(new ShadowChoke { activatorSkillSlot = activatorSkillSlot }); }
		}
		public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
	}

	/// <summary>
	/// The Sewing. A short cast that releases early in its gesture; the release stabs every victim a shadow already
	/// holds, then every enemy in front.
	/// </summary>
	public sealed class ShadowSewing : BaseSkillState {
		public static float Duration = 0.62f, ReleaseAt = 0.06f, PoseHitAt = 0.16f;
		Gesture gest;
		bool released;
		float duration, release;
		WallRun wall;
		public override void OnEnter() {
			base.OnEnter();
			// Attack speed is floored at 0.1 so the division cannot blow up. At attack speed 2,
			// the cast lasts 0.31 s and releases at 0.03 s.
			float atk = Mathf.Max(0.1f, attackSpeedStat);
			duration = Duration / atk; release = ReleaseAt / atk;
			StartAimMode(duration + 0.6f);
			CharVisual vis = CharVisual.Find(characterBody);
			if (vis) {
				gest = !vis.Genin
					? new Gesture { clip = "awaskl1_s", startF = 3, hitF = 8, hitFrac = PoseHitAt / Duration, endF = 16, tailF = 38, tailSeconds = 0.34f / atk, playSeconds = duration, duration = duration + 0.38f / atk, fadeIn = 0.05f, fadeOut = 0.18f, preEase = 1.2f }
					: new Gesture { clip = "spl1_cut", startF = 0, hitF = 4.5f, hitFrac = PoseHitAt / Duration, endF = 12, tailF = 27, tailSeconds = 0.34f / atk, playSeconds = duration, duration = duration + 0.34f / atk, fadeIn = 0.05f, fadeOut = 0.18f, preEase = 1.2f };
				vis.PlayGesture(gest, 0.07f);
			}
			Lines.Say(characterBody, "Sew", 1, 5f, 0.8f);
		}
		public override void FixedUpdate() {
			base.FixedUpdate();
			// This runs on every peer so the sound plays everywhere; only the server deals damage
			// inside Erupt.
			if (!released && fixedAge >= release) { released = true; Erupt(); }
			if (isAuthority && released && fixedAge > 0.12f) { if (!wall) wall = GetComponent<WallRun>(); if (wall && wall.CancelPressed) { outer.SetNextStateToMain(); return; } }
			if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
		}
		void Erupt() {
			Snd.Sfx("Sew", gameObject);
			if (NetworkServer.active) SewingServer.Run(characterBody, GetAimRay());
			Combat.Trace?.Invoke("SEW_RELEASE rt=" + Time.realtimeSinceStartup.ToString("0.000"));
		}
		/// <summary>
		/// An interrupted cast that never reached its release still erupts once, so the stabs are
		/// never lost.
		/// </summary>
		public override void OnExit() { if (!released) { released = true; Erupt(); } base.OnExit(); }
		/// <summary>
		/// Before the release, only a priority skill can interrupt; after it, anything can.
		/// </summary>
		public override InterruptPriority GetMinimumInterruptPriority() { return released ? InterruptPriority.Any : InterruptPriority.PrioritySkill; }
	}

	/// <summary>
	/// One sewing. Every victim a shadow holds is stabbed and its hold extended; every enemy in the front cone is
	/// stabbed too. The stabs are staggered slightly per target and repeat up to the configured count. Server only.
	/// </summary>
	public sealed class SewingServer : MonoBehaviour {
		/// <summary>A target, the stabs it has taken and when the next one lands.</summary>
		sealed class StabTarget { public HurtBox hb; public int hits; public float next; }
		CharacterBody owner;
		bool crit;
		public static void Run(CharacterBody owner, Ray aim) {
			if (!NetworkServer.active || !owner) return;
			// The aim is flattened. If it points almost straight up or down (squared length 0.01
			// or less), the facing direction is used.
			Vector3 fwd = aim.direction; fwd.y = 0; fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : owner.characterDirection.forward;
			float range = Tuning.SewRange.Value;
			SewingServer s = new GameObject("ShikamaruSewing").AddComponent<SewingServer>();
			s.owner = owner; s.crit = owner.RollCrit();
			// Each health component is queued at most once. Held victims are added first, so an
			// enemy that is both held and in the cone counts as held.
			HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
			List<SewTarget> fx = new List<SewTarget>();
			int i = 0;
			Possession p = Possession.For(owner);
			int held = 0;
			// This loops over a copy of the links while Extend is called on the possession.
			if (p) foreach (Possession.Link link in p.Links.ToArray()) if (link.victim) {
				held++;
				Enqueue(link.victim.mainHurtBox, true);
				p.Extend(link.victim, 1.2f);
			}
			// Everyone in the front cone within range.
			foreach (HurtBox hb in Combat.Front(owner, owner.footPosition, fwd, range, Tuning.SewCone.Value, -8, 9)) Enqueue(hb, false);
			// The effects for every target, held or not.
			if (p) p.ServerSewFx(fx, owner.footPosition, fwd);

			void Enqueue(HurtBox hb, bool held) {
				if (!hb || !hb.healthComponent || !seen.Add(hb.healthComponent)) return;
				// Stabs are staggered by 8 ms per target in order, capped at the ninth. The ninth
				// and later targets all start 64 ms after the first.
				s.list.Add(new StabTarget { hb = hb, next = Time.fixedTime + SewingFx.FirstStab + 0.008f * Mathf.Min(i++, 8) });
				CharacterBody b = hb.healthComponent.body;
				fx.Add(new SewTarget { go = hb.healthComponent.gameObject, p = hb.transform.position, r = b ? Mathf.Clamp(b.radius, 0.5f, 5f) : 0.8f, held = held });
			}
		}
		readonly List<StabTarget> list = new List<StabTarget>();
		void FixedUpdate() {
			bool any = false;
			// The sewing ends with its owner; pending stabs are dropped.
			if (!owner) { Destroy(gameObject); return; }
			foreach (StabTarget t in list) {
				// Targets that are finished, gone or dead do not count. When none remain, the
				// object destroys itself.
				if (t.hits >= Tuning.SewHits.Value || !t.hb || !t.hb.healthComponent || !t.hb.healthComponent.alive) continue;
				any = true;
				if (Time.fixedTime < t.next) continue;
				t.hits++;
				// There are 0.09 s between one target's stabs.
				t.next = Time.fixedTime + 0.09f;
				Combat.Source = "Sew";
				Vector3 at = t.hb.collider ? t.hb.collider.bounds.center : t.hb.transform.position;
				CharacterBody vb = t.hb.healthComponent.body;
				Combat.Deal(owner, t.hb, at, Tuning.SewDamage.Value, Tuning.SewProc.Value, crit, Vector3.up * 120f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
				// Only the first stab detonates a paper bomb tag.
				if (t.hits == 1 && vb) PaperBombTag.Detonate(owner, vb, 0.05f);
			}
			if (!any) Destroy(gameObject);
		}
	}

	/// <summary>
	/// The Choke, held. The squeeze rises over the configured hold time while ticks of damage build up on the server.
	/// Letting go of the key releases early; reaching full squeeze snaps. Losing every victim ends it with a reduced
	/// cooldown.
	/// </summary>
	public sealed class ShadowChoke : BaseSkillState {
		public static float TickSlow = 0.32f, TickFast = 0.10f, TickRamp = 1.5f, KeepBelow = 0.2f;
		/// <summary>
		/// ChokeSeconds is floored at 0.2 to keep the divisor positive. A zero or negative setting
		/// gives a 0.2 s hold.
		/// </summary>
		public float Squeeze { get { return Mathf.Clamp01(fixedAge / Mathf.Max(0.2f, Tuning.ChokeSeconds.Value)); } }
		Gesture gest;
		float tick;
		bool done, cam;
		Possession pos;
		ChokeView view;
		uint tension;
		WallRun wall;
		readonly uint[] tickIds = new uint[3];
		int tickN;
		public override void OnEnter() {
			base.OnEnter();
			pos = Possession.For(characterBody);
			StartAimMode(3f);
			CharVisual vis = CharVisual.Find(characterBody);
			if (vis) {
				gest = !vis.Genin
					? new Gesture { clip = "spl1_cut", startF = 6, endF = 24, playSeconds = 0.45f, duration = 999f, fadeIn = 0.12f, fadeOut = 0.20f }
					: new Gesture { clip = "neck_s2", startF = 6, endF = 24, playSeconds = 0.45f, duration = 999f, fadeIn = 0.12f, fadeOut = 0.20f };
				vis.PlayGesture(gest, 0.1f);
			}
			view = ChokeView.For(pos);
			if (view) view.Begin(vis, gest);
			// The grab sounds at once; the tension sound runs until the state exits.
			Snd.Sfx("ChokeGrab", gameObject);
			tension = Snd.Sfx("ChokeTension", gameObject);
			Lines.Say(characterBody, "Neck", 2, 0f, 1f);
			if (NetworkServer.active) ChokeServer.Began(characterBody);
			if (isAuthority && characterBody.isPlayerControlled) { cam = true; ChokeCam.Begin(characterBody); }
			Combat.Trace?.Invoke("CHOKE_ENTER count=" + (pos ? pos.Count : 0) + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
		}
		public override void Update() {
			base.Update();
			if (view) view.Hold(Shown);
			if (cam) ChokeCam.Set(Shown);
		}
		/// <summary>The squeeze on the per-frame clock, for the view and the camera.</summary>
		float Shown { get { return Mathf.Clamp01(age / Mathf.Max(0.2f, Tuning.ChokeSeconds.Value)); } }
		public override void FixedUpdate() {
			base.FixedUpdate();
			tick -= Time.fixedDeltaTime;
			StartAimMode(0.5f);
			float f = Squeeze;
			if (tick <= 0f && f < 1f) {
				// The interval shortens as the squeeze rises: 0.32 s at 0, 0.21 s at 0.5, 0.10 s
				// at 1.
				tick = Mathf.Lerp(TickSlow, TickFast, f);
				// The sound picks one of four levels by quarter of the squeeze, e.g. 0.5 gives
				// Tick3. The last three IDs are kept so OnExit can stop them.
				tickIds[tickN++ % 3] = Snd.Sfx("Tick" + Mathf.Clamp(1 + (int)(f * 4f), 1, 4), gameObject);
				if (NetworkServer.active) ChokeServer.Tick(characterBody, f);
			}
			// The server keeps every hold alive for the whole choke.
			if (NetworkServer.active && pos) pos.RefreshAll(0.8f);
			if (!isAuthority) return;
			// No sprinting during the hold.
			if (characterBody.isSprinting) characterBody.isSprinting = false;
			// The cooldown is rewritten every step, so it always matches the current squeeze.
			SetRecharge(characterBody, activatorSkillSlot, f);
			// Losing all victims costs 60% of the cooldown earned so far.
			if (!pos || pos.Count == 0) { done = true; ApplyCooldown(characterBody, activatorSkillSlot, f * 0.6f); outer.SetNextStateToMain(); return; }
			// Full at the end of its held time: it lets go on its own.
			if (f >= 1f) { done = true; outer.SetNextState(new ChokeRelease { fraction = 1f }); return; }
			bool hold = IsKeyDownAuthority();
			if (hold && !wall) wall = GetComponent<WallRun>();
			if (!hold || (wall && wall.CancelPressed)) {
				done = true;
				outer.SetNextState(new ChokeRelease { fraction = f });
			}
		}
		public override void OnExit() {
			// Deliver the ticks still pending unless the hold is all but full.
			if (NetworkServer.active && Squeeze < 0.97f) ChokeServer.Flush(characterBody);
			if (tension != 0) AkSoundEngine.StopPlayingID(tension, 70);
			foreach (uint t in tickIds) if (t != 0) AkSoundEngine.StopPlayingID(t, 60);
			if (view) view.Exit();
			// A natural end keeps the camera still; every other end snaps it back.
			if (cam) { if (done && Squeeze >= 1f) ChokeCam.Still(); else ChokeCam.End(false); }
			// Interrupted: during a flip the release still follows, otherwise only the cooldown is applied.
			if (isAuthority && !done && healthComponent && healthComponent.alive) {
				EntityStateMachine m = EntityStateMachine.FindByCustomName(gameObject, "Body");
				// The flip states keep the release, so Finish and the cooldown still run.
				if (m && (m.state is ChuteFlip || m.state is FlashFlip)) outer.SetNextState(new ChokeRelease { fraction = Squeeze });
				else ApplyCooldown(characterBody, activatorSkillSlot, Squeeze * 0.6f);
			}
			Combat.Trace?.Invoke("CHOKE_EXIT squeeze=" + Squeeze.ToString("0.00") + " done=" + done);
			base.OnExit();
		}
		public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
		/// <summary>The given slot, or the body's special when none is given.</summary>
		public static GenericSkill Slot(CharacterBody b, GenericSkill s) {
			if (!s) { if (!b || !b.skillLocator) return null; return b.skillLocator.special; }
			return s;
		}
		static float SetRecharge(CharacterBody b, GenericSkill s, float fraction) {
			s = Slot(b, s);
			// A full slot has no recharge to set; 0 is returned.
			if (!s || s.stock >= s.maxStock) return 0f;
			// The cooldown goes from the Sewing's at 0 to the Choke's at 1, then is scaled and
			// reduced, never below 0.5 s. With 4 and 12, fraction 0.5, scale 0.75 and flat 1, this
			// gives 5 s.
			float secs = Mathf.Max(0.5f, Mathf.Lerp(Tuning.SewCooldown.Value, Tuning.ChokeCooldown.Value, Mathf.Clamp01(fraction)) * s.cooldownScale - s.flatCooldownReduction);
			// Leaves exactly secs until the next stock.
			s.rechargeStopwatch = s.finalRechargeInterval - secs;
			return secs;
		}
		/// <summary>How long the fraction costs. Set rather than added.</summary>
		public static void ApplyCooldown(CharacterBody b, GenericSkill s, float fraction) {
			s = Slot(b, s); if (!s || s.stock >= s.maxStock) return;
			float secs = SetRecharge(b, s, fraction);
			Combat.Trace?.Invoke("CHOKE_COOLDOWN fraction=" + fraction.ToString("0.00") + " seconds=" + secs.ToString("0.0") + " shown=" + s.cooldownRemaining.ToString("0.0"));
		}
	}

	/// <summary>
	/// The release. A full hold snaps after a short hush; anything less lets go at once. The server settles the damage
	/// and the authority sets the cooldown.
	/// </summary>
	public sealed class ChokeRelease : BaseState {
		public static float Hush = 0.2f, Tail = 0.34f;
		public float fraction;
		bool fired, snap;
		ChokeView view;
		public bool Fired { get { return fired; } }
		public bool IsSnap { get { return snap; } }
		public override void OnEnter() {
			base.OnEnter();
			snap = fraction >= 0.999f; // tolerate the float the squeeze came through as
			view = ChokeView.For(Possession.For(characterBody));
			if (view) view.Claim();
			Combat.Trace?.Invoke("CHOKE_RELEASE fraction=" + fraction.ToString("0.00") + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
			if (snap) { if (view) view.Hush(); } else Fire();
		}
		void Fire() {
			if (fired) return;
			fired = true;
			bool auth = isAuthority && characterBody.isPlayerControlled;
			if (snap) {
				Snd.Sfx("ChokeSnap", gameObject);
				Lines.Say(characterBody, "Snap", 3, 0f, 1f);
				if (auth) ChokeCam.End(true);
				if (view) {
					CharVisual vis = view.Visual;
					view.EndGesture(0.05f);
					if (vis) vis.PlayGesture(!vis.Genin
						? new Gesture { clip = "spl1_cut", startF = 30, endF = 44, playSeconds = 0.18f, duration = 0.44f, fadeIn = 0.04f, fadeOut = 0.22f }
						: new Gesture { clip = "neck_s2", startF = 30, endF = 44, playSeconds = 0.18f, duration = 0.44f, fadeIn = 0.04f, fadeOut = 0.22f }, 0.04f);
					view.Snap();
				}
			} else { Snd.Sfx("ShadowEnd", gameObject); if (view) view.LetGo(); }
			if (NetworkServer.active) ChokeServer.Finish(characterBody, fraction);
			if (isAuthority) ShadowChoke.ApplyCooldown(characterBody, null, fraction);
			Combat.Trace?.Invoke("CHOKE_FIRE snap=" + snap + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
		}
		public override void FixedUpdate() {
			base.FixedUpdate();
			if (snap && !fired && fixedAge >= Hush) Fire();
			// A release ends 0.34 s after entry; a snap ends after 0.54 s.
			if (isAuthority && fixedAge >= (snap ? Hush : 0f) + Tail) outer.SetNextStateToMain();
		}
		public override void OnExit() {
			// Interrupted: a pending snap still fires while the caster lives; otherwise the grip is let go and the
			// camera snaps back.
			if (snap && !fired && healthComponent && healthComponent.alive) Fire();
			else if (!fired) { if (view) view.LetGo(); if (isAuthority && characterBody.isPlayerControlled) ChokeCam.End(false); }
			base.OnExit();
		}
		/// <summary>
		/// A snap still waiting to fire resists skill interrupts.
		/// </summary>
		public override InterruptPriority GetMinimumInterruptPriority() { return snap && !fired ? InterruptPriority.PrioritySkill : InterruptPriority.Skill; }
		/// <summary>
		/// The fraction travels with the state so remote peers can tell a snap from a release.
		/// </summary>
		public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(fraction); }
		public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); fraction = r.ReadSingle(); }
	}

	/// <summary>The choke's damage, on the server.</summary>
	public static class ChokeServer {
		/// <summary>
		/// These are the ticks gathered since the last hit: summed coefficient, time of the last
		/// flush and count.
		/// </summary>
		sealed class Pending { public float coef; public float last; public int n; }
		static readonly Dictionary<CharacterBody, float> began = new Dictionary<CharacterBody, float>();
		static readonly Dictionary<CharacterBody, Pending> pending = new Dictionary<CharacterBody, Pending>();
		/// <summary>
		/// Window over which an owner's ticks are merged into one hit.
		/// </summary>
		public static float DamageEvery = 0.34f;
		/// <summary>Deals the ticks gathered so far as one hit on every victim. Server only.</summary>
		public static void Flush(CharacterBody owner) {
			if (!NetworkServer.active || !owner || !pending.TryGetValue(owner, out Pending t) || t.n == 0) return;
			Possession p = Possession.For(owner);
			// Proc scales with the number of merged ticks, capped at 1.
			float coef = t.coef; float proc = Mathf.Min(1f, Tuning.ChokeTickProc.Value * t.n); int n = t.n;
			// The tally is cleared before the possession check, so ticks with no possession are
			// dropped.
			t.coef = 0; t.n = 0; t.last = Time.time;
			if (!p) return;
			Combat.Source = "Choke.tick";
			bool crit = owner.RollCrit();
			foreach (Possession.Link link in p.Links.ToArray()) if (link.victim && link.victim.mainHurtBox)
				Combat.Deal(owner, link.victim.mainHurtBox, link.victim.corePosition, coef, proc, crit, Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
			Combat.Trace?.Invoke("CHOKE_TICKS dealt=" + n + " coef=" + coef.ToString("0.00") + " proc=" + proc.ToString("0.00"));
		}
		public static void Began(CharacterBody owner) {
			if (NetworkServer.active && owner) {
				began[owner] = Time.time;
				// last is backdated by two windows so the first tick deals damage at once (one window
				// could fall short of DamageEvery by float rounding, merging it into the second).
				pending[owner] = new Pending { last = Time.time - 2f * DamageEvery };
				// Once a table holds more than 16 bodies, entries for destroyed bodies are pruned.
				if (pending.Count > 16) { List<CharacterBody> dead = new List<CharacterBody>(); foreach (CharacterBody b in pending.Keys) if (!b) dead.Add(b); foreach (CharacterBody b in dead) pending.Remove(b); }
				if (began.Count > 16) { List<CharacterBody> dead = new List<CharacterBody>(); foreach (CharacterBody b in began.Keys) if (!b) dead.Add(b); foreach (CharacterBody b in dead) began.Remove(b); }
			}
		}
		public static void Tick(CharacterBody owner, float squeeze) {
			if (!NetworkServer.active || !owner) return;
			// A tick without Began still gets a tally.
			if (!pending.TryGetValue(owner, out Pending t)) pending[owner] = t = new Pending { last = Time.time - DamageEvery };
			t.coef += Tuning.ChokeTickDamage.Value * (1f + ShadowChoke.TickRamp * squeeze);
			t.n++;
			if (Time.time - t.last >= DamageEvery) Flush(owner);
		}
		/// <returns>How many victims were hit.</returns>
		public static int Finish(CharacterBody owner, float fraction) {
			Possession p = Possession.For(owner);
			if (!NetworkServer.active || !p) return 0;
			Flush(owner);
			// The fraction is the client's claim about its own clock; the server's clock of the same hold is the cap, so
			// a manipulated client cannot make its snap or release lethal early.
			float seen = began.TryGetValue(owner, out float at) ? (Time.time - at + 0.45f) / Mathf.Max(0.2f, Tuning.ChokeSeconds.Value) : 0.1f;
			// The start is consumed, so a second Finish for the same hold is capped at 0.1.
			began.Remove(owner);
			if (fraction > seen) { Combat.Trace?.Invoke("CHOKE_CLAMP claimed=" + fraction.ToString("0.00") + " seen=" + seen.ToString("0.00")); fraction = Mathf.Clamp01(seen); }
			bool snap = fraction >= 0.999f;
			bool crit = owner.RollCrit();
			int n = 0, killed = 0;
			Combat.Source = snap ? "Choke.snap" : "Choke.release";
			foreach (Possession.Link link in p.Links.ToArray()) {
				CharacterBody v = link.victim;
				if (!v || !v.mainHurtBox || !v.healthComponent || !v.healthComponent.alive) continue;
				n++;
				// Even the earliest release deals at least 5% of the snap damage.
				float coef = Tuning.ChokeSnapDamage.Value * Mathf.Max(0.05f, fraction);
				HealthComponent h = v.healthComponent;
				bool boss = link.boss || Possession.IsBoss(v);
				// A snap executes a victim below the threshold, unless it is a boss or immune to executes.
				bool kill = snap && !boss && (v.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) == 0 && h.combinedHealthFraction <= Tuning.ChokeExecute.Value;
				// An execute raises the coefficient so the hit is at least 1.15 times the combined
				// health. With 460 health and 20 damage, this gives 26.45.
				if (kill && owner.damage > 0) coef = Mathf.Max(coef, h.combinedHealth * 1.15f / owner.damage);
				if (snap) PaperBombTag.Detonate(owner, v, 0.04f);
				float hp = h.combinedHealthFraction;
				Combat.Deal(owner, v.mainHurtBox, v.corePosition, coef, snap ? Tuning.ChokeSnapProc.Value : Tuning.ChokeSnapProc.Value * 0.5f, crit, Vector3.zero, kill ? (DamageType.BypassArmor | DamageType.BypassOneShotProtection) : DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
				// If the hit left the victim alive, the execute finishes it directly.
				if (kill && h.alive) h.Suicide(owner.gameObject, owner.gameObject, new DamageTypeCombo(DamageType.BypassArmor | DamageType.BypassOneShotProtection, DamageTypeExtended.Generic, DamageSource.Special));
				if (!h.alive) killed++;
				Combat.Trace?.Invoke("CHOKE_HIT " + v.name + " execute=" + kill + " boss=" + boss + " elite=" + v.isElite + " champion=" + v.isChampion + " isBoss=" + v.isBoss + " hpBefore=" + hp.ToString("0.00") + " hpAfter=" + (h.alive ? h.combinedHealthFraction.ToString("0.00") : "dead") + " coef=" + coef.ToString("0.0"));
			}
			// A snap, or a release at or past the keep line, frees every victim; an earlier release keeps the hold.
			if (snap || fraction >= ShadowChoke.KeepBelow) p.ReleaseAll();
			Combat.Trace?.Invoke("CHOKE_FINISH fraction=" + fraction.ToString("0.00") + " victims=" + n + " killed=" + killed);
			return n;
		}
	}
}
