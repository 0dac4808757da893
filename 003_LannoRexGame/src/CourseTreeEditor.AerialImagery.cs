/*
 * Shows an aerial photo under the course tree map. Load builds a key from the reference URL and
 * the survey frame's axes, and uses cached pixels when it can; otherwise it starts a coroutine
 * that tries each address in turn. The coroutine resamples the downloaded texture onto a square
 * grid in course coordinates, caches it and asks the editor to redraw. On a final failure it
 * records an error and has the editor finish the legend. Reset cancels work in flight, and the
 * shared key lets a superseded coroutine see that it is stale and stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Connectors.CourseImport;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // Aerial photography shown beneath the course map. Requests go through the cloud reverse proxy first and the
    // provider itself second; resolved samples are cached by address and survey frame.
    internal sealed class AerialImagery
    {
        /// <summary>
        /// Side length of the resampled grid, so each result holds 1024 × 1024 = 1,048,576 pixels
        /// indexed as row * 1024 + column.
        /// </summary>
        private const int TreeMapPixels = 1024;
        private readonly CourseMenuContext _ui;
        private readonly CourseTreeEditor _editor;
        private UnityWebRequest _aerialRequest;
        private Coroutine _aerialRoutine;
        private string _aerialKey;          // URL plus the survey frame's two axes
        private string _aerialError;
        private Color32[] _aerialPixels;    // Photo resampled onto the map grid in course coordinates
        /// <summary>
        /// Holds at most four grids keyed like _aerialKey; adding a fifth distinct key clears the
        /// whole cache first.
        /// </summary>
        private readonly Dictionary<string, Color32[]> _aerialCache = new Dictionary<string, Color32[]>();

        public AerialImagery(CourseMenuContext ui, CourseTreeEditor editor)
        {
            _ui = ui;
            _editor = editor;
        }

        public Color32[] Pixels => _aerialPixels;
        public string Error => _aerialError;

        /// <summary>
        /// Aborts the request and stops the coroutine before dropping the handles, then clears the
        /// key, pixels and error.
        /// </summary>
        public void Reset()
        {
            if (_aerialRequest != null) _aerialRequest.Abort();
            if (_aerialRoutine != null) _ui.Host.StopCoroutine(_aerialRoutine);
            _aerialRequest?.Dispose();
            _aerialRequest = null;
            _aerialRoutine = null;
            _aerialKey = null;   // a later load starts fresh
            _aerialPixels = null;
            _aerialError = null;
        }

        public void ClearCache()
        {
            _aerialCache.Clear();
        }

        public void Load(bool retry = false)
        {
            CourseTreeEditor.TreeMapWork work = _editor.Shown;
            // Does nothing unless the editor is showing a work with the aerial finish layer
            // selected.
            if (work == null || !_editor.IsShowing || _editor.FinishLayer != CourseInspectionLayer.Aerial) return;
            AerialReference reference = new AerialReference(work.Layout.SurveyData, work.Layout.Frame);
            // The "R" invariant format makes the key change with any change in either axis,
            // whatever the user's locale.
            string key = reference.Url + "|"
                + work.Layout.Frame.AxisX.ToString("R", CultureInfo.InvariantCulture) + "|"
                + work.Layout.Frame.AxisY.ToString("R", CultureInfo.InvariantCulture);
            // Repeated calls for the same view are ignored; retry bypasses both this check and the
            // cache lookup below, so a fresh download happens.
            if (!retry && _aerialKey == key) return;
            Reset();
            _aerialKey = key;
            // On a cache hit the pixels are set directly and no coroutine starts.
            if (!retry && _aerialCache.TryGetValue(key, out _aerialPixels))
            {
                _editor.RedrawTrees();
                return;
            }
            _aerialRoutine = _ui.Host.StartCoroutine(FetchAerial(reference, key));
        }

        // Cloud reverse proxy first, the provider itself as the fallback
        private List<string> Addresses(AerialReference reference)
        {
            List<string> addresses = new List<string>();
            CloudService cloud = _ui.App != null ? _ui.App.Cloud : null;
            // The proxy is tried only when the cloud service is configured with a non-blank server
            // URL. A trailing slash is trimmed so the path joins cleanly, and the provider URL is
            // escaped as a query value.
            if (cloud != null && cloud.Configured && !string.IsNullOrWhiteSpace(cloud.ServerUrl))
                addresses.Add(cloud.ServerUrl.Trim().TrimEnd('/') + "/v1/maps/source?url="
                    + Uri.EscapeDataString(reference.Url));
            addresses.Add(reference.Url);
            return addresses;
        }

        private IEnumerator FetchAerial(AerialReference reference, string key)
        {
            _editor.SetTreeStatus("Loading USGS aerial reference...");
            List<string> addresses = Addresses(reference);
            for (int attempt = 0; attempt < addresses.Count; attempt++)
            {
                using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(addresses[attempt]))
                {
                    _aerialRequest = request;
                    // Seconds before this attempt counts as failed.
                    request.timeout = 40;
                    yield return request.SendWebRequest();
                    // If Reset or a newer Load changed the key, or the editor stopped showing,
                    // this coroutine quits without touching any state.
                    if (_aerialKey != key || !_editor.IsShowing) yield break;
                    // A failed address falls through to the next one
                    if (request.result != UnityWebRequest.Result.Success && attempt + 1 < addresses.Count) continue;
                    // Only a failure on the last address reaches here, and the message stays
                    // available through Error.
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        _aerialError = "The aerial photo is unavailable, so the surface map is shown. "
                            + "Press RETRY AERIAL to try again.";
                        _editor.SetTreeStatus(_aerialError);
                        _aerialRequest = null;
                        _aerialRoutine = null;
                        _editor.FinishLegend();
                        yield break;
                    }
                    Texture2D image = DownloadHandlerTexture.GetContent(request);
                    try
                    {
                        // Resample the photo onto the map grid through the survey transform
                        Color32[] pixels = new Color32[TreeMapPixels * TreeMapPixels];
                        // Samples each cell's centre. With a terrain size of 2048, column 0 maps
                        // to 0.5 / 1024 * 2048 = 1 and column 1023 maps to 2047; the reference
                        // turns these into texture UVs for a bilinear lookup.
                        float terrain = _editor.Shown.Layout.TerrainSize;
                        for (int row = 0; row < TreeMapPixels; row++)
                        for (int column = 0; column < TreeMapPixels; column++)
                        {
                            reference.UV((column + 0.5) / TreeMapPixels * terrain,
                                (row + 0.5) / TreeMapPixels * terrain, out double u, out double v);
                            pixels[row * TreeMapPixels + column] = image.GetPixelBilinear((float)u, (float)v);
                        }
                        if (_aerialCache.Count >= 4) _aerialCache.Clear();
                        _aerialCache[key] = pixels;
                        _aerialPixels = pixels;
                        _editor.RedrawTrees();
                        _editor.SetTreeStatus("The aerial photo is aligned to course coordinates. "
                            + "Photography dates vary; verify before tracing.");
                    }
                    finally
                    {
                        // The texture is needed only for sampling, so it is destroyed whether
                        // resampling succeeds or throws, and the request and coroutine handles are
                        // cleared.
                        UnityEngine.Object.Destroy(image);
                        _aerialRequest = null;
                        _aerialRoutine = null;
                    }
                    yield break;
                }
            }
        }
    }
}
