/*
 * Swaps the scene's look for an island arena and later puts it back. Show records the current
 * skybox, fog, sun colour, intensity and rotation, and the draw flags of every renderer and
 * terrain under root objects named "Range" or "Range Terrain". It then hides those, installs a
 * tinted sky, retints and turns the sun, and adds a global post-processing volume with a new
 * profile. HideBall hides the ball's renderers only while shown. Hide replays each recorded value
 * and destroys the sky material, volume and profile that Show created. The _active flag turns a
 * second Show, or a Hide without a Show, into a no-op.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;

namespace LannoRex.Game {
 public sealed class BlastArenaPresentation {
  Light _sun;
  Color _sunColor;
  float _sunIntensity;
  Quaternion _sunRotation;
  GameObject _volume;
  VolumeProfile _profile;
  Material _previousSky;
  Material _islandSky;
  bool _fog;
  /// <summary>
  /// Original enabled flag of each range renderer, replayed by Hide and then cleared.
  /// </summary>
  readonly List<(Renderer renderer, bool on)> _renderers = new List<(Renderer, bool)>();
  readonly List<(Terrain terrain, bool heightmap, bool trees)> _terrains = new List<(Terrain, bool, bool)>();
  /// <summary>
  /// Keyed by renderer so that a repeated HideBall keeps the first recorded forceRenderingOff value
  /// instead of overwriting it with true.
  /// </summary>
  readonly Dictionary<Renderer, bool> _ball = new Dictionary<Renderer, bool>();
  /// <summary>
  /// Buffer that GetComponentsInChildren refills on each HideBall call.
  /// </summary>
  readonly List<Renderer> _found = new List<Renderer>();
  bool _active;
  BallShadow _shadow;
  BallTracer _tracer;
  public void Show(DrivingRange range, Transform arena, BlastIslandTheme theme) {
   // Without this guard a second Show would record the island sky and sun as the values to
   // restore.
   if (_active) return;
   _active = true;
   _previousSky = RenderSettings.skybox; _fog = RenderSettings.fog;
   var sky = BlastIslandArt.Material("Sky");
   // The authored sky is copied so that tinting leaves the shared asset untouched; the gradient
   // shader is used when the theme asks for it or no authored sky exists.
   _islandSky = sky != null && !theme.GradientSky
       ? new Material(sky)
       : new Material(Shader.Find("LannoRex/BlastSky"));
   // The gradient shader takes three colours. An authored sky with _Tint is instead multiplied by
   // white blended 30% toward the cloud colour, e.g. clouds (0,0,1) give a factor of (.7,.7,1).
   if (_islandSky.HasProperty("_Horizon")) {
    _islandSky.SetColor("_Horizon", theme.Horizon);
    _islandSky.SetColor("_Zenith", theme.Zenith);
    _islandSky.SetColor("_Cloud", theme.Clouds);
   } else if (_islandSky.HasProperty("_Tint")) {
    _islandSky.SetColor("_Tint", _islandSky.GetColor("_Tint")
        * Color.Lerp(Color.white, theme.Clouds, .3f));
   }
   RenderSettings.skybox = _islandSky;
   RenderSettings.fog = false;
   _shadow = Object.FindFirstObjectByType<BallShadow>();
   _tracer = Object.FindFirstObjectByType<BallTracer>();
   if (_shadow != null) _shadow.Hidden = true;
   if (_tracer != null) _tracer.Hidden = true;
   // Only roots with exactly these names are hidden, including their inactive children.
   foreach (var root in range.gameObject.scene.GetRootGameObjects()) {
    if (root.name == "Range" || root.name == "Range Terrain") {
     foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) {
      _renderers.Add((renderer, renderer.enabled)); renderer.enabled = false; }
     foreach (var terrain in root.GetComponentsInChildren<Terrain>(true)) {
      _terrains.Add((terrain, terrain.drawHeightmap, terrain.drawTreesAndFoliage));
      terrain.drawHeightmap = false; terrain.drawTreesAndFoliage = false; }
    }
   }
   // With no scene sun the light is left alone and Hide skips it too.
   _sun = RenderSettings.sun;
   if (_sun != null) {
    _sunColor = _sun.color; _sunIntensity = _sun.intensity; _sunRotation = _sun.transform.rotation;
    _sun.color = Color.Lerp(Color.white, theme.Clouds, .35f);
    _sun.intensity = theme.GradientSky ? .95f : 1.1f;
    // Angle is relative to the arena: pitch 28 for a gradient sky, otherwise 42, with yaw -35.
    _sun.transform.rotation = arena.rotation * Quaternion.Euler(theme.GradientSky ? 28 : 42, -35, 0);
   }
   _volume = new GameObject("Island arcade color grade");
   _volume.transform.SetParent(arena, false);
   // Global with priority 100, so it outranks volumes of lower priority.
   var global = _volume.AddComponent<Volume>(); global.isGlobal = true; global.priority = 100;
   _profile = ScriptableObject.CreateInstance<VolumeProfile>(); global.sharedProfile = _profile;
   // Add(false) leaves every parameter un-overridden; only the ones set with Override take effect.
   // Neutral white balance and grey split toning still override whatever lower-priority volumes
   // set.
   var color = _profile.Add<ColorAdjustments>(false);
   color.saturation.Override(5); color.contrast.Override(3); color.postExposure.Override(0);
   color.colorFilter.Override(Color.white);
   var balance = _profile.Add<WhiteBalance>(false);
   balance.temperature.Override(0); balance.tint.Override(0);
   var split = _profile.Add<SplitToning>(false);
   split.shadows.Override(Color.grey); split.highlights.Override(Color.grey); split.balance.Override(0);
   var bloom = _profile.Add<Bloom>(false); bloom.intensity.Override(.25f); bloom.threshold.Override(1.2f);
   var vignette = _profile.Add<Vignette>(false); vignette.intensity.Override(.04f); vignette.smoothness.Override(.7f);
   _profile.Add<Tonemapping>(false).mode.Override(TonemappingMode.Neutral);
  }
  public void HideBall(BallPlayback ball) {
   if (!_active || ball == null) return;
   ball.GetComponentsInChildren(true, _found);
   foreach (var r in _found) {
    if (!_ball.ContainsKey(r)) _ball[r] = r.forceRenderingOff;
    r.forceRenderingOff = true;
   }
  }
  public void Hide() {
   if (!_active) return; _active = false;
   // Null checks skip renderers that were destroyed while the arena was shown.
   foreach (var item in _ball) if (item.Key != null) item.Key.forceRenderingOff = item.Value;
   _ball.Clear();
   if (_shadow != null) _shadow.Hidden = false;
   if (_tracer != null) _tracer.Hidden = false;
   _shadow = null; _tracer = null;
   RenderSettings.skybox = _previousSky; RenderSettings.fog = _fog;
   if (_islandSky != null) Object.Destroy(_islandSky);
   _islandSky = null;
   foreach (var item in _renderers) if (item.renderer != null) item.renderer.enabled = item.on;
   foreach (var item in _terrains) if (item.terrain != null) {
    item.terrain.drawHeightmap = item.heightmap; item.terrain.drawTreesAndFoliage = item.trees; }
   _renderers.Clear(); _terrains.Clear();
   if (_sun != null) { _sun.color = _sunColor; _sun.intensity = _sunIntensity; _sun.transform.rotation = _sunRotation; }
   // Destroy is deferred to the end of the frame, so deactivating first removes the grade at once.
   if (_volume != null) { _volume.SetActive(false); Object.Destroy(_volume); }
   if (_profile != null) {
    // Components added to the profile are separate objects and are destroyed one by one before the
    // profile.
    foreach (var component in _profile.components) Object.Destroy(component);
    Object.Destroy(_profile);
   }
   _volume = null; _profile = null;
  }
 }
}
