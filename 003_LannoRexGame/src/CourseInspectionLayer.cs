/*
 * Lists six course inspection layers, from Surfaces through to Aerial.
 */
namespace LannoRex.Game
{
    public enum CourseInspectionLayer
    {
        Surfaces,
        Contours,
        Slope,
        Coverage,
        Corrections,
        Aerial,
    }
}
