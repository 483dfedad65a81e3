using System.Collections.Generic;
using UnityEngine;

namespace ModShared
{
    // Triangle collector that orients each face by an outward hint and derives
    // UVs from the geometry.
    internal class MeshBuilder
    {
        /// <summary>
        /// Vertices are not shared between triangles, so RecalculateNormals gives each face flat
        /// shading.
        /// </summary>
        private readonly List<Vector3> _verts = new List<Vector3>();
        private readonly List<Vector2> _uvs = new List<Vector2>();
        private readonly List<int> _tris = new List<int>();
        private readonly float _uvScale;

        public MeshBuilder(float uvScale = 1f) { _uvScale = uvScale; }

        // Adds a triangle, wound so that its normal points along outward.
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            // A degenerate triangle or an outward hint lying in the face plane gives a dot of zero
            // and keeps the given order.
            if (Vector3.Dot(n, outward) < 0f) { Vector3 t = b; b = c; c = t; n = -n; }
            int i = _verts.Count;
            _verts.Add(a); _verts.Add(b); _verts.Add(c);
            _uvs.Add(Uv(a, n)); _uvs.Add(Uv(b, n)); _uvs.Add(Uv(c, n));
            _tris.Add(i); _tris.Add(i + 1); _tris.Add(i + 2);
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
        {
            Tri(a, b, c, outward);
            Tri(a, c, d, outward);
        }

        // Planar projection by the dominant axis of the face normal.
        private Vector2 Uv(Vector3 p, Vector3 n)
        {
            float x = Mathf.Abs(n.x), y = Mathf.Abs(n.y), z = Mathf.Abs(n.z);
            Vector2 uv;
            // Ties favor x, then y: a normal of (1, 1, 0) projects onto (z, y).
            if (x >= y && x >= z) uv = new Vector2(p.z, p.y);
            else if (y >= z) uv = new Vector2(p.z, p.x);
            else uv = new Vector2(p.x, p.y);
            // With a uvScale of 2, the texture repeats twice per unit.
            return uv * _uvScale;
        }

        // Builds the mesh; normals are recalculated from the triangles.
        public Mesh ToMesh(string name)
        {
            var m = new Mesh();
            m.name = name;
            // Kept when Resources.UnloadUnusedAssets runs, even while nothing references the mesh.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.SetVertices(_verts);
            m.SetUVs(0, _uvs);
            m.SetTriangles(_tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        public static Vector3 Centroid(Vector3[] ring)
        {
            Vector3 c = Vector3.zero;
            foreach (Vector3 p in ring) c += p;
            // The ring must not be empty.
            return c / ring.Length;
        }

        // Side surface between two rings with matching vertex counts: vertex i
        // pairs with vertex i. Each face points away from the midpoint of the
        // two ring centroids.
        public void Loft(Vector3[] a, Vector3[] b)
        {
            Vector3 ca = Centroid(a), cb = Centroid(b);
            // A point, not a direction. The hints work for shapes that are convex around it.
            Vector3 axis = (ca + cb) * 0.5f;
            for (int i = 0; i < a.Length; i++)
            {
                // Wraps so the last vertex joins the first and the side surface closes. b needs at
                // least as many vertices as a.
                int j = (i + 1) % a.Length;
                Vector3 o = (a[i] + a[j] + b[j] + b[i]) * 0.25f - axis;
                Quad(a[i], a[j], b[j], b[i], o);
            }
        }

        // Closes a ring with a fan around its own centroid.
        public void Cap(Vector3[] ring, Vector3 outward)
        {
            Vector3 c = Centroid(ring);
            for (int i = 0; i < ring.Length; i++)
                Tri(c, ring[i], ring[(i + 1) % ring.Length], outward);
        }

        // Closed solid between two cross-sections: a loft plus both caps.
        public void Solid(Vector3[] back, Vector3[] front)
        {
            Loft(back, front);
            // Assumes back lies at lower z than front, so the caps face -z and +z.
            Cap(back, Vector3.back);
            Cap(front, Vector3.forward);
        }

        // A cross-section circle, one vertex per segment. startDeg is where vertex
        // zero sits, in degrees counter-clockwise from the +x axis.
        public static Vector3[] Circle(Vector2 center, float radius, float z, int segments, float startDeg = 0f)
        {
            var ring = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                // For 4 segments at startDeg 45, the vertices sit at 45, 135, 225 and 315 degrees.
                float a = (startDeg + i * 360f / segments) * Mathf.Deg2Rad;
                ring[i] = new Vector3(center.x + Mathf.Cos(a) * radius,
                                      center.y + Mathf.Sin(a) * radius, z);
            }
            return ring;
        }

        // Ring between two radii from z0 to z1: outer wall, inner wall and the
        // face at z1.
        public void Annulus(Vector2 center, float rIn, float rOut, float z0, float z1, int segments)
        {
            Vector3[] outer0 = Circle(center, rOut, z0, segments);
            Vector3[] outer1 = Circle(center, rOut, z1, segments);
            Vector3[] inner0 = Circle(center, rIn, z0, segments);
            Vector3[] inner1 = Circle(center, rIn, z1, segments);
            // z is zero and z0 is used below, so each hint is horizontal and radial from the
            // center.
            Vector3 c = new Vector3(center.x, center.y, 0f);
            for (int i = 0; i < segments; i++)
            {
                int j = (i + 1) % segments;
                Vector3 o = ((outer0[i] + outer0[j]) * 0.5f - new Vector3(c.x, c.y, z0)).normalized;
                Quad(outer0[i], outer0[j], outer1[j], outer1[i], o);
                Quad(inner0[i], inner0[j], inner1[j], inner1[i], -o);
                // Wound toward +z, so it faces outward only when z1 > z0. The z0 end stays open.
                Quad(inner1[i], inner1[j], outer1[j], outer1[i], Vector3.forward);
            }
        }
    }
}
