using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors
{
    /// <summary>
    /// JSON replies sent back to a launch monitor after a shot.
    /// Pure: serialises to a single text line; no sockets, no logging.
    /// </summary>
    public static class OpenConnectResponses
    {
        /// <summary>OpenConnect <c>Code</c> for a shot (and most other) responses.</summary>
        public const int CodeSuccess = 200;

        /// <summary>OpenConnect <c>Code</c> for <c>GetPlayerInformation</c>.</summary>
        public const int CodePlayerInfo = 201;

        /// <summary>OpenConnect <c>Code</c> for rejected / adapter-generated failures.</summary>
        public const int CodeFailure = 501;

        /// <summary>Convenience <c>Message</c> for a shot the simulator will act on (goes in a <see cref="Success"/> response).</summary>
        public const string ShotReceivedMessage = "Shot received successfully";

        /// <summary>OpenConnect <c>Message</c> on a successful <see cref="PlayerInfo"/> response.</summary>
        public const string PlayerInfoMessage = "GSPro Player Information";

        /// <summary>OpenConnect <c>Handed</c> value for a right-handed player.</summary>
        public const string HandedRight = "RH";

        /// <summary>OpenConnect <c>Handed</c> value for a left-handed player.</summary>
        public const string HandedLeft = "LH";

        /// <summary>OpenConnect <c>Club</c> value for a driver.</summary>
        public const string ClubDriver = "DR";

        /// <summary>OpenConnect <c>Club</c> value for a putter.</summary>
        public const string ClubPutter = "PT";

        /// <summary>
        /// <c>{"Code":200,"Message":"..."}</c> — what a launch monitor expects when the shot
        /// was accepted.
        /// </summary>
        public static string Success(string message = ShotReceivedMessage)
        {
            return new JObject
            {
                ["Code"] = CodeSuccess,
                ["Message"] = message,
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// <c>{"Code":501,"Message":"..."}</c> — sent when the shot could not be acted on.
        /// </summary>
        public static string Failure(string message, int code = CodeFailure)
        {
            return new JObject
            {
                ["Code"] = code,
                ["Message"] = message ?? "Failure occurred",
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// <c>GetPlayerInformation</c> reply: <c>{"Code":201,"Message":"GSPro Player Information","Player":{"Handed":"RH","Club":"DR","DistanceToTarget":176.7}}</c>.
        /// <paramref name="handed"/> and <paramref name="club"/> default to right-handed and
        /// driver when the caller does not know.
        /// </summary>
        public static string PlayerInfo(string handed, string club, double? distanceToTarget = null)
        {
            var player = new JObject
            {
                ["Handed"] = string.IsNullOrEmpty(handed) ? HandedRight : handed,
                ["Club"] = string.IsNullOrEmpty(club) ? ClubDriver : club,
            };
            if (distanceToTarget.HasValue)
            {
                // Rounded to one decimal, so 176.74 is sent as 176.7.
                player["DistanceToTarget"] = System.Math.Round(distanceToTarget.Value, 1);
            }

            return new JObject
            {
                ["Code"] = CodePlayerInfo,
                ["Message"] = PlayerInfoMessage,
                ["Player"] = player,
            }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
