using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
   /// <summary>Themed venues drawn at one of the range's target greens for
   /// the skills games that have one. While a venue is shown, the range
   /// samples the venue's own ground instead of its plain ground.</summary>
   public sealed class RangeVenues
   {
      private readonly DrivingRange _range;
      private VenueKit _kit;
      private GameObject _root;
      private SkillsGameKind _kind;
      private Vector3 _center;
      /// <summary>Applies what the venue's look decides to the range.</summary>
      private readonly VenuePresentation _presentation = new VenuePresentation();
      private int _target = -1;

      public RangeVenues(DrivingRange range) { _range = range; }

      /// <summary>Kinds that draw a place of their own at a named table.
      /// Others play on that table's ordinary green.</summary>
      public static bool HasVenue(SkillsGameKind kind) =>
         kind == SkillsGameKind.SkeeBall ||
         kind == SkillsGameKind.Darts ||
         kind == SkillsGameKind.BlockBlast ||
         kind == SkillsGameKind.Battleship;

      public GameObject Root => _root;

      /// <summary>Builds (or keeps) the place for a kind at a table; hides it
      /// for any other kind or a table that does not exist.</summary>
      public void Show(SkillsGameKind kind, int rangeTarget, params Transform[] keep)
      {
         if (_range == null || !HasVenue(kind) || rangeTarget < 0 ||
             rangeTarget >= _range.TargetGreens.Count) { Hide(); return; }
         var green = _range.TargetGreens[rangeTarget];
         // Reuses the venue already shown when kind and table match and the green centre has moved
         // less than 0.01 (0.0001 is that distance squared), so repeated calls do not rebuild the
         // scenery.
         if (_root != null && _kind == kind && _target == rangeTarget &&
             (_center - green.center).sqrMagnitude < 0.0001f) return;
         // Clears the previous venue's ground, presentation and kit before anything new is built,
         // so two venues never share the range.
         Hide();
         _kind = kind; _target = rangeTarget; _center = green.center;
         // Without a tee, the venue faces from a point 50 units along -Z of the green centre.
         var facing = _range.Tee != null ? _range.Tee.position : green.center - Vector3.forward * 50f;
         // A green with no positive radius is treated as one of radius 9.
         var radius = green.radius > 0f ? green.radius : 9f;
         // The pier stands on a flat ground at the range's height under the tee.
         IGround anchor;
         if (kind != SkillsGameKind.SkeeBall)
            anchor = _range.RangeGround;
         else
         {
            // Samples the range ground under the tee, so the pier's flat ground sits at that
            // height.
            var pier = _range.RangeGround.Sample(facing.x, facing.z);
            anchor = new FlatGround(SurfaceType.Fairway, pier.Height);
         }
         var site = new VenueSite(facing, green.center, radius, _range.TargetGreens, anchor);
         VenueGround ground;
         _kit = new VenueKit();
         _root = new GameObject("Venue " + kind);
         _root.transform.SetParent(_range.transform, false);
         _root.transform.SetPositionAndRotation(facing, site.Facing);
         _root.transform.localScale = Vector3.one;
         VenueLook look;
         switch (kind)
         {
            case SkillsGameKind.SkeeBall: look = VenueScenes.Pier(_kit, _root.transform, site, anchor, out ground); break;
            case SkillsGameKind.Darts: look = VenueScenes.PubGarden(_kit, _root.transform, site, _range.RangeGround, out ground); break;
            case SkillsGameKind.Battleship: look = VenueScenes.Sea(_kit, _root.transform, site, _range.RangeGround, out ground); break;
            default: look = VenueScenes.Fairground(_kit, _root.transform, site, _range.RangeGround, out ground); break;
         }
         // The range samples this ground from now on; Hide resets it to null, which brings back
         // the plain ground.
         _range.SetVenueGround(ground);
         _presentation.Show(_range, _root.transform, look, keep);
      }

      public void Hide()
      {
         _presentation.Hide();
         _range?.SetVenueGround(null);
         if (_root != null) VenueKit.Gone(_root);
         // Setting _target to -1 means no table matches it, so the next Show always builds again.
         _root = null; _kit?.Dispose(); _kit = null; _target = -1;
      }

      public void Dispose() => Hide();
   }

   /// <summary>A venue's ground over the range's ground: tilted boards,
   /// leaning boards and ramped lanes first, then round and strip patches of
   /// lie, then optionally one surface everywhere else, flat at a level when
   /// one was given.</summary>
   public sealed class VenueGround : IGround
   {
      private readonly IGround _range;
      private readonly SurfaceType? _everywhere;
      private readonly double? _level;
      private readonly List<Patch> _patches = new List<Patch>();
      private readonly List<Lane> _lanes = new List<Lane>();
      private readonly List<Board> _boards = new List<Board>();
      /// <summary>
      /// A level only counts when there is an everywhere surface; without one it is dropped and the
      /// plain ground shows through.
      /// </summary>
      public VenueGround(IGround range, SurfaceType? everywhere, double? level = null) { _range = range; _everywhere = everywhere; _level = everywhere.HasValue ? level : null; }

      /// <summary>A round bed of lie.</summary>
      public VenueGround Disc(double x, double z, double radius, SurfaceType surface)
      { _patches.Add(new Patch(x, z, radius, 0.0, 0.0, 0.0, surface)); return this; }

      /// <summary>A strip of lie between two points: the full length and the
      /// given half width.</summary>
      public VenueGround Strip(double x0, double z0, double x1, double z1, double halfWidth, SurfaceType surface)
      {
         var dx = x1 - x0; var dz = z1 - z0; var length = System.Math.Sqrt(dx * dx + dz * dz);
         // A strip shorter than 1e-6 becomes a disc of the half width around its first point.
         if (length < 1e-6) return Disc(x0, z0, halfWidth, surface);
         // Radius holds the half width and HalfLength holds half the length; the direction is unit
         // length.
         _patches.Add(new Patch((x0 + x1) * 0.5, (z0 + z1) * 0.5, halfWidth, length * 0.5, dx / length, dz / length, surface));
         return this;
      }

      /// <summary>A lane from one point to another that rises along its
      /// length by <see cref="LaneRise"/>, across its own width only.</summary>
      public VenueGround SkeeLane(double x0, double z0, double x1, double z1, double halfWidth)
      {
         var dx = x1 - x0; var dz = z1 - z0; var length = System.Math.Sqrt(dx * dx + dz * dz);
         // A lane shorter than 1e-6 is ignored, because its direction would divide by zero.
         if (length > 1e-6) _lanes.Add(new Lane(x0, z0, dx / length, dz / length, length, halfWidth));
         return this;
      }

      /// <summary>The lane's own ground: the range's height plus the lane's
      /// rise at that distance along it.</summary>
      double LaneHeight(in Lane lane, double along)
         => _range.Sample(lane.X0 + lane.DirX * along, lane.Z0 + lane.DirZ * along).Height +
            LaneRise(along, lane.Length);

      public GroundSample Sample(double x, double z)
      {
         // Order of precedence: skee boards, then leaning boards, then lanes, then patches, then
         // the everywhere surface. The first one that contains the point decides the sample.
         foreach (var b in _boards)
         {
            var ox = x - b.X; var oz = z - b.Z;
            if (ox * ox + oz * oz > b.Radius * b.Radius) continue;
            var along = ox * b.DirX + oz * b.DirZ;
            // tan 15° is about 0.268. The normal leans against the board's direction, so the board
            // rises along it.
            var tan = System.Math.Tan(15.0 * System.Math.PI / 180.0);
            var normal = new Vec3(-b.DirX * tan, 1.0, -b.DirZ * tan).Normalized;
            return new GroundSample(_range.Sample(b.X, b.Z).Height + SkeeBoardLayout.BoardRise(along), normal, SurfaceType.CartPath);
         }
         foreach (var b in _leaning)
         {
            // A leaning board is one plane from the range's height at its
            // heel end, tilted by LeanDegrees along its direction.
            var ox = x - b.X; var oz = z - b.Z;
            if (ox * ox + oz * oz > b.Radius * b.Radius) continue;
            var along = ox * b.DirX + oz * b.DirZ;
            var angle = System.Math.Tan(LeanDegrees * System.Math.PI / 180.0);
            var normal = new Vec3(-b.DirX * angle, 1.0, -b.DirZ * angle).Normalized;
            // The heel is the point one radius behind the centre. LeanRise at along = -radius
            // gives exactly LeanFrontLift above the heel.
            var heel = _range.Sample(b.X - b.DirX * b.Radius, b.Z - b.DirZ * b.Radius);
            return new GroundSample(heel.Height + LeanRise(along, b.Radius), normal, SurfaceType.CartPath);
         }
         var ground = _range.Sample(x, z);
         foreach (var l in _lanes)
         {
            l.Local(x, z, out var along, out var across);
            if (along < 0.0 || along > l.Length || System.Math.Abs(across) > l.HalfWidth) continue;
            // Slope by central difference over ±0.02, clamped at the lane's ends, so the normal
            // matches LaneHeight even on the curved lip.
            const double step = 0.02;
            var a0 = System.Math.Max(0.0, along - step);
            var a1 = System.Math.Min(l.Length, along + step);
            var slope = (LaneHeight(l, a1) - LaneHeight(l, a0)) / System.Math.Max(a1 - a0, 1e-6);
            var normal = new Vec3(-l.DirX * slope, 1.0, -l.DirZ * slope).Normalized;
            return new GroundSample(LaneHeight(l, along), normal, SurfaceType.CartPath);
         }
         // Walks backwards so a patch added later wins over an earlier one that overlaps it. A
         // patch changes only the lie, never the height or normal.
         for (var i = _patches.Count - 1; i >= 0; i--)
            if (_patches[i].Contains(x, z)) return new GroundSample(ground.Height, ground.Normal, _patches[i].Surface);
         if (!_everywhere.HasValue) return ground;
         // Where a level was declared, the place is that flat plane.
         if (_level.HasValue) return new GroundSample(_level.Value, Vec3.Up, _everywhere.Value);
         return new GroundSample(ground.Height, ground.Normal, _everywhere.Value);
      }

      /// <summary>
      /// The height a lane reaches at the end of its run, before the lip. At 0.0 the run stays
      /// flat.
      /// </summary>
      private const double SlopeRise = 0.0;

      private readonly struct Patch
      {
         public readonly double X, Z, Radius, HalfLength, DirX, DirZ;
         public readonly SurfaceType Surface;
         public Patch(double x, double z, double radius, double halfLength, double dirX, double dirZ, SurfaceType surface)
         { X = x; Z = z; Radius = radius; HalfLength = halfLength; DirX = dirX; DirZ = dirZ; Surface = surface; }
         public bool Contains(double x, double z)
         {
            var ox = x - X; var oz = z - Z;
            // A zero HalfLength marks a disc, where Radius is a true radius. Otherwise Radius is
            // the strip's half width.
            if (HalfLength <= 0.0) return ox * ox + oz * oz <= Radius * Radius;
            var along = ox * DirX + oz * DirZ;
            var across = -ox * DirZ + oz * DirX;
            return System.Math.Abs(along) <= HalfLength && System.Math.Abs(across) <= Radius;
         }
      }
      private readonly struct Lane
      {
         public readonly double X0, Z0, DirX, DirZ, Length, HalfWidth;
         public Lane(double x0, double z0, double dirX, double dirZ, double length, double halfWidth)
         { X0 = x0; Z0 = z0; DirX = dirX; DirZ = dirZ; Length = length; HalfWidth = halfWidth; }
         public void Local(double x, double z, out double along, out double across)
         {
            var ox = x - X0; var oz = z - Z0;
            along = ox * DirX + oz * DirZ;
            across = -ox * DirZ + oz * DirX;
         }
      }

      /// <summary>One board: its centre, its unit direction and its radius.</summary>
      private readonly struct Board
      {
         public readonly double X, Z, DirX, DirZ, Radius;
         public Board(double x, double z, double dirX, double dirZ, double radius)
         { X = x; Z = z; DirX = dirX; DirZ = dirZ; Radius = radius; }
      }

      private readonly List<Board> _leaning = new List<Board>();
      public const double LeanDegrees = 22.0;
      public const double LeanFrontLift = 0.12;
      public const double HumpLength = 0.9;
      public const double LipHeight = 0.36;

      /// <summary>The height of a leaning board above its heel, in its own
      /// frame: the front lift plus the tilt over the distance from the heel.</summary>
      public static double LeanRise(double along, double radius)
         => LeanFrontLift + (along + radius) * System.Math.Tan(LeanDegrees * System.Math.PI / 180.0);

      /// <summary>A board tilted by LeanDegrees along its direction.</summary>
      public VenueGround LeaningBoard(double x, double z, double dirX, double dirZ, double radius)
      {
         var length = System.Math.Sqrt(dirX * dirX + dirZ * dirZ);
         // A zero direction is ignored; any other direction is normalised, so its length does not
         // matter.
         if (length > 1e-9) _leaning.Add(new Board(x, z, dirX / length, dirZ / length, radius));
         return this;
      }

      /// <summary>A tilted board whose height follows the skee board layout.</summary>
      public VenueGround SkeeBoard(double x, double z, double dirX, double dirZ,
                                   double radius)
      {
         var length = System.Math.Sqrt(dirX * dirX + dirZ * dirZ);
         if (length > 1e-9)
         {
            // The board's radius grows by the riser's depth and a tolerance.
            _boards.Add(new Board(x, z, dirX / length, dirZ / length, radius +
               0.025 + 0.005));
         }
         return this;
      }

      public static double LaneRise(double along, double length)
      {
         // Any point before the lane's start has no rise.
         if (along <= 0.0) return 0.0;      // the flat approach
         // The run covers the lane up to HumpLength before its end. A lane shorter than HumpLength
         // has no run, and the lip starts at 0.
         var spring = System.Math.Max(0.0, length - HumpLength);
         var run = SlopeRise * System.Math.Min(along, spring) / System.Math.Max(spring, 1e-6);
         if (along <= spring) return run;
         // Then the take-off lip, easing up to HumpLength's end.
         var t = System.Math.Min(1.0, (along - spring) / HumpLength);
         return SlopeRise + LipHeight * t * t;
      }
   }
}
