using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>
    /// One answer from the cloud: what it refused to do and why it said so.
    /// </summary>
    public readonly struct CloudResult
    {
        /// <summary>
        /// Private, so every instance comes from Succeeded or one of the Failed overloads, and Ok
        /// is false on every failure.
        /// </summary>
        CloudResult(bool ok, string message, string code, PlanTier? requiredTier)
        {
            Ok = ok;
            Message = message;
            Code = code;
            RequiredTier = requiredTier;
        }

        public bool Ok { get; }
        public string Message { get; }
        public string Code { get; }

        /// <summary>
        /// The tier that would allow the action, when the refusal is about the plan.
        /// </summary>
        public PlanTier? RequiredTier { get; }

        public bool NeedsPlan => Code == "plan_required";

        public static CloudResult Succeeded()
        {
            return new CloudResult(true, string.Empty, string.Empty, null);
        }

        public static CloudResult Failed(string message, string code = "server_error")
        {
            return new CloudResult(false, message, code, null);
        }

        public static CloudResult Failed(CloudResponse response)
        {
            // Stays null unless the server's error names a tier, so RequiredTier is set only on
            // refusals that carry one.
            PlanTier? required = null;
            if (response?.Error != null && !string.IsNullOrEmpty(response.Error.requiredTier))
                required = PlanRules.Parse(response.Error.requiredTier);
            // A null response still yields a failure, with the unreachable message and the
            // "server_error" code.
            return new CloudResult(false,
                response?.Message ?? CloudResponse.UnreachableMessage,
                response?.Error?.code ?? "server_error",
                required);
        }
    }
}
