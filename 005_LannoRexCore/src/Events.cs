/*
 * Declares the closed sets of choices the core works with: settings, course and weather
 * descriptions, shot and strike data, drill and game kinds and outcomes, and survey labels. Enums
 * are numbered from 0 in declaration order unless a value is given, so an unset field holds its
 * first member, and inserting a member shifts every later number. The survey labels are string
 * constants in static classes rather than enums, so their values are text, not numbers.
 */
namespace LannoRex.Core
{
    /// <summary>
    /// Unset fields of these three types read as Gimmes, Unknown and Standard, the members at 0.
    /// </summary>
    public enum AutoPutt { Gimmes, Off, BySkill }
    public enum BattleshipCellState { Unknown, Miss, Hit }
    /// <summary>
    /// Unknown, Miss and Hit take the same numbers, 0 to 2, as in BattleshipCellState, so a cast
    /// between the two keeps them; Sunk, at 3, has no match there.
    /// </summary>
    public enum BattleshipCellView { Unknown, Miss, Hit, Sunk }
    public enum BlastBall { Standard, Fireball, Shockwave }
    public enum BlastCharacterTier { Raider, Bruiser, Captain }
    public enum BlastMaterial { Wood, Stone, Glass, Bomb, Target }
    public enum BlastSkill { Beginner, Casual, Club, Expert }
    public enum CaddieMode { Advice, ClubOnly, Off }
    public enum ClubCategory { Driver, Wood, Hybrid, Iron, Wedge, Putter }
    public enum ComputerPace { Normal, Quick }
    public enum CourseAccess { Public, Resort, Private }
    public enum CourseFileProblemKind { Unreadable, NoHoles }

    /// <summary>
    /// Auto is 0 and the rest count on in order, so Scotland is 13 and Wales 21; UnitedStates, at
    /// 19, is its own member beside Alaska, Hawaii and California.
    /// </summary>
    public enum CourseRegion
    {
        Auto, Northeast, GreatLakes, Southeast, Subtropical, GreatPlains, SouthwestDesert, HighDesert,
        RockyMountains, California, PacificNorthwest, Alaska, Hawaii,
        Scotland, Ireland, Canada, Scandinavia, Australia, France, UnitedStates, England, Wales
    }

    public enum CourseStyle { Parkland, Woodland, Links }
    public enum DayTime { Morning, Midday, Afternoon, Evening, GoldenHour }

    /// <summary>Where the home camera's detections come from.</summary>
    public enum DirectMonitor { Off, Mevo, R10, Omni, Nova }

    public enum DistanceUnit { Yards, Meters }
    public enum DrillDropKind { Tee, Fairway, Greenside, Bunker, Green }

    public enum DrillKind
    {
        ApproachChallenge, UpAndDown, BunkerChallenge, PuttingLadder, LongDrive, FairwayFinder, WedgeMatrix
    }

    public enum DrillLie { Fairway, Green, Rough, Sand, Water, Out }
    public enum EventScoring { ToPar, Points }
    public enum Firmness { Soft, Normal, Firm }
    public enum GraphicsQuality { Low, Medium, High }
    public enum GreenEdges { Soft, Crisp }
    public enum GreenGridMode { Auto, On, Off }
    public enum GreenSpeed { Slow, Medium, Fast, Tour }
    public enum GroundDetail { Detailed, Simple }
    public enum Handedness { Right, Left }
    public enum ImpactUnit { Auto, Millimeters, Inches }
    public enum KeyLayout { HomeNine, GsPro }
    public enum LensBlur { None, Gaussian, Bokeh }
    public enum LightingStyle { Natural, Fixed }
    public enum LogLevel { Debug, Info, Warning, Error }
    public enum MaxScoreRule { Off, DoublePar, TripleBogey }
    public enum MevoBall { Standard, Rct }
    public enum MevoCamera { Auto, BallOnly, Fusion, RawFusion }
    public enum MevoModes { Automatic, FullSwingOnly }
    public enum MonitorRoute { None, Direct, OpenConnect, NotYet }
    public enum MonitorTechnology { Unknown, Radar, Photometric, Combined }
    /// <summary>
    /// On comes first, so an unset MulliganRule reads as On.
    /// </summary>
    public enum MulliganRule { On, OnePerNine, Off }
    /// <summary>
    /// OutOfBoundsRule and OutOfBoundsRules, the next enum, differ by one letter but are separate
    /// types whose values do not convert without a cast.
    /// </summary>
    public enum OutOfBoundsRule { StrokeAndDistance, FairwayDrop }
    public enum OutOfBoundsRules { MapOutline, PropertyLine }
    public enum OutfitCategory { Appearance, Hair, Clothing, Accessories }
    public enum PinChoice { Usual, Daily, Easy, Medium, Hard }
    /// <summary>
    /// PinPlace matches ShortGamePin member for member from Usual (0) to Right (5); ShortGamePin
    /// adds OnTheMap at 6.
    /// </summary>
    public enum PinPlace { Usual, Front, Middle, Back, Left, Right }

    /// <summary>Who a saved round is played in.</summary>
    public enum PlayContext { Offline, CloudRound, Competition }

    public enum PuttCamera { OnTop, Selected, Off }
    public enum PuttGuide { AimPole, Line, Off }
    public enum RoundFormat { StrokePlay, Skins, Stableford, MatchPlay, Scramble, BestBall, AlternateShot, Shamble }
    public enum RoundScoring { Gross, Net }
    public enum ShapeSpeedBand { Slower, Medium, Faster }
    public enum ShortGameFinish { NextBall, PlayItOut }
    /// <summary>
    /// AsSet takes 0, so Soft here is 1 where Firmness.Soft is 0, and ShortGameGreens.Slow is 1
    /// where GreenSpeed.Slow is 0; a plain cast between these pairs lands one member off.
    /// </summary>
    public enum ShortGameFirmness { AsSet, Soft, Normal, Firm }
    public enum ShortGameGreens { AsSet, Slow, Medium, Fast, Tour }
    public enum ShortGameKind { Putting, Chipping, Bunker }
    public enum ShortGameLie { Any, Fringe, Fairway, Rough }
    public enum ShortGameOrder { Random, ShortToLong, SameSpot }
    public enum ShortGamePin { Usual, Front, Middle, Back, Left, Right, OnTheMap }
    public enum ShortGameSide { Any, Front, Left, Right, Back }
    public enum ShortGameSlope { Any, Uphill, Downhill, LeftToRight, RightToLeft }
    /// <summary>
    /// None is 0 and S to E run 1 to 6, so a better grade has a smaller number.
    /// </summary>
    public enum ShotGrade { None, S, A, B, C, D, E }
    public enum ShotGrading { MyGame, Scratch, Off }
    public enum ShotKind { Full, Putt }

    /// <summary>Stamped at every shot's entry, so a round's record can always tell whether a monitor made the shot.</summary>
    public enum ShotOrigin { Unknown, Monitor, Mock, Manual }

    public enum ShotVenue { Range, Course }
    public enum SideGame { ClosestToPin, LongDrive }

    public enum SkillsGameKind
    {
        ClosestToPin, TargetChallenge, CarryLadder, RandomCarry, InflatableTargets, Gates, Windows, Stingers, Ladder,
        CashGame, SkeeBall, Darts, Battleship, ShotShaper, BlockBlast
    }

    public enum SkyCondition { Clear, PartlyCloudy, Overcast, Rain, Fog }
    public enum StingerOutcome { Stinger, ShortOfTheLine, OverTheCeiling }
    public enum StrikeKind { Unknown, Clean, Thin, Topped, Fat, Toe, Heel, Poor, Shank }
    public enum StrikeSound { NotForMySwings, Always }
    public enum SurveyAreaKind { Fairway, Green, Tee, Bunker, Water, Woods, Building, Field, Rough, Village, Parking }

    /// <summary>
    /// Being const, these strings are copied into any assembly that uses them when it compiles, so
    /// changing one takes a rebuild of those users.
    /// </summary>
    public static class SurveyFineStatus
    {
        public const string Surveyed = "surveyed";
        public const string NoData = "no data";
        public const string Failed = "failed";
    }

    public enum SurveyLandscape { Auto, TreeLined, Open }

    public enum SurveyLineKind { CartPath, TreeRow, Stream, Road, Fence }

    public static class SurveyOrigin
    {
        public const string Map = "map";
        public const string MadeUp = "made up";
        public const string Center = "center";
        public const string Length = "length";
        public const string None = "none";
    }

    /// <summary>
    /// Map here and SurveyOrigin.Map hold the same text, so the string alone cannot tell which set
    /// it came from.
    /// </summary>
    public static class SurveyReportTopic
    {
        public const string Map = "map";
        public const string Routing = "routing";
        public const string Surroundings = "surroundings";
        public const string Canopy = "canopy";
        public const string Region = "region";
        public const string Survey = "survey";
    }

    public enum SwingAngle { FaceOn, DownTheLine }
    public enum SwingClipKeep { Last50, All, Off }
    public enum SwingClipResolution { Low, High }
    public enum SwingLength { Half, ThreeQuarter, Full }

    /// <summary>How each capture device enters the shot pipeline.</summary>
    public enum SwingLink { Mock, Manual, OpenConnect, Mevo, R10, Omni, Unknown }

    public enum TeamPlay { Match, Stroke }
    public enum TeeSet { Forward, Middle, Back, Championship }
    public enum TextSize { Normal, Large, Larger }
    public enum WaterKind { None, Left, Right, Front }
    public enum WeatherSource { Chosen, Live }
    public enum WindLevel { Calm, Light, Breezy, Strong }
    public enum WindowMode { Borderless, Fullscreen, Windowed }

    /// <summary>
    /// The numbers are fixed by hand, so reordering keeps them; 4 has no name, so a 4 cast to
    /// GateOutcome fails Enum.IsDefined.
    /// </summary>
    public enum GateOutcome
    {
        Through = 0,
        Post = 1,
        WideLeft = 2,
        WideRight = 3,
        Short = 5
    }

    /// <summary>
    /// Counted from 0, these run from Through at 0 to Short at 5; GateOutcome also uses 0 to 3 and
    /// 5, but only Through and Short share a name there, and Wide at 4 has no counterpart.
    /// </summary>
    public enum WindowOutcome { Through, Rim, Under, Over, Wide, Short }

    public enum HighlightKind { HoleInOne, Albatross, Eagle, HoledOut, PuttHoled, Approach, Drive }
}
