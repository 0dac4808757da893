/*
 * Replaces the authored flag plane on a pin with an Obi Cloth sheet and drives that sheet with the
 * course wind, reaching every Obi type only by reflection. Dress finds flag renderers by shader
 * name, puts a FlagCloth host in the plane's place and calls Make, which builds a solver, a cloth
 * object and a material copy, then hides the plane. Blueprint builds one blueprint per flag size
 * from the Sheet mesh, pins its hoist edge and caches it in a static dictionary. Each frame Update
 * writes a gusting wind vector into the solver's ambient wind field. Installed must be true before
 * any Obi member is touched, and Forget clears the static caches when play starts.
 */
using System;
using System.Collections;
using System.Reflection;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// The flag on the pin as a simulated cloth, blown by the course wind.
    ///
    /// This file references no Obi type at compile time — all of it is discovered
    /// by reflection and, when <see cref="Installed"/> is false, every call here
    /// returns having touched nothing and the pin keeps its plane card. The
    /// authored flag renderer is parented under the cloth and only switched off
    /// once the cloth has been built.
    /// </summary>
    public sealed class FlagCloth : MonoBehaviour
    {
        /// <summary>The shader the authored flag carries.</summary>
        public const string FlagShader = "LannoRex/Flag";

        /// <summary>
        /// Property ids are looked up once and shared by every instance.
        /// </summary>
        private static readonly int SimulatedId = Shader.PropertyToID("_Simulated");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// The grid has 17 vertex columns and 9 vertex rows, so 153 vertices and 128 quads.
        /// </summary>
        private const int Columns = 16;   // along the flag
        private const int Rows = 8;       // across it
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// DeclaredOnly makes each lookup see just one level of the hierarchy, so Get and Set can
        /// walk base types one at a time and still reach private members declared on a base class.
        /// </summary>
        private const BindingFlags Declared = Members | BindingFlags.DeclaredOnly;

        // ---------------------------------------------------------------------
        // the optional, foreign API
        // ---------------------------------------------------------------------

        private static bool s_looked;
        /// <summary>
        /// Discovery results are cached for the whole process; s_looked keeps the assembly scan to
        /// once until Forget resets it.
        /// </summary>
        private static Type s_solverType;
        private static Type s_clothType;
        private static Type s_rendererType;
        private static Type s_blueprintType;
        private static FieldInfo s_ambientWind;
        private static FieldInfo s_windSpace;
        private static FieldInfo s_gravitySpace;

        /// <summary>True when Obi Cloth and a blueprint can be built by reflection.</summary>
        public static bool Installed
        {
            get
            {
                if (!s_looked)
                {
                    s_looked = true;
                    s_solverType = Find("Obi.ObiSolver");
                    s_clothType = Find("Obi.ObiCloth");
                    s_rendererType = Find("Obi.ObiClothRenderer");
                    s_blueprintType = Find("Obi.ObiClothBlueprint");
                    if (s_solverType != null)
                    {
                        s_ambientWind = s_solverType.GetField("ambientWind", Members);
                        s_windSpace = s_solverType.GetField("windSpace", Members);
                        s_gravitySpace = s_solverType.GetField("gravitySpace", Members);
                    }
                }

                // gravitySpace is left out on purpose: Make sets it only when found, while
                // ambientWind and windSpace are required because Make and Update write them
                // unconditionally.
                return s_solverType != null && s_clothType != null && s_rendererType != null
                       && s_blueprintType != null && s_ambientWind != null && s_windSpace != null;
            }
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so a play session that starts
        /// without a domain reload scans again and does not reuse blueprints from the previous
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget()
        {
            s_looked = false;
            s_blueprints.Clear();
        }

        // ---------------------------------------------------------------------
        // dressing a pin
        // ---------------------------------------------------------------------

        /// <summary>
        /// Replace every flag plane under <paramref name="flagstick"/> with a cloth.
        /// </summary>
        public static void Dress(Transform flagstick, WindController wind)
        {
            // In edit mode or without Obi the pin is left exactly as authored.
            if (flagstick == null || !Application.isPlaying || !Installed)
            {
                return;
            }

            // The true argument includes inactive children, so a flag that is hidden at dress time
            // is still replaced.
            foreach (Renderer shaderFlag in flagstick.GetComponentsInChildren<Renderer>(true))
            {
                if (shaderFlag.sharedMaterial == null || shaderFlag.sharedMaterial.shader == null
                    || shaderFlag.sharedMaterial.shader.name != FlagShader)
                {
                    continue; // not a flag
                }

                // Checking parents makes Dress idempotent: a plane already moved under a FlagCloth
                // host is skipped on a second call.
                if (shaderFlag.GetComponentInParent<FlagCloth>() != null)
                {
                    continue; // this pin was dressed before — do not cloth a cloth
                }

                Transform parent = shaderFlag.transform.parent;
                if (parent == null)
                {
                    continue;
                }

                // The host copies the plane's local pose under the same parent, so the cloth's
                // origin sits where the plane's was and the sheet's hoist edge lines up with it.
                GameObject host = new GameObject("Flag Cloth");
                host.transform.SetParent(parent, false);
                host.transform.SetLocalPositionAndRotation(shaderFlag.transform.localPosition,
                    shaderFlag.transform.localRotation);

                FlagCloth cloth = host.AddComponent<FlagCloth>();
                cloth._wind = wind;
                cloth._shaderFlag = shaderFlag;
                cloth._gustSeed = WindGusts.Seed;

                // Reparenting with worldPositionStays true leaves the plane visible in the same
                // place until Make decides whether it can be hidden.
                shaderFlag.transform.SetParent(host.transform, true); // keeps its world pose
                cloth.Make();
            }
        }

        private WindController _wind;
        private Renderer _shaderFlag;
        private Component _solver;
        private GameObject _cloth;
        private Material _material;
        private Mesh _mesh;
        private float _gustSeed;

        /// <summary>
        /// Every early return leaves _solver null and the plane enabled, so Update does nothing and
        /// the pin looks as authored; any exception from the reflection calls is handled by the
        /// catch below.
        /// </summary>
        private void Make()
        {
            try
            {
                // A flag too small to shape keeps its plane card.
                Vector3 flagScale = _shaderFlag.transform.lossyScale;
                // The plane's world scale is taken as the flag's extents in metres; a 0.6 by 0.4
                // scale gives a 0.6 m by 0.4 m sheet.
                float length = Mathf.Abs(flagScale.x);
                float height = Mathf.Abs(flagScale.y);
                if (length < 0.05f || height < 0.05f)
                {
                    return;
                }

                // Blueprint also hands back the mesh it was built from, which becomes the cloth's
                // render mesh.
                ScriptableObject blueprint = Blueprint(length, height, out _mesh);
                if (blueprint == null)
                {
                    return;
                }

                // The solver is built inactive and woken once the cloth is attached.
                GameObject solverHost = new GameObject("Solver");
                // The solver stays inactive while the cloth, renderer and blueprint are added and
                // set, and is woken only once they are in place.
                solverHost.SetActive(false);
                solverHost.transform.SetParent(transform, false);
                _solver = solverHost.AddComponent(s_solverType);
                s_gravitySpace?.SetValue(_solver, Space.World);
                // World space matches the world-space vector that Update writes into ambientWind.
                s_windSpace.SetValue(_solver, Space.World);
                s_ambientWind.SetValue(_solver, Vector3.zero);
                Set(_solver, "substeps", 4);

                // A material copy with _Simulated on, so the motion is the cloth's.
                _material = new Material(_shaderFlag.sharedMaterial) { name = "Flag cloth" };
                _material.SetFloat(SimulatedId, 1f);

                // The pin's tint rides on the flag renderer's property block.
                MaterialPropertyBlock tint = new MaterialPropertyBlock();
                _shaderFlag.GetPropertyBlock(tint);
                // Only an explicit tint on the property block is carried over; without one the
                // copy keeps the material's own base colour.
                if (!tint.isEmpty && tint.HasColor(BaseColorId))
                {
                    _material.SetColor(BaseColorId, tint.GetColor(BaseColorId));
                }

                _cloth = new GameObject("Cloth");
                _cloth.SetActive(false);
                // The cloth takes the plane's layer so cameras and culling treat it as they did
                // the plane.
                _cloth.layer = _shaderFlag.gameObject.layer;
                _cloth.transform.SetParent(solverHost.transform, false);
                _cloth.AddComponent<MeshFilter>().sharedMesh = _mesh;
                MeshRenderer outCast = _cloth.AddComponent<MeshRenderer>();
                outCast.sharedMaterial = _material;
                outCast.shadowCastingMode = ShadowCastingMode.On;

                Component cloth = _cloth.AddComponent(s_clothType);
                _cloth.AddComponent(s_rendererType);
                // Set throws when a member is missing, which sends the build to the catch;
                // massScale alone goes through TrySet and may be absent.
                Set(cloth, "maxBending", 0.04f);
                Set(cloth, "drag", 0.14f);
                Set(cloth, "lift", 0.10f);
                TrySet(cloth, "massScale", 0.5f);
                Set(cloth, "clothBlueprint", blueprint);

                // The solver is activated before the cloth, so the cloth comes up under a running
                // solver.
                solverHost.SetActive(true);
                _cloth.SetActive(true);

                _shaderFlag.enabled = false; // the plane must never show alongside the cloth
            }
            catch (Exception ex)
            {
                // Reflection Invoke wraps a thrown exception, so the inner exception carries the
                // real message when there is one.
                GolfLog.Warn("Course", "The flag could not be made cloth (Obi Cloth): "
                    + (ex.InnerException ?? ex).Message);
                if (_solver != null)
                {
                    // Destroying the solver's object also removes the cloth under it.
                    Destroy(_solver.gameObject);
                }

                _solver = null;
                if (_shaderFlag != null)
                {
                    _shaderFlag.enabled = true; // the plane is the fallback
                }
            }
        }

        private void Update()
        {
            if (_solver == null)
            {
                return; // cloth build failed — nothing to drive
            }

            Vector3 ambient = Vector3.zero;
            // Below 0.05 m/s ambient stays zero, which still overwrites any earlier gust so a calm
            // flag hangs still.
            if (_wind != null && _wind.SpeedMps > 0.05)
            {
                float now = Time.time;
                float strength = WindGusts.Strength(now, _gustSeed);
                float swing = WindGusts.Swing(now, _gustSeed);
                Vector3 toward = VectorConversions.ToUnity(LannoRex.Physics.LaunchVectors.HeadingToDirection(_wind.HeadingRad));
                // The wind heading is turned about the vertical by the gust swing, then scaled by
                // speed times gust strength; at 4 m/s and strength 1.2 the vector is 4.8 m/s long
                // before flutter.
                ambient = Quaternion.AngleAxis(swing, Vector3.up) * toward * ((float)_wind.SpeedMps * strength);
                // A small vertical flutter on top of the gusts.
                ambient.y += 0.15f * (float)_wind.SpeedMps
                             * (Mathf.PerlinNoise(now * 0.4f, _gustSeed + 7f) - 0.5f);
            }

            // The vertical flutter adds up to about ±0.075 × speed, since Perlin noise centred by
            // subtracting 0.5 spans roughly ±0.5; at 4 m/s that is about ±0.3 m/s.
            s_ambientWind.SetValue(_solver, ambient);
        }

        /// <summary>
        /// Only the material copy belongs to this instance; the mesh and blueprint stay in the
        /// shared cache for other pins of the same size.
        /// </summary>
        private void OnDestroy()
        {
            if (_material != null)
            {
                Destroy(_material);
            }
        }

        // ---------------------------------------------------------------------
        // assets: one blueprint per (length, height) extent
        // ---------------------------------------------------------------------

        private static readonly System.Collections.Generic.Dictionary<Vector2Int, ScriptableObject> s_blueprints =
            new System.Collections.Generic.Dictionary<Vector2Int, ScriptableObject>();

        private static ScriptableObject Blueprint(float length, float height, out Mesh mesh)
        {
            // Keys are whole millimetres, so a 0.6 by 0.4 m flag keys as (600, 400) and is named
            // "Flag 600 x 400 mm"; sizes within half a millimetre share one blueprint.
            Vector2Int key = new Vector2Int(
                Mathf.RoundToInt(length * 1000f),   // millimetres are round enough for a
                Mathf.RoundToInt(height * 1000f));  // decoration and key every real pin

            // A cached blueprint is reused only while it and its input mesh still exist; otherwise
            // a new one is generated and replaces the entry.
            if (s_blueprints.TryGetValue(key, out ScriptableObject known) && known != null)
            {
                mesh = Get(known, "inputMesh") as Mesh;
                if (mesh != null)
                {
                    return known;
                }
            }

            mesh = Sheet(length, height);
            ScriptableObject blueprint = ScriptableObject.CreateInstance(s_blueprintType);
            blueprint.name = "Flag " + key.x + " x " + key.y + " mm";
            // DontSave keeps these runtime assets out of scenes and out of Unity's unused-asset
            // unloading.
            blueprint.hideFlags = HideFlags.DontSave;
            Set(blueprint, "inputMesh", mesh);
            // Generate is a coroutine, and it is drained here on the spot so the blueprint is
            // complete before the cloth receives it.
            RunToTheEnd((IEnumerator)s_blueprintType.GetMethod("Generate", BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null).Invoke(blueprint, null));

            Vector3[] positions = Get(blueprint, "positions") as Vector3[];
            float[] invMasses = Get(blueprint, "invMasses") as float[];
            // Positions and inverse masses must be present, non-empty and the same length, because
            // they are walked together below.
            if (positions == null || invMasses == null || positions.Length != invMasses.Length
                || positions.Length == 0)
            {
                return null;
            }

            // The hoist edge is pinned to the stick by giving it no inverse mass.
            bool[] pinned = new bool[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                pinned[i] = true;
                // In Sheet the hoist edge is column c = 0, where x is exactly 0; those particles
                // get inverse mass 0 and so do not move.
                if (positions[i].x < 0.0001f)
                {
                    invMasses[i] = 0f;
                }
            }

            s_blueprintType.GetMethod("GenerateTethers", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(bool[]) }, null)?.Invoke(blueprint, new object[] { pinned });

            // Only a blueprint that got this far is cached; an incomplete one returns null without
            // replacing the entry.
            s_blueprints[key] = blueprint;
            return blueprint;
        }

        /// <summary>
        /// The flag as a triangle grid: +X along the flag from the hoist edge at the
        /// origin, centred vertically on it.
        /// </summary>
        public static Mesh Sheet(float length, float height)
        {
            const int cols = Columns;
            const int rows = Rows;
            Vector3[] vertices = new Vector3[(cols + 1) * (rows + 1)];
            Vector3[] normals = new Vector3[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            for (int r = 0; r <= rows; r++)
            {
                for (int c = 0; c <= cols; c++)
                {
                    // Vertices are row-major with cols + 1 per row, so r = 1, c = 2 is vertex 19.
                    int i = r * (cols + 1) + c;
                    float across = c / (float)cols;
                    float up = r / (float)rows;
                    // UVs run 0 to 1 across both axes, while positions run from 0 to length in x
                    // and from -height/2 to +height/2 in y.
                    vertices[i] = new Vector3(across * length, (up - 0.5f) * height, 0f);
                    normals[i] = Vector3.back;
                    uvs[i] = new Vector2(across, up);
                }
            }

            // Each quad is two triangles of three indices: 8 × 16 × 6 = 768 indices.
            int[] triangles = new int[rows * cols * 6];
            int t = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // For the quad at a, b is the vertex directly above it in the next row, and a
                    // + 1 and b + 1 are their neighbours along the flag.
                    int a = r * (cols + 1) + c;
                    int b = a + cols + 1;
                    triangles[t++] = a;
                    triangles[t++] = b;
                    triangles[t++] = a + 1;
                    triangles[t++] = a + 1;
                    triangles[t++] = b;
                    triangles[t++] = b + 1;
                }
            }

            Mesh mesh = new Mesh
            {
                name = "Flag sheet",
                hideFlags = HideFlags.DontSave,
                vertices = vertices,
                normals = normals,
                uv = uvs,
                triangles = triangles,
            };
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Nested IEnumerators that a step yields are drained in turn before the outer one moves
        /// on, so a coroutine runs completely without a frame loop; other yielded values are
        /// ignored.
        /// </summary>
        private static void RunToTheEnd(IEnumerator steps)
        {
            while (steps != null && steps.MoveNext())
            {
                if (steps.Current is IEnumerator nested)
                {
                    RunToTheEnd(nested);
                }
            }
        }

        /// <summary>
        /// Every loaded assembly is searched and the first type with that full name wins; null
        /// means Obi is not loaded.
        /// </summary>
        private static Type Find(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// A readable property is preferred to a field at each level; the walk climbs base types,
        /// and null comes back when neither exists.
        /// </summary>
        private static object Get(object target, string member)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(member, Declared);
                if (property != null && property.CanRead)
                {
                    return property.GetValue(target);
                }

                FieldInfo field = t.GetField(member, Declared);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }

            return null;
        }

        private static void TrySet(object target, string member, object value)
        {
            try
            {
                Set(target, member, value);
            }
            catch (MissingMemberException)
            {
                // an optional setting simply not being there is the expected case
            }
        }

        /// <summary>
        /// A property without a setter falls through to a field of the same name at that level
        /// before the walk moves to the base type.
        /// </summary>
        private static void Set(object target, string member, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(member, Declared);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, value);
                    return;
                }

                FieldInfo field = t.GetField(member, Declared);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
            }

            // This exception is what TrySet treats as an optional member being absent; in Make it
            // reaches the catch and the plane comes back.
            throw new MissingMemberException(target.GetType().Name, member);
        }
    }
}
