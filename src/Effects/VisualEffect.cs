/*
 * Effect choices are numbered from one, so the enum's default value of zero matches no named
 * effect.
 */
namespace Effects
{
    public enum VisualEffect
    {
        Shrink = 1,
        Opacity,
        Glass
    }
}
