/*
 * A tiny retained UI where every element lives in one shared List<UIElement> and is addressed by
 * its index. Each layout keeps first/last indices and chains its children through each element's
 * NextNode, ending at UIElement.InvalidNode. NanoGUI puts a root element with a FloatLayout at
 * index 0 and sends resize, layout, drawing, mouse and callback calls through it. Layouts compute
 * LayoutBox positions relative to their parent, then Draw and the mouse handlers add the parent
 * offsets back in. Elements are registered with AddUIElement, added to a layout, and the layout is
 * resized and performed before its boxes are drawn or hit-tested.
 */
using System.Collections.Generic;
using System.Numerics;
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// Places its children one after another along a single axis, each taking its own Bounds size.
/// </summary>
internal sealed class StackLayout : Layouter
{
    internal enum Orientation
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Cast to int and used as a Vector2 index: Horizontal (0) selects X and Vertical (1) selects
    /// Y.
    /// </summary>
    private Orientation orientation = Orientation.Vertical;
    private Vector2 size = Vector2.Zero;
    private List<UIElement> nodes;
    /// <summary>
    /// Indices into the shared nodes list; first equal to InvalidNode means the chain is empty.
    /// </summary>
    private uint first;
    private uint last;
    private Font font;

    public StackLayout(List<UIElement> nodes, Font font)
    {
        this.font = font;
        first = UIElement.InvalidNode;
        last = UIElement.InvalidNode;
        this.nodes = nodes;
    }

    /// <summary>
    /// Draws only the elements in this chain; unlike FloatLayout.Draw, it does not call a child's
    /// Layouter.
    /// </summary>
    public void Draw(Vector2 parentPosition)
    {
        uint currentNode = first;
        while (currentNode != UIElement.InvalidNode)
        {
            UIElement node = nodes[(int)currentNode];
            var drawPosition = parentPosition + node.LayoutBox.Position;
            // Any state other than None or Hover falls through to the pressed color.
            if (node.ElementState == UIElementState.None)
                Renderer2D.DrawRect(drawPosition, node.LayoutBox.Size, node.BackgroundColor);
            else if (node.ElementState == UIElementState.Hover)
                Renderer2D.DrawRect(drawPosition, node.LayoutBox.Size, node.BackgroundHoverColor);
            else
                Renderer2D.DrawRect(drawPosition, node.LayoutBox.Size, node.BackgroundPressedColor);

            Renderer2D.DrawText(drawPosition + node.PaddingStart,
                                    node.Text,
                                    node.Text.Length,
                                    node.TextColor,
                                    font);
            currentNode = node.NextNode;
        }
    }

    /// <summary>
    /// Stacks boxes by adding each element's Bounds along the axis. For example, vertically with
    /// bounds (100,20) then (80,30), the boxes start at (0,0) and (0,20); the other axis stays at
    /// 0.
    /// </summary>
    public void Perform()
    {
        uint currentNode = first;
        Vector2 offset = Vector2.Zero;
        while (currentNode != UIElement.InvalidNode)
        {
            UIElement node = nodes[(int)currentNode];
            node.SetLayoutBox(offset, node.Bounds);
            offset[(int)orientation] += node.Bounds[(int)orientation];
            currentNode = node.NextNode;
        }
    }

    /// <summary>
    /// Appends by linking the current last element to the new one. The traversal relies on the new
    /// element's NextNode ending the chain, and an element should sit in only one chain because it
    /// has a single NextNode.
    /// </summary>
    public void Add(uint elementID)
    {
        if (first == UIElement.InvalidNode)
        {
            first = elementID;
            last = elementID;
            return;
        }

        UIElement node = nodes[(int)last];
        node.NextNode = elementID;
        last = elementID;
    }

    /// <summary>
    /// Turns the point into this layout's local space by subtracting parentPosition before handing
    /// it to each element.
    /// </summary>
    public void MouseMove(Vector2 point, Vector2 parentPosition)
    {
        uint currentNode = first; 
        while (currentNode != UIElement.InvalidNode)
        {
            UIElement node = nodes[(int)currentNode];
            node.MouseMove(point - parentPosition);
            currentNode = node.NextNode;
        }
    }
    public void MousePressed(Vector2 point, Vector2 parentPosition)
    {
        uint currentNode = first;
        while (currentNode != UIElement.InvalidNode)
        {
            UIElement node = nodes[(int)currentNode];
            node.MousePressed(point - parentPosition);
            currentNode = node.NextNode;
        }
    }
    public void MouseReleased(Vector2 point, Vector2 parentPosition)
    {
        uint currentNode = first;
        while (currentNode != UIElement.InvalidNode)
        {
            UIElement node = nodes[(int)currentNode];
            node.MouseReleased(point - parentPosition);
            currentNode = node.NextNode;
        }
    }

    /// <summary>
    /// index is a position in chain order, not an element ID; an index outside the chain changes
    /// nothing.
    /// </summary>
    public void SetPressedCallback(int index, ElementUICallback action)
    {
        uint currentNode = first;
        int i = 0;
        while (currentNode != UIElement.InvalidNode)
        {
            UIElement node = nodes[(int)currentNode];
            if (index == i++)
                node.OnClick = action;
            currentNode = node.NextNode;
        }
    }

    public void Resize(Vector2 size)
    {
        this.size = size;
    }
}
/// <summary>
/// Places each child at an anchor on the layout's area (left/right/center, top/bottom/center),
/// offset by the matching margin, and forwards calls to each child's own Layouter.
/// </summary>
internal sealed class FloatLayout : Layouter
{
    internal enum AnchorX
    {
        Left,
        Right,
        Center
    }
    internal enum AnchorY
    {
        Top,
        Bottom,
        Center
    }
    private struct Anchor
    {
        public Anchor(AnchorX ax, AnchorY ay)
        {
            AX = ax;
            AY = ay;
        }

        public AnchorX AX { get; set; }
        public AnchorY AY { get; set; }
    }

    /// <summary>
    /// Parallel to the chain: anchors[i] belongs to the i-th added child. With a fixed size of 32,
    /// a 33rd Add throws IndexOutOfRangeException.
    /// </summary>
    Anchor[] anchors = new Anchor[32]; 
    private Vector2 size = Vector2.Zero;
    private List<UIElement> nodes;
    private uint first;
    private uint last;
    private int count;
    private Font font;

    public FloatLayout(List<UIElement> nodes, Font font)
    {
        count = 0;
        this.font = font;
        first = UIElement.InvalidNode;
        last = UIElement.InvalidNode;
        this.nodes = nodes;
    }

    public void Resize(Vector2 size)
    {
        this.size = size; 
    }

    /// <summary>
    /// Links the element and records its anchor in the same order, which is what lets Perform and
    /// Draw pair anchors[i] with the i-th node.
    /// </summary>
    public void Add(uint elementID, AnchorX ax, AnchorY ay)
    {
        if(first == UIElement.InvalidNode)
        {
            first = elementID;
            last = elementID;
        }
        else
        {
            UIElement node = nodes[(int)last];
            node.NextNode = elementID;
            last = elementID;
        }
        anchors[count++] = new Anchor(ax,ay);

    }
    /// <summary>
    /// Walks count nodes rather than stopping at InvalidNode, so count and the chain must stay in
    /// step.
    /// </summary>
    public void Perform()
    {
        var currentNode = first;
        for (int i = 0; i < count; i++)
        {
            var node = nodes[(int)currentNode];
            var floatX = AnchorToFloat(anchors[i].AX);
            var floatY = AnchorToFloat(anchors[i].AY);
            var margins = AnchorToMargin(node, anchors[i].AX, anchors[i].AY);

            // Uses size*f - bounds*f + margin. For example, with size (800,600), bounds (100,40),
            // Right/Bottom and right/bottom margins 10/5, the result is (690,555); with
            // Center/Center it is (350,280).
            Vector2 newPosition = new Vector2(size.X * floatX - node.Bounds.X * floatX + margins.X,
                                              size.Y * floatY - node.Bounds.Y * floatY + margins.Y);
            node.SetLayoutBox(newPosition, node.Bounds);
            currentNode = node.NextNode;
            // Recurses so that nested layouts are laid out in the same pass. The child's positions
            // are relative to this node's box.
            node.Layouter?.Perform();
        }
    }

    public void Draw(Vector2 parentPosition)
    {
        var currentNode = first;

        for (int i = 0; i < count; i++)
        {
            var node = nodes[(int)currentNode];
            var drawPosition = parentPosition + node.LayoutBox.Position;
            if (node.ElementState == UIElementState.None)
                Renderer2D.DrawRect(drawPosition, node.LayoutBox.Size, node.BackgroundColor);
            else if (node.ElementState == UIElementState.Hover)
                Renderer2D.DrawRect(drawPosition, node.LayoutBox.Size, node.BackgroundHoverColor);
            else
                Renderer2D.DrawRect(drawPosition, node.LayoutBox.Size, node.BackgroundPressedColor);

            Renderer2D.DrawText(drawPosition + node.PaddingStart,
                                    node.Text,
                                    node.Text.Length,
                                    node.TextColor,
                                    font);
            // The child layout gets this element's absolute position as its parent offset and is
            // drawn after this element's rectangle and text.
            node.Layouter?.Draw(drawPosition);
            currentNode = node.NextNode;
        }
    }
    public void MouseMove(Vector2 point, Vector2 parentPosition)
    {
        var currentNode = first;
        for (int i = 0; i < count; i++)
        {
            var node = nodes[(int)currentNode];
            node.MouseMove(point - parentPosition);
            // The child gets the raw point plus an accumulated parent position, so it subtracts
            // the full offset itself.
            node.Layouter?.MouseMove(point, parentPosition + node.LayoutBox.Position);
            currentNode = node.NextNode;
        }
    }
    public void MousePressed(Vector2 point, Vector2 parentPosition)
    {
        var currentNode = first;
        for (int i = 0; i < count; i++)
        {
            var node = nodes[(int)currentNode];
            node.MousePressed(point - parentPosition);
            node.Layouter?.MousePressed(point, parentPosition + node.LayoutBox.Position);
            currentNode = node.NextNode;
        }
    }
    public void MouseReleased(Vector2 point, Vector2 parentPosition)
    {
        var currentNode = first;
        for (int i = 0; i < count; i++)
        {
            var node = nodes[(int)currentNode];
            node.MouseReleased(point - parentPosition);
            node.Layouter?.MouseReleased(point,parentPosition + node.LayoutBox.Position);
            currentNode = node.NextNode;
        }
    }
    /// <summary>
    /// Only this layout's direct children are matched; the call does not recurse into child
    /// layouts.
    /// </summary>
    public void SetPressedCallback(int index, ElementUICallback action)
    {
        var currentNode = first;
        for (int i = 0; i < count; i++)
        {
            var node = nodes[(int)currentNode];
            if (index == i)
                node.OnClick = action;
            currentNode = node.NextNode;
        }
    }
    /// <summary>
    /// Any value outside the enum maps to 0, the same as Left/Top.
    /// </summary>
    private float AnchorToFloat(AnchorX ax)
    {
        switch (ax)
        {
            case AnchorX.Left:
                return 0.0f;
            case AnchorX.Right:
                return 1.0f;
            case AnchorX.Center:
                return 0.5f;
        }

        return 0.0f;
    }
    private float AnchorToFloat(AnchorY ay)
    {
        switch (ay)
        {
            case AnchorY.Top:
                return 0.0f;
            case AnchorY.Bottom:
                return 1.0f;
            case AnchorY.Center:
                return 0.5f;
        }
        return 0.0f;
    }
    /// <summary>
    /// Margin components are used as X left, Y top, Z right, W bottom. Right and bottom margins are
    /// negated to pull the box inward, and centered axes ignore margins.
    /// </summary>
    private Vector2 AnchorToMargin(UIElement b, AnchorX ax, AnchorY ay)
    {
        float y = 0.0f;
        switch (ay)
        {
            case AnchorY.Top:
                y = b.Margin.Y;
                break;
            case AnchorY.Bottom:
                y = -b.Margin.W;
                break;
            case AnchorY.Center:
                y = 0.0f;
                break;
        }

        float x= 0.0f;
        switch (ax)
        {
            case AnchorX.Left:
                x = b.Margin.X;
                break;
            case AnchorX.Right:
                x = -b.Margin.Z;
                break;
            case AnchorX.Center:
                x = 0.0f;
                break;
        }

        return new Vector2(x, y);
    }
    /// <summary>
    /// Owns the element list. Index 0 is always the root, whose FloatLayout is the entry point for
    /// every call.
    /// </summary>
    internal sealed class NanoGUI
    {
        private StackLayout layout;
        private List<UIElement> list = new List<UIElement>();
        public NanoGUI(Font font)
        {
            UIElement root = new UIElement();
            root.Layouter = new FloatLayout(list, font);
            list.Add(root);
            layout = new StackLayout(list,font);
        }

        public List<UIElement> ElementList
        {
            get => list;
        }
        public UIElement GetRoot()
        {
            return list[0];
        }
        /// <summary>
        /// Returns the index the element gets in the list: the first call after construction
        /// returns 1, because the root holds 0. The ID is not linked into any layout until it is
        /// passed to an Add.
        /// </summary>
        public uint AddUIElement(UIElement uiElement)
        {
            uint last = (uint)list.Count;
            list.Add(uiElement);
            return last;
        }
        /// <summary>
        /// Must run after Resize and before Draw or mouse handling, because those read the
        /// LayoutBox values set here.
        /// </summary>
        public void Perform()
        {
            list[0].Layouter?.Perform();
        }
        public void Resize(Vector2 size) 
        {
            list[0].Layouter?.Resize(size);
        }
        /// <summary>
        /// Starts with a zero parent offset, so the incoming point is taken in the root's space.
        /// </summary>
        public void MouseMove(Vector2 point)
        {
            list[0].Layouter?.MouseMove(point, Vector2.Zero);
        }
        public void MousePressed(Vector2 point)
        {
            list[0].Layouter?.MousePressed(point, Vector2.Zero);
        }
        public void MouseReleased(Vector2 point)
        {
            list[0].Layouter?.MouseReleased(point, Vector2.Zero);
        }
        public void Draw()
        {
            list[0].Layouter?.Draw(Vector2.Zero);
        }
        public void SetPressedCallback(int index, ElementUICallback action)
        {
            list[0].Layouter?.SetPressedCallback(index, action);
        }
    }

}
