/*
 * Builds the triangle surfaces of a lantern arm: a wooden post, a leather sleeve with a lining,
 * cuff and stitching, and an iron cap, branch, hook, tail, band and pins. ArmMotion separately
 * moves a point toward a target with a damped spring. Build is the only entry point. It places
 * every part along the swaying centre line from Post and fills the Surface fields. Leather also
 * receives copies of the lining and cuff triangles. ArmMotion keeps its position and velocity
 * between Step calls until Reset sets them to zero.
 */
using System;
using System.Collections.Generic;

namespace OctoPack_addon_LanternArm
{
	sealed class ArmGeometry
	{
		/// <summary>
		/// Pivot equals Post(side, 0.595), since Post's sway is zero at that height. Hinge is set
		/// last, below the branch tip.
		/// </summary>
		internal Point Hinge, Pivot;
		internal float CapBottom, CapTop;

		/// <summary>
		/// Wood and BaseWood come from two Lumber calls that overlap between 0.588 and 0.61.
		/// </summary>
		internal readonly Surface Wood = new Surface();
		internal readonly Surface BaseWood = new Surface();
		internal readonly Surface Iron = new Surface { Smooth = true };
		internal readonly Surface Leather = new Surface { Smooth = true };
		internal readonly Surface Thread = new Surface { Smooth = true };
		/// <summary>
		/// Lining and Cuff are built as separate leaves and then also appended into Leather.
		/// </summary>
		internal Surface Lining = new Surface();
		internal Surface Cuff = new Surface();

		/// <summary>
		/// lift raises Hinge: with the default 0.008 the hinge sits 0.052 below the tip. A null
		/// skin falls back to DefaultSkin.
		/// </summary>
		internal static ArmGeometry Build(float height, float reach, float side, float lift = 0.008f, Func<float, float, float> skin = null)
		{
			var geometry = new ArmGeometry();
			geometry.Pivot = new Point(side, 0.595f, 0.02f);
			var anchor = Post(side, height);
			// Two lumbers: the root and the body up to the cap.
			geometry.Lumber(geometry.BaseWood, side, 0.28f, 0.61f, height);
			geometry.Lumber(geometry.Wood, side, 0.588f, height, height);
			geometry.Sleeve(side, skin ?? DefaultSkin);
			geometry.CapBottom = height - 0.052f;
			geometry.CapTop = height + 0.009f;
			// Three rings of equal size form the iron cap, running from CapBottom (0.052 below
			// height) to CapTop (0.009 above).
			geometry.Iron.Loft(new[]
			{
				Surface.Ring(Post(side, geometry.CapBottom), 0.029f, 0.026f, 0f),
				Surface.Ring(Post(side, height - 0.012f), 0.029f, 0.026f, 0f),
				Surface.Ring(Post(side, geometry.CapTop), 0.029f, 0.026f, 0f)
			});
			// The branch reaches forward and across to a cap that hangs over the lantern.
			var tip = new Point(side - 0.040f, height, 0.02f + reach);
			var samples = new List<Point>();
			var radii = new List<float>();
			var widths = new List<float>();
			var rolls = new List<float>();
			// The straight run has 13 samples from anchor to tip with a small sine wobble. Radius
			// tapers from 0.014 to 0.008 and width from 0.009 to 0.0065. Roll eases from 0 to π as
			// p goes from 0.15 to 0.8. For example, p = 0.475 gives rise 0.5 and roll π/2.
			for (var step = 0; step <= 12; step++)
			{
				var p = step / 12.0f;
				samples.Add(anchor + (tip - anchor) * p + new Point(-0.0015f * (float)Math.Sin(p * 6.0), 0.002f * (float)Math.Sin(p * 6.0), 0));
				radii.Add(0.014f * (1.0f - p) + 0.008f * p);
				widths.Add(0.009f * (1.0f - p) + 0.0065f * p);
				var rise = Math.Max(0.0f, Math.Min(1.0f, (p - 0.15f) / 0.65f));
				rolls.Add((float)Math.PI * (rise * rise * (3.0f - 2.0f * rise)));
			}
			// The curl adds 28 samples, starting at step 1 so the tip is not added twice. It
			// sweeps 0.825 of a turn on a circle of radius 0.03 that starts downward and forward.
			// Roll stays at π, where the straight run ended.
			for (var step = 1; step <= 28; step++)
			{
				var q = step / 28.0f;
				// The free end curls back over itself, drifting in x so the turns don't lie in one plane.
				var wrap = q * Math.PI * 2d * 0.825;
				samples.Add(tip + new Point(-0.002f * q, (float)(Math.Cos(wrap) - 1.0) * 0.030f, (float)Math.Sin(wrap) * 0.030f));
				// The wire tapers toward its end.
				radii.Add(0.008f * (1f - q) + 0.0021f * q);
				widths.Add(0.0065f * (1f - q) + 0.0018f * q);
				rolls.Add((float)Math.PI);
			}
			geometry.Iron.Bar(samples.ToArray(), radii.ToArray(), widths.ToArray(), 0.060f, rolls.ToArray());
			// Two forgings under the branch: a hook and a curled tail.
			var hookRoot = Post(side, height - 0.22f) + new Point(0, 0, 0.023f);
			var outAt = new Point(side - 0.006f, height - 0.055f, 0.02f + reach * 0.25f);
			var bowlAt = anchor + (tip - anchor) * 0.86f + new Point(0, -0.007f, 0);
			var hook = new List<Point>();
			// The second Curve skips its first point because it equals outAt, the last point of
			// the first curve.
			Curve(hook, hookRoot, hookRoot + new Point(0, 0.07f, reach * 0.03f), outAt + new Point(0, -0.11f, reach * 0.11f), outAt, 16);
			Curve(hook, outAt, outAt + new Point(0, -0.06f, reach * 0.23f), bowlAt + new Point(0, -0.095f, -reach * 0.14f), bowlAt, 24, skipFirst: true);
			geometry.Forging(hook, 0.005f, 0.0065f, taper: false);
			var tail = new List<Point>();
			var tailEnd = new Point(side - 0.006f, height - 0.112f, 0.02f + reach * 0.1f);
			Curve(tail, outAt, outAt + new Point(0, 0.035f, -reach * 0.2f), tailEnd + new Point(0, 0.07f, -reach * 0.12f), tailEnd, 24);
			// A short final curl ends the tail.
			Curve(tail, tailEnd, tailEnd + new Point(0, -0.010f, reach * 0.060f), tailEnd + new Point(0, 0.008f, reach * 0.080f), tailEnd + new Point(0, 0.018f, reach * 0.065f), 10, skipFirst: true);
			geometry.Forging(tail, 0.0045f, 0.0060f, taper: true);
			// An iron band around the post, with three short pins.
			geometry.Iron.Loft(new[]
			{
				Surface.Ring(Post(side, height - 0.24f), 0.0275f, 0.024f, 0f),
				Surface.Ring(Post(side, height - 0.198f), 0.0275f, 0.024f, 0f)
			});
			// Two pins fall inside the band span, from height − 0.24 to height − 0.198. The third
			// falls inside the cap span.
			foreach (var y in new[] { height - 0.226f, height - 0.208f, height - 0.025f })
			{
				var point = Post(side, y);
				geometry.Iron.Tube(point + new Point(-0.028f, 0, 0), point + new Point(-0.032f, 0, 0), 0.0055f, sides: 8);
			}
			geometry.Hinge = tip + new Point(0, -0.060f + lift, 0);
			return geometry;
		}

		// The post sways slightly along its height; the sway is zero at the pivot height.
		internal static Point Post(float side, float y)
		{
			// Subtracting the same expression taken at 0.595 makes the x and z offsets exactly
			// zero at the pivot height.
			var sway = Math.Sin(y * 7.3 + 0.4) + 0.4 * Math.Sin(y * 19.1 - 1.7);
			var mean = Math.Sin(0.595 * 7.3 + 0.4) + 0.4 * Math.Sin(0.595 * 19.1 - 1.7);
			return new Point(side + 0.0022f * (float)(sway - mean), y, 0.02f + 0.0014f * (float)(Math.Sin(y * 11.7 + 0.2) - Math.Sin(0.595 * 11.7 + 0.2)));
		}

		/// <summary>
		/// Appends a cubic Bézier from a to d with control points b and c. It adds steps + 1
		/// points, or steps when skipFirst drops t = 0. steps must be positive.
		/// </summary>
		private static void Curve(List<Point> points, Point a, Point b, Point c, Point d, int steps, bool skipFirst = false)
		{
			for (var step = skipFirst ? 1 : 0; step <= steps; step++)
			{
				var t = step / (float)steps;
				var s = 1.0f - t;
				points.Add(a * (s * s * s) + b * (3.0f * s * s * t) + c * (3.0f * s * t * t) + d * (t * t * t));
			}
		}

		/// <summary>
		/// With taper, width and depth fall linearly to 30% at the last point. points needs at
		/// least two entries, or the interval divides by zero.
		/// </summary>
		private void Forging(List<Point> points, float width, float depth, bool taper)
		{
			var widths = new float[points.Count];
			var depths = new float[points.Count];
			for (var step = 0; step < points.Count; step++)
			{
				var interval = step / (float)(points.Count - 1);
				var fade = taper ? 1.0f - 0.7f * interval : 1.0f;
				widths[step] = width * fade;
				depths[step] = depth * fade;
			}
			Iron.Bar(points.ToArray(), widths, depths, 0.065f);
		}

		private void Lumber(Surface surface, float side, float low, float high, float capHeight)
		{
			var heights = new List<float> { low };
			var position = low;
			// Ring heights advance by 0.016 plus 0.021 times a noise value indexed by the attempt.
			// A candidate is kept only if it lies more than 0.010 below high, so no thin last band
			// forms before high is added.
			for (var attempt = 0; position < high - 0.014f; attempt++)
			{
				position += 0.016f + 0.021f * Surface.Noise(59 + attempt * 117);
				if (position < high - 0.010f) heights.Add(position);
			}
			heights.Add(high);
			var rings = new Point[heights.Count][];
			for (var i = 0; i < heights.Count; i++)
			{
				var height = heights[i];
				// The root and the area under the cap are left clean so the metal lands on sound wood; between
				// them the wood is roughened.
				var clean = height < 0.63f || height > capHeight - 0.065f;
				var crush = clean ? 0.018f : 0.160f;
				var heave = clean ? 0f : Surface.Noise((int)(height * 1700) + 83) - 0.5f;
				rings[i] = Surface.Ring(Post(side, height), 0.022f + 0.0011f * (float)Math.Sin(height * 14.0) + heave * 0.0015f, 0.019f + 0.001f * (float)Math.Cos(height * 11.0) - heave * 0.001f, crush);
			}
			surface.Loft(rings);
		}

		private static float DefaultSkin(float y, float z)
		{
			// fillet rises from 0 at y = 0.28 to 1 at y = 0.62. For example, at z = 0.005 the
			// result is −0.214 at the bottom and −0.156 at the top, and it grows by 0.55 per unit
			// of |z − 0.005|.
			var fillet = Math.Max(0.0f, Math.Min(1.0f, (y - 0.28f) / 0.34f));
			return -0.214f + 0.058f * fillet * fillet + 0.55f * Math.Abs(z - 0.005f);
		}

		// A leather sleeve around the post, with a lining, a cuff and stitched seams.
		private void Sleeve(float side, Func<float, float, float> skin)
		{
			// The outer grid has 19 rows, for y from 0.268 to 0.615, and 17 columns across z. The
			// half-width bulges in the middle, from 0.0537 at the ends to 0.059.
			const int across = 18, girth = 16;
			var outer = new Point[across + 1, girth + 1];
			for (var i = 0; i <= across; i++)
			{
				for (var k = 0; k <= girth; k++)
				{
					var u = i / (float)across;
					var v = k / (float)girth;
					var y = 0.268f + 0.347f * u;
					var radius = 0.059f * (0.91f + 0.09f * (float)Math.Sin(u * 3.14f));
					var z = 0.02f + (v * 2.0f - 1.0f) * radius;
					var offset = skin(y, z) - 0.0020f;
					// Near the post's own line the sleeve is pulled in toward the wood.
					var root = Post(side, y);
					var seamDistance = Math.Abs(z - root.Z);
					var weight = Math.Max(0.0f, Math.Min(1.0f, (seamDistance - 0.019f) / 0.023f));
					// seamed is 1 within 0.019 of the post's z and 0 beyond 0.042, with a
					// smoothstep between. Fully seamed points are clamped to x ≤ root.X − 0.0258.
					// lieVertical fades this clamp in over the bottom 0.021 of the sleeve.
					var seamed = 1f - weight * weight * (3.0f - 2.0f * weight);
					var lieVertical = Math.Max(0.0f, Math.Min(1.0f, (y - 0.268f) / 0.021f));
					var lie = root.X - 0.0258f;
					var x = offset - Math.Max(0.0f, offset - lie) * seamed * lieVertical;
					outer[i, k] = new Point(x, y, z);
				}
			}
			for (var i = 1; i <= across; i++)
			{
				for (var k = 1; k <= girth; k++)
				{
					Leather.Triangle(outer[i - 1, k - 1], outer[i, k], outer[i, k - 1]);
					Leather.Triangle(outer[i - 1, k - 1], outer[i - 1, k], outer[i, k]);
				}
			}
			// The lining is a separate leaf held 2.2 mm off the outer face.
			var inner = new Point[across + 1, girth + 1];
			for (var i = 0; i <= across; i++)
				for (var k = 0; k <= girth; k++)
					inner[i, k] = outer[i, k] + new Point(0.0022f, 0, 0);
			for (var i = 1; i <= across; i++)
			{
				for (var k = 1; k <= girth; k++)
				{
					// The lining triangles wind opposite to the outer ones, so the two leaves face
					// away from each other.
					Lining.Triangle(inner[i - 1, k - 1], inner[i, k - 1], inner[i, k]);
					Lining.Triangle(inner[i - 1, k - 1], inner[i, k], inner[i - 1, k]);
				}
			}
			// This copy reads three consecutive Lining vertices per triangle, so it depends on
			// Lining storing its vertices per triangle corner.
			for (var t = 0; t < Lining.Triangles.Count; t += 3)
				Leather.Triangle(Lining.Vertices[t], Lining.Vertices[t + 1], Lining.Vertices[t + 2]);
			// Edges between the two leaves.
			for (var i = 1; i <= across; i++)
			{
				// These faces close the long edges at k = 0 and k = girth. The flag is true only
				// for the k = 0 edge.
				foreach (var k in new[] { 0, girth })
				{
					var throat = k == 0;
					Leather.Face(outer[i - 1, k], inner[i, k], outer[i, k], throat);
					Leather.Face(outer[i - 1, k], inner[i - 1, k], inner[i, k], throat);
				}
			}
			for (var k = 1; k <= girth; k++)
			{
				foreach (var i in new[] { 0, across })
				{
					// These faces close the bottom (i = 0) and top (i = across) ends. The flag is
					// true only at the bottom.
					var end = i == 0;
					Leather.Face(outer[i, k - 1], outer[i, k], inner[i, k], end);
					Leather.Face(outer[i, k - 1], inner[i, k], inner[i, k - 1], end);
				}
			}
			// The cuff is an open band with a rim closing each edge.
			var cuffOuter = new[]
			{
				Surface.Ring(Post(side, 0.598f), 0.0278f, 0.0245f, 0f),
				Surface.Ring(Post(side, 0.620f), 0.0278f, 0.0245f, 0f)
			};
			// The inner rings are about 0.0035 to 0.0037 smaller than the outer ones, which sets
			// the cuff wall thickness. The inner loft is reversed so its faces point inward.
			var cuffInner = new[]
			{
				Surface.Ring(Post(side, 0.598f), 0.0241f, 0.0210f, 0f),
				Surface.Ring(Post(side, 0.620f), 0.0241f, 0.0210f, 0f)
			};
			Cuff.Loft(cuffOuter, caps: false);
			Cuff.Loft(cuffInner, caps: false, reverse: true);
			// Rims join the outer and inner rings at the top ring (index 1, true) and the bottom
			// ring (index 0, false).
			Cuff.Rim(cuffOuter[1], cuffInner[1], true);
			Cuff.Rim(cuffOuter[0], cuffInner[0], false);
			for (var t = 0; t < Cuff.Triangles.Count; t += 3)
				Leather.Triangle(Cuff.Vertices[t], Cuff.Vertices[t + 1], Cuff.Vertices[t + 2]);

			// Stitching: two seams down the sleeve and one around its lower edge.
			foreach (var face in new[] { 1, 15 })
			{
				// Columns 1 and 15 lie one step in from each long edge. Each stitch covers 12% to
				// 58% of a row gap, leaving visible spaces between stitches. The −0.001 x offset
				// sits them just off the outer face, away from the lining side.
				for (var i = 1; i < across; i++)
				{
					var p = outer[i, face] + new Point(-0.001f, 0, 0);
					var q = outer[i + 1, face] + new Point(-0.001f, 0, 0);
					Thread.Tube(p + (q - p) * 0.12f, p + (q - p) * 0.58f, 0.0009f, sides: 5);
				}
			}
			// The lower seam follows row 1 rather than row 0, so it stays clear of the bottom edge
			// faces.
			for (var k = 1; k < girth - 1; k++)
			{
				var p = outer[1, k] + new Point(-0.001f, 0, 0);
				var q = outer[1, k + 1] + new Point(-0.001f, 0, 0);
				Thread.Tube(p + (q - p) * 0.1f, p + (q - p) * 0.64f, 0.0009f, sides: 5);
			}
		}
	}

	sealed class ArmMotion
	{
		/// <summary>
		/// X, Y and Z are the current displacement. vx, vy and vz are its velocity, kept across
		/// Step calls.
		/// </summary>
		internal double X;
		internal double Y;
		internal double Z;
		double vx, vy, vz;

		internal void Reset()
		{
			X = Y = Z = vx = vy = vz = 0;
		}

		/// <summary>
		/// Each call advances X, Y and Z toward the target by dt seconds with a damped spring. The
		/// target and the position are both kept within radius limit.
		/// </summary>
		internal void Step(double tx, double ty, double tz, double dt, double spring, double damping, double limit)
		{
			if (dt <= 0) return;
			// A hitch longer than this resets instead of releasing all the missed time as one jolt.
			if (dt > 0.25)
			{
				Reset();
				return;
			}
			const double SUB = 0.008;
			// Substeps are at most 0.008 long. For example, dt = 0.02 gives n = 3 and h ≈ 0.00667.
			var n = (int)Math.Ceiling(dt / SUB);
			var h = dt / n;
			// With damping = 1, c is the critical damping coefficient for a unit mass, so the
			// point settles without overshoot.
			var c = 2.0 * damping * Math.Sqrt(spring);
			var m = Math.Sqrt(tx * tx + ty * ty + tz * tz);
			if (m > limit) { tx *= limit / m; ty *= limit / m; tz *= limit / m; }
			for (var s = 0; s < n; s++)
			{
				// Velocity is updated before position, so each position step uses the new
				// velocity.
				vx += ((tx - X) * spring - c * vx) * h;
				vy += ((ty - Y) * spring - c * vy) * h;
				vz += ((tz - Z) * spring - c * vz) * h;
				X += vx * h; Y += vy * h; Z += vz * h;
				var l = Math.Sqrt(X * X + Y * Y + Z * Z);
				// A position past limit is projected back onto the sphere, and halving the
				// velocity keeps it from pressing outward at full speed.
				if (l > limit) { X *= limit / l; Y *= limit / l; Z *= limit / l; vx *= 0.5; vy *= 0.5; vz *= 0.5; }
			}
		}
	}
}
