/*
 * A screen rectangle as four integer properties with setters, plus a thread-safe step that reloads
 * them from the element they describe.
 */
namespace WindowTop.Managers.AutoMoveManager.Common.Types
{
    public interface IScreenElement
    {
        int X { get; set; }

        int Y { get; set; }

        int XSize { get; set; }

        int YSize { get; set; }

        void ReloadRectThreadSafe();
    }
}
