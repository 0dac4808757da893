// The game's start, Unity's part: what the scenes hold. No scene files exist (their editor tool is not in the first
// commit), so each scene is made here from what the code asks of it: RequireComponent, GetComponent and
// FindFirstObjectByType calls, the serialized fields and their comments (see the README).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LannoRex.Game;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace LannoRex.GameHost
{
    static class Scenes
    {
        /// <summary>The HUD document every screen reads, copied beside the host.</summary>
        static readonly string HudPath = Path.Combine(AppContext.BaseDirectory, "Views", "Hud.uxml");

        // The panels that read the HUD document, on the HUD object (Hud.uxml's note names them).
        static readonly Type[] HudPanels =
        {
            typeof(PauseMenu), typeof(HudLayout), typeof(ManualShotPanel), typeof(ShotDataPanel), typeof(ClubDataPanel),
            typeof(ClubHudPanel), typeof(ShotHistoryPanel), typeof(ConnectionStatusPanel), typeof(HudToast),
            typeof(KeyHintsPanel), typeof(StatsScreen), typeof(CourseMenu),
        };

        // The range's flags straight down the line from the tee, meters: SkillsScreen's range distances, each green of the
        // radius the range's games take for one with none (9 m).
        static readonly float[] RangeFlags = { 48.01f, 92.33f, 137.60f, 183.46f, 228.61f };

        public static void Register()
        {
            SceneManager.Builders["DrivingRange"] = DrivingRange;
            SceneManager.Builders["Course"] = Course;
        }

        static void DrivingRange(Scene scene)
        {
            Common(typeof(RangeHudPanel), typeof(SkillsHudPanel));
            var range = new GameObject("Driving Range", typeof(DrivingRange), typeof(SkillsChallenge), typeof(MockShotInput),
                typeof(PlayerTurns), typeof(GreenGrid));
            range.GetComponent<DrivingRange>().Configure(new GameObject("Tee").transform, RangeFlags.Select(meters =>
                new DrivingRange.TargetGreen { center = new Vector3(0f, 0f, meters), radius = 9f }));
            Wire(scene, range.GetComponent<DrivingRange>());
        }

        static void Course(Scene scene)
        {
            Common(typeof(HoleHudPanel), typeof(ScorecardPanel), typeof(HoleCompletePanel), typeof(OverheadMapPanel));
            var course = new GameObject("Course", typeof(CoursePlayer), typeof(HoleController), typeof(PlayerTurns), typeof(WindController),
                typeof(GroundMarks), typeof(RoundRecorder), typeof(ConditionsController), typeof(GreenGrid));
            new GameObject("Aim", typeof(AimIndicator));
            new GameObject("Flyover Camera", typeof(HoleFlyover));
            new GameObject("Terrain", typeof(CourseTerrain));
            new GameObject("Tee");
            new GameObject("Pin");
            new GameObject("TeeAimPoint");
            Wire(scene, course.GetComponent<HoleController>());
        }

        // What every scene holds: the app first (its execution order is -1000), the HUD (its document on plain panel
        // settings, as a scene's always is), the shot and its record, the ball, the golfer, the sound, the light and the
        // camera.
        static void Common(params Type[] scenePanels)
        {
            new GameObject("LannoRex", typeof(LannoRexApp), typeof(OpenConnectHost), typeof(GraphicsOptions));
            var hud = new GameObject("HUD", typeof(UIDocument));
            hud.GetComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.FromFile(HudPath);
            hud.GetComponent<UIDocument>().panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            foreach (Type panel in HudPanels.Concat(scenePanels)) hud.AddComponent(panel);
            new GameObject("Shot", typeof(ShotController), typeof(ClubSelection), typeof(SessionRecorder));
            new GameObject("Ball", typeof(BallPlayback), typeof(BallTracer), typeof(BallShadow), typeof(ImpactEffects));
            new GameObject("Golfer", typeof(GolferAvatar));
            new GameObject("Audio", typeof(GameAudio));
            new GameObject("Directional Light", typeof(Light));
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener), typeof(ShotCameraDirector)) { tag = "MainCamera" };
        }

        // The course kit as plain as its fields allow (IsComplete): twelve blank terrain layers, one blank tree (its shape at
        // the code's defaults) and blank props, kept under an inactive holder, out of play as prefabs are.
        static CourseKit BlankKit()
        {
            var kit = ScriptableObject.CreateInstance<CourseKit>();
            var prefabs = new GameObject("Course Kit");
            prefabs.SetActive(false);
            GameObject Prefab(string name, params Type[] components)
            {
                var prefab = new GameObject(name, components);
                prefab.transform.SetParent(prefabs.transform);
                return prefab;
            }
            kit.terrainLayers = Enumerable.Range(0, 12).Select(i => new TerrainLayer()).ToArray();
            kit.treePrefabs = new[] { Prefab("Tree", typeof(TreeCollisionShape)) };
            kit.flagstick = Prefab("Flagstick");
            kit.teeMarker = Prefab("Tee Marker");
            kit.teeSign = Prefab("Tee Sign");
            kit.bench = Prefab("Bench");
            kit.hazardStake = Prefab("Hazard Stake");
            kit.yardageDisc = Prefab("Yardage Disc");
            return kit;
        }

        // The references a scene's serialized fields take: the scene's component of the field's type (the first, so the
        // main camera for a camera), the object of the field's name for a transform, the play area for the shot, and
        // plain new assets for the config and the course kit (no asset files exist: blank art, the code's own defaults).
        static void Wire(Scene scene, MonoBehaviour playArea)
        {
            var all = scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<Component>(true)).ToList();
            foreach (MonoBehaviour behaviour in all.OfType<MonoBehaviour>())
                for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsDefined(typeof(SerializeField)) || field.GetValue(behaviour) is object) continue;
                        Type wanted = field.FieldType;
                        object value =
                            field.Name == "playAreaBehaviour" ? playArea
                            : wanted == typeof(LannoRexConfig) ? ScriptableObject.CreateInstance(wanted)
                            : wanted == typeof(CourseKit) ? BlankKit()
                            : wanted == typeof(Transform) ? all.OfType<Transform>().FirstOrDefault(t => string.Equals(t.name, field.Name, StringComparison.OrdinalIgnoreCase))
                            : typeof(Component).IsAssignableFrom(wanted) && wanted != typeof(MonoBehaviour) ? all.FirstOrDefault(wanted.IsInstanceOfType)
                            : null;
                        if (value != null) field.SetValue(behaviour, value);
                    }
        }
    }
}
