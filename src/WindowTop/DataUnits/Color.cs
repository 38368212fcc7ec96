using System.Text.Json.Serialization;

namespace WindowTop.DataUnits
{
    public class Color
    {
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        [JsonConstructor]
        public Color(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>
        /// With includeAlpha false the colour is taken as fully opaque.
        /// </summary>
        public Color(System.Windows.Media.Color color, bool includeAlpha = true)
            : this(color.R, color.G, color.B, includeAlpha ? color.A : (byte)255)
        {
        }

        public System.Windows.Media.Color AsWindowsMediaColor()
        {
            return System.Windows.Media.Color.FromArgb(A, R, G, B);
        }

        public override bool Equals(object obj)
        {
            return obj is Color other && R == other.R && G == other.G && B == other.B && A == other.A;
        }

        public override int GetHashCode()
        {
            return (A << 24) | (R << 16) | (G << 8) | B;
        }
    }
}
