/*
 * Builds a procedural wraith figure out of flat-shaded, two-sided meshes and attaches an idle
 * animation to it. Build creates the materials and a transform hierarchy (Scaler, Body, Cloak,
 * Ribcage, Tatters, HoodPivot with Void and Eyes, two shoulders), then fills it with meshes. Each
 * mesh is assembled by MeshBuilder as a triangle soup and turned by ToMesh into an outside submesh
 * and a reversed inner submesh. WraithIdle, added last, looks up Body, ShoulderL, ShoulderR and
 * Tatters by name and path, so those names must stay in step with Build. The lit shader is cached
 * in a static field, and config values from Plugin are read once per Build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace WraithMod;

// The wraith, as low-poly flat-shaded geometry: cloak, ribcage, a tilted hood
// with glowing eyes, bony arms and a frayed rag hem.
// Visuals only; root origin at the feet, facing +Z.
public static class WraithModel
{
    public const float Height = 2.6f;
    /// <summary>
    /// Applied to the Scaler transform, so every offset below is in unscaled units and shrinks
    /// uniformly with it.
    /// </summary>
    private const float Scale = 0.8813559f;
    public static readonly Color EyeColor = new Color(0.22f, 0.62f, 1f, 1f);
    /// <summary>
    /// Resolved on the first MakeLit call and reused by every later material and every later
    /// wraith.
    /// </summary>
    private static Shader _lit;

    /// <summary>
    /// Each call makes fresh materials and meshes; two wraiths share only the cached shader. The
    /// root sits at the feet and faces +Z.
    /// </summary>
    public static GameObject Build(string name = "WraithModel")
    {
        var root = new GameObject(name);
        var cloak = MakeLit(new Color(0.055f, 0.055f, 0.06f), 0.08f);
        var cloakInner = MakeLit(new Color(0.012f, 0.012f, 0.014f), 0f);
        var bone = MakeLit(new Color(0.36f, 0.34f, 0.29f), 0.15f);
        var dark = MakeLit(Color.black, 0f);
        var eyeMat = MakeEye();

        var sc = new GameObject("Scaler").transform;
        sc.SetParent(root.transform, false);
        sc.localScale = Vector3.one * Scale;

        var body = new GameObject("Body").transform;
        body.SetParent(sc, false);
        // WraithIdle rewrites this position every frame as 0.32 plus a bob, so the two values must
        // change together.
        body.localPosition = new Vector3(0f, 0.32f, 0f);

        MakeMeshChild(body, "Cloak", BuildCloak(), cloak, cloakInner);
        MakeMeshChild(body, "Ribcage", BuildRibcage(), bone, bone);

        var tatters = new GameObject("Tatters").transform;
        tatters.SetParent(body, false);
        BuildTatters(tatters, cloak, cloakInner);

        var hoodPivot = new GameObject("HoodPivot").transform;
        hoodPivot.SetParent(body, false);
        hoodPivot.localPosition = new Vector3(0f, 2.26f, 0.16f);
        // Tilts the hood forward 18 degrees about X; Void and Eyes are its children, so they tilt
        // with it.
        hoodPivot.localRotation = Quaternion.Euler(18f, 0f, 0f);
        MakeMeshChild(hoodPivot, "Hood", BuildHood(), cloak, cloakInner);

        // Void: a black block filling the inside of the hood.
        var hoodVoid = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // CreatePrimitive adds a collider, and removing it keeps the figure purely visual.
        RemoveCollider(hoodVoid);
        hoodVoid.name = "Void";
        hoodVoid.transform.SetParent(hoodPivot, false);
        hoodVoid.transform.localPosition = new Vector3(0f, -0.02f, 0.02f);
        hoodVoid.transform.localScale = new Vector3(0.36f, 0.44f, 0.32f);
        hoodVoid.GetComponent<Renderer>().sharedMaterial = dark;

        var eyes = new GameObject("Eyes").transform;
        eyes.SetParent(hoodPivot, false);
        eyes.localPosition = new Vector3(0f, 0.065f, 0.188f);
        // Runs twice, with side -1 for the left eye and +1 for the right; the Z roll of -14*side
        // gives +14 degrees left and -14 right.
        for (int side = -1; side <= 1; side += 2)
        {
            var eye = new GameObject(side < 0 ? "EyeL" : "EyeR");
            eye.transform.SetParent(eyes, false);
            eye.transform.localPosition = new Vector3(0.1f * side, 0f, 0f);
            eye.transform.localRotation = Quaternion.Euler(0f, 0f, -14f * side);
            eye.AddComponent<MeshFilter>().sharedMesh = EyeMesh();
            var r = eye.AddComponent<MeshRenderer>();
            r.sharedMaterial = eyeMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }
        // This is the only Light that Build creates, which is why WraithIdle can find it with
        // GetComponentInChildren.
        AddEyeLight(eyes);

        for (int side = -1; side <= 1; side += 2)
            BuildArm(body, side, cloak, cloakInner, bone);

        // Added after the hierarchy is complete, so WraithIdle's Start can find every named child.
        root.AddComponent<WraithIdle>();
        return root;
    }

    // ----- mesh construction -------------------------------------------

    delegate Vector3 Shape(int ring, int seg, float angle, float radius, float y);

    /// <summary>
    /// Collects triangles as three loose positions each, with no shared vertices, so ToMesh yields
    /// hard per-face normals.
    /// </summary>
    class MeshBuilder
    {
        readonly List<Vector3> _tris = new List<Vector3>();

        public void Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            _tris.Add(a);
            _tris.Add(b);
            _tris.Add(c);
        }

        // Rows of ring verts, connected in order; selected quads can be skipped.
        public void AddGrid(List<Vector3> v, int rows, int seg, Func<int, int, bool> skip)
        {
            // Each row holds seg+1 vertices because the ring repeats its first vertex at the end,
            // so row r starts at r*w; with seg=12, row 1 starts at index 13.
            int w = seg + 1;
            for (int r = 0; r < rows - 1; r++)
            for (int s = 0; s < seg; s++)
            {
                // The predicate gets (row, segment) for each quad and may drop it; null keeps
                // every quad.
                if (skip != null && skip(r, s)) continue;
                int i = r * w + s, right = i + 1, up = i + w, diag = up + 1;
                // Splits the quad between rows r and r+1 into two triangles with matching winding.
                Tri(v[i], v[up], v[right]);
                Tri(v[right], v[up], v[diag]);
            }
        }

        public void AddTube(List<Vector3> pts, Func<int, float> radius, int sides)
        {
            var rings = new List<Vector3[]>();
            for (int i = 0; i < pts.Count; i++)
            {
                // Tangent uses the next point, or the previous one at the last point, so the path
                // needs at least two points.
                Vector3 dir = (i < pts.Count - 1 ? pts[i + 1] - pts[i] : pts[i] - pts[i - 1]).normalized;
                // Uses up as the reference axis unless the tangent is nearly vertical (|y| > 0.9),
                // where forward keeps the cross product from collapsing.
                var ax = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                // ax and dir are perpendicular unit vectors, so ay is already unit length and the
                // ring is circular.
                var ay = Vector3.Cross(ax, dir);
                var ring = new Vector3[sides];
                float rad = radius(i);
                for (int s = 0; s < sides; s++)
                {
                    // Even angular steps; with sides=5 they are 72 degrees apart.
                    float a = (float)s / sides * Mathf.PI * 2f;
                    ring[s] = pts[i] + (ax * Mathf.Cos(a) + ay * Mathf.Sin(a)) * rad;
                }
                rings.Add(ring);
            }
            for (int i = 0; i < rings.Count - 1; i++)
            for (int s = 0; s < sides; s++)
            {
                // Wraps the last side back to 0 so the tube wall closes.
                int sn = (s + 1) % sides;
                Tri(rings[i][s], rings[i + 1][s], rings[i][sn]);
                Tri(rings[i][sn], rings[i + 1][s], rings[i + 1][sn]);
            }
            // Caps are triangle fans from each path end to its ring; the end cap's order is
            // reversed so it faces the other way.
            Vector3 cap0 = pts[0];
            Vector3 cap1 = pts[pts.Count - 1];
            for (int s = 0; s < sides; s++)
            {
                int sn = (s + 1) % sides;
                Tri(cap0, rings[0][s], rings[0][sn]);
                Tri(cap1, rings[rings.Count - 1][sn], rings[rings.Count - 1][s]);
            }
        }

        // A flat ribbon following a path, spread along local X.
        public void AddRibbon(List<Vector3> pts, Func<int, float> width)
        {
            // Each path segment becomes one quad; the edges are offset along the builder's fixed X
            // axis, not perpendicular to the path.
            for (int i = 0; i < pts.Count - 1; i++)
            {
                // Half-widths come from both end points, so a width function over the point index
                // tapers the strip smoothly.
                float wl = width(i) * 0.5f, wr = width(i + 1) * 0.5f;
                var aL = pts[i] + Vector3.left * wl;
                var aR = pts[i] + Vector3.right * wl;
                var bL = pts[i + 1] + Vector3.left * wr;
                var bR = pts[i + 1] + Vector3.right * wr;
                Tri(aL, bL, aR);
                Tri(aR, bL, bR);
            }
        }

        // Flat-shaded: every triangle gets its own vertices; a reversed copy
        // of each forms the inner submesh.
        public Mesh ToMesh()
        {
            // n counts vertices, which is three per triangle.
            int n = _tris.Count;
            var verts = new List<Vector3>(n * 2);
            verts.AddRange(_tris);
            // Swapping the second and third vertex reverses the winding, so the copy faces inward
            // and is drawn by the inner material.
            for (int i = 0; i < n; i += 3)
            {
                verts.Add(_tris[i]);
                verts.Add(_tris[i + 2]);
                verts.Add(_tris[i + 1]);
            }
            // Indices are simply 0..n-1 and n..2n-1, because no vertex is shared.
            var tris0 = new int[n];
            var tris1 = new int[n];
            for (int i = 0; i < n; i++)
            {
                tris0[i] = i;
                tris1[i] = n + i;
            }
            var mesh = new Mesh { name = "WraithLowPoly" };
            // Switches to 32-bit indices before the 16-bit index limit is reached.
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(tris0, 0);
            mesh.SetTriangles(tris1, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    // The cloak as a revolved profile, widened across the shoulders, with a
    // front opening cut into the middle rows.
    static Mesh BuildCloak()
    {
        // Pairs of (radius, height) from the hem at ring 0 up to the neck.
        Vector2[] profile =
        {
            new Vector2(0.50f, 0.00f),
            new Vector2(0.52f, 0.30f),
            new Vector2(0.47f, 0.75f),
            new Vector2(0.40f, 1.20f),
            new Vector2(0.37f, 1.55f),
            new Vector2(0.40f, 1.85f),
            new Vector2(0.30f, 2.05f),
            new Vector2(0.15f, 2.22f),
        };
        // topY is 2.22 and normalises each ring's height into t from 0 to 1.
        float topY = profile[profile.Length - 1].y;
        const int seg = 12;
        var b = new MeshBuilder();
        var v = RingGrid(profile, seg, delegate (int ring, int s, float a, float radius, float y)
        {
            // wider over the shoulders, shallower front to back
            float t = y / topY;
            // The widening ramps in between t 0.55 and 0.85; at y=1.85, t≈0.833,
            // InverseLerp≈0.944, SmoothStep≈0.99, so px≈1.297 and pz≈0.802.
            float px = Mathf.Lerp(1f, 1.30f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, t)));
            float pz = Mathf.Lerp(1f, 0.80f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, t)));
            // Pushes upper rings forward in +Z, reaching 0.22 at the top ring.
            float face = Mathf.Pow(t, 2.2f) * 0.22f;
            // Even segments get +5% radius and odd ones -3%, fading to zero at the top; at the hem
            // a 0.50 radius becomes 0.525 or 0.485.
            float r = radius * (1f + ((s % 2 == 0) ? 0.05f : -0.03f) * (1f - t));
            float yy = y;
            // Hash is in [0,1), so each hem vertex is raised by up to 0.22; s is already wrapped,
            // so the seam vertex matches segment 0.
            if (ring == 0) yy += Hash(s) * 0.22f; // frayed hem
            return new Vector3(Mathf.Cos(a) * r * px, yy, Mathf.Sin(a) * r * pz + face);
        });
        b.AddGrid(v, profile.Length, seg, delegate (int ring, int s)
        {
            // Angle of the quad's centre; at 90 degrees the sine is 1, which is the +Z front. With
            // seg=12 the centres are 15, 45, 75, 105 degrees and so on.
            float a = (s + 0.5f) / seg * Mathf.PI * 2f;
            bool opening = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 90f)) < 40f;
            bool inBaffle = ring == 3 || ring == 4;
            bool inDrape = ring == 2 && Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 90f)) < 15f;
            // && binds tighter than ||. With seg=12, only segments 2 and 3 (75 and 105 degrees)
            // are within 40 degrees, so rows 3 and 4 each lose two front quads.
            return opening && inBaffle || inDrape;
        });
        return b.ToMesh();
    }

    // One spine tube, five pairs of thinner rib arcs and a short sternum.
    static Mesh BuildRibcage()
    {
        var b = new MeshBuilder();
        var spine = new List<Vector3>();
        // Six spine points from y 1.15 to 2.10 in steps of 0.19, behind the centre at z -0.09 with
        // a ±0.015 wobble.
        for (int i = 0; i <= 5; i++)
        {
            float y = 1.15f + i * 0.19f;
            spine.Add(new Vector3(0f, y, -0.09f + Mathf.Sin(i * 0.9f) * 0.015f));
        }
        b.AddTube(spine, _ => 0.035f, 5);
        for (int k = 0; k < 5; k++)
        {
            // Rib heights step down from 1.82 to 1.42.
            float baseY = 1.82f - k * 0.10f;
            // Ribs widen towards the middle: k=0 gives 0.21+0.5*0.04=0.23, and k=2 gives
            // sin(pi/2)=1, so 0.25.
            float bulge = 0.21f + Mathf.Sin((k + 1) / 6f * Mathf.PI) * 0.04f;
            float depth = 0.19f;
            for (int side = -1; side <= 1; side += 2)
            {
                var path = new List<Vector3>();
                for (int s = 0; s <= 5; s++)
                {
                    float f = s / 5f;
                    // The arc runs from -90 degrees, where x=0 and z=-0.11 near the spine, round
                    // to 0.36*pi at the front; side mirrors it in X.
                    float a = Mathf.Lerp(-Mathf.PI / 2f, Mathf.PI * 0.36f, f);
                    path.Add(new Vector3(side * bulge * Mathf.Cos(a), baseY - f * 0.07f,
                        0.08f + depth * Mathf.Sin(a)));
                }
                b.AddTube(path, _ => 0.018f, 4);
            }
        }
        // Sternum: one short vertical tube at the front, from y 1.86 down to 1.52.
        b.AddTube(new List<Vector3> { new Vector3(0f, 1.86f, 0.27f), new Vector3(0f, 1.52f, 0.25f) },
            _ => 0.022f, 4);
        return b.ToMesh();
    }

    static void BuildTatters(Transform parent, Material outside, Material inside)
    {
        const int n = 14;
        for (int i = 0; i < n; i++)
        {
            // Evenly spaced slots with a deterministic jitter of up to 0.6 of a slot, so the
            // spacing stays the same on every build.
            float a = (i + Hash(i + 50) * 0.6f) / n * Mathf.PI * 2f;
            float rad = 0.47f;
            var t = new GameObject("Tatter" + i).transform;
            t.SetParent(parent, false);
            // Placed on a slightly flattened ring just above the body origin, near the cloak's
            // hem.
            t.localPosition = new Vector3(Mathf.Cos(a) * rad, 0.18f, Mathf.Sin(a) * rad * 0.95f);
            // A yaw of 90-a degrees maps local +Z to (cos a, 0, sin a), so each strip curls
            // outward, and its local X width runs along the hem.
            t.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f);
            // Separate Hash seeds give length 0.35 to 0.90 and width 0.07 to 0.14.
            float len = 0.35f + Hash(i + 7) * 0.55f;
            float width = 0.07f + Hash(i + 21) * 0.07f;
            // the strip hangs down and curls towards local +Z, narrowing at the end
            var strip = new MeshBuilder();
            var pts = new List<Vector3>();
            for (int s = 0; s <= 3; s++)
            {
                float f = s / 3f;
                // Four points, with f = 0, 1/3, 2/3 and 1: they drop to -len and curl outward by
                // f*f*0.08.
                pts.Add(new Vector3(0f, -len * f, f * f * 0.08f));
            }
            // At the last point s=3, the width is 1-0.75, or 25% of the top width.
            strip.AddRibbon(pts, s => width * (1f - s / 3f * 0.75f));
            MakeMeshChild(t, "Strip", strip.ToMesh(), outside, inside);
        }
    }

    // The hood: a revolved shell whose front is raised and whose back rim is
    // pulled down.
    static Mesh BuildHood()
    {
        Vector2[] layer =
        {
            new Vector2(0.00f, -0.30f),
            new Vector2(0.18f, -0.24f),
            new Vector2(0.27f, -0.08f),
            new Vector2(0.29f, 0.10f),
            new Vector2(0.25f, 0.28f),
        };
        const int seg = 10;
        var v = new List<Vector3>();
        for (int r = 0; r < layer.Length; r++)
        for (int s = 0; s <= seg; s++)
        {
            // s % seg makes the last vertex repeat the first; starting at pi/2 puts that seam
            // where the sine is largest.
            float a = (s % seg) / (float)seg * Mathf.PI * 2f + Mathf.PI / 2f;
            float px = Mathf.Cos(a) * layer[r].x;
            float pz = Mathf.Sin(a) * layer[r].x * 1.25f;
            float py = layer[r].y;
            // Only applies to vertices with positive pz, weighted by pz/0.36 and by a ramp from
            // the profile value -0.10 up to 0.28. At the outer ring's top, pz=0.3125, so the shift
            // is 0.17*0.868*1≈0.148.
            if (pz > 0f) py += 0.17f * (pz / 0.36f) * Mathf.Clamp01((py + 0.10f) / 0.38f);
            // Only the outer ring: vertices with pz below -0.05 have their profile value lowered
            // by 0.09.
            if (pz < -0.05f && r == layer.Length - 1) py -= 0.09f;
            // The components are swapped, so the profile value becomes Z and the shell runs along
            // Z. It is closed at the zero-radius ring (-0.30) and open at 0.28, with pz vertical
            // and stretched 1.25 times.
            v.Add(new Vector3(px, pz, py));
        }
        var b = new MeshBuilder();
        b.AddGrid(v, layer.Length, seg, null);
        return b.ToMesh();
    }

    // Shoulder pivot -> ragged sleeve, arm bones and a three-finger hand.
    static void BuildArm(Transform body, int side, Material cloak, Material cloakInner,
        Material bone)
    {
        var sh = new GameObject(side < 0 ? "ShoulderL" : "ShoulderR").transform;
        sh.SetParent(body, false);
        // Shoulder pivot, mirrored in X by side; the sleeve and bones hang from it, and WraithIdle
        // swings it.
        sh.localPosition = new Vector3(0.45f * side, 1.86f, 0.15f);
        sh.localRotation = Quaternion.Euler(-10f, 0f, 10f * side);

        Vector2[] sleeveProfile =
        {
            new Vector2(0.12f, 0.00f),
            new Vector2(0.12f, -0.25f),
            new Vector2(0.15f, -0.42f),
        };
        const int seg = 8;
        var sb = new MeshBuilder();
        var v = RingGrid(sleeveProfile, seg, delegate (int ring, int s, float a, float radius, float y)
        {
            // The last sleeve ring drops by up to 0.16. The seed is 260+s for the left arm and
            // 340+s for the right, so the two hems differ.
            float yy = ring == sleeveProfile.Length - 1 ? y - Hash(s + 300 + side * 40) * 0.16f : y;
            return new Vector3(Mathf.Cos(a) * radius, yy, Mathf.Sin(a) * radius);
        });
        sb.AddGrid(v, sleeveProfile.Length, seg, null);
        MakeMeshChild(sh, "Sleeve", sb.ToMesh(), cloak, cloakInner);

        var bb = new MeshBuilder();
        bb.AddTube(new List<Vector3> { new Vector3(0f, -0.1f, 0f), new Vector3(0f, -0.6f, 0.02f) },
            _ => 0.028f, 5); // upper arm
        bb.AddTube(new List<Vector3> { new Vector3(0f, -0.58f, 0f), new Vector3(0f, -0.66f, 0.04f) },
            _ => 0.042f, 5); // wrist bump
        Vector3 hand = new Vector3(0f, -0.63f, 0.03f);
        Quaternion droop = Quaternion.Euler(-30f, 0f, 0f);
        // droop turns the downward offset forward: -30 degrees about X gives about (0, -0.476,
        // 0.275), so middleTip ≈ hand + that.
        Vector3 middleTip = hand + droop * new Vector3(0f, -0.55f, 0f);
        // Two palm bones run from ±0.018 at the hand to ±0.012 at middleTip.
        bb.AddTube(new List<Vector3> { hand + new Vector3(-0.018f, 0f, 0f),
            middleTip + new Vector3(-0.012f, 0f, 0f) }, _ => 0.016f, 4);
        bb.AddTube(new List<Vector3> { hand + new Vector3(0.018f, 0f, 0f),
            middleTip + new Vector3(0.012f, 0f, 0f) }, _ => 0.014f, 4);
        // f is -1, 0 or 1, for the three fingers.
        for (int f = -1; f <= 1; f++)
        {
            float len = 0.32f + (f == 0 ? 0.06f : 0f); // the middle finger is longest
            var path = new List<Vector3>();
            for (int s = 0; s <= 3; s++)
            {
                float t = s / 3f;
                // Side fingers splay from ±0.03 to ±0.06 along their length, while the middle
                // finger stays at x 0.
                Vector3 local = new Vector3(f * 0.03f + f * 0.03f * t, -len * t,
                    t * t * 0.13f); // the tips curve forward
                // Each finger is built in a frame that starts at middleTip and uses the same
                // droop.
                path.Add(middleTip + droop * local);
            }
            // Radius tapers from 0.016 at the base to 0.002 at the tip.
            bb.AddTube(path, s => Mathf.Lerp(0.016f, 0.002f, s / 3f), 4);
        }
        MakeMeshChild(sh, "Bones", bb.ToMesh(), bone, bone);
    }

    static Mesh EyeMesh()
    {
        // small diamond for one glowing eye
        var b = new MeshBuilder();
        // Four triangles fan round a front apex, giving a diamond 0.09 wide and 0.034 tall.
        Vector3 l = new Vector3(-0.045f, 0f, 0f), r = new Vector3(0.045f, 0f, 0f);
        Vector3 t = new Vector3(0f, 0.017f, 0.005f), bo = new Vector3(0f, -0.017f, 0.005f);
        Vector3 front = new Vector3(0f, 0f, 0.014f);
        b.Tri(l, t, front);
        b.Tri(t, r, front);
        b.Tri(r, bo, front);
        b.Tri(bo, l, front);
        return b.ToMesh();
    }

    // ----- helpers -------------------------------------------------------

    static List<Vector3> RingGrid(Vector2[] profile, int seg, Shape shape)
    {
        var v = new List<Vector3>();
        for (int r = 0; r < profile.Length; r++)
        for (int s = 0; s <= seg; s++)
        {
            // ss wraps s=seg to 0, so the extra vertex gets the same inputs as the first, and
            // AddGrid's last quad closes the ring.
            int ss = s % seg;
            float a = ss / (float)seg * Mathf.PI * 2f;
            v.Add(shape(r, ss, a, profile[r].x, profile[r].y));
        }
        return v;
    }

    /// <summary>
    /// Deterministic value in [0,1): the fractional part of a scaled sine, so the same input always
    /// gives the same jitter.
    /// </summary>
    static float Hash(int i)
    {
        float s = Mathf.Sin(i * 127.1f + 311.7f) * 43758.5453f;
        return s - Mathf.Floor(s);
    }

    // Two-material mesh child: submesh 0 outside, submesh 1 inner wall. The
    // lit pipelines cull backfaces, so a sealed tube or the cloak's hollow
    // would show as holes without the inner shell.
    static GameObject MakeMeshChild(Transform parent, string name, Mesh mesh, Material outside,
        Material inside)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        // Submesh 0 takes the outside material and submesh 1 the inner one, matching ToMesh's
        // order.
        r.sharedMaterials = new [] { outside, inside };
        r.shadowCastingMode = ShadowCastingMode.Off;
        return go;
    }

    static void RemoveCollider(GameObject go)
    {
        var col = go.GetComponent<Collider>();
        // DestroyImmediate removes the collider at once, not at the end of the frame.
        if (col != null) UnityEngine.Object.DestroyImmediate(col);
    }

    // A lit, non-metallic material with the given colour and smoothness.
    static Material MakeLit(Color color, float smoothness)
    {
        if (_lit == null)
        {
            // HDRP/Lit first, Standard as the fallback.
            _lit = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
            // Logs the chosen shader once, when it is first resolved.
            Plugin.Log.LogInfo("Wraith lit shader: " + (_lit != null ? _lit.name : "none"));
        }
        var m = new Material(_lit) { name = "Wraith_Lit" };
        // Every property is guarded, so the colour reaches HDRP's _BaseColor or the Standard
        // shader's _Color, whichever exists.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        return m;
    }

    static Material MakeEye()
    {
        // Brightness is read once at build time; with a value of 1, the emission is EyeColor times
        // 4, giving (0.88, 2.48, 4, 4).
        var emission = EyeColor * (Plugin.EyeBrightness.Value * 4f);
        var mat = MakeLit(EyeColor, 0.3f);
        mat.name = "Wraith_Eye";
        mat.EnableKeyword("_EMISSION");
        // Both the HDRP and the Standard emission property names are set, and each is guarded like
        // the base colour.
        if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", emission);
        if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emission);
        if (mat.HasProperty("_UseEmissiveIntensity")) mat.SetFloat("_UseEmissiveIntensity", 0f);
        if (mat.HasProperty("_EmissiveExposureWeight")) mat.SetFloat("_EmissiveExposureWeight", 1f);
        return mat;
    }

    // The wraith's own light source: a forward-pointing HDRP spot riding the
    // eyes, with its intensity in lumen from the config.
    static void AddEyeLight(Transform eyes)
    {
        var go = new GameObject("EyeLight");
        go.transform.SetParent(eyes, false);
        // The light sits 0.15 ahead of the eyes and points along the hood's tilted forward axis.
        go.transform.localPosition = new Vector3(0f, 0f, 0.15f);
        go.transform.localRotation = Quaternion.identity; // cone dead-ahead
        var l = go.AddComponent<Light>();
        l.type = LightType.Spot;
        l.spotAngle = 110f;
        l.color = new Color(0.35f, 0.7f, 1f);
        l.range = 3.5f;
        l.shadows = LightShadows.None;
        var hd = go.AddComponent<HDAdditionalLightData>();
        try
        {
            // HDRP calls are grouped so that a failure in any one falls back to a plain intensity
            // on the Light; steps that ran before the failure keep their effect.
            hd.SetSpotAngle(110f, 0f);
            hd.SetIntensity(Plugin.EyeLightLumens.Value, LightUnit.Lumen);
            hd.SetRange(3.5f);
            hd.affectsVolumetric = true; // the mist catches the beam
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Eye light setup: " + e.Message);
            // In the fallback, the lumen value is used directly as the Light's plain intensity.
            l.intensity = Plugin.EyeLightLumens.Value;
        }
    }
}

// Idle motion: a slow bob and sway of the body, swinging arms, fluttering
// tatters and a flickering eye light.
public class WraithIdle : MonoBehaviour
{
    /// <summary>
    /// Found in Start; Update assumes they exist.
    /// </summary>
    Transform _body, _shoulderL, _shoulderR;
    readonly List<Transform> _tatters = new List<Transform>();
    Quaternion _restL, _restR;
    readonly List<Quaternion> _tatterRest = new List<Quaternion>();
    Light _eyeLight;
    float _baseIntensity, _seed;

    void Start()
    {
        // Uses the names given in WraithModel.Build; if they are renamed, Find returns null and
        // Start fails.
        _body = transform.Find("Scaler/Body");
        _shoulderL = _body.Find("ShoulderL");
        _shoulderR = _body.Find("ShoulderR");
        // The rest rotations are kept so each frame applies its offset to them instead of adding
        // to the last frame's result.
        _restL = _shoulderL.localRotation;
        _restR = _shoulderR.localRotation;
        // Enumerating a Transform yields its direct children, the Tatter objects; the two lists
        // stay index-aligned.
        foreach (Transform t in _body.Find("Tatters"))
        {
            _tatters.Add(t);
            _tatterRest.Add(t.localRotation);
        }
        _eyeLight = GetComponentInChildren<Light>();
        // The base intensity is whatever the eye light setup left on the Light, and the flicker
        // scales from it.
        if (_eyeLight != null) _baseIntensity = _eyeLight.intensity;
        // A random time offset of up to 100 seconds puts several wraiths out of step.
        _seed = UnityEngine.Random.value * 100f;
    }

    void Update()
    {
        float t = Time.time + _seed;
        // Bobs ±0.06 around the same 0.32 height that Build uses.
        _body.localPosition = new Vector3(0f, 0.32f + Mathf.Sin(t * 1.1f) * 0.06f, 0f);
        _body.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.7f) * 1.5f, 0f,
            Mathf.Sin(t * 0.9f) * 1.2f);
        _shoulderL.localRotation = _restL * Quaternion.Euler(Mathf.Sin(t * 0.8f) * 5f, 0f, 0f);
        // The right arm is 1.7 radians out of phase with the left; both swing ±5 degrees about X.
        _shoulderR.localRotation = _restR * Quaternion.Euler(Mathf.Sin(t * 0.8f + 1.7f) * 5f, 0f, 0f);
        for (int i = 0; i < _tatters.Count; i++)
        {
            // Neighbouring tatters are 0.9 radians apart in phase. Pitch ranges from -17 to +1
            // degrees and roll ±6.
            float ph = t * 1.3f + i * 0.9f;
            _tatters[i].localRotation = _tatterRest[i] * Quaternion.Euler(
                -8f + Mathf.Sin(ph) * 9f, 0f, Mathf.Sin(ph * 0.7f) * 6f);
        }
        if (_eyeLight != null)
            _eyeLight.intensity = _baseIntensity * (0.85f + 0.15f * Mathf.PerlinNoise(t * 3f, 0.5f));
    }
}
