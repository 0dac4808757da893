/*
 * R10 device states and event kinds. Standby and Unknown are the zero defaults of their enums.
 */
namespace LannoRex.Link.R10;

/// What the device is doing.
public enum R10State
{
    Standby,
    InterferenceTest,
    Waiting,
    Recording,
    Processing,
    Error,
}

public enum R10EventKind
{
    Unknown,
    SubscribeResponse,
    WakeUpResponse,
    StateChange,
    Shot,
    Error,
    ShotConfigResponse,
    StatusResponse,
    Other,
}
