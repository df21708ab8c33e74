/*
 * Moves a point with a surface normal across world geometry, in ground mode while the normal is
 * near vertical and in wall mode once it tilts below CrawlBelow. Want gives the wanted direction
 * and a distance for the steering, and Advance then moves by that direction, dispatching to Ground
 * or Wall. Ground hands off to Attach, Over or the ledge drop, and Wall hands off to Over, Drop or
 * Land. Each advance leaves the points it passed in track and returns a length that the steering
 * treats as distance travelled.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace ShikamaruMod;

/// <summary>Point walker used by tendril painting. It walks the ground, steps up and off ledges, and glues onto walls it meets.</summary>
public sealed class SurfaceWalker {
	/// <summary>
	/// Normals with y under CrawlBelow count as walls, and normals with y under Under count as
	/// ceilings, which are refused. Sub is the wall sub-step length and Hover is how far wall
	/// probes start off the surface.
	/// </summary>
	public static float CrawlBelow = 0.5f, Under = -0.9f, StepUp = 2.3f, DropMax = 9f, LedgeDrop = 0.7f, Sub = 0.3f, Hover = 0.2f;
	public static float AttachHeadOn = 0.5f;
	/// <summary>
	/// Sideways offsets, in metres, probed to find a way around a wall instead of climbing it.
	/// </summary>
	public static float[] Round = { 0.9f, 1.8f, 2.8f };
	public Vector3 p, n = Vector3.up;
	/// <summary>points passed during the last advance; corners carry the surface normal or zero on the ground</summary>
	public readonly List<Out> track = new();
	/// <summary>
	/// One world mask shared by every instance; Reset and Advance reload it.
	/// </summary>
	static int W;
	const QueryTriggerInteraction Q = QueryTriggerInteraction.Ignore;
	public struct Out { public Vector3 p; public Vector3 n; public bool corner; }

	public bool Crawl => n.y < CrawlBelow;
	public static void Init() { W = LayerIndex.world.mask; }
	public void Reset(Vector3 at) { p=at; n=Vector3.up; track.Clear(); W = LayerIndex.world.mask; }
	void Corner(Vector3 at, Vector3 nn) => track.Add(new Out { p = at, n = nn, corner = true });
	void Go(Vector3 at, Vector3 nn) => track.Add(new Out { p = at, n = nn });
	/// <summary>
	/// Returns the horizontal unit part of v, or other when v is nearly vertical.
	/// </summary>
	static Vector3 Flat(Vector3 v, Vector3 other) { v.y=0; return v.sqrMagnitude>1e-5f? v.normalized : other; }
	/// <summary>
	/// On the ground, dist is the horizontal distance. It grows only when the goal is raised, for
	/// example 4 m across and 3 m up gives max(4, min(5, 6)) = 5.
	/// </summary>
	public Vector3 Want(Vector3 goal, Vector3 goalN, Vector3 heading, out float dist) {
		var a = goal - p;
		if (!Crawl) {
			var flatg=new Vector3(a.x,0,a.z);dist=flatg.magnitude;var df=dist>.05f?flatg/dist:heading;
			if(a.y<.9f)return df;
			// A goal less than 2.2 m away on a wall, or a raised goal against a wall ahead, faces
			// the wall so the walker can attach to it.
			if(dist<2.2f){var gs=goalN.y<CrawlBelow?Flat(-goalN,df):Flat(heading,df);if(goalN.y<CrawlBelow?Physics.Raycast(p+Vector3.up*.45f,gs,4.5f,W,Q):dist<.8f&&Physics.Raycast(p+Vector3.up*.45f,gs,2,W,Q)){dist=Mathf.Min(a.magnitude,6f);return gs;}return df;}
			dist=Mathf.Max(dist,Mathf.Min(a.magnitude,6f));return df;
		}
		// In wall mode, a is split into its part along the normal (an) and its part in the surface
		// plane (into).
		var an = Vector3.Dot(a, n);
		var into = a - n * an;
		var wallUp = Vector3.ProjectOnPlane(Vector3.up, n); wallUp = wallUp.sqrMagnitude > 1e-4f ? wallUp.normalized : heading;
		dist = a.magnitude;
		// goal behind the surface: lean up the wall to get over it
		if (an < -.8f) { var d = Vector3.Dot(into, wallUp); into += wallUp * (Mathf.Max(0, -d) + Mathf.Max(0, -an - Mathf.Max(0, d)) * .8f); }
		// goal mostly off the surface and far: head down the wall
		else if (into.magnitude < .35f * dist && dist > 1.2f) { into -= wallUp * dist; }
		into -= n * Vector3.Dot(into, n);
		// Falls back to heading when nothing is left in the surface plane.
		return into.sqrMagnitude > 1e-5f ? into.normalized : heading;
	}
	public float Advance(ref Vector3 dir, float dist, Vector3 goal, bool force) {
		// track only holds points from this call, and a near-zero step does not move at all.
		track.Clear(); if (dist <= .0001f) return 0f;
		W = LayerIndex.world.mask;
		if (!Crawl) return Ground(ref dir, dist, goal, force);
		return Wall(ref dir, dist, goal);
	}
	/// <summary>
	/// Refuses ceilings and near-horizontal hits. It lays ground corners every 0.3 m up to the wall
	/// foot and snaps the foot onto the floor, then puts the walker on the wall.
	/// </summary>
	bool Attach(ref Vector3 dir, Vector3 from, RaycastHit hit) {
		if (hit.normal.y < Under) return false;
		var flat = Flat(dir, dir);
		var wallUp = Vector3.ProjectOnPlane(Vector3.up, hit.normal);
		if (wallUp.sqrMagnitude < .01f) return false;
		var foot = new Vector3(hit.point.x, from.y, hit.point.z) - flat * .03f;
		if (Physics.Raycast(from + Vector3.up * .1f, flat, out var low, (hit.point - from).magnitude + .6f, W, Q) && low.normal.y < CrawlBelow && low.normal.y > -.2f) { foot = low.point - flat * .03f; hit = low; }
		var run = new Vector2(foot.x - from.x, foot.z - from.z).magnitude;
		for (float s = .3f; s < run - .1f; s += .3f)
			if (Physics.Raycast(from + flat * s + Vector3.up * .6f, Vector3.down, out var ground, 1.4f, W, Q)) Corner(ground.point, Vector3.zero);
		if (Physics.Raycast(foot - flat * .05f + Vector3.up * .5f, Vector3.down, out var floor, 1.4f, W, Q) && Mathf.Abs(floor.point.y - foot.y) < .6f) foot = new Vector3(foot.x, floor.point.y, foot.z);
		Corner(foot, (hit.normal + Vector3.up).normalized);
		wallUp = Vector3.ProjectOnPlane(Vector3.up, hit.normal);
		if (wallUp.sqrMagnitude < .01f) return false;
		// Rotating up onto the wall normal turns a head-on flat heading into straight up the wall.
		dir = Quaternion.FromToRotation(Vector3.up, hit.normal) * flat;
		dir -= hit.normal * Vector3.Dot(dir, hit.normal);
		dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : wallUp.normalized;
		p = hit.point; n = hit.normal;
		Corner(p, n);
		return true;
	}
	/// <summary>
	/// Ground mode resets n to up. A steep hit within reach leads to a step-up, an attach or a
	/// slide; otherwise the walker follows the ground under the target point.
	/// </summary>
	float Ground(ref Vector3 dir, float dist, Vector3 goal, bool force) {
		var from = p; n = Vector3.up;
		if (Physics.Raycast(from + Vector3.up * .45f, dir, out var hit, dist + .3f, W, Q) && hit.normal.y < CrawlBelow) {
			var reach = from + dir * (hit.distance + .45f);
			var toGoal = goal - hit.point; toGoal.y = 0;
			// The goal counts as up only when it is more than 0.6 m higher and within 0.8 m
			// horizontally of the hit.
			bool goalUp = goal.y > from.y + .6f && toGoal.magnitude < .8f;
			// step up onto a tread when there is room above
			if (Physics.Raycast(reach + Vector3.up * StepUp, Vector3.down, out var top, StepUp - .3f, W, Q) && top.normal.y > CrawlBelow
				&& (!goalUp || goal.y >= top.point.y - .2f)
				&& !Physics.Raycast(from + Vector3.up * StepUp, dir, hit.distance + .5f, W, Q)) {
				var foot = new Vector3(hit.point.x, from.y, hit.point.z) - dir * .03f;
				Corner(foot, Vector3.zero);
				Corner(new Vector3(foot.x, top.point.y, foot.z), Vector3.zero);
				Corner(top.point, Vector3.zero);
				p = top.point;
				// The step-up charges half the rise, for example 0.5 + 0.45 + 1 × 0.5 = 1.45 for a
				// 1 m step hit at 0.5 m.
				return hit.distance + .45f + (top.point.y - from.y) * .5f;
			}
			var side = new Vector3(hit.normal.x, 0, hit.normal.z);
			if (side.sqrMagnitude < 1e-4f) return 0f;
			side.Normalize();
			// headOn is the cosine between the heading and the direction into the wall; above 0.5
			// means within 60 degrees.
			var headOn = -Vector3.Dot(dir, side);
			var slide = dir - side * Vector3.Dot(dir, side);
			var slideLen = slide.magnitude;
			bool attach = force || goalUp || headOn > AttachHeadOn || goal.y > from.y + 1.5f;
			// a way around the wall nearby wins over climbing it
			if (attach && !force && !goalUp) {
				// Tries each radius on the slide side first and then on the other side. A clear
				// sideways ray plus a clear forward ray from the offset cancels the attach.
				var right = Vector3.Cross(Vector3.up, dir);
				float sign = Vector3.Dot(slide, right) >= 0 ? 1f : -1f;
				foreach (var r in Round) {
					for (int k = 0; k < 2 && attach; k++) {
						var offs = right * (r * (k == 0 ? sign : -sign));
						var eye = from + Vector3.up * .6f;
						if (!Physics.Raycast(eye, offs.normalized, r + .2f, W, Q) && !Physics.Raycast(eye + offs, dir, hit.distance + 2.2f, W, Q)) {
							attach = false;
							if (slideLen < .35f || Vector3.Dot(slide, offs) < 0) { slide = offs.normalized; slideLen = .6f; }
						}
					}
					if (!attach) break;
				}
			}
			if (attach && Attach(ref dir, from, hit)) return hit.distance + .45f;
			// A nearly head-on contact that neither attaches nor slides stops with zero.
			if (slideLen < .12f) return 0f;
			if (slide.sqrMagnitude > 1e-6f) slide.Normalize();
			// Glancing contacts move only by the slide component of the step.
			dist *= Mathf.Min(1f, slideLen);
			if (Physics.Raycast(from + Vector3.up * .45f, slide, out var sideHit, dist + .3f, W, Q)) {
				if (sideHit.normal.y < CrawlBelow && Attach(ref slide, from, sideHit)) { dir = slide; return dist + .45f; }
				return 0f;
			}
			dir = slide;
		}
		var to = from + dir * dist;
		// No ground within DropMax of the target means wrapping over an edge with Over, or staying
		// put.
		if (!Physics.Raycast(to + Vector3.up * 1.5f, Vector3.down, out var down, 1.5f + DropMax, W, Q)) return Over(ref dir, dist) ? dist + .3f : 0f;
		var rise = down.point.y - from.y;
		if (rise < -LedgeDrop) {
			// A goal between the lower floor and the ledge is reached by wrapping over the edge
			// rather than dropping.
			if (goal.y > down.point.y + 1.2f && goal.y < from.y - .3f && Over(ref dir, dist)) return dist + .3f;
			// find the ledge edge by bisection, then drop down from it
			Vector3 onTop = from, off = to;
			// Five halvings narrow the edge to 1/32 of the step. Ground counts as present down to
			// 0.45 m below the start height.
			for (int s = 0; s < 5; s++) {
				var mid = (onTop + off) * .5f; mid.y = from.y;
				if (Physics.Raycast(mid + Vector3.up * 1.2f, Vector3.down, out var edge, 1.65f, W, Q)) onTop = edge.point; else off = mid;
			}
			var land = new Vector3(off.x, down.point.y, off.z) + dir * .04f;
			if (Physics.Raycast(new Vector3(land.x, onTop.y - .15f, land.z), Vector3.down, out var below, DropMax + 1f, W, Q)) land = below.point;
			Corner(onTop, Vector3.zero);
			Corner(land, Vector3.zero);
			if ((down.point - land).sqrMagnitude > .04f) Corner(down.point, Vector3.zero);
			p = track[track.Count - 1].p;
			// rise is negative here, so each metre dropped costs 0.3, for example 1 - (-2) × 0.3 =
			// 1.6.
			return dist - rise * .3f;
		}
		p = down.point;
		Go(p, Vector3.zero);
		return dist;
	}
	// wrap over an edge onto the surface behind it
	bool Over(ref Vector3 dir, float ds) {
		// Casts back toward the walker from three depths behind the step end to find the face
		// behind the edge. A hit that is not a ceiling and not the same plane continuing is
		// accepted.
		for (int k = 0; k < 3; k++) {
			float depth = k == 0 ? .3f : k == 1 ? .75f : 1.3f;
			if (Physics.Raycast(p + dir * (ds + .05f) - n * depth, -dir, out var hit, ds + .7f, W, Q) && hit.normal.y >= Under
				&& (Vector3.Dot(hit.normal, n) <= .95f || Vector3.Dot(hit.normal, dir) >= .1f)) {
				var edge = p + dir * Mathf.Max(0, Vector3.Dot(hit.point - p, dir));
				Corner(edge, (n + hit.normal).normalized);
				dir = Quaternion.FromToRotation(n, hit.normal) * dir;
				dir -= hit.normal * Vector3.Dot(dir, hit.normal);
				dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.ProjectOnPlane(Vector3.down, hit.normal).normalized;
				p = hit.point; n = hit.normal;
				Corner(p, n);
				if (!Crawl) Land(ref dir);
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Returns to ground mode with a flat heading, using world forward when none is left.
	/// </summary>
	void Land(ref Vector3 dir) {
		n = Vector3.up;
		dir = Flat(dir, dir);
		if (dir.sqrMagnitude < .01f || Mathf.Abs(dir.y) > .9f) dir = Vector3.forward;
	}
	float Wall(ref Vector3 dir, float dist, Vector3 goal) {
		float left = dist, went = 0f;
		// Keeps dir in the surface plane, or points it up the wall when it was along the normal.
		dir -= n * Vector3.Dot(dir, n);
		if (dir.sqrMagnitude < 1e-4f) dir = Vector3.ProjectOnPlane(Vector3.up, n);
		dir.Normalize();
		// Six sub-steps of at most Sub each bound one wall advance.
		for (int k = 0; k < 6 && left > .001f; k++) {
			var s = Mathf.Min(left, Sub);
			var eye = p + n * Hover;
			// Something ahead means a concave corner, and the walker moves onto that surface.
			if (Physics.Raycast(eye, dir, out var hit, s + .1f, W, Q)) {
				if (hit.normal.y < Under) return Drop(ref dir, s) ? went + s : went;
				var g = Mathf.Max(0, hit.distance - .05f);
				Corner(p + dir * g, (n + hit.normal).normalized);
				var nn = hit.normal;
				dir = Quaternion.FromToRotation(n, nn) * dir;
				dir -= nn * Vector3.Dot(dir, nn);
				dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.ProjectOnPlane(Vector3.up, nn).normalized;
				p = hit.point; n = nn;
				Corner(p, n);
				went += g + .1f; left -= g + .1f;
			} else if (Physics.Raycast(eye + dir * s, -n, out hit, Hover + .5f, W, Q)) {
				if (hit.normal.y < Under) return Drop(ref dir, s) ? went + s : went;
				var nn = hit.normal;
				dir = Quaternion.FromToRotation(n, nn) * dir;
				dir -= nn * Vector3.Dot(dir, nn);
				dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.ProjectOnPlane(Vector3.up, nn).normalized;
				p = hit.point; n = nn;
				Go(p, n);
				went += s; left -= s;
			} else if (Over(ref dir, s)) { went += s + .2f; left -= s + .2f; }
			else return Drop(ref dir, s) ? went + s : went;
			// Reaching a walkable surface ends the call in ground mode, and it returns at least
			// 0.05 so the move counts.
			if (!Crawl) { Land(ref dir); return Mathf.Max(went, .05f); }
		}
		return went;
	}
	// let go of the wall and fall to the ground below
	bool Drop(ref Vector3 dir, float ds) {
		// Casts down from 0.3 m off the wall and up to 0.2 m forward. A missing or steep floor
		// refuses the drop.
		var from = p + n * .3f + dir * Mathf.Min(ds, .2f);
		if (!Physics.Raycast(from, Vector3.down, out var hit, DropMax, W, Q) || hit.normal.y < CrawlBelow) return false;
		Corner(from, n);
		Corner(hit.point, Vector3.zero);
		p = hit.point; n = Vector3.up;
		dir = Flat(dir, Vector3.forward);
		return true;
	}
}
