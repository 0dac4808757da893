/*
 * Names four match play cases: None, Answer, Play or Posted.
 */
namespace LannoRex.Game
{
    public enum MatchPlayCase
    {
        None,
        Answer,
        Play,
        Posted,
    }
}
