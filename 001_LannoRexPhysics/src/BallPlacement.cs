using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Where a ball is allowed to be placed: not in or beside water, in bounds, clear of
    /// tree trunks and of the cup.
    /// </summary>
    public static class BallPlacement
    {
        /// <summary>How close to a water edge the ball may rest, in meters.</summary>
        public const double WaterClearance = 0.3;

        /// <summary>How far the engine will move a ball to honour a request, in meters.</summary>
        public const double Reach = 60.0;

        /// <summary>How close the ball may end up to the cup, in meters.</summary>
        public const double CupClearance = 0.3;

        /// <summary>Whether a ball may rest at a spot: dry ground with no water close by, in
        /// bounds and away from any trunk.</summary>
        public static bool Allowed(DropGround ground, double x, double z)
        {
            // Water right at the spot is refused before the ring checks around it.
            if (ground == null || ground.SurfaceAt(x, z) == SurfaceType.Water) return false;
            return DryRound(ground, x, z) && ground.InBounds(x, z) && !ground.NearTrunk(x, z);
        }

        /// <summary>The allowed spot nearest the one wanted, searched in widening rings out to
        /// <see cref="Reach"/>, or null where there is none.</summary>
        public static Vec3? Nearest(DropGround ground, Vec3 wanted, Vec3? cup = null)
        {
            if (ground == null) return null;
            // The wanted spot itself is returned when allowed, before any ring is searched.
            if (ClearOfCup(cup, wanted.X, wanted.Z) && Allowed(ground, wanted.X, wanted.Z))
                return ground.OnGround(wanted.X, wanted.Z);

            double radius = 0;
            while (true)
            {
                // The step is chosen from the ring just searched, so rings run every 0.5 m to 10
                // m, then 1 m to 30 m, then 2 m to 60 m.
                double step = StepAt(radius);
                radius += step;
                // The small tolerance keeps the 60 m ring from being skipped by rounding when the
                // radii are summed.
                if (radius > Reach + 1e-9) return null;

                // Points are spaced about one step apart around the ring, with at least eight; a
                // 10 m ring at a 1 m step has 63.
                int count = Math.Max(8, (int)Math.Ceiling(2.0 * Math.PI * radius / step));
                for (int i = 0; i < count; i++)
                {
                    // Angle zero points along +Z and turns toward +X, so ties go to the first
                    // point found in that order.
                    double angle = 2.0 * Math.PI * i / count;
                    double x = wanted.X + Math.Sin(angle) * radius;
                    double z = wanted.Z + Math.Cos(angle) * radius;
                    if (ClearOfCup(cup, x, z) && Allowed(ground, x, z))
                        return ground.OnGround(x, z);
                }
            }
        }

        static bool ClearOfCup(Vec3? cup, double x, double z)
        {
            if (!cup.HasValue) return true;
            double dx = x - cup.Value.X, dz = z - cup.Value.Z;
            // A spot exactly at the clearance distance counts as clear.
            return dx * dx + dz * dz >= CupClearance * CupClearance;
        }

        /// <summary>The search's ring spacing: finer close to the wanted spot.</summary>
        static double StepAt(double radius)
        {
            if (radius < 10.0) return 0.5;
            if (radius < 30.0) return 1.0;
            return 2.0;
        }

        /// <summary>No water on two rings around the spot, out to <see cref="WaterClearance"/>.</summary>
        static bool DryRound(DropGround ground, double x, double z)
        {
            // Rings at 0.15 m and 0.3 m, twelve points each, 30 degrees apart; water narrower than
            // the gaps between points can pass unseen.
            for (int ring = 1; ring <= 2; ring++)
            {
                double r = 0.15 * ring;
                for (int i = 0; i < 12; i++)
                {
                    double angle = 2.0 * Math.PI * i / 12.0;
                    if (ground.SurfaceAt(x + Math.Sin(angle) * r, z + Math.Cos(angle) * r) == SurfaceType.Water)
                        return false;
                }
            }
            return true;
        }
    }

    /// <summary>One choice put to the player: where the dropped ball would come to rest,
    /// what it would cost, the lie it carries, and whether a drop is what produces it.</summary>
    public readonly struct DropOption
    {
        public DropOption(DropKind kind, Vec3 spot, int penalty, SurfaceType lie, bool teedUp = false)
        {
            Kind = kind;
            Spot = spot;
            Penalty = penalty;
            Lie = lie;
            TeedUp = teedUp;
        }

        public DropKind Kind { get; }
        public Vec3 Spot { get; }
        public int Penalty { get; }
        public SurfaceType Lie { get; }

        /// <summary>True where the choice puts the ball back on a tee.</summary>
        public bool TeedUp { get; }

        /// <summary>Whether the ball is dropped: anything but played as it lies or teed
        /// up.</summary>
        public bool Dropped => Kind != DropKind.AsItLies && !TeedUp;
    }

    /// <summary>Relief put to the player as a choice: the options the player may take, the
    /// one selected by default, and how many extra strokes the relief costs.</summary>
    public sealed class ReliefOffer
    {
        /// <summary>What the player is taking relief from.</summary>
        public ReliefSituation Situation { get; }

        /// <summary>Which penalty marking put the ball here, where one did.</summary>
        public PenaltyAreaMarking Marking { get; }

        /// <summary>Where the ball is.</summary>
        public Vec3 Ball { get; }

        /// <summary>Where the relief is judged from.</summary>
        public Vec3 Reference { get; }

        /// <summary>The options, in the order they are shown. Never empty.</summary>
        public IReadOnlyList<DropOption> Options { get; }

        /// <summary>The option selected by default, by index into <see cref="Options"/>.</summary>
        public int DefaultIndex { get; }

        /// <summary>The selected option.</summary>
        public DropOption Default => Options[DefaultIndex];

        /// <summary>How many extra strokes the player is charged for taking relief: one for a
        /// penalty area or out of bounds, otherwise none.</summary>
        public int PenaltyCounted =>
            Situation == ReliefSituation.PenaltyArea || Situation == ReliefSituation.OutOfBounds ? 1 : 0;

        public ReliefOffer(
            ReliefSituation situation,
            PenaltyAreaMarking marking,
            Vec3 ball,
            Vec3 reference,
            IList<DropOption> options,
            int defaultIndex)
        {
            // An empty offer has no default to select, so it is refused.
            if (options == null || options.Count == 0)
                throw new System.ArgumentException("An offer has at least one choice.", nameof(options));
            Situation = situation;
            Marking = marking;
            Ball = ball;
            Reference = reference;
            // The options are copied, so later changes to the caller's list do not reach the
            // offer.
            var sized = new DropOption[options.Count];
            options.CopyTo(sized, 0);
            Options = sized;
            // An out-of-range default index is clamped to the first or last option.
            DefaultIndex = Math.Max(0, Math.Min(sized.Length - 1, defaultIndex));
        }

        /// <summary>The index of the first option of the given kind, or -1.</summary>
        public int IndexOf(DropKind kind)
        {
            for (int i = 0; i < Options.Count; i++) if (Options[i].Kind == kind) return i;
            return -1;
        }
    }

    /// <summary>
    /// The ground the engine's drops are judged against: its surface and height, the
    /// course's bounds and its trees.
    /// </summary>
    public sealed class DropGround
    {
        readonly Func<double, double, SurfaceType> _surfaceAt;
        readonly Func<double, double, double> _heightAt;
        readonly Func<double, double, bool> _inBounds;
        readonly TreeField _trees;

        public DropGround(IGround ground, Func<double, double, bool> inBounds = null,
                          TreeField trees = null)
        {
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            // Heightfield ground is read directly; anything else is read through its
            // sample.
            if (ground is HeightfieldGround h)
            {
                // Read directly, so a surface lookup does not also compute the height and normal.
                _surfaceAt = h.SurfaceAt;
                _heightAt = h.HeightAt;
            }
            else
            {
                // Each call samples the ground in full; a height and surface at the same spot
                // sample it twice.
                _surfaceAt = (x, z) => ground.Sample(x, z).Surface;
                _heightAt = (x, z) => ground.Sample(x, z).Height;
            }
            _inBounds = inBounds;
            _trees = trees;
        }

        public SurfaceType SurfaceAt(double x, double z) => _surfaceAt(x, z);
        public double HeightAt(double x, double z) => _heightAt(x, z);
        /// <summary>
        /// With no bounds test given, every spot is in bounds.
        /// </summary>
        public bool InBounds(double x, double z) => _inBounds == null || _inBounds(x, z);

        /// <summary>Within 0.35 m of a trunk.</summary>
        public bool NearTrunk(double x, double z) => _trees != null && _trees.NearTrunk(x, z, 0.35);

        /// <summary>Under a tree's crown.</summary>
        public bool UnderCrown(double x, double z) => _trees != null && _trees.UnderCrown(x, z);

        /// <summary>The point on the ground at a spot.</summary>
        public Vec3 OnGround(double x, double z) => new Vec3(x, HeightAt(x, z), z);
    }
}
