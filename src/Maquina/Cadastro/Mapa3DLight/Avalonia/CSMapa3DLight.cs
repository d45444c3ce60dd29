using System.Numerics;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia;

/// <summary>
/// The map behind Mapa3DLightComponent: layers of polygons and circles coloured by sensor through
/// the legend, the vehicle, and an overlay with the machine's figures and four buttons. Geometry,
/// legend, figures and callbacks live on the CPU side, so they outlast a Shutdown and Initialize.
/// </summary>
internal sealed class CSMapa3DLight : IMapa3DLight
{
    /// <summary>
    /// Draw covers the 3 x 3 cells of 200 units around the cell of the view centre, which reach at
    /// least 200 units from the centre on every side, so the view spans at most 400 units.
    /// </summary>
    private const float MaxViewSpan = 400.0f;

    /// <summary>
    /// Layer indices are ushort, so one cell never holds more than 65536 vertices.
    /// </summary>
    private const uint LayerVertices = 65536;

    private const float FontSize = 16.0f;

    private static readonly Vector4 ClearColor = new Vector4(0.92f, 0.92f, 0.88f, 1.0f);
    private static readonly Vector4 VehicleColor = new Vector4(0.2f, 0.2f, 0.2f, 1.0f);
    private static readonly Vector4 VehicleFrontColor = new Vector4(1.0f, 0.8f, 0.0f, 1.0f);
    private static readonly Vector4 PanelColor = new Vector4(1.0f, 1.0f, 1.0f, 0.75f);
    private static readonly Vector4 ButtonColor = new Vector4(0.15f, 0.35f, 0.6f, 0.9f);
    private static readonly Vector4 ButtonHoverColor = new Vector4(0.25f, 0.5f, 0.8f, 0.9f);
    private static readonly Vector4 ButtonPressedColor = new Vector4(0.1f, 0.2f, 0.4f, 1.0f);

    private readonly List<StaticLayer> polygonLayers = new List<StaticLayer>();
    private readonly List<StaticLayer> circleLayers = new List<StaticLayer>();
    private int selectedLayer;
    private LegendWithPaint legend;

    private bool initialized;
    private Shader polygonShader;
    private Shader circleShader;
    private Batch polygonBatch;
    private Batch circleBatch;
    private Font font;

    private FloatLayout.NanoGUI gui;
    private UIElement[] labels = new UIElement[Enum.GetValues<UIProperties>().Length];
    private float[] values = new float[Enum.GetValues<UIProperties>().Length];
    private ElementUICallback[] buttonCallbacks = new ElementUICallback[Enum.GetValues<UIButton>().Length];
    private StringBuilder text = new StringBuilder(64);
    private bool uiEnabled = true;

    private Vector2 size = Vector2.One;
    private float unitsPerPixel = 1.0f;
    private OrthographicCamera mapCamera;
    private OrthographicCamera uiCamera;
    private Vehicle vehicle;
    private Vector2 pan;

    private RenderCallback renderCallback;

    public CSMapa3DLight()
    {
        vehicle.Transform = new Transform();
        vehicle.Visible = true;
        AddLayer();
        Resize(size.X, size.Y);
    }

    public void Initialize()
    {
        if (initialized)
            return;

        initialized = true;

        Shader.Init();
        Renderer2D.Init();

        polygonShader = new Shader(ResourceLoader.LoadText("Assets/polygon.vs"), ResourceLoader.LoadText("Assets/polygon.fs"));
        circleShader = new Shader(ResourceLoader.LoadText("Assets/circle.vs"), ResourceLoader.LoadText("Assets/circle.fs"));

        // A polygon of n points gives 3(n - 2) indices and a circle quad 6 for 4 vertices.
        polygonBatch = new Batch(LayerVertices, LayerVertices * 3, new BufferLayout(
            new LayoutElement(Shader.DataType.Vector2f, "v_position"),
            new LayoutElement(Shader.DataType.Float, "v_sensor")), Primitive.Triangle);
        circleBatch = new Batch(LayerVertices, LayerVertices * 3 / 2, new BufferLayout(
            new LayoutElement(Shader.DataType.Vector2f, "v_position"),
            new LayoutElement(Shader.DataType.Vector2f, "v_uv"),
            new LayoutElement(Shader.DataType.Float, "v_sensor")), Primitive.Triangle);

        for (int i = 0; i < polygonLayers.Count; i++)
        {
            polygonLayers[i].SetShader(polygonShader);
            polygonLayers[i].SetBatch(polygonBatch);
            circleLayers[i].SetShader(circleShader);
            circleLayers[i].SetBatch(circleBatch);
        }

        font = new Font(ResourceLoader.LoadFont("Assets/DejaVuSans.ttf", FontSize));
        CreateOverlay();
        Resize(size.X, size.Y);
    }

    public void Shutdown()
    {
        if (!initialized)
            return;

        initialized = false;

        gui = null;
        font.Dispose();
        polygonBatch.Dispose();
        circleBatch.Dispose();
        polygonShader.Dispose();
        circleShader.Dispose();
        Renderer2D.Shutdown();
        Shader.Deinit();

        GPUObjectManager.CheckLeaks();
    }

    public void SetVehiclePosition(Point2D position)
    {
        vehicle.Transform.Position = new Vector3((float)position.X, (float)position.Y, 0.0f);
        RequestRender();
    }

    public void SetVehicleRotation(float angle)
    {
        vehicle.Transform.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angle);
        RequestRender();
    }

    public void SetVehicleVisible(bool visible)
    {
        vehicle.Visible = visible;
        RequestRender();
    }

    public void AddPolygonImmutable(Polygon2D polygon, float sensor)
    {
        polygonLayers[selectedLayer].Add(polygon, sensor);
        RequestRender();
    }

    public void AddCircleImmutable(Point2D postion, float radius, float sensor)
    {
        circleLayers[selectedLayer].Add(postion, radius, sensor);
        RequestRender();
    }

    public void SetLegend(LegendWithPaint legend)
    {
        this.legend = legend;
        for (int i = 0; i < polygonLayers.Count; i++)
        {
            polygonLayers[i].SetLegend(legend);
            circleLayers[i].SetLegend(legend);
        }

        RequestRender();
    }

    public void AddLayer()
    {
        StaticLayer polygonLayer = new StaticLayer(LayerType.Polygon, polygonBatch, polygonShader);
        StaticLayer circleLayer = new StaticLayer(LayerType.Circle, circleBatch, circleShader);
        if (legend != null)
        {
            polygonLayer.SetLegend(legend);
            circleLayer.SetLegend(legend);
        }

        polygonLayers.Add(polygonLayer);
        circleLayers.Add(circleLayer);
    }

    /// <summary>
    /// Layers are numbered from 0, in the order they were added.
    /// </summary>
    public void SetLayer(uint layer)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(layer, LayerCount());
        selectedLayer = (int)layer;
        RequestRender();
    }

    public uint LayerCount()
    {
        return (uint)polygonLayers.Count;
    }

    public void Render()
    {
        RendererCommand.DefaultRenderContext();
        RendererCommand.ClearColor(ClearColor.X, ClearColor.Y, ClearColor.Z, ClearColor.W);
        RendererCommand.Clear();

        Transform view = new Transform();
        view.Position = vehicle.Transform.Position + new Vector3(pan, 0.0f);

        Matrix4x4 projectionView = mapCamera.GetProjectionViewMatrix(view);
        polygonShader.Bind();
        polygonShader.SetMatrix4f("uv_projectionView", projectionView);
        circleShader.Bind();
        circleShader.SetMatrix4f("uv_projectionView", projectionView);

        polygonLayers[selectedLayer].Draw(view.Position);
        circleLayers[selectedLayer].Draw(view.Position);

        if (vehicle.Visible)
        {
            // Drawn in the vehicle's own frame, since Renderer2D has no rotation: the body is
            // centred on the origin and the marker sits at its front, along local +Y.
            Renderer2D.Begin(mapCamera, view.RelativeTo(vehicle.Transform));
            Renderer2D.DrawRect(new Vector2(-4.0f, -6.0f), new Vector2(8.0f, 12.0f), VehicleColor);
            Renderer2D.DrawRect(new Vector2(-2.0f, 6.0f), new Vector2(4.0f, 4.0f), VehicleFrontColor);
            Renderer2D.End();
        }

        if (uiEnabled)
        {
            Renderer2D.Begin(uiCamera, Transform.Identity);
            gui.Draw();
            Renderer2D.End();
        }
    }

    /// <summary>
    /// Sizes are in device pixels. The cameras fix their projection when built, so new ones are
    /// made here.
    /// </summary>
    public void Resize(float width, float height)
    {
        size = new Vector2(Math.Max(1.0f, width), Math.Max(1.0f, height));
        unitsPerPixel = MaxViewSpan / Math.Max(size.X, size.Y);
        mapCamera = new OrthographicCamera(size.X * unitsPerPixel, size.Y * unitsPerPixel, -1.0f, 1.0f, OrthographicCameraAnchor.Center);
        uiCamera = new OrthographicCamera(size.X, size.Y, -1.0f, 1.0f, OrthographicCameraAnchor.TopLeft);

        if (gui != null)
        {
            gui.Resize(size);
            gui.Perform();
        }

        RequestRender();
    }

    public void SetUIPropertie(UIProperties propertie, float value)
    {
        values[(int)propertie] = value;
        if (gui != null)
            UpdateLabel(propertie);

        RequestRender();
    }

    public void SetUIButtonCallback(UIButton button, ElementUICallback action)
    {
        buttonCallbacks[(int)button] = action;
        gui?.SetPressedCallback((int)button, action);
    }

    public void SetRenderCallback(RenderCallback callback)
    {
        renderCallback = callback;
    }

    public void SetUIRender(bool enable)
    {
        uiEnabled = enable;
        RequestRender();
    }

    public void MouseMove(Vector2 mouse)
    {
        if (!uiEnabled || gui == null)
            return;

        gui.MouseMove(mouse);
        RequestRender();
    }

    public void MousePressed(Vector2 mouse)
    {
        if (!uiEnabled || gui == null)
            return;

        gui.MousePressed(mouse);
        RequestRender();
    }

    public void MouseReleased(Vector2 mouse)
    {
        if (!uiEnabled || gui == null)
            return;

        gui.MouseReleased(mouse);
        RequestRender();
    }

    /// <summary>
    /// The delta is in device pixels with y down; the map's y is up, so the view moves against the
    /// drag on x and with it on y.
    /// </summary>
    public void MouseDrag(Vector2 position, Vector2 delta)
    {
        pan += new Vector2(-delta.X, delta.Y) * unitsPerPixel;
        RequestRender();
    }

    /// <summary>
    /// The root's children are the four buttons in UIButton order, so a button's index is its
    /// UIButton value, and then the panel whose stack holds one label per UIProperties.
    /// </summary>
    private void CreateOverlay()
    {
        gui = new FloatLayout.NanoGUI(font);
        FloatLayout root = (FloatLayout)gui.GetRoot().Layouter;

        float top = 10.0f;
        foreach (UIButton button in Enum.GetValues<UIButton>())
        {
            UIElement element = new UIElement(button.ToString().ToCharArray(), font);
            element.Padding = new Vector4(12.0f, 8.0f, 12.0f, 8.0f);
            element.Margin = new Vector4(0.0f, top, 10.0f, 0.0f);
            element.TextColor = Vector4.One;
            element.BackgroundColor = ButtonColor;
            element.BackgroundHoverColor = ButtonHoverColor;
            element.BackgroundPressedColor = ButtonPressedColor;
            element.OnClick = buttonCallbacks[(int)button];
            root.Add(gui.AddUIElement(element), FloatLayout.AnchorX.Right, FloatLayout.AnchorY.Top);
            top += element.Bounds.Y + 10.0f;
        }

        float labelWidth = 0.0f;
        foreach (UIProperties propertie in Enum.GetValues<UIProperties>())
            labelWidth = Math.Max(labelWidth, font.TextWidth(propertie + ": 00000.00"));

        // Each label is padded by 8 on both sides and 4 above; 4 more close the panel below.
        UIElement panel = new UIElement(new Vector2(labelWidth + 16.0f, labels.Length * (font.LineHeight + 4.0f) + 4.0f));
        // The layouts draw every element's text, so the panel gets an empty one.
        panel.Text = Array.Empty<char>();
        panel.Margin = new Vector4(10.0f, 10.0f, 0.0f, 0.0f);
        panel.BackgroundColor = PanelColor;
        StackLayout stack = new StackLayout(gui.ElementList, font);
        panel.Layouter = stack;
        root.Add(gui.AddUIElement(panel), FloatLayout.AnchorX.Left, FloatLayout.AnchorY.Top);

        foreach (UIProperties propertie in Enum.GetValues<UIProperties>())
        {
            labels[(int)propertie] = new UIElement(Array.Empty<char>(), font);
            labels[(int)propertie].Padding = new Vector4(8.0f, 4.0f, 8.0f, 0.0f);
            UpdateLabel(propertie);
            stack.Add(gui.AddUIElement(labels[(int)propertie]));
        }
    }

    /// <summary>
    /// The first four figures, the Tempo* ones, are seconds and read as HH:MM:SS.
    /// </summary>
    private void UpdateLabel(UIProperties propertie)
    {
        text.Clear();
        text.Append(propertie.ToString());
        text.Append(": ");
        if (propertie <= UIProperties.TempoTotal)
            text.AppendFormatTime(values[(int)propertie]);
        else
            text.Append(values[(int)propertie], "0.00");

        labels[(int)propertie].Text = text.Buffer.AsSpan(0, text.Length).ToArray();
    }

    private void RequestRender()
    {
        renderCallback?.Invoke();
    }
}
