/*
 * Lists five game features, such as Range, Courses and Drills.
 */
namespace LannoRex.Game
{
    public enum GameFeature
    {
        Range,
        Courses,
        SkillsGames,
        Drills,
        ShortGame,
    }
}
