/*
 * Every quarter second of real time, drives a PuttCameraDirector with three inputs: the chosen
 * putt camera mode, the window setting, and whether the Open Connect server is running and
 * listening with the putter in hand. It then copies the director's Left and Top into static
 * fields, so a recreated component starts where the last one stopped. The director is released
 * when the component is disabled or the application quits.
 */
using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    [DisallowMultipleComponent]
    public sealed class PuttCameraHost : MonoBehaviour
    {
        public const float TickSeconds = 0.25f;

        private static double s_left = 0.015;
        private static double s_top = 0.12;

        private LannoRexApp _app;
        private PuttCameraDirector _director;
        private float _nextTick;

        private void Awake()
        {
            _app = GetComponent<LannoRexApp>();
            _director = new PuttCameraDirector(PuttCameraDesktop.Create())
            {
                Left = s_left,
                Top = s_top,
            };
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextTick)
            {
                return;
            }
            _nextTick = Time.unscaledTime + TickSeconds;

            // Without a LannoRexApp on the same object, the mode falls back to OnTop with no
            // window setting.
            var settings = _app != null ? _app.Settings : null;
            var server = OpenConnectLink.Server;
            var running = server != null && server.IsRunning && server.Listens && server.PutterInHand;
            _director.Tick(settings != null ? settings.puttCamera : PuttCamera.OnTop, running,
                settings != null ? settings.puttCameraWindow : null);
            s_left = _director.Left;
            s_top = _director.Top;
        }

        private void OnDisable() => _director?.Release();

        private void OnApplicationQuit() => _director?.Release();
    }
}
