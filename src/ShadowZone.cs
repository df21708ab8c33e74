using System; using System.Collections.Generic; using EntityStates; using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace ShikamaruMod {
	/// <summary>One piece of shadow on the ground: a circle at the foot and a strip of it running from the center along
	/// the direction for its length.</summary>
	public struct ShadowNode {
		/// <summary>The character this piece of shadow belongs to.</summary>
		public CharacterBody body;
		public bool airborne, flash;
		public Vector3 center, normal, dir, foot;
		public float radius, length, footRadius, pad;
		public Vector3 Tip { get { return center + dir * length; } }
		/// <summary>Horizontal gap from a point to the shadow, the smaller of the foot circle and the strip. Negative once it overlaps.</summary>
		public float Distance(Vector3 p) {
			// The foot circle's gap is measured on the ground plane.
			Vector3 off = p - foot; off.y = 0; float footGap = off.magnitude - footRadius;
			Vector3 c = p - center; c.y = 0;
			if (length > 0) {
				// The point is projected onto the strip's segment, clamped to between the center
				// and the tip.
				float along = Mathf.Clamp(Vector3.Dot(c, dir), 0, length);
				c -= dir * along; c.y = 0;
			}
			// pad widens only the strip, not the foot circle.
			return Mathf.Min(footGap, c.magnitude - radius - pad);
		}
		/// <summary>
		/// The height tolerance grows with length. A 10-long strip allows a 7.5 vertical gap.
		/// </summary>
		public bool Touches(Vector3 p, float reach = 0, float heightTolerance = 4f) { return Mathf.Abs(p.y - center.y) < heightTolerance + length * 0.35f && Distance(p) <= reach; }
	}
	/// <summary>A round area of shadow. It holds a point only while it is active and its owner still exists.</summary>
	public sealed class ShadowZone {
		public Component owner;
		public Vector3 center;
		public float radius;
		public bool active = true;
		public bool Contains(Vector3 p) {
			if (!active || !owner) return false;
			Vector3 v = p - center; float h = Mathf.Abs(v.y); v.y = 0;
			// The zone holds points within 6 vertically and inside the radius horizontally,
			// including the edge.
			return h < 6f && v.sqrMagnitude <= radius * radius;
		}
	}
	/// <summary>A low light that casts a shadow, with its position, range, stretch and width.</summary>
	public sealed class ShadowLowLight {
		public Component owner;
		public Vector3 position;
		public float range;
		public float stretch;
		public float width;
		public bool active = true;
	}
}
