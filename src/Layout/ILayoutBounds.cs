/*
 * Bounds are four integer properties with setters, plus a separate Apply step for committing them.
 */
namespace Layout
{
    public interface ILayoutBounds
    {
        int Left { get; set; }

        int Top { get; set; }

        int Width { get; set; }

        int Height { get; set; }

        void Apply();
    }
}
