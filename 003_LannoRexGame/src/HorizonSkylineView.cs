using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>A built hole's horizon skyline, handed to the shaders that read it.</summary>
    public sealed class HorizonSkylineView : MonoBehaviour
    {
        static readonly int s_skyline = Shader.PropertyToID("_LannoRexSkyline");
        static readonly int s_view = Shader.PropertyToID("_LannoRexSkylineView");
        static readonly int s_rows = Shader.PropertyToID("_LannoRexSkylineRows");

        /// <summary>
        /// The view whose values are in the global shader slots; only that view may clear them when
        /// disabled.
        /// </summary>
        static HorizonSkylineView s_shown;

        /// <summary>Forgets the shown view when the subsystems are registered.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget()
        {
            // Clears the static reference when the domain is not reloaded between play sessions,
            // so a destroyed view from a prior run is not taken as shown.
            s_shown = null;
        }

        Texture2D _picture;
        Vector4 _view;
        Vector4 _rows;

        /// <summary>The skyline texture handed to the shaders.</summary>
        public Texture2D Picture => _picture;

        /// <summary>North heading, on flag, the highest crest and the eye height
        /// in metres.</summary>
        public Vector4 View => _view;

        /// <summary>How many rows the texture has, how many of them are range
        /// ridges, one over the row count, and zero.</summary>
        public Vector4 Rows => _rows;

        /// <summary>Whether the skyline is built at all.</summary>
        public static bool Drawn { get; set; } = true;

        static HorizonSkylineProfile s_profile;
        static ushort[] s_pixels;

        /// <summary>
        /// The skyline profile for a surveyed layout, cached by location, eye
        /// height and region; <c>null</c> where there is none.
        /// </summary>
        public static HorizonSkylineProfile ProfileFor(SurveyedHoleLayout layout)
        {
            var survey = layout != null ? layout.SurveyData : null;
            if (survey == null)
            {
                return null;
            }
            (double, double, double, CourseRegion) key = (survey.latitude, survey.longitude,
                HorizonSkyline.EyeMetersOf(survey), CourseRegions.Resolve(survey));
            // Compared by value: the same spot reuses the cached profile and pixels.
            if (!s_known || !s_profileOf.Equals(key))
            {
                s_profile = HorizonSkyline.For(survey);
                s_pixels = s_profile != null ? Pixels(s_profile) : null;
                // Set even when the profile is null, so a spot with no skyline is not recomputed
                // each time.
                s_profileOf = key;
                s_known = true;
            }
            return s_profile;
        }

        /// <summary>Whether a built hole gets <paramref name="layout"/>'s own
        /// skyline behind it, i.e. should throw its mountain meshes away.</summary>
        public static bool ReplacesMountainMeshes(IHoleLayout layout)
        {
            return Drawn && layout is SurveyedHoleLayout surveyed && ProfileFor(surveyed) != null;
        }

        static (double, double, double, CourseRegion) s_profileOf;
        static bool s_known;

        /// <summary>Adds the skyline view to a built hole, or returns <c>null</c>
        /// where there is no skyline to show.</summary>
        public static HorizonSkylineView Add(BuiltHole built)
        {
            if (!Drawn || built == null || built.Root == null)
            {
                return null;
            }
            var surveyed = built.Layout as SurveyedHoleLayout;
            if (surveyed == null)
            {
                return null;
            }
            var profile = ProfileFor(surveyed);
            if (profile == null)
            {
                return null;
            }
            var rowCount = profile.Ridges.Count;
            // One row per ridge and 8192 azimuth columns; linear (not sRGB) half floats carry raw
            // distances and heights.
            var picture = new Texture2D(8192, rowCount, TextureFormat.RGBAHalf, false, true)
            {
                name = "Horizon skyline",
            };
            // Repeat across azimuth lets bilinear filtering wrap from the last column back to the
            // first at north; rows are clamped so ridges do not bleed into each other.
            picture.wrapModeU = TextureWrapMode.Repeat;
            picture.wrapModeV = TextureWrapMode.Clamp;
            picture.filterMode = FilterMode.Bilinear;
            picture.anisoLevel = 0;
            picture.SetPixelData(s_pixels, 0);
            // The CPU copy is dropped after upload; the pixels stay cached in s_pixels.
            picture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            built.Own(picture);

            var go = new GameObject("Horizon skyline");
            // Kept inactive until the fields are filled, so OnEnable, which fires on AddComponent
            // for an active object, sees the picture and vectors.
            go.SetActive(false);
            go.transform.SetParent(built.Root.transform, false);
            var view = go.AddComponent<HorizonSkylineView>();
            view._picture = picture;
            view._view = new Vector4(NorthHeadingRadians(surveyed.Frame), 1f,
                profile.Highest, (float)profile.EyeMeters);
            view._rows = new Vector4(rowCount, profile.RangeRidges, 1f / rowCount, 0f);
            go.SetActive(true);
            return view;
        }

        /// <summary>Hands this view's skyline to the shaders.</summary>
        void OnEnable()
        {
            if (_picture == null)
            {
                return;
            }
            Shader.SetGlobalTexture(s_skyline, _picture);
            Shader.SetGlobalVector(s_rows, _rows);
            Shader.SetGlobalVector(s_view, _view);
            s_shown = this;
        }

        /// <summary>This is going away — back to the flat horizon.</summary>
        void OnDisable()
        {
            if (s_shown != this)
            {
                return;
            }
            // Only the view vector is zeroed; with its on flag at 0 the shaders fall back to a
            // flat horizon, and the texture binding can stay.
            Shader.SetGlobalVector(s_view, Vector4.zero);
            s_shown = null;
        }

        /// <summary>Every ridge's crest, distance, slope and crest distance per
        /// azimuth, as half floats, four to a pixel.</summary>
        public static ushort[] Pixels(HorizonSkylineProfile profile)
        {
            var azimuths = 8192;
            var rows = profile.Ridges.Count;
            var pixels = new ushort[azimuths * rows * 4];
            for (var r = 0; r < rows; r++)
            {
                var row = profile.Ridges[r];
                for (var i = 0; i < azimuths; i++)
                {
                    // Row-major, four halves per pixel: ridge 2, azimuth 10 starts at (2 * 8192 +
                    // 10) * 4 = 65576.
                    var o = (r * azimuths + i) * 4;
                    pixels[o] = Mathf.FloatToHalf(row.Crest[i]);
                    pixels[o + 1] = Mathf.FloatToHalf(row.DistanceKm[i]);
                    pixels[o + 2] = Mathf.FloatToHalf(row.Slope[i]);
                    pixels[o + 3] = Mathf.FloatToHalf(row.CrestKm[i]);
                }
            }
            return pixels;
        }

        /// <summary>The heading of north in the survey frame, in radians.</summary>
        public static float NorthHeadingRadians(SurveyFrame frame)
        {
            // With north as the frame's (AxisX, AxisY), the angle is atan2(-x, y); north along +Y
            // gives 0.
            return Mathf.Atan2(-(float)frame.AxisX, (float)frame.AxisY);
        }
    }
}
