/*
 * Drives the map control in a real window through MapHost and checks the pixels of the frames it
 * draws. Each test opens a host and makes its changes inside Frame on the UI thread, so the change
 * itself brings about the captured frame. Most tests close the host before asserting on the
 * captured frames. OpenPlainMap hides the overlay and the vehicle and sets a three-range legend,
 * so geometry colours can be read alone. AssertColor compares RGB within a tolerance, and Blend
 * predicts how a translucent overlay colour looks over the background.
 */
using System.Diagnostics;
using System.Numerics;
using Avalonia.Input;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Xunit;

namespace Mapa3DLight.Tests;

/// <summary>
/// One test for each use a host makes of the control, in a real window; a 400 x 400 window
/// shows one map unit a pixel around the view centre.
/// </summary>
[Collection("Window")]
public sealed class MapTests
{
    /// <summary>
    /// The colour expected wherever nothing is drawn.
    /// </summary>
    private static readonly Vector4 Background = new Vector4(0.92f, 0.92f, 0.88f, 1.0f);
    /// <summary>
    /// Red, Yellow and Green must match the Color values of the legend's three ranges.
    /// </summary>
    private static readonly Vector4 Red = new Vector4(220, 50, 40, 255) / 255.0f;
    private static readonly Vector4 Yellow = new Vector4(240, 200, 30, 255) / 255.0f;
    private static readonly Vector4 Green = new Vector4(40, 170, 60, 255) / 255.0f;
    /// <summary>
    /// Expected for a sensor value outside every range, such as 99.
    /// </summary>
    private static readonly Vector4 Neutral = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
    private static readonly Vector4 VehicleBody = new Vector4(0.2f, 0.2f, 0.2f, 1.0f);
    private static readonly Vector4 VehicleFront = new Vector4(1.0f, 0.8f, 0.0f, 1.0f);

    /// <summary>
    /// Ranges 0–10, 10–20 and 20–30; the tests use 5, 15 and 25, well away from the shared bounds.
    /// </summary>
    private static readonly LegendWithPaint Legend = new LegendWithPaint([
        new ColorRange(new Color(220, 50, 40), 0, 10),
        new ColorRange(new Color(240, 200, 30), 10, 20),
        new ColorRange(new Color(40, 170, 60), 20, 30)
    ]);

    [Fact]
    public async Task HostingDrawsFramesAndClosingFreesEveryGpuObject()
    {
        MapHost host = await MapHost.Open();
        Assert.NotNull(host.Map);
        // With no change given, Frame asks for the redraw itself.
        Frame frame = await host.Frame();
        // (200,380) is near the bottom centre, away from the overlay drawn at the top.
        AssertColor(Background, frame.At(200, 380));

        // The window is closed before the leak check so that the control releases its GPU objects
        // first.
        await host.Close();
        // CheckLeaks reports through Trace, so a listener collects its lines.
        LeakListener leaks = new LeakListener();
        Trace.Listeners.Add(leaks);
        try
        {
            GPUObjectManager.CheckLeaks();
        }
        finally
        {
            // Removed in finally so that later tests' trace output does not reach this listener.
            Trace.Listeners.Remove(leaks);
        }

        Assert.Empty(leaks.Lines);
    }

    [Fact]
    public async Task PolygonsTakeTheirRangeColourAndOthersTheNeutralOne()
    {
        MapHost host = await OpenPlainMap();
        Frame frame = await host.Frame(map =>
        {
            // Sensor 5 falls in the red range, 15 in the yellow one and 99 in none.
            map.AddPolygonImmutable(Square(-100, 100, 40), 5);
            map.AddPolygonImmutable(Square(100, 100, 40), 15);
            map.AddPolygonImmutable(Square(-100, -100, 40), 99);
            // An L whose notch is the upper right quarter of the square it fills.
            map.AddPolygonImmutable(Polygon((60, -140), (140, -140), (140, -100), (100, -100), (100, -60), (60, -60)), 25);
        });
        await host.Close();

        AssertColor(Red, frame.AtMap(-100, 100));
        AssertColor(Yellow, frame.AtMap(100, 100));
        AssertColor(Neutral, frame.AtMap(-100, -100));
        // (80,-120) and (80,-80) lie in the filled arms of the L, and (120,-80) in its notch. A
        // triangulation that covered the notch would turn that pixel green.
        AssertColor(Green, frame.AtMap(80, -120));
        AssertColor(Green, frame.AtMap(80, -80));
        AssertColor(Background, frame.AtMap(120, -80));
    }

    [Fact]
    public async Task CirclesAreRoundAndColouredBySensor()
    {
        MapHost host = await OpenPlainMap();
        // Centre (0,100), radius 30, sensor 25, which is green.
        Frame frame = await host.Frame(map => map.AddCircleImmutable(new Point2D(0, 100), 30, 25));
        await host.Close();

        AssertColor(Green, frame.AtMap(0, 100));
        // 28 units from the centre, just inside the radius; (25,125) is √1250 ≈ 35.4 units away.
        AssertColor(Green, frame.AtMap(28, 100));
        // The quad spans the 60 unit diameter; its corner lies outside the circle.
        AssertColor(Background, frame.AtMap(25, 125));
    }

    [Fact]
    public async Task OnlyTheSelectedLayerIsDrawnAndTakesNewGeometry()
    {
        MapHost host = await OpenPlainMap();
        // Filled inside the change, which runs on the UI thread before the frame returns.
        uint countBefore = 0;
        uint countAfter = 0;
        Frame second = await host.Frame(map =>
        {
            countBefore = map.LayerCount();
            map.AddPolygonImmutable(Square(-100, 0, 40), 5);
            map.AddLayer();
            countAfter = map.LayerCount();
            // After SetLayer(1), layer 1 is both the one drawn and the one the next Add goes to.
            map.SetLayer(1);
            map.AddPolygonImmutable(Square(100, 0, 40), 25);
        });
        Frame first = await host.Frame(map => map.SetLayer(0));
        await host.Close();

        Assert.Equal(1u, countBefore);
        Assert.Equal(2u, countAfter);
        // The later layer got the legend set before it was added.
        AssertColor(Green, second.AtMap(100, 0));
        // Layer 0's polygon is not drawn while layer 1 is selected.
        AssertColor(Background, second.AtMap(-100, 0));
        AssertColor(Red, first.AtMap(-100, 0));
        AssertColor(Background, first.AtMap(100, 0));
    }

    [Fact]
    public async Task TheVehicleMovesTurnsAndHidesAndTheViewFollowsIt()
    {
        MapHost host = await OpenPlainMap();
        Frame placed = await host.Frame(map =>
        {
            // A red square at (20,0) shows where the view has moved.
            map.AddPolygonImmutable(Square(20, 0, 20), 5);
            map.SetVehicleVisible(true);
            map.SetVehiclePosition(new Point2D(100, 0));
        });
        Frame turned = await host.Frame(map => map.SetVehicleRotation(MathF.PI / 2));
        Frame hidden = await host.Frame(map => map.SetVehicleVisible(false));
        await host.Close();

        // The centerX argument of 100 expects the view to be centred on the vehicle, so (100,0)
        // falls at the window centre.
        AssertColor(VehicleBody, placed.AtMap(100, 0, 100));
        // Unturned, the front points +Y, 8 units ahead of the vehicle's centre.
        AssertColor(VehicleFront, placed.AtMap(100, 8, 100));
        AssertColor(Red, placed.AtMap(20, 0, 100));
        // A quarter turn counterclockwise brings the front from +Y to -X.
        AssertColor(VehicleFront, turned.AtMap(92, 0, 100));
        // After the turn, nothing of the vehicle covers the old front point.
        AssertColor(Background, turned.AtMap(100, 8, 100));
        AssertColor(Background, hidden.AtMap(100, 0, 100));
    }

    [Fact]
    public async Task DraggingWithTheLeftButtonPansTheView()
    {
        MapHost host = await OpenPlainMap();
        await host.Frame(map => map.AddPolygonImmutable(Square(0, 0, 10), 5));
        // Press at the centre, move in two steps and release at (250,230): a net drag of 50 right
        // and 30 down.
        await host.Pointer(InputElement.PointerPressedEvent, 200, 200);
        await host.Pointer(InputElement.PointerMovedEvent, 230, 210);
        await host.Pointer(InputElement.PointerMovedEvent, 250, 230);
        await host.Pointer(InputElement.PointerReleasedEvent, 250, 230);
        Frame frame = await host.Frame();
        await host.Close();

        // The 20-unit square that sat at (200,200) has followed the pointer, and its old spot now
        // shows background.
        AssertColor(Red, frame.At(250, 230));
        AssertColor(Background, frame.At(200, 200));
    }

    [Fact]
    public async Task OverlayShowsTheFiguresAndHidesWhenDisabled()
    {
        // A plain Open leaves the overlay shown.
        MapHost host = await MapHost.Open();
        bool pressed = false;
        Frame before = await host.Frame();
        // Setting a figure must change the panel's pixels.
        Frame after = await host.Frame(map => map.SetUIPropertie(UIProperties.Velocidade, 88.25f));
        Frame hidden = await host.Frame(map =>
        {
            // With a callback set, pressed stays false only if the hidden overlay ignores the
            // click.
            map.SetUIButtonCallback(UIButton.Voltar, element => pressed = true);
            map.SetUIRender(false);
        });
        // A hidden overlay takes no input either.
        await host.Pointer(InputElement.PointerPressedEvent, 385, 15);
        await host.Pointer(InputElement.PointerReleasedEvent, 385, 15);
        await host.Close();

        // The panel sits at the top left, brighter than the map behind it.
        Assert.True(before.At(12, 12).X > Background.X + 0.03f);
        // Region turns a 250 x 250 block into one string, so any changed pixel makes the two
        // strings differ.
        Assert.NotEqual(Region(before, 10, 10, 250, 250), Region(after, 10, 10, 250, 250));
        AssertColor(Background, hidden.At(12, 12));
        Assert.False(pressed);
    }

    [Fact]
    public async Task PressingAButtonRunsItsCallbackAndShowsItsStates()
    {
        MapHost host = await MapHost.Open();
        List<string> pressed = new List<string>();
        // The callbacks are set on the UI thread without waiting for a frame.
        await MapHost.OnUi(() =>
        {
            // The Voltar callback records the text of the element it receives; the Ligar callback
            // catches a press sent to the wrong button.
            host.Map.SetUIButtonCallback(UIButton.Voltar, element => pressed.Add(new string(element.Text)));
            host.Map.SetUIButtonCallback(UIButton.Ligar, element => pressed.Add("wrong button"));
            return Task.CompletedTask;
        });
        Frame normal = await host.Frame();
        // (385,15) lies on the Voltar button, 15 pixels from the top right.
        await host.Pointer(InputElement.PointerMovedEvent, 385, 15);
        Frame hover = await host.Frame();
        await host.Pointer(InputElement.PointerPressedEvent, 385, 15);
        Frame down = await host.Frame();
        await host.Pointer(InputElement.PointerReleasedEvent, 385, 15);
        // A press and release away from every button must add nothing.
        await host.Pointer(InputElement.PointerPressedEvent, 200, 300);
        await host.Pointer(InputElement.PointerReleasedEvent, 200, 300);
        await host.Close();

        Assert.Equal(["Voltar"], pressed);
        // The normal and hover colours are 90% opaque, so they show blended with the background;
        // the pressed colour is opaque.
        AssertColor(Blend(new Vector4(0.15f, 0.35f, 0.6f, 0.9f)), normal.At(385, 15));
        AssertColor(Blend(new Vector4(0.25f, 0.5f, 0.8f, 0.9f)), hover.At(385, 15));
        AssertColor(new Vector4(0.1f, 0.2f, 0.4f, 1.0f), down.At(385, 15));
    }

    [Fact]
    public async Task ResizingKeepsTheViewCentredAndTheButtonsAtTheEdge()
    {
        MapHost host = await MapHost.Open();
        await host.Frame(map =>
        {
            map.SetLegend(Legend);
            map.SetVehicleVisible(false);
            map.AddPolygonImmutable(Square(0, 0, 20), 5);
        });
        await host.Resize(600, 300);
        Frame frame = await host.Frame();
        // The resize lands asynchronously, so frames are drawn until one is 600 wide, at most 50
        // more.
        for (int i = 0; i < 50 && frame.Width != 600; i++)
            frame = await host.Frame();
        await host.Close();

        Assert.Equal(300, frame.Height);
        // (300,150) is the centre of a 600 x 300 frame.
        AssertColor(Red, frame.At(300, 150));
        // 400 units over 600 pixels: the 40 unit square spans 60 pixels.
        AssertColor(Red, frame.At(328, 150));
        // The square ends 30 pixels right of centre, at 330, so 328 lies inside it and 335 past
        // it.
        AssertColor(Background, frame.At(335, 150));
        // The button keeps 15 pixels from the right edge: 600 - 15 = 585, as 400 - 15 = 385 before
        // the resize.
        AssertColor(Blend(new Vector4(0.15f, 0.35f, 0.6f, 0.9f)), frame.At(585, 15));
    }

    internal static async Task<MapHost> OpenPlainMap()
    {
        MapHost host = await MapHost.Open();
        // Applied in the first captured frame so that every later frame starts from these
        // settings.
        await host.Frame(map =>
        {
            map.SetUIRender(false);
            map.SetVehicleVisible(false);
            map.SetLegend(Legend);
        });
        return host;
    }

    private static Polygon2D Square(double x, double y, double halfSide)
    {
        // Corners run counterclockwise from the lower left.
        return Polygon((x - halfSide, y - halfSide), (x + halfSide, y - halfSide), (x + halfSide, y + halfSide), (x - halfSide, y + halfSide));
    }

    private static Polygon2D Polygon(params (double X, double Y)[] points)
    {
        return new Polygon2D(new PolyLine2D(points.Select(p => new Point2D(p.X, p.Y))));
    }

    /// <summary>
    /// A translucent overlay colour over the map's background.
    /// </summary>
    private static Vector4 Blend(Vector4 color)
    {
        // Alpha blend over the background, color·a + background·(1 − a), made opaque. For example,
        // red 0.15 at a = 0.9 over 0.92 gives 0.135 + 0.092 = 0.227.
        Vector4 blended = color * color.W + Background * (1.0f - color.W);
        return new Vector4(blended.X, blended.Y, blended.Z, 1.0f);
    }

    private static string Region(Frame frame, int x, int y, int width, int height)
    {
        System.Text.StringBuilder pixels = new System.Text.StringBuilder();
        for (int j = y; j < y + height; j++)
            for (int i = x; i < x + width; i++)
                pixels.Append(frame.At(i, j));
        return pixels.ToString();
    }

    internal static void AssertColor(Vector4 expected, Vector4 actual)
    {
        // Alpha is ignored, and each channel must be within 0.02, about five steps out of 255.
        Vector3 difference = Vector3.Abs(new Vector3(expected.X - actual.X, expected.Y - actual.Y, expected.Z - actual.Z));
        Assert.True(difference.X < 0.02f && difference.Y < 0.02f && difference.Z < 0.02f, $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// Collects GPUObjectManager's leak reports.
    /// </summary>
    private sealed class LeakListener : TraceListener
    {
        public List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// Write forwards to WriteLine so both paths filter the same way.
        /// </summary>
        public override void Write(string? message) => WriteLine(message);

        public override void WriteLine(string? message)
        {
            // Only messages containing "Vazamento" count; other trace output is ignored.
            if (message != null && message.Contains("Vazamento"))
                Lines.Add(message);
        }
    }
}
