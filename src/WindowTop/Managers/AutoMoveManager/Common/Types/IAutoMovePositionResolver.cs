/*
 * Exposes a read-only virtual origin and extent; this interface changes position only through its
 * two thread-safe methods.
 */
namespace WindowTop.Managers.AutoMoveManager.Common.Types
{
    public interface IAutoMovePositionResolver
    {
        int VirtualX { get; }
        int VirtualY { get; }
        int VirtualXSize { get; }
        int VirtualYSize { get; }

        void VirtualEnsurePositionThreadSafe(int X, int Y);
        void ResolveVirtualPositionThreadSafe();
    }
}
