/*
 * Declares seven phase values; their underlying integers follow declaration order, starting at
 * zero for Ready.
 */
namespace DravaRio
{
    public enum ShowPhase
    {
        Ready,
        Intro,
        Starting,
        Spinning,
        Revealing,
        Results,
        Ended
    }
}
