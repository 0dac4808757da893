/*
 * Builds paint meshes that hug the range ground, placing every vertex at the sampled ground height
 * plus Lift. Strip and Ring produce two matching edge arrays that Band stitches into a run of
 * quads, while Disc builds a fan from its centre. Surface wraps any of them in a renderer that
 * casts no shadows. Meshes and materials made here stay in one owned list until Dispose, while the
 * GameObjects belong to the parent they were placed under.
 */
using System.Collections.Generic;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Paint on the range's ground: strips, rings and discs whose points follow the sampled
    /// ground height, lifted slightly so they sit on top of the surface.
    /// </summary>
    internal sealed class RangePaint
    {
        /// <summary>
        /// Raises paint 1.5 cm above the sampled ground so it draws above the surface instead of
        /// coinciding with it.
        /// </summary>
        public const float Lift = 0.015f;
        /// <summary>
        /// The longest spacing, in metres, between a strip's cross-sections, so long strips bend
        /// with the ground.
        /// </summary>
        private const float Step = 2f;
        private readonly IGround _ground;
        private readonly List<Object> _owned = new List<Object>();
        public RangePaint(IGround ground) { _ground = ground; }
        public Material Paint(string name, Color color)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            Material material = new Material(shader != null ? shader : Shader.Find("Standard")) { name = name };
            material.SetColor("_BaseColor", color);
            // Only _BaseColor is set here, with a fixed smoothness of 0.2.
            material.SetFloat("_Metallic", 0f); material.SetFloat("_Smoothness", 0.2f);
            _owned.Add(material); return material;
        }
        /// <summary>A strip between two points, following the ground.</summary>
        public GameObject Strip(Transform parent, string name, Vector3 from, Vector3 to, float width, Material paint)
        {
            Vector3 along = to - from; along.y = 0;
            // Height difference is ignored, so length is the flat distance. Under 1 cm no strip is
            // made and null is returned.
            float length = along.magnitude; if (length < 0.01f) return null;
            Vector3 direction = along / length; Vector3 side = new Vector3(direction.z, 0, -direction.x) * (width * 0.5f);
            // A 9 m strip gets ceil(4.5) = 5 steps, so six cross-sections 1.8 m apart. Each edge
            // point is then set on the ground on its own.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / Step));
            var left = new Vector3[steps + 1]; var right = new Vector3[steps + 1];
            for (int i = 0; i <= steps; i++)
            { Vector3 at = from + direction * (length * i / steps); left[i] = OnGround(at - side); right[i] = OnGround(at + side); }
            return Surface(parent, name, Band(name, left, right, false), paint);
        }
        /// <summary>A ring of chalk centred on a point, of the given band width.</summary>
        public GameObject Ring(Transform parent, string name, Vector3 center, float radius, float width, Material paint)
        {
            // Uses about eight joints per metre of radius, kept between 24 and 128: a 9 m ring
            // gets 72.
            int joints = Mathf.Clamp(Mathf.CeilToInt(radius * 8f), 24, 128);
            var inner = new Vector3[joints]; var outer = new Vector3[joints];
            float half = width * 0.5f;
            for (int i = 0; i < joints; i++)
            { float angle = i * Mathf.PI * 2f / joints; Vector3 around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // The inner radius is floored at 1 cm, so a band wider than the ring's diameter
                // does not cross the centre.
                inner[i] = OnGround(center + around * Mathf.Max(0.01f, radius - half)); outer[i] = OnGround(center + around * (radius + half)); }
            return Surface(parent, name, Band(name, inner, outer, true), paint);
        }
        /// <summary>A filled disc of the given radius, from the centre to the ring.</summary>
        public GameObject Disc(Transform parent, string name, Vector3 center, float radius, Material paint)
        {
            // Same joint rule as Ring, but kept between 16 and 96.
            int joints = Mathf.Clamp(Mathf.CeilToInt(radius * 8f), 16, 96);
            var vertex = new Vector3[joints + 1]; var normals = new Vector3[vertex.Length]; var uv = new Vector2[vertex.Length];
            var triangles = new int[joints * 3];
            vertex[0] = OnGround(center); normals[0] = Vector3.up; uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < joints; i++)
            { float angle = i * Mathf.PI * 2f / joints; Vector3 around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertex[i + 1] = OnGround(center + around * radius); normals[i + 1] = Vector3.up;
                uv[i + 1] = new Vector2(0.5f + 0.5f * around.x, 0.5f + 0.5f * around.z);
                // The modulo sends the last triangle back to the first rim vertex, closing the
                // fan. Normals stay straight up instead of following the ground slope.
                triangles[i * 3] = 0; triangles[i * 3 + 1] = (i + 1) % joints + 1; triangles[i * 3 + 2] = i + 1; }
            Mesh disc = new Mesh { name = name, vertices = vertex, normals = normals, uv = uv, triangles = triangles }; disc.RecalculateBounds(); _owned.Add(disc);
            return Surface(parent, name, disc, paint);
        }
        /// <summary>
        /// Destroys only the meshes and materials; the GameObjects made by Surface are not
        /// destroyed here.
        /// </summary>
        public void Dispose() { foreach (Object owned in _owned) if (owned != null) Object.Destroy(owned); _owned.Clear(); }
        private Vector3 OnGround(Vector3 at)
        { return new Vector3(at.x, (float)_ground.Sample(at.x, at.z).Height + Lift, at.z); }
        private Mesh Band(string name, Vector3[] left, Vector3[] right, bool closed)
        {
            // A closed band gets one more span than an open one, and the modulo below joins its
            // last joints back to the first.
            int joints = left.Length, spans = closed ? joints : joints - 1;
            var vertices = new Vector3[joints * 2]; var normals = new Vector3[vertices.Length]; var uv = new Vector2[vertices.Length];
            var triangles = new int[spans * 6];
            for (int i = 0; i < joints; i++)
            { vertices[i * 2] = left[i]; vertices[i * 2 + 1] = right[i]; normals[i * 2] = Vector3.up; normals[i * 2 + 1] = Vector3.up;
                uv[i * 2] = new Vector2((float)i / joints, 0f); uv[i * 2 + 1] = new Vector2((float)i / joints, 1f); }
            for (int i = 0; i < spans; i++)
            { int a = i * 2, b = a + 1, c = (i + 1) % joints * 2, d = c + 1, t = i * 6;
                // Each span is two triangles over the quad formed by a and b on one joint and c
                // and d on the next.
                triangles[t] = a; triangles[t + 1] = d; triangles[t + 2] = b; triangles[t + 3] = a; triangles[t + 4] = c; triangles[t + 5] = d; }
            Mesh mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uv, triangles = triangles }; mesh.RecalculateBounds(); _owned.Add(mesh);
            return mesh;
        }
        private static GameObject Surface(Transform parent, string name, Mesh mesh, Material paint)
        {
            GameObject surface = new GameObject(name); surface.transform.SetParent(parent, false);
            surface.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = surface.AddComponent<MeshRenderer>(); renderer.sharedMaterial = paint;
            // The paint casts no shadow onto the ground it lies on, but still receives shadows.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = true;
            return surface;
        }
    }
}
