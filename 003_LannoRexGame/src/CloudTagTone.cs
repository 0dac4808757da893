/*
 * Names three tones for a cloud tag: Plain, Accent or Warn.
 */
namespace LannoRex.Game
{
    public enum CloudTagTone
    {
        Plain,
        Accent,
        Warn,
    }
}
