/*
 * Declares the contract for a lightweight map view. It covers starting and stopping the engine,
 * placing and showing a vehicle, and adding fixed polygons and circles tagged with a sensor value.
 * It also covers a legend and numbered layers, rendering and resizing, sending values and button
 * callbacks to an on-screen UI, and passing on mouse input.
 */
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia;

public interface IMapa3DLight
{
    // Engine
    public void Initialize();
    public void Shutdown();

    public void SetVehiclePosition(Point2D position);
    public void SetVehicleRotation(float angle);
    public void SetVehicleVisible(bool visible);
    public void AddPolygonImmutable(Polygon2D polygon, float sensor);
    public void AddCircleImmutable(Point2D postion, float radius, float sensor);

    public void SetLegend(LegendWithPaint legend);
    public void AddLayer();
    public void SetLayer(uint layer);
    public uint LayerCount();

    // Render
    public void Render();
    public void Resize(float width, float height);


    public void SetUIPropertie(UIProperties propertie, float value);
    public void SetUIButtonCallback(UIButton button, ElementUICallback action);
    public void SetRenderCallback(RenderCallback callback);
    public void SetUIRender(bool enable);


    // Inputs
    public void MouseMove(System.Numerics.Vector2 mouse);
    public void MousePressed(System.Numerics.Vector2 mouse);
    public void MouseReleased(System.Numerics.Vector2 mouse);
}

/// <summary>
/// Keys for the float values pushed through SetUIPropertie; the Colheita_ entries form their own
/// group.
/// </summary>
public enum UIProperties
{
    TempoParado,
    TempoTranslado,
    TempoTrabalhado,
    TempoTotal,
    Velocidade,
    AreaPercorrida,
    RPMAtual,
    Rendimento,
    Tanque,
    DoseReal,
    Colheita_AreaTrabalhada,
    Colheita_ArvoresPorHora,
    Colheita_ArvoresCortadas,
}

/// <summary>
/// Buttons that SetUIButtonCallback can bind to an action.
/// </summary>
public enum UIButton
{
    Voltar,
    Ligar,
    CortarArvore,
    DescarregarArvores,
}

public delegate void RenderCallback();
