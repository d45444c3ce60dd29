/*
 * Gives a UI element its intrinsic size, padding, margin and per-state colors, plus a LayoutBox
 * that a layouter assigns through SetLayoutBox. The mouse methods hit-test that box to move
 * between the None, Hover and Clicked states, and a press inside the box fires OnClick. NextNode
 * holds a uint index and defaults to InvalidNode.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public struct LayoutBox
{
  public Vector2 Position { get; set; }
  public Vector2 Size { get; set; }

  /// <summary>
  /// Edges count as inside: a box at (0,0) with size (10,10) contains (10,10).
  /// </summary>
  public bool Contains(Vector2 point)
  {
    return point.X >= Position.X && point.X <= Position.X + Size.X &&
           point.Y >= Position.Y && point.Y <= Position.Y + Size.Y;
  }
}

public class UIElement
{
    public UIElement() { }
    public UIElement(Vector2 bounds) { this.bounds = bounds; }
    public UIElement(char[] text, Font font) {

      // With a null font, bounds stay zero and only the text and its color are set.
      if (font != null)
        this.bounds = new Vector2(font.TextWidth(text), font.LineHeight);

      Text = text;
      TextColor = new Vector4(0,0,0,1);
    }

    public static uint InvalidNode => uint.MaxValue;

    public char[] Text { get; set; }
    public Vector4 Margin { get; set; }
    public Vector4 Padding { get; set; }

    public Vector2 MarginStart => new Vector2(Margin.X, Margin.Y);
    public Vector2 PaddingStart => new Vector2(Padding.X, Padding.Y);

    public uint NextNode { get; set; } = InvalidNode;

    /// <summary>
    /// Intrinsic size plus padding on both sides: (100,20) with padding (4,2,4,2) gives (108,24).
    /// </summary>
    public Vector2 Bounds => bounds + new Vector2(Padding.X + Padding.Z, Padding.Y + Padding.W);
    public Vector4 TextColor { get; set; }
    public Vector4 BackgroundColor { get; set; } = new Vector4(0,0,0,0);
    public Vector4 BackgroundHoverColor { get; set; } = new Vector4(0,0,0,0);
    public Vector4 BackgroundPressedColor { get; set; } = new Vector4(0,0,0,0);
    public LayoutBox LayoutBox { get { return layoutBox; } set { layoutBox = value; } }
    public UIElementState ElementState => state;
    public ElementUICallback OnClick { get; set; }
    public Layouter Layouter { get; set; }

    public void MouseMove(Vector2 position)
    {
        // While the element is Clicked, moves never change its state; only MouseReleased leaves
        // Clicked.
        if (state != UIElementState.Clicked)
        {
            if (layoutBox.Contains(position))
            {
                state = UIElementState.Hover;                
            }
            else
            {
                state = UIElementState.None;
            }
        }
    }

    public void MousePressed(Vector2 position)
    {
        if (layoutBox.Contains(position))
        {
            state = UIElementState.Clicked;
            // OnClick fires on press, not on release; a press outside the box changes nothing.
            OnClick?.Invoke(this);
        }
    }

    /// <summary>
    /// Always ends in Hover or None, which clears Clicked even when the release falls outside the
    /// box.
    /// </summary>
    public void MouseReleased(Vector2 position)
    {
        if (layoutBox.Contains(position))
        {
            state = UIElementState.Hover;
        }
        else
        {
            state = UIElementState.None;
        }
    }

    public void SetLayoutBox(Vector2 position, Vector2 size)
    {
        layoutBox.Position = position;
        layoutBox.Size = size;
    }

    private Vector2 bounds;
    private LayoutBox layoutBox;
    private UIElementState state = UIElementState.None;
}
