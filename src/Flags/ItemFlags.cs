/*
 * A flags enum whose only defined value is None, zero.
 */
namespace Flags
{
    [System.Flags]
    public enum ItemFlags
    {
        None = 0
    }
}
