using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.OpenGL;
using Avalonia.Themes.Simple;
using Avalonia.Threading;
using Silk.NET.OpenGL;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
using Xunit;

namespace Mapa3DLight.Tests;

/// <summary>
/// The tests that open windows share Avalonia's one UI thread and the engine's static renderer,
/// so they run one at a time.
/// </summary>
[CollectionDefinition("Window", DisableParallelization = true)]
public sealed class WindowCollection
{
}

internal sealed class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new SimpleTheme());
    }
}

/// <summary>
/// The control as a host uses it, reading back each frame it draws.
/// </summary>
internal sealed class ReadbackMap : Mapa3DLightComponent
{
    public TaskCompletionSource<Frame>? NextFrame;

    /// <summary>
    /// Engine code for the next frame, run after the map has drawn and before the read, while the
    /// control's GL context is current.
    /// </summary>
    public Action? OnGl;

    protected override void OnOpenGlRender(GlInterface gl, int fb)
    {
        base.OnOpenGlRender(gl, fb);
        try
        {
            OnGl?.Invoke();
        }
        catch (Exception e)
        {
            NextFrame?.TrySetException(e);
        }
        finally
        {
            OnGl = null;
        }

        int width = (int)Bounds.Width;
        int height = (int)Bounds.Height;
        byte[] pixels = new byte[width * height * 4];
        GPUContext.GL.ReadPixels<byte>(0, 0, (uint)width, (uint)height, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        NextFrame?.TrySetResult(new Frame(width, height, pixels));
    }
}

/// <summary>
/// One frame's pixels; At takes control coordinates, y down, while GL's rows go up.
/// </summary>
internal sealed record Frame(int Width, int Height, byte[] Pixels)
{
    public Vector4 At(int x, int y)
    {
        int i = ((Height - 1 - y) * Width + x) * 4;
        return new Vector4(Pixels[i], Pixels[i + 1], Pixels[i + 2], Pixels[i + 3]) / 255.0f;
    }

    /// <summary>
    /// The pixel of a map point, with the view centred on (centerX, centerY) at one unit a pixel
    /// (a 400 x 400 window shows the 400 units of the view).
    /// </summary>
    public Vector4 AtMap(float x, float y, float centerX = 0, float centerY = 0)
    {
        return At((int)(Width / 2 + x - centerX), (int)(Height / 2 - (y - centerY)));
    }
}

/// <summary>
/// A window whose content is the map control, on Avalonia's UI thread.
/// </summary>
internal sealed class MapHost
{
    private static readonly Lazy<Task> started = new Lazy<Task>(StartAvalonia);

    public Window Window { get; }
    public ReadbackMap Control { get; }
    public IMapa3DLight Map => Control.IMapa;

    private MapHost(Window window, ReadbackMap control)
    {
        Window = window;
        Control = control;
    }

    /// <summary>
    /// Opens the window and waits for the control's GL init to hand out IMapa.
    /// </summary>
    public static async Task<MapHost> Open(int width = 400, int height = 400)
    {
        await started.Value;
        return await OnUi(async () =>
        {
            ReadbackMap control = new ReadbackMap();
            TaskCompletionSource ready = new TaskCompletionSource();
            control.PropertyChanged += (sender, e) =>
            {
                if (e.Property == Mapa3DLightComponent.IMapaProperty && control.IMapa != null)
                    ready.TrySetResult();
            };
            Window window = new Window { Width = width, Height = height, Content = control };
            window.Show();
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
            return new MapHost(window, control);
        });
    }

    /// <summary>
    /// Runs the change on the UI thread and returns the next frame the control draws. A change
    /// must bring that frame about through the map's render callback; with no change the frame
    /// is asked for here. gl runs in that frame with the GL context current.
    /// </summary>
    public Task<Frame> Frame(Action<IMapa3DLight>? change = null, Action? gl = null)
    {
        return OnUi(async () =>
        {
            Control.NextFrame = new TaskCompletionSource<Frame>();
            Control.OnGl = gl;
            if (change != null)
                change(Map);
            else
                Control.RequestNextFrameRendering();
            return await Control.NextFrame.Task.WaitAsync(TimeSpan.FromSeconds(20));
        });
    }

    /// <summary>
    /// Raises a left-button pointer event on the control at a point in its own coordinates.
    /// </summary>
    public Task Pointer(RoutedEvent kind, float x, float y)
    {
        return OnUi(() =>
        {
            Point position = new Point(x, y);
            bool down = kind != InputElement.PointerReleasedEvent;
            PointerPointProperties properties = new PointerPointProperties(
                down ? RawInputModifiers.LeftMouseButton : RawInputModifiers.None,
                kind == InputElement.PointerPressedEvent ? PointerUpdateKind.LeftButtonPressed :
                kind == InputElement.PointerReleasedEvent ? PointerUpdateKind.LeftButtonReleased : PointerUpdateKind.Other);
            PointerEventArgs args = kind == InputElement.PointerPressedEvent
                ? new PointerPressedEventArgs(Control, mouse, Control, position, 0, properties, KeyModifiers.None)
                : kind == InputElement.PointerReleasedEvent
                    ? new PointerReleasedEventArgs(Control, mouse, Control, position, 0, properties, KeyModifiers.None, MouseButton.Left)
                    : new PointerEventArgs(kind, Control, mouse, Control, position, 0, properties, KeyModifiers.None);
            Control.RaiseEvent(args);
            return Task.CompletedTask;
        });
    }

    public Task Resize(int width, int height)
    {
        return OnUi(() =>
        {
            Window.Width = width;
            Window.Height = height;
            return Task.CompletedTask;
        });
    }

    public Task Close()
    {
        return OnUi(() =>
        {
            Window.Close();
            return Task.CompletedTask;
        });
    }

    public static Task<T> OnUi<T>(Func<Task<T>> action) => Dispatcher.UIThread.InvokeAsync(action);

    public static Task OnUi(Func<Task> action) => Dispatcher.UIThread.InvokeAsync(action);

    private readonly Avalonia.Input.Pointer mouse = new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), PointerType.Mouse, true);

    /// <summary>
    /// Avalonia runs on its own thread for the whole test run, with Mesa's software renderer
    /// allowed as the example allows it.
    /// </summary>
    private static Task StartAvalonia()
    {
        TaskCompletionSource setUp = new TaskCompletionSource();
        Thread thread = new Thread(() =>
        {
            AppBuilder.Configure<TestApp>()
                      .UsePlatformDetect()
                      .With(new X11PlatformOptions { GlxRendererBlacklist = new List<string>() })
                      .SetupWithoutStarting();
            setUp.SetResult();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        });
        thread.IsBackground = true;
        thread.Start();
        return setUp.Task;
    }
}
