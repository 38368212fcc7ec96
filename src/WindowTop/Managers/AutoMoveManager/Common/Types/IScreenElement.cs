/*
 * A screen rectangle as four integer properties: position and size.
 */
namespace WindowTop.Managers.AutoMoveManager.Common.Types
{
    public interface IScreenElement
    {
        int X { get; }

        int Y { get; }

        int XSize { get; }

        int YSize { get; }
    }
}
