using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The tee sheet's choice of holes before a round: the kinds the course offers (the whole
    /// course, either nine, one hole), the one picked, and the hole a one-hole run would play,
    /// which the arrows step.
    /// </summary>
    public sealed class HolesChoice
    {
        int _oneHole;

        /// <param name="oneHole">The hole a one-hole run starts on; -1 takes the span's own, or the first.</param>
        public HolesChoice(int courseHoles, RoundHoles holes, int oneHole = -1)
        {
            CourseHoles = courseHoles;
            Kinds = RoundHoles.KindsFor(courseHoles);
            Set(holes);
            if (oneHole >= 0) _oneHole = Clamp(oneHole);
        }

        public int CourseHoles { get; }

        /// <summary>The kinds of span the course offers, in menu order.</summary>
        public IReadOnlyList<RoundHolesKind> Kinds { get; }

        /// <summary>Whether there is anything to choose: more than one kind on offer.</summary>
        public bool Offered => Kinds.Count > 1;

        public RoundHolesKind Kind => Holes.Kind;

        /// <summary>The span chosen.</summary>
        public RoundHoles Holes { get; private set; }

        /// <summary>The span a one-hole run would play now.</summary>
        public RoundHoles OneHoleHoles => RoundHoles.One(_oneHole, CourseHoles);

        /// <summary>Brings the choice into line with a span set from elsewhere.</summary>
        public void Set(RoundHoles holes)
        {
            Holes = holes.On(CourseHoles);
            if (Holes.Kind == RoundHolesKind.One) _oneHole = Holes.First;
        }

        /// <summary>Picks a kind; false for a kind the course does not offer.</summary>
        public bool Choose(RoundHolesKind kind)
        {
            if (!RoundHoles.Offers(kind, CourseHoles)) return false;
            Holes = RoundHoles.Of(kind, _oneHole, CourseHoles);
            return true;
        }

        /// <summary>Moves the one-hole run by this many holes and picks it; false past either end.</summary>
        public bool Step(int by)
        {
            int hole = _oneHole + by;
            if (!RoundHoles.Offers(RoundHolesKind.One, CourseHoles) || hole < 0 || hole >= CourseHoles) return false;
            _oneHole = hole;
            return Choose(RoundHolesKind.One);
        }

        int Clamp(int hole) => System.Math.Max(0, System.Math.Min(CourseHoles - 1, hole));
    }
}
