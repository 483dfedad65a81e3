/*
 * Creates, attaches and measures meshes for mods that build their own geometry. Sphere generates a
 * UV sphere mesh and AddPart hangs any mesh with a material under a parent. FindVisualMeshes and
 * LocalBounds work as a pair: the first filters an item's hierarchy down to its rendered meshes,
 * and the second folds their corners into one box in the root's space.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModShared
{
    // Geometry and placement helpers shared by mods that build procedural
    // meshes.
    internal static class MeshTools
    {
        // Latitude/longitude sphere with unit normals and the given radius.
        public static Mesh Sphere(float radius, int lon = 28, int lat = 18, string name = "Sphere")
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Rows run from the south pole (v 0, angle -pi/2) to the north pole (v 1). Each row
            // has lon + 1 vertices because the seam vertex is duplicated so u can reach 1. With
            // the defaults that makes 19 rows of 29, or 551 vertices.
            for (int y = 0; y <= lat; y++)
            {
                float v = (float)y / lat;
                float th = (v - 0.5f) * Mathf.PI;
                for (int x = 0; x <= lon; x++)
                {
                    float u = (float)x / lon;
                    float ph = u * Mathf.PI * 2f;
                    var n = new Vector3(Mathf.Cos(th) * Mathf.Cos(ph), Mathf.Sin(th), Mathf.Cos(th) * Mathf.Sin(ph));
                    verts.Add(n * radius);
                    norms.Add(n);
                    uvs.Add(new Vector2(u, v));
                }
            }
            int row = lon + 1;
            // There are two triangles per grid cell, 18 × 28 × 2 = 1008 with the defaults. The
            // pole rows collapse to one point, so one triangle in each pole cell has zero area.
            for (int y = 0; y < lat; y++)
                for (int x = 0; x < lon; x++)
                {
                    int a = y * row + x, b = a + 1, c = a + row, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            var mesh = new Mesh();
            mesh.name = name;
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            mesh.SetVertices(verts);
            // Normals are set from the unit directions instead of recalculated, so the duplicated
            // seam vertices shade alike and the sphere looks smooth.
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static GameObject AddPart(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            // Passing false places the part at its parent's origin with no local rotation or
            // scale. The layer is copied so layer-based camera culling treats the part like its
            // parent.
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            return go;
        }

        // Visible meshes under root: those with a renderer, not under an
        // ItemVolume, without a collider and not the equip cube.
        public static List<MeshFilter> FindVisualMeshes(Transform root)
        {
            var result = new List<MeshFilter>();
            // Inactive children are included. A mesh with an ItemVolume on itself or on any
            // ancestor is skipped.
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                if (mf.GetComponentInParent<ItemVolume>(true) != null) continue;
                if (mf.GetComponent<Collider>() != null) continue;      // collision proxy, not visible
                if (mf.name == "ItemEquipCube") continue;
                result.Add(mf);
            }
            return result;
        }

        // Bounds of those meshes in root's local space.
        public static bool LocalBounds(Transform root, List<MeshFilter> meshes, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool any = false;
            foreach (var mf in meshes)
            {
                Bounds b = mf.sharedMesh.bounds;
                // Each bit of i picks the sign on one axis, e.g. i = 5 (binary 101) gives the
                // corner at +x, -y, +z. Corners pass through world space into root's space, so
                // rotations and scales along the way are honoured and the box can be looser than
                // the mesh.
                for (int i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    // The first corner seeds the box, so root's origin is not pulled in. An empty
                    // list returns false and leaves bounds at its default.
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return any;
        }
    }
}
