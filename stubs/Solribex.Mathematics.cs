// Stand-in for the Solribex.Mathematics library (not served here): the geometry and legend types
// that the map reads, with the constructors a host needs to build them.
namespace Solribex.Mathematics.Model.Geometry.DoublePrecision
{
    public struct Point2D
    {
        public double X;
        public double Y;

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class PolyLine2D
    {
        public List<Point2D> Points { get; } = new List<Point2D>();

        public PolyLine2D(IEnumerable<Point2D> points)
        {
            Points.AddRange(points);
        }
    }

    public class Polygon2D
    {
        public PolyLine2D PolyLine2D { get; }

        public Polygon2D(PolyLine2D polyLine2D)
        {
            PolyLine2D = polyLine2D;
        }
    }
}

namespace Solribex.Mathematics.Model.Drawing
{
    using Solribex.Mapa.Mensagens.Mapas.Dados;

    /// <summary>
    /// 8-bit RGBA colour.
    /// </summary>
    public struct Color
    {
        public byte Red;
        public byte Green;
        public byte Blue;
        public byte Alpha;

        public Color(byte red, byte green, byte blue, byte alpha = 255)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }
    }

    /// <summary>
    /// A legend: the colour of each sensor value range.
    /// </summary>
    public class LegendWithPaint
    {
        private readonly List<ColorRange> ranges;

        public LegendWithPaint(IEnumerable<ColorRange> ranges)
        {
            this.ranges = new List<ColorRange>(ranges);
        }

        public IEnumerable<ColorRange> GetRanges() => ranges;
    }
}
