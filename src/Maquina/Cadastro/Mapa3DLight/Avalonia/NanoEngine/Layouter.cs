/*
 * Declares the layout contract: resize, perform and draw, plus mouse move, press and release
 * handlers that each take a point and the parent's position, and a pressed-callback setter by
 * index.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public enum UIElementState
{
    None    = 0,
    Hover   = 1,
    Clicked = 2
}

public delegate void ElementUICallback(UIElement uiElement);

public interface Layouter
{
    void Resize(Vector2 size);

    void Perform();

    void Draw(Vector2 parentPosition);

    void MouseMove(Vector2 point, Vector2 parentPosition);

    void MousePressed(Vector2 point, Vector2 parentPosition);

    void MouseReleased(Vector2 point, Vector2 parentPosition);

    void SetPressedCallback(int index, ElementUICallback action);
}
