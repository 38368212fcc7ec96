/*
 * Exposes a read-only virtual origin and extent; this interface changes position only through its
 * two thread-safe methods.
 */
namespace VirtualDisplay
{
    public interface IVirtualCanvas
    {
        int VirtualX { get; }
        int VirtualY { get; }
        int VirtualXSize { get; }
        int VirtualYSize { get; }

        void VirtualEnsurePositionThreadSafe(int X, int Y);
        void ResolveVirtualPositionThreadSafe();
    }
}
