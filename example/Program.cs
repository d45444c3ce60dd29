/*
 * Starts an Avalonia desktop app whose only window holds a Mapa3DLightComponent. The control's
 * IMapa property appears only after it is set up, so a PropertyChanged handler waits for it and
 * then hands it to Drive. Drive fills the map: a legend, shapes on two layers, the vehicle pose,
 * the overlay figures and a callback for each button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Simple;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Example;

/// <summary>
/// A host window for Mapa3DLightComponent that drives the map through IMapa3DLight once the
/// control has its GL context.
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Avalonia refuses Mesa's software renderer unless the blacklist is cleared.
        AppBuilder.Configure<App>()
                  .UsePlatformDetect()
                  .With(new X11PlatformOptions { GlxRendererBlacklist = new List<string>() })
                  .StartWithClassicDesktopLifetime(args);
    }
}

internal sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new SimpleTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Mapa3DLightComponent map = new Mapa3DLightComponent();
            // Drive runs each time IMapa changes to a non-null value, not only the first time.
            map.PropertyChanged += (sender, e) =>
            {
                if (e.Property == Mapa3DLightComponent.IMapaProperty && map.IMapa != null)
                    Drive(map.IMapa);
            };
            desktop.MainWindow = new Window { Title = "Mapa3DLight", Width = 1024, Height = 768, Content = map };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void Drive(IMapa3DLight map)
    {
        // The three ranges cover 0–30 in steps of 10, so the sensor values 5, 15 and 25 used below
        // land one in each range.
        map.SetLegend(new LegendWithPaint([
            new ColorRange(new Color(220, 50, 40), 0, 10),
            new ColorRange(new Color(240, 200, 30), 10, 20),
            new ColorRange(new Color(40, 170, 60), 20, 30)
        ]));

        map.AddPolygonImmutable(Polygon((-150, 20), (-60, 20), (-60, 110), (-150, 110)), 5);
        // Concave: an L whose notch faces the upper right.
        map.AddPolygonImmutable(Polygon((40, 20), (160, 20), (160, 60), (80, 60), (80, 120), (40, 120)), 15);
        map.AddPolygonImmutable(Polygon((-150, -120), (-40, -120), (-95, -40)), 25);
        // No range holds 99, so this one is drawn in the neutral colour.
        map.AddPolygonImmutable(Polygon((60, -120), (150, -120), (150, -40), (60, -40)), 99);

        // These three circles are 20 units apart at y = -80, one for each legend colour.
        map.AddCircleImmutable(new Point2D(-20, -80), 8, 5);
        map.AddCircleImmutable(new Point2D(0, -80), 8, 15);
        map.AddCircleImmutable(new Point2D(20, -80), 8, 25);

        // The new layer is number 1. SetLayer routes the next two shapes to it, and SetLayer(0)
        // switches back. Render draws only the selected layer, so layer 0 is the one shown.
        map.AddLayer();
        map.SetLayer(1);
        map.AddPolygonImmutable(Polygon((-100, -100), (100, -100), (100, 100), (-100, 100)), 25);
        map.AddCircleImmutable(new Point2D(0, 0), 20, 5);
        map.SetLayer(0);

        map.SetVehiclePosition(new Point2D(0, 0));
        // π/6 is 30 degrees, a turn about Z.
        map.SetVehicleRotation(MathF.PI / 6);

        // These are seconds: 3725 is 1 h 2 min 5 s, and 5400 is 1 h 30 min.
        map.SetUIPropertie(UIProperties.TempoTrabalhado, 3725);
        map.SetUIPropertie(UIProperties.TempoTotal, 5400);
        map.SetUIPropertie(UIProperties.Velocidade, 7.5f);
        map.SetUIPropertie(UIProperties.AreaPercorrida, 12.25f);
        map.SetUIPropertie(UIProperties.Tanque, 640);

        // Since C# 5, foreach gives each iteration its own button variable, so each callback
        // prints its own button's name.
        foreach (UIButton button in Enum.GetValues<UIButton>())
            map.SetUIButtonCallback(button, element => Console.WriteLine(button));
    }

    /// <summary>
    /// The ring is left open; the caller does not repeat the first point at the end.
    /// </summary>
    private static Polygon2D Polygon(params (double X, double Y)[] points)
    {
        return new Polygon2D(new PolyLine2D(points.Select(p => new Point2D(p.X, p.Y))));
    }
}
