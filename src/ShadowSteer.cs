using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace ShikamaruMod;

/// <summary>Possession-stance painting loop: steers the tendril head toward a goal, pays back along the built ink when that is shorter, and settles when progress stalls.</summary>
public sealed class ShadowSteer {
	public SurfaceWalker walk;
	public ShadowTendril.InkPath path;
	public Vector3 heading;
	/// <summary>metres travelled since the last distance reduction toward the current goal</summary>
	public float since;
	/// <summary>degrees of actual body turning so far (trace only)</summary>
	public float turnedTotal;
	/// <summary>metres travelled along the path so far (trace only)</summary>
	public float travelled;
	/// <summary>arc-length prefix that back-up never cuts into; arc length the path was cut back to this step</summary>
	public float keep, cut;
	/// <summary>no more progress on this goal; the steering only pays back to the best arc</summary>
	public bool settled;
	/// <summary>this step only paid back along the ink</summary>
	public bool back;
	/// <summary>settle conditions</summary>
	public static float SettleAfter = 3.5f, SettleAfterWall = 8f, SettleNear = 0.9f, ForceAfter = 2f;
	/// <summary>back-up conditions: angle away from the wanted direction, closure per metre paid back, and distance of the ink to the goal</summary>
	public static float BackAngle = 100f, BackGain = 0.55f, BackNear = 1f;
	public static int LoopCount;
	public static bool SimTrace;
	readonly float[] wT = new float[Win], wG = new float[Win];
	readonly Vector3[] wP = new Vector3[Win];
	Vector3 progGoal; float progBest = 1e9f;
	Vector3 loopFrom, loopGoal;
	const int Win = 15;
	bool soft; int winN, winAt; float winTurn, winGo; Vector3 lastHead, lastMv; bool headSet;
	float Total => path.head.d;
	Vector3 Head => path.head.p;
	float bestArc;
	float loopTurn, loopClock; bool progSet;
	/// <summary>One step of the steering. Advances walk and path when it moves; back marks a step that paid back along the ink. cost is the travel weighted by the climb drain.</summary>
	public float Step(Vector3 goal, Vector3 goalN, float dt, float budget, out float cost) {
		cost = 0f; cut = 1e9f; back = false;
		// a new target restarts the no-progress measurement
		if (!progSet || (goal - progGoal).sqrMagnitude > 0.36f) {
			// A goal that moves more than 0.6 m counts as new (0.36 is the squared distance).
			// bestArc restarts at the current length, so a later settle never pays back ink laid
			// before this goal.
			progSet = true; progGoal = goal; progBest = 1e9f; bestArc = Total; since = 0f; settled = false;
			winN = 0; winAt = 0; winTurn = winGo = 0f;
			// a goal in free space is an easy fight and settles sooner
			soft = !Physics.CheckSphere(goal, 0.7f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
		}
		if (settled) {
			// back down to the best arc-length prefix
			if (Total > bestArc + .05f) { back = true; return Back(Mathf.Min(Tuning.TendrilSpeed.Value * dt, Total - bestArc)); }
			// Once back at the best arc, a settled step neither moves nor costs anything until the
			// goal changes.
			return 0f;
		}
		var want = walk.Want(goal, goalN, heading, out var dist);
		var crawl = walk.Crawl; float went = 0, turn = 0;
		if (dist > PossessionStance.StopRadius) {
			var up = crawl ? walk.n : Vector3.up;
			// On a wall the heading is flattened into the surface plane. If it pointed straight
			// off the surface, the wanted direction replaces it.
			if (crawl) { heading -= up * Vector3.Dot(heading, up); heading = heading.sqrMagnitude > 1e-4f ? heading.normalized : want; }
			// Speed falls with distance, so the head eases in rather than overshooting.
			var sp = Mathf.Min(Tuning.TendrilSpeed.Value, dist * PossessionStance.ArriveGain);
			// when straight back along the built ink closes the gap, spend it
			float ang = Vector3.SignedAngle(heading, want, up);
			// Back-up is only tried when the goal lies well behind the heading, and never cuts
			// within 0.5 m of keep.
			if (Mathf.Abs(ang) > BackAngle && Total > keep + .5f) {
				var t = Mathf.Min(sp * dt, Total - keep); var cand = path.At(Total - t);
				bool ok = crawl || path.head.n != Vector3.zero;
				// Each metre paid back must bring the head at least BackGain closer. With 0.55, a
				// 1 m cut must gain 0.55 m. A ground head with no normal also needs the ink to
				// pass within BackNear of the goal.
				if ((goal - Head).magnitude - (goal - cand).magnitude > BackGain * t
					&& (ok || path.Near(goal, 14f) < BackNear)) { back = true; went = Back(t); Track(goal, went, 0, dt); return went; }
			}
			// The turn rate rises so the head can curve onto a near goal: sp over a radius of half
			// the distance, at least 0.15 m. With sp 4 and dist 2 that is 4 rad/s, about 229°/s.
			var turnTry = Mathf.Max(PossessionStance.TurnRate, sp / Mathf.Max(dist * .5f, .15f) * Mathf.Rad2Deg) * dt;
			if (dist < PossessionStance.SnapTurn) turnTry = 360f;
			else sp *= Mathf.Lerp(1f, .3f, Mathf.InverseLerp(55f, 140f, Mathf.Abs(ang)));
			turn = Mathf.Min(Mathf.Abs(ang), turnTry);
			heading = Quaternion.AngleAxis(Mathf.Clamp(ang, -turnTry, turnTry), up) * heading;
			if (!crawl) heading.y = 0f;
			heading.Normalize();
			// Climbing steeper than 0.3 up costs ClimbCost per metre. Dividing the budget by the
			// drain keeps cost within budget.
			var drain = crawl && heading.y > .3f ? PossessionStance.ClimbCost : 1f;
			var step = Mathf.Min(Mathf.Min(sp * dt, dist), budget / drain);
			// After ForceAfter metres without progress, the ground walker attaches to walls
			// instead of routing around them.
			went = walk.Advance(ref heading, step, goal, (since > ForceAfter));
			path.Take(walk); cost = went * drain;
		}
		Track(goal, went, went > 0.02f ? turn : 0, dt);
		return went;
	}
	// cut the path back by step along its arc length and put the walker on the new head
	float Back(float step) { var at = Mathf.Max(0, Total - step); cut = at; path.Cut(at); walk.p = Head; walk.n = path.head.n != Vector3.zero ? path.head.n : Vector3.up; if (!walk.Crawl) walk.n = Vector3.up; var h = path.Tangent(); if (!walk.Crawl) h.y = 0; if (h.sqrMagnitude > 1e-4f) heading = h.normalized; return step; }
	void Track(Vector3 goal, float went, float turned, float dt) {
		var d = (goal - Head).magnitude;
		// Only gains over 5 cm count as progress. The arc length at the best distance is what a
		// settle pays back to.
		if (d < progBest - .05f) { progBest = d; bestArc = Total; since = 0f; } else since += went;
		travelled += went;
		// turn measured from the head's actual travel; back steps prove nothing and reseed the reference
		var mv = Head - lastHead; if (!headSet || back) { headSet = true; lastMv = Vector3.zero; lastHead = Head; turned = 0f; }
		else if (mv.sqrMagnitude > 0.0025f) { turned = lastMv != Vector3.zero ? Vector3.Angle(mv, lastMv) : 0f; lastMv = mv; lastHead = Head; }
		else turned = 0f;
		if (!back) {
			var i = winAt;
			if (winN == Win) { winTurn -= wT[i]; winGo -= wG[i]; } else winN++;
			// This is a ring of the last 15 forward steps. When full, winAt now points at the
			// oldest entry; before that, slot 0 is the oldest.
			wT[i] = turned; wG[i] = went; wP[i] = Head; winTurn += turned; winGo += went; winAt = (i + 1) % Win;
			// circling: much turning in the window with little net displacement
			if (winTurn > 400f || (winTurn > (soft ? 100f : 165f) && winGo > 0.6f && (Head - wP[winN == Win ? winAt : 0]).magnitude < .47f * winGo)) { settled = true; Combat.Trace?.Invoke("M2_SETTLE circle turn=" + winTurn.ToString("0")); }
		}
		turnedTotal += turned;
		// The settle distance depends on the goal: 0.6 m for a goal in free space, SettleNear
		// within 2.5 m, longer on walls.
		if (since > (soft ? .6f : d < 2.5f ? SettleNear : walk.Crawl ? SettleAfterWall : SettleAfter)) settled = true;
		// loop cap: a full turn per second that ends near its start with the goal unchanged settles
		loopTurn += turned; loopClock += dt;
		// Checked once per accumulated second. It needs over 300° of turning, less than 2 m of net
		// travel, a goal within 2 m of its old place, and more than 3 m without progress.
		if (loopClock >= 1) { if (loopTurn > 300f && (Head - loopFrom).magnitude < 2f && (goal - loopGoal).magnitude < 2f && since > 3f) { LoopCount++; settled = true; Combat.Trace?.Invoke("M2_LOOP turn=" + loopTurn.ToString("0") + " at=" + Head.ToString("F1")); } loopClock = 0; loopTurn = 0; loopFrom = Head; loopGoal = goal; }
	}
	/// <summary>Runs the steering from a foot point for up to the given seconds; used by tests and sim helpers.</summary>
	public static float[] Simulate(Vector3 foot, Vector3 dir, Vector3 goal, Vector3 goalN, float seconds) {
		var st = new ShadowSteer { walk = new SurfaceWalker(), path = new ShadowTendril.InkPath() };
		dir.y = 0; st.heading = dir.normalized;
		// The path starts as a single ground point at the foot, with zero normal.
		st.path.lastDir = st.heading; st.path.Commit(foot, Vector3.zero); st.path.head = st.path.pts[0]; st.walk.Reset(foot);
		var startDist = (goal - foot).magnitude; var step = 0.02f; float maxT = 0, t = 0; int stall = 0;
		// The queues hold the last 50 steps, one simulated second at 0.02 s.
		var window = new Queue<float>(); var winP = new Queue<Vector3>(); var winW = new Queue<float>(); float total = 0, prevTotal = 0, sideWin = 0, bestSide = 0;
		while (t < seconds && stall < 25) { float w = st.Step(goal, goalN, step, 60f, out _); if (SimTrace) Combat.Trace?.Invoke("SIM t=" + t.ToString("0.00") + " p=" + st.Head.ToString("F2") + " n=" + st.walk.n.ToString("F2") + " h=" + st.heading.ToString("F2") + " w=" + w.ToString("0.00") + " back=" + st.back + " since=" + st.since.ToString("0.0") + " set=" + st.settled); var t1 = st.turnedTotal - prevTotal; prevTotal = st.turnedTotal; window.Enqueue(t1); total += t1; if (window.Count > 50) total -= window.Dequeue(); if (total > maxT) maxT = total;
			// rolling window turning while the straight-line span stays short is circling
			winP.Enqueue(st.Head); winW.Enqueue(w); sideWin += w; if (winP.Count > 50) { winP.Dequeue(); sideWin -= winW.Dequeue(); } if (sideWin > 3f) { var chord = (st.Head - winP.Peek()).magnitude; if (chord < .35f * sideWin && total > bestSide) bestSide = total; }
			// The run ends after 25 straight steps under 5 mm, half a simulated second.
			stall = w < .005f ? stall + 1 : 0; t += step;
		}
		// Results: time, peak 50-step turning, travelled, start distance, final distance, settled
		// flag, path length, peak circling turn.
		return new float[] { t, maxT, st.travelled, startDist, (goal - st.Head).magnitude, st.settled ? 1 : 0, st.Total, bestSide };
	}
}
