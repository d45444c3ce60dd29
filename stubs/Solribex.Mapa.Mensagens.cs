// Stand-in for the Solribex.Mapa.Mensagens library (not served here): the legend range message.
using Solribex.Mathematics.Model.Drawing;

namespace Solribex.Mapa.Mensagens.Mapas.Dados;

/// <summary>
/// Sensor values from StartRange to EndRange are drawn in Color.
/// </summary>
public class ColorRange
{
    public Color Color { get; set; }
    public float StartRange { get; set; }
    public float EndRange { get; set; }

    public ColorRange(Color color, float startRange, float endRange)
    {
        Color = color;
        StartRange = startRange;
        EndRange = endRange;
    }
}
