/*
 * Tests the overlay's pointer and layout code. A lone UIElement goes through move, press and
 * release. FloatLayout places nodes of a shared list by index at anchors, and a NanoGUI's root
 * float layout holds a panel laid out by a nested StackLayout, with pressed callbacks reached by
 * index. The last test covers the fixed-capacity StringBuilder's time format and truncation. The
 * layout tests fill the element list, register indices with a layouter, call Resize and then
 * Perform, and read LayoutBox.
 */
using System.Numerics;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
using Xunit;

namespace Mapa3DLight.Tests;

/// <summary>
/// The rules under the overlay: element states, float and stack placement, callbacks by index,
/// and the text of the figures.
/// </summary>
public sealed class OverlayTests
{
    [Fact]
    public void ElementHoversOnMoveAndFiresOnPressUntilReleased()
    {
        UIElement element = new UIElement(new Vector2(20, 10));
        // The box sits at (10, 10) with the element's own size, so it spans x 10 to 30 and y 10 to
        // 20.
        element.SetLayoutBox(new Vector2(10, 10), element.Bounds);
        int clicks = 0;
        element.OnClick = e => clicks++;

        element.MouseMove(new Vector2(15, 15));
        Assert.Equal(UIElementState.Hover, element.ElementState);
        element.MousePressed(new Vector2(50, 50));
        Assert.Equal(0, clicks);
        // (30, 20) is the box's far corner, so the edge counts as inside and the press fires
        // OnClick.
        element.MousePressed(new Vector2(30, 20));
        Assert.Equal((UIElementState.Clicked, 1), (element.ElementState, clicks));
        // A pressed element stays pressed while the pointer moves off it.
        element.MouseMove(new Vector2(50, 50));
        Assert.Equal(UIElementState.Clicked, element.ElementState);
        element.MouseReleased(new Vector2(50, 50));
        // Release clears Clicked, and since the pointer is outside, the state drops to None rather
        // than Hover.
        Assert.Equal(UIElementState.None, element.ElementState);
    }

    [Fact]
    public void FloatLayoutPlacesChildrenByAnchorAndMargin()
    {
        List<UIElement> nodes = new List<UIElement>();
        // Layout indices are positions in nodes, so the order of the Add calls below gives 0, 1
        // and 2.
        FloatLayout layout = new FloatLayout(nodes, null!);
        UIElement bottomRight = Add(nodes, new Vector2(100, 50));
        bottomRight.Margin = new Vector4(0, 0, 10, 20);
        UIElement center = Add(nodes, new Vector2(100, 50));
        UIElement topLeft = Add(nodes, new Vector2(100, 50));
        topLeft.Margin = new Vector4(5, 7, 0, 0);
        topLeft.Padding = new Vector4(1, 2, 3, 4);
        layout.Add(0, FloatLayout.AnchorX.Right, FloatLayout.AnchorY.Bottom);
        layout.Add(1, FloatLayout.AnchorX.Center, FloatLayout.AnchorY.Center);
        layout.Add(2, FloatLayout.AnchorX.Left, FloatLayout.AnchorY.Top);

        layout.Resize(new Vector2(800, 600));
        layout.Perform();

        // Right and bottom anchors subtract the size and the margin's third and fourth values: 800
        // - 100 - 10 = 690 and 600 - 50 - 20 = 530.
        Assert.Equal(new Vector2(690, 530), bottomRight.LayoutBox.Position);
        // Centering halves the leftover space: (800 - 100) / 2 = 350 and (600 - 50) / 2 = 275.
        Assert.Equal(new Vector2(350, 275), center.LayoutBox.Position);
        Assert.Equal(new Vector2(5, 7), topLeft.LayoutBox.Position);
        // Padding grows the box to 100 + 1 + 3 = 104 wide and 50 + 2 + 4 = 56 high, while the
        // margin alone sets the position.
        Assert.Equal(new Vector2(104, 56), topLeft.LayoutBox.Size);
    }

    [Fact]
    public void NestedStackStacksItsChildrenAndTakesPointerInputInsideItsParent()
    {
        FloatLayout.NanoGUI gui = new FloatLayout.NanoGUI(null!);
        FloatLayout root = (FloatLayout)gui.GetRoot().Layouter;
        UIElement button = new UIElement(new Vector2(40, 20));
        UIElement panel = new UIElement(new Vector2(100, 100)) { Margin = new Vector4(10, 100, 0, 0) };
        // The stack reads the same ElementList as the GUI, so indices returned by AddUIElement
        // work in both layouters.
        StackLayout stack = new StackLayout(gui.ElementList, null!);
        panel.Layouter = stack;
        root.Add(gui.AddUIElement(button), FloatLayout.AnchorX.Left, FloatLayout.AnchorY.Top);
        root.Add(gui.AddUIElement(panel), FloatLayout.AnchorX.Left, FloatLayout.AnchorY.Top);
        UIElement first = new UIElement(new Vector2(60, 20));
        UIElement second = new UIElement(new Vector2(60, 30));
        stack.Add(gui.AddUIElement(first));
        stack.Add(gui.AddUIElement(second));
        List<string> clicked = new List<string>();
        // GUI indices follow the AddUIElement order: button is 0, panel 1, first 2 and second 3.
        gui.SetPressedCallback(0, e => clicked.Add("button"));
        gui.SetPressedCallback(1, e => clicked.Add("panel"));
        // The stack's index counts its own entries, so 1 here is its second child, not the panel.
        stack.SetPressedCallback(1, e => clicked.Add("second"));

        gui.Resize(new Vector2(400, 300));
        gui.Perform();

        // Stack positions are relative to the panel, and second starts below first's 20-pixel
        // height.
        Assert.Equal(new Vector2(0, 20), second.LayoutBox.Position);
        // (15, 125) is 5, 25 inside the panel at (10, 100): on the second child, not the first.
        gui.MouseMove(new Vector2(15, 125));
        Assert.Equal((UIElementState.None, UIElementState.Hover), (first.ElementState, second.ElementState));
        gui.MousePressed(new Vector2(15, 125));
        gui.MousePressed(new Vector2(5, 5));
        // The panel's callback runs before its child's, and the later press at (5, 5) lands on the
        // button at the root's top left.
        Assert.Equal(["panel", "second", "button"], clicked);
    }

    [Fact]
    public void StringBuilderFormatsTimesAndTruncatesAtCapacity()
    {
        StringBuilder time = new StringBuilder(16);
        time.AppendFormatTime(3725.9f);
        StringBuilder small = new StringBuilder(4);
        small.Append("abcdef");
        small.Append(12.5f, "0.00");

        // 3725.9 seconds is 1 hour, 2 minutes and 5.9 seconds, and the fraction is dropped, not
        // rounded.
        Assert.Equal("01:02:05", new string(time.Buffer, 0, time.Length));
        // A capacity of 4 keeps only "abcd", and the float appended after that adds nothing.
        Assert.Equal("abcd", new string(small.Buffer, 0, small.Length));
    }

    /// <summary>
    /// Adds the element to nodes so that its list index matches the number later passed to
    /// FloatLayout.Add.
    /// </summary>
    private static UIElement Add(List<UIElement> nodes, Vector2 bounds)
    {
        UIElement element = new UIElement(bounds);
        nodes.Add(element);
        return element;
    }
}
