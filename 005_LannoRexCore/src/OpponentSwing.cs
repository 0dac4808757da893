using System;

namespace LannoRex.Core
{
    /// <summary>
    /// What the computer makes of a swing: the nominal strike of a club, with the computer's
    /// sloppiness laid over it. Ball and club delivery are derived together.
    /// </summary>
    public static class OpponentSwing
    {
        /// <summary>The source a computer's shot is recorded as.</summary>
        public const string SourceName = "Computer";

        /// <summary>Fractional change of carry per fractional change of ball speed.</summary>
        public const double CarryPerBallSpeed = 1.35;

        /// <summary>
        /// One degree of launch error per unit of the Gaussian draw, before any mishit.
        /// </summary>
        const double LaunchSigmaDeg = 1.0;
        /// <summary>
        /// Spin error as a fraction of nominal spin: a draw of 1 moves 3000 rpm by 210 rpm.
        /// </summary>
        const double SpinSigmaFraction = 0.07;

        /// <summary>The flawless strike of a club: its nominal speed, launch and spin, scaled by skill and power.</summary>
        public static BallLaunch Nominal(Club club, OpponentSkill skill, double power = 1.0)
        {
            if (club == null) throw new ArgumentNullException(nameof(club));
            if (skill == null) throw new ArgumentNullException(nameof(skill));
            // A putter has no carry model here; putts go through Putt, which takes a pace instead
            // of a club.
            if (club.IsPutter)
                throw new ArgumentException("The putter rolls the ball: see Putt.", nameof(club));
            // A factor below 1 is the shortfall of a slower swing; LaunchFor turns that shortfall
            // into extra launch and changed spin.
            double speedFactor = skill.SpeedFactor(club);
            LaunchFor(club, speedFactor, out double launchDeg, out double spinRpm);
            // Down from a flush strike the launch and spin follow the shaft, as the player's do.
            power = Math.Max(0.05, Math.Min(1.1, power));
            // Spin keeps 30% at zero power and all of it at full: at power 0.5 it is 0.65 of the
            // club's spin.
            return BallLaunch.FromLaunchMonitorUnits(
                club.BallSpeedMph * speedFactor * power,
                launchDeg,
                0,
                spinRpm * (0.3 + 0.7 * power), 0);
        }

        static void LaunchFor(Club club, double speedFactor, out double launchDeg, out double spinRpm)
        {
            // Slack is zero at or above full speed, so a faster player launches no lower than the
            // club's own numbers.
            double slack = 1 - Math.Min(1, speedFactor);
            switch (club.Category)
            {
                case ClubCategory.Driver:
                    // A driver at speed factor 0.9 gets slack 0.1: 0.825 degrees more launch and
                    // 10.7% more spin.
                    launchDeg = club.LaunchAngleDeg + 8.25 * slack;
                    spinRpm = club.SpinRpm * (1 + 1.07 * slack);
                    break;
                case ClubCategory.Wood:
                case ClubCategory.Hybrid:
                    launchDeg = club.LaunchAngleDeg + 10.0 * slack;
                    spinRpm = club.SpinRpm * (1 + 0.5 * slack);
                    break;
                default:                                                    // irons and wedges
                    launchDeg = club.LaunchAngleDeg + 4.0 * slack;
                    // Irons and wedges lose spin with slack, unlike drivers and woods, which gain
                    // it.
                    spinRpm = club.SpinRpm * (1 - 0.25 * slack);
                    break;
            }
        }

        /// <summary>
        /// The spin loft of a club's strike: the loft plus a little for drivers and woods, a share of
        /// the loft plus a constant for the rest.
        /// </summary>
        public static double SpinLoftDeg(Club club)
        {
            bool elevated = club.Category == ClubCategory.Driver || club.Category == ClubCategory.Wood;
            return elevated ? club.LoftDeg + 2 : 0.62 * club.LoftDeg + 4;
        }

        /// <summary>The spin axis tilt for a face-to-path angle at the club's spin loft.</summary>
        public static double SpinAxisDeg(Club club, double faceToPathDeg)
        {
            // The loft is floored at 4 degrees so the sine below never nears zero and the tilt
            // stays finite.
            double loft = UnitConversion.DegToRad(Math.Max(4, SpinLoftDeg(club)));
            return UnitConversion.RadToDeg(Math.Atan(Math.Sin(UnitConversion.DegToRad(faceToPathDeg)) / Math.Sin(loft)));
        }

        /// <summary>A swing the computer makes at a ball, as the strike and its shot.</summary>
        public static OpponentStrike Swing(
            Club club,
            OpponentSkill skill,
            OpponentDice dice,
            double power = 1.0,
            Handedness handedness = Handedness.Right,
            double mishitScale = 1.0,
            bool teedUp = false,
            int shotNumber = 0,
            double millimetersPerImpactUnit = 1,
            bool atTheGreen = false)
        {
            if (dice == null) throw new ArgumentNullException(nameof(dice));

            // Nominal clamps power itself, but the raw value is clamped again here because the
            // mishit share, hook gate and line scale below read it.
            BallLaunch nominal = Nominal(club, skill, power);
            power = Math.Max(0.05, Math.Min(1.1, power));
            double sideSign = handedness == Handedness.Left ? -1 : 1;

            // The mishit kind is drawn first; every later draw follows in a fixed order, so a
            // seeded dice repeats the same shot only while that order stands.
            var strike = MishitOf(skill, dice.Uniform(), Math.Max(0, mishitScale) * OpponentSkill.MishitShareAt(power), teedUp);
            // Drawn even on a clean strike, so the draws after it stay in the same sequence
            // whatever the mishit.
            double mishitDraw = dice.Uniform();     // the size of a miss, whatever the kind
            double carryError = dice.Gaussian();
            double launchError = dice.Gaussian();
            double spinError = dice.Gaussian();
            double lineError = dice.Gaussian();
            double faceError = dice.Gaussian();

            // Wide misses only happen at 60% power or more; softer swings never hook.
            bool hooks = dice.Uniform() < skill.WideMissRate && power >= 0.6;
            // Line scatter shrinks to 60% at no power and is full from power 1 up.
            double lineScale = 0.6 + 0.4 * Math.Min(1, power);

            // At the green the computer's judgment widens both the carry and the line.
            double judgment = atTheGreen ? OpponentSkill.JudgmentShareAt(power) : 0;
            double judgedCarrySigma = skill.JudgmentFraction * judgment;
            double judgedLineSigma = skill.JudgmentLineSigmaDeg * judgment;

            // Skill and judgment errors are independent, so their sigmas add in quadrature: 0.03
            // and 0.04 give 0.05.
            double carryMiss = Math.Sqrt(Square(skill.CarrySigmaFor(power)) + Square(judgedCarrySigma)) * carryError;
            // Carry change is turned into ball speed through the carry sensitivity: a 13.5% carry
            // miss is a 10% speed change. The floor keeps a bad draw from halving the speed
            // further.
            double speedScale = Math.Max(0.5, 1 + carryMiss / CarryPerBallSpeed);
            double ballSpeed = nominal.SpeedMph * speedScale;
            double launch = nominal.LaunchAngleDeg + LaunchSigmaDeg * launchError;
            // Spin never drops below 30% of nominal, however negative the draw.
            double spin = nominal.TotalSpinRpm * Math.Max(0.3, 1 + SpinSigmaFraction * spinError);
            double startLine = Math.Sqrt(Square(skill.StartLineSigmaDeg * lineScale) + Square(judgedLineSigma))
                                * lineError;
            double faceToPath = sideSign * skill.ShapeDeg
                                + skill.FaceToPathSigmaDeg * lineScale * (hooks ? 2.5 : 1) * faceError;
            double axis = SpinAxisDeg(club, faceToPath);

            // Club data comes from the clean ball speed and axis, before the mishit changes them,
            // so it also uses the dice in a fixed place in the sequence.
            var delivery = ClubDataFor(club, nominal, ballSpeed, axis, sideSign, dice);

            // The mishit's own change to the ball and the impact.
            double horizontalFace = delivery.HorizontalFaceImpact.Value;
            double verticalFace = delivery.VerticalFaceImpact.Value;
            // Below 11 m/s the ball counts as slow: a chip, where fat and thin strikes act
            // differently from full swings.
            bool slow = UnitConversion.MphToMps(ballSpeed) < 11;
            switch (strike)
            {
                case StrikeKind.Fat:        // low on the face, the ball labours out
                    // A full-swing fat shot keeps 74 to 86% of its speed; a slow one keeps 45 to
                    // 70%.
                    ballSpeed *= slow ? 0.45 + 0.25 * mishitDraw : 0.74 + 0.12 * mishitDraw;
                    launch += 2;
                    spin *= 0.72;
                    double fat = UnitConversion.DegToRad(3 + 3 * mishitDraw);   // digs a touch more than asked
                    delivery.AngleOfAttackRad -= fat;
                    // Loft is floored at 3 degrees so a deep dig never turns the face into
                    // negative loft.
                    delivery.LoftRad = Math.Max(UnitConversion.DegToRad(3), delivery.LoftRad.Value - fat);
                    horizontalFace = 4 * (mishitDraw - 0.5);
                    verticalFace = 7;
                    break;
                case StrikeKind.Thin:       // above the equator, the carry lost with it
                    ballSpeed *= slow ? 1.05 + 0.2 * mishitDraw : 0.9 + 0.05 * mishitDraw;
                    // Thin strikes replace the launch outright with 38 to 50% of the nominal,
                    // ignoring the launch error.
                    launch = nominal.LaunchAngleDeg * (0.38 + 0.12 * mishitDraw);
                    spin *= slow ? 0.5 : 1.05;
                    verticalFace = -14;
                    break;
                case StrikeKind.Topped:     // over the ball, all hands and nothing struck
                    ballSpeed *= 0.42 + 0.16 * mishitDraw;
                    launch = -3 + 4 * mishitDraw;
                    spin = 1800 + 1200 * mishitDraw;
                    // An axis of 180 turns the spin over into topspin.
                    axis = 180;
                    verticalFace = -19;
                    break;
                case StrikeKind.Heel:       // close to the hosel, the ball turned away
                    ballSpeed *= 0.45 + 0.15 * mishitDraw;
                    // A heel strike overrides the start line, sending the ball 28 to 40 degrees
                    // toward the player's side.
                    startLine = sideSign * (28 + 12 * mishitDraw);
                    launch *= 0.85;
                    spin *= 0.8;
                    axis = sideSign * 6;
                    horizontalFace = -(26 + 6 * mishitDraw);
                    verticalFace = 0;
                    break;
            }

            // The face points mostly along the start line; the path follows from the face-to-path angle.
            double faceRad = UnitConversion.DegToRad(startLine + 0.15 * faceToPath);
            delivery.FaceToTargetRad = faceRad;
            // Path is the face less the face-to-path angle, so their difference is always
            // faceToPath.
            delivery.PathRad = faceRad - UnitConversion.DegToRad(faceToPath);

            // A strike never reads as dead centre: inside 3.5 on both axes it is pushed out sideways.
            if (Math.Abs(horizontalFace) < 3.5 && Math.Abs(verticalFace) < 3.5)
                horizontalFace = horizontalFace < 0 ? -3.5 : 3.5;

            // The face impacts are in millimetres, converted to the caller's impact unit.
            double unit = millimetersPerImpactUnit > 0 ? millimetersPerImpactUnit : 1;
            // Face impacts are clamped to the face's reach before conversion: ±35 mm across and
            // ±20 mm up.
            delivery.HorizontalFaceImpact = Math.Max(-35, Math.Min(35, horizontalFace)) / unit;
            delivery.VerticalFaceImpact = Math.Max(-20, Math.Min(20, verticalFace)) / unit;

            // Launch stays between -10 and 60 degrees and speed at 1 mph or more, whatever the
            // mishit did.
            var launchData = BallLaunch.FromLaunchMonitorUnits(
                Math.Max(1, ballSpeed),
                Math.Max(-10, Math.Min(60, launch)),
                startLine,
                Math.Max(0, spin),
                axis);

            var shot = new Shot(launchData, SourceName, shotNumber, ShotKind.Full, delivery);
            return new OpponentStrike(shot, strike, hooks, carryMiss, startLine, faceToPath);
        }

        static double Square(double x) => x * x;

        /// <summary>The mishit a computer strike lands in; the remainder is a clean one.</summary>
        static StrikeKind MishitOf(OpponentSkill skill, double draw, double scale, bool teedUp)
        {
            // A teed ball cannot be struck fat; its share falls through to a clean strike.
            double fat = teedUp ? 0 : skill.FatRate * scale;
            double thin = skill.ThinRate * scale;
            double topped = skill.ToppedRate * scale;
            double heel = skill.ShankRate * scale;
            // The rates stack in one band order, so their scaled total must stay under 1 or the
            // later kinds get squeezed out.
            if (draw < fat) return StrikeKind.Fat;
            if (draw < fat + thin) return StrikeKind.Thin;
            if (draw < fat + thin + topped) return StrikeKind.Topped;
            if (draw < fat + thin + topped + heel) return StrikeKind.Heel;
            return StrikeKind.Clean;
        }
        static ClubDelivery ClubDataFor(Club club, BallLaunch flush, double speedMph,
                                         double axisDeg, double side, OpponentDice dice)
        {
            double aoaDeg;
            switch (club.Category)
            {
                case ClubCategory.Driver: aoaDeg = -1.0; break;
                case ClubCategory.Wood: aoaDeg = -2.0; break;
                case ClubCategory.Hybrid: aoaDeg = -2.5; break;
                case ClubCategory.Wedge: aoaDeg = -4.5; break;
                default: aoaDeg = -3.5; break;
            }
            aoaDeg += 0.8 * dice.Gaussian();
            double speedFactor = 1 + 0.008 * dice.Gaussian();
            double faceStraightness = dice.Gaussian();
            double verticalFace = dice.Gaussian();

            // The loft that launches the flush ball at this angle of attack, and the smash of a
            // flush strike at the resulting dynamic loft.
            double aoaRad = UnitConversion.DegToRad(aoaDeg);
            // Inverts launch ≈ 0.85 × loft + 0.15 × attack angle: a 12° launch at -1° attack needs
            // about 14.3° of loft.
            double loftRad = Math.Max(UnitConversion.DegToRad(2),
                                       (UnitConversion.DegToRad(flush.LaunchAngleDeg) - 0.15 * aoaRad) / 0.85);
            double leanSmash = StrikeAnalysis.FlushSmashAt(Math.Max(UnitConversion.DegToRad(4), loftRad - aoaRad))
                               * Math.Min(1.0, speedFactor);

            return new ClubDelivery
            {
                SpeedMps = UnitConversion.MphToMps(speedMph) / leanSmash,
                AngleOfAttackRad = aoaRad,
                LoftRad = loftRad,
                HorizontalFaceImpact = -axisDeg * side * 1.10 + 7 * faceStraightness,
                VerticalFaceImpact = 5 * verticalFace,
            };
        }

        /// <summary>A putt at the given pace in m/s, with the skill's pace and line errors and its misread of the break.</summary>
        public static OpponentStrike Putt(OpponentSkill skill, OpponentDice dice,
                                           double paceSpeedMps, double breakRad = 0, int shotNumber = 0)
        {
            if (skill == null) throw new ArgumentNullException(nameof(skill));
            if (dice == null) throw new ArgumentNullException(nameof(dice));

            double paceError = dice.Gaussian();
            double lineError = dice.Gaussian();
            double misread = dice.Gaussian();

            double paceScale = Math.Max(0.1, 1 + skill.PuttPaceBias + skill.PuttPaceSigmaFraction * paceError);
            // Speed scales with the square root of the pace factor, so a 21% long pace is about
            // 10% more speed. Capped at 13 m/s.
            double speed = Math.Min(13, Math.Max(0.05, paceSpeedMps) * Math.Sqrt(paceScale));
            double lineDeg = skill.PuttLineSigmaDeg * lineError
                             + UnitConversion.RadToDeg(breakRad) * skill.PuttMisreadFraction * misread;

            var shot = new Shot(
                new BallLaunch(speed, 0, UnitConversion.DegToRad(lineDeg), 0, 0),
                SourceName, shotNumber, ShotKind.Putt);
            return new OpponentStrike(shot, StrikeKind.Clean, false, paceScale - 1, lineDeg, 0);
        }
    }
}
