namespace LannoRex.Core;

/// <summary>
/// How a penalty area is marked under Rules 17/18: a water hazard is yellow, a lateral
/// one red.
/// </summary>
public enum PenaltyAreaMarking
{
    /// <summary>Lateral — red.</summary>
    Red,

    /// <summary>Standard — yellow.</summary>
    Yellow,

    /// <summary>No penalty area.</summary>
    None,
}

/// <summary>Display names for pin choices and placements.</summary>
public static class PinChoices
{
    public static string Name(PinChoice choice)
    {
        switch (choice)
        {
            case PinChoice.Daily:
            {
                return "DAILY";
            }

            case PinChoice.Easy:
            {
                return "EASY";
            }

            case PinChoice.Medium:
            {
                return "MEDIUM";
            }

            case PinChoice.Hard:
            {
                return "HARD";
            }

            default:
            {
                return "USUAL";
            }
        }
    }

    public static string Where(PinPlace place)
    {
        switch (place)
        {
            case PinPlace.Front:
            {
                return "Front";
            }

            case PinPlace.Middle:
            {
                return "Middle";
            }

            case PinPlace.Back:
            {
                return "Back";
            }

            case PinPlace.Left:
            {
                return "Left";
            }

            case PinPlace.Right:
            {
                return "Right";
            }

            default:
            {
                return "Usual";
            }
        }
    }
}
