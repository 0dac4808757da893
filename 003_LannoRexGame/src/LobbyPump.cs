using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The lobby's pump. The lobby has no connection of its own, so <see cref="LobbySession"/> is
    /// driven from here, while the lobby scene is showing, from wherever any of the scene's screens
    /// is showing.
    /// </summary>
    public sealed class LobbyPump : MonoBehaviour
    {
        /// <summary>
        /// Runs once per rendered frame while this component is enabled, so the lobby only advances
        /// while a pump exists.
        /// </summary>
        private void Update() { LobbySession.Tick(); }
        private void OnDestroy() { LobbySession.PumpGone(this); }
        private void OnApplicationQuit() { LobbySession.Leave(); }
    }
}
