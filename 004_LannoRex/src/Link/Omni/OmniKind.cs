/*
 * Kinds of Omni message. Unknown is the zero default.
 */
using LannoRex.Connectors.Direct;

namespace LannoRex.Link.Omni;

public enum OmniKind
{
    Unknown,
    Sensor,
    Ball,
    HeartbeatAck,
    QueryResponse,
    Club,
    Battery,
    Clock,
    Disconnect,
}
