/*
 * Hosts a map renderer inside an Avalonia OpenGL control. The GL callbacks set up the shared
 * engine context, size the map in device pixels and render it each frame. Pointer events are
 * scaled to device pixels and passed on as press, move, drag and release. The map asks for redraws
 * through a callback that keeps at most one frame request posted to the UI thread at a time. Init
 * must run before any render, and a null glApi marks a control with no live context, after deinit
 * or context loss.
 */
using System;
using System.Numerics;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Avalonia.Threading;
using Silk.NET.OpenGL;
using StbTrueTypeSharp;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Mathematics.Model.Drawing;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia
{
    public class Mapa3DLightComponent : OpenGlControlBase, ICustomHitTest
    {
        /// <summary>
        /// The one renderer instance for the control's whole lifetime; IMapa exposes it only once
        /// OpenGL init has run.
        /// </summary>
        private readonly CSMapa3DLight mapa3DImplementation = new();

        private IMapa3DLight mapa3DInterface;

        public IMapa3DLight IMapa
        {
            get { return mapa3DInterface; }
            private set { SetAndRaise(IMapaProperty, ref mapa3DInterface, value); }
        }

        public static readonly DirectProperty<Mapa3DLightComponent, IMapa3DLight> IMapaProperty =
            AvaloniaProperty.RegisterDirect<Mapa3DLightComponent, IMapa3DLight>(nameof(IMapa), o => o.IMapa);

        private bool isDragging;
        private Vector2 dragStart;

        private GL glApi;

        /// <summary>
        /// The whole bounds rectangle counts as a hit, so input reaches the control over any part
        /// of it.
        /// </summary>
        public bool HitTest(Point point) => Bounds.Contains(point);

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Handlers are added on attach and removed on detach, so a control moved between trees
            // is never subscribed twice.
            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            PointerReleased += OnPointerReleased;
            PointerCaptureLost += OnPointerCaptureLost;
            LayoutUpdated += OnLayoutUpdated;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            PointerPressed -= OnPointerPressed;
            PointerMoved -= OnPointerMoved;
            PointerReleased -= OnPointerReleased;
            PointerCaptureLost -= OnPointerCaptureLost;
            LayoutUpdated -= OnLayoutUpdated;

            base.OnDetachedFromVisualTree(e);
        }

        protected override void OnOpenGlInit(GlInterface gl)
        {
            if (gl == null)
                return;

            // The GPU context must be set before resources load and before Initialize. Resize runs
            // first so the map starts at the control's pixel size, and IMapa is assigned last,
            // once the renderer is ready.
            glApi = GL.GetApi(gl.GetProcAddress);
            NanoEngine.GPUContext.SetGPUContext(glApi, gl.ContextInfo.Version);
            NanoEngine.ResourceLoader.Init(typeof(CSMapa3DLight).Assembly);

            float w = (float)(Bounds.Width * GetScale());
            float h = (float)(Bounds.Height * GetScale());

            mapa3DImplementation.Resize(w, h);
            mapa3DImplementation.Initialize();
            mapa3DImplementation.SetRenderCallback(RenderQueued);

            IMapa = mapa3DImplementation;
        }

        protected override void OnOpenGlDeinit(GlInterface gl)
        {
            mapa3DImplementation.Shutdown();

            glApi = null;
        }

        protected override void OnOpenGlRender(GlInterface gl, int fb)
        {
            if (glApi == null || gl == null)
                return;

            NanoEngine.Time.End();
            NanoEngine.Time.Begin();

            float scale = GetScale();
            // Sizes are in device pixels and clamped to at least 1: a 400 by 0 control at scale
            // 1.5 gets a 600 by 1 viewport.
            int fbWidth = Math.Max(1, (int)(Bounds.Width * scale));
            int fbHeight = Math.Max(1, (int)(Bounds.Height * scale));

            NanoEngine.RendererCommand.Viewport(0, 0, fbWidth, fbHeight);

            mapa3DImplementation.Render();

            NanoEngine.Time.End();
        }

        protected override void OnOpenGlLost()
        {
            try
            {
                // Any exception from Shutdown after the context is lost is swallowed, so glApi is
                // still cleared.
                mapa3DImplementation.Shutdown();
            }
            catch { }

            glApi = null;
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(sender as Control);

            // Only a left press is handled. It sets the first drag reference point and captures
            // the pointer, so moves and the release still arrive outside the bounds.
            if (!point.Properties.IsLeftButtonPressed)
                return;

            float scale = GetScale();

            Vector2 pos = new Vector2(
                (float)(point.Position.X * scale),
                (float)(point.Position.Y * scale)
            );

            mapa3DImplementation.MousePressed(pos);

            isDragging = true;
            dragStart = pos;

            e.Pointer.Capture(this);
        }

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            var point = e.GetCurrentPoint(sender as Control);

            float scale = GetScale();

            Vector2 pos = new Vector2(
                (float)(point.Position.X * scale),
                (float)(point.Position.Y * scale)
            );

            // Every move reaches the overlay, for hover; only a drag pans the map.
            mapa3DImplementation.MouseMove(pos);

            if (!isDragging)
                return;

            // The delta is measured from the previous move, not from the press: a press at (10,
            // 10) with moves to (15, 12) and (20, 12) gives deltas (5, 2) then (5, 0).
            Vector2 delta = pos - dragStart;
            dragStart = pos;

            mapa3DImplementation.MouseDrag(pos, delta);
        }

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // A release with no drag in progress is ignored, and capture is given up only if this
            // control still holds it.
            if (!isDragging)
                return;

            isDragging = false;

            var point = e.GetCurrentPoint(sender as Control);
            mapa3DImplementation.MouseReleased(new Vector2(
                (float)(point.Position.X * GetScale()),
                (float)(point.Position.Y * GetScale())
            ));

            if (Equals(e.Pointer.Captured, this))
                e.Pointer.Capture(null);
        }

        private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            // Losing capture ends the drag without calling MouseReleased on the map.
            isDragging = false;
        }

        private void OnLayoutUpdated(object? sender, EventArgs e)
        {
            // Resize is sent on every layout pass, in device pixels as in render.
            float w = (float)(Bounds.Width * GetScale());
            float h = (float)(Bounds.Height * GetScale());

            mapa3DImplementation.Resize(w, h);
        }

        private float GetScale()
        {
            // Falls back to a scale of 1 when the control is not in a visual tree.
            return (float)(VisualRoot?.RenderScaling ?? 1f);
        }

        bool frameQueued = false;
        /// <summary>
        /// Static, with the control passed as state, so a post needs no new closure. The flag is
        /// cleared first, so a RenderQueued call after this point posts again.
        /// </summary>
        private static readonly SendOrPostCallback ActionCallBack = state =>
        {
            var control = (Mapa3DLightComponent)state;

            control.frameQueued = false;
            control.RequestNextFrameRendering();
        };

        private void RenderQueued()
        {
            // Folds any number of render callbacks into one posted request until that request
            // runs.
            if (frameQueued)
                return;

            frameQueued = true;

            Dispatcher.UIThread.Post(
                ActionCallBack,
                this,
                DispatcherPriority.Render
            );
        }
    }
}
