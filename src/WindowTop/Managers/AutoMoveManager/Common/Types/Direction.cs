/*
 * Names the four screen edges; Left is zero, the default value.
 */
namespace WindowTop.Managers.AutoMoveManager.Common.Types
{
    public enum Direction
    {
        Left = 0,
        Right = 1,
        Top = 2,
        Bottom = 3
    }
}
