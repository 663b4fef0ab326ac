/*
 * Run states of a match, fixed at the integer values 0 to 3.
 */
namespace ZALVETIA.Rescue.Lib
{
    public enum PlayState
    {
        Stop = 0,
        Pause = 1,
        Playing = 2,
        Wating = 3
    }
}
