using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>A block board standing in the world as an obstacle field. The board's own
/// coordinates are placed at an origin and turned to a facing, so a flight can strike its
/// blocks.</summary>
public sealed class BlockBlastField : IObstacleField
{
    public BlockBlastRules Board { get; }
    public int Player { get; }
    public Vec3 Origin { get; }
    public Vec3 Forward { get; }
    public Vec3 Right { get; }
    private IReadOnlyList<int> AimPieces => Board.Layout.AimPieces;

    /// <summary>The world point at the centre of the selected aim piece.</summary>
    public Vec3 AimPoint => Origin + Right * Board.PieceCenter(AimPieces[AimSection]).X
        + Forward * Board.PieceCenter(AimPieces[AimSection]).Z;

    /// <summary>Selects the aim piece. An index out of range is ignored.</summary>
    public void SelectAim(int section)
    { if (section >= 0 && section < AimPieces.Count) AimSection = section; }

    /// <summary>
    /// Starts on the third aim piece; SelectAim only ever moves it to an index inside the list.
    /// </summary>
    public int AimSection { get; private set; } = 2;

    public BlockBlastField(BlockBlastRules board, int player, Vec3 origin, Vec3 forward)
    { Board = board; Player = player; Origin = origin; Forward = forward.Horizontal.Normalized; Right = new Vec3(Forward.Z, 0, -Forward.X); }

    /// <summary>A world point in the board's own frame: across, up and forward from the origin,
    /// raised by the height of the board's table.</summary>
    private Vec3 Local(Vec3 world)
    { Vec3 v = world + Vec3.Up * 0.35 - Origin; return new Vec3(Vec3.Dot(v, Right), v.Y, Vec3.Dot(v, Forward)); }

    public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact)
    {
        contact = default;
        double t = 0; Vec3 normal = default;
        // The segment is tested in board coordinates, and t is the fraction along the segment
        // where the first block is met.
        int hit = Board.FirstHit(Player, Local(previousPosition), Local(state.Position), out t, out normal);
        if (hit < 0) return false;
        // The board-frame normal is turned back into the world through the same basis that Local
        // uses.
        Vec3 worldNormal = Right * normal.X + Vec3.Up * normal.Y + Forward * normal.Z;
        double speed = state.Velocity.Magnitude;
        // A ball not moving into the block is left as it is and counts as no contact.
        if (!SolidBounce.Apply(ref state, worldNormal, 0.42, 0.28)) return false;
        // The ball is placed at the contact point and nudged 2 mm out along the normal, so the
        // next segment does not start inside the block.
        state.Position = Vec3.Lerp(previousPosition, state.Position, t) + worldNormal * 0.002;
        contact = new ObstacleContact(ObstacleKind.Solid, hit, state.Position, speed, false, false);
        return true;
    }

    /// <summary>Which block, if any, stands at a world position; negative when none does.</summary>
    public int HitAt(Vec3 world)
    {
        Vec3 v = Local(world);
        double t = 0; Vec3 normal = default;
        // Probe through the point along each axis in turn.
        int hit = Board.FirstHit(Player, v + Vec3.Forward * 0.01, v - Vec3.Forward * 0.01, out t, out normal);
        if (hit >= 0) return hit;
        hit = Board.FirstHit(Player, v + Vec3.Up * 0.01, v - Vec3.Up * 0.01, out t, out normal);
        return hit >= 0 ? hit : Board.FirstHit(Player, v + Vec3.Right * 0.01, v - Vec3.Right * 0.01, out t, out normal);
    }

    /// <summary>A surface set for the block board. Every surface but water is made hard, rigid
    /// and lively, with the same friction and rolling resistance. Water keeps its own.</summary>
    public static SurfaceSet ArcadeSurfaces()
    {
        var set = new SurfaceSet();
        // SurfaceSet.Get returns a reference type here, so setting its fields changes the set
        // itself.
        foreach (SurfaceType surface in System.Enum.GetValues(typeof(SurfaceType)))
        {
            if (surface == SurfaceType.Water) continue;
            SurfaceProperties p = set.Get(surface);
            p.restitution = 0.58; p.rigid = true; p.softness = 0; p.friction = 0.28; p.rollingResistance = 0.18;
        }
        return set;
    }
}
