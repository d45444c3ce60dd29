/*
 * Simulates particles on the GPU with transform feedback. Each Emitter owns two same-sized vertex
 * buffers of particle records. Each Update draws every record from one buffer as points with
 * rasterization off, captures the shader outputs into the other buffer, and then swaps them.
 * ParticleSystem holds a static list of EmitterData, binds the simulation shader and uploads each
 * emitter's spawn parameters before stepping it, then renders visible emitters as textured points
 * with depth testing off. Init must run before Update or Render, since it creates the list and
 * loads both shaders.
 */
using Silk.NET.OpenGL;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// One particle pool of maxParticlesCount slots held twice for ping-pong transform feedback. It
/// needs a current GL context through GPUContext when constructed.
/// </summary>
public class Emitter
{
    private uint tfo; //transform feed back
    private uint qro; //query uint
    private uint maxParticlesCount;
    /// <summary>
    /// 0 or 1; names the buffer holding the latest particle state, which is the one Update reads
    /// and Render draws.
    /// </summary>
    private int readBufferIndex;
    private uint numberOfParticles;
    private VertexArray[] vertexArrays = new VertexArray[2];
    public unsafe Emitter(uint maxParticlesCount)
    {
        this.maxParticlesCount = maxParticlesCount;

        uint[] temp = new uint[1];
        GPUContext.GL.GenTransformFeedbacks(1, temp);
        tfo = temp[0];

        GPUContext.GL.GenQueries(1, temp);
        qro = temp[0];

        // The attribute order must match the feedback varyings listed in
        // ParticleSystem.LoadShaders, because the captured output becomes the next Update's input.
        var bufferLayout = new BufferLayout(new LayoutElement[]
        {
            new LayoutElement(Shader.DataType.Int,"type",false),
            new LayoutElement(Shader.DataType.Vector3f,"position",false),
            new LayoutElement(Shader.DataType.Vector3f,"velocity", false),
            new LayoutElement(Shader.DataType.Float, "lifeTime",false),
            new LayoutElement(Shader.DataType.Float, "size",false),
            new LayoutElement(Shader.DataType.Float, "life",false),
            new LayoutElement(Shader.DataType.Vector4f,"color",false),
            new LayoutElement(Shader.DataType.Float,"angularVelocity",false),
            new LayoutElement(Shader.DataType.Float,"rotation",false)
        });

        uint stride = bufferLayout.GetStride();
        VertexBuffer vb = new VertexBuffer(stride * maxParticlesCount,
                                           Buffer.Type.DynamicDraw,
                                           bufferLayout);
        VertexArray va = new VertexArray(Primitive.Point);
        va.AddVertexBuffer(vb);
        vertexArrays[0] = va;

        vb = new VertexBuffer(stride * maxParticlesCount,
                                      Buffer.Type.DynamicDraw,
                                      bufferLayout);
        va = new VertexArray(Primitive.Point);
        va.AddVertexBuffer(vb);
        vertexArrays[1] = va;

        // Every slot counts as live, so each Update processes all maxParticlesCount records.
        this.numberOfParticles = maxParticlesCount;

        // Fills both buffers with a default Particle so the first Update reads defined data.
        Particle p = new Particle();
        for (int i = 0; i < (int)numberOfParticles; i++)
            SetParticle(i, p);
    }

    public uint ParticleCount() => numberOfParticles;
    public uint MaxParticleCount() => maxParticlesCount;
    public uint FreeSpace() => MaxParticleCount() - ParticleCount();
    /// <summary>
    /// Writes the same bytes into both buffers, so the value holds whichever buffer is current. The
    /// offset index*sizeof(Particle) assumes Particle's size equals the layout stride.
    /// </summary>
    public unsafe void SetParticle(int index, Particle particle)
    {
        vertexArrays[0].GetVertexBuffer(0).SetData(&particle, (uint)sizeof(Particle), index * sizeof(Particle));
        vertexArrays[1].GetVertexBuffer(0).SetData(&particle, (uint)sizeof(Particle), index * sizeof(Particle));
    }
    /// <summary>
    /// Transform feedback object, source vertex array and destination buffer (binding point 0) must
    /// all be bound before BeginTransformFeedback. The caller must already have bound a shader with
    /// feedback varyings.
    /// </summary>
    public void Update()
    {
        //Destination index
        int dstIndex = 1 - readBufferIndex;

        GPUContext.GL.BindTransformFeedback(GLEnum.TransformFeedback, tfo);
        vertexArrays[readBufferIndex].Bind();
        GPUContext.GL.BindBufferBase(BufferTargetARB.TransformFeedbackBuffer, 
                                     0,
                                     vertexArrays[dstIndex].GetVertexBuffer(0).GetID());

        // Stops the simulation draw from producing fragments; it is disabled again afterwards so
        // normal rendering is unaffected.
        GPUContext.GL.Enable(EnableCap.RasterizerDiscard);
        GPUContext.GL.BeginTransformFeedback(PrimitiveType.Points);
        GPUContext.GL.DrawArrays(PrimitiveType.Points, 0, numberOfParticles);
        GPUContext.GL.EndTransformFeedback();
        // The swap makes the freshly written buffer the source for both the next Update and
        // Render.
        readBufferIndex = dstIndex;
        GPUContext.GL.BindTransformFeedback(GLEnum.TransformFeedback, 0);
        GPUContext.GL.Disable(EnableCap.RasterizerDiscard);
    }
    public void Render()
    {
        RendererCommand.Draw(vertexArrays[readBufferIndex], numberOfParticles);
    }
}
/// <summary>
/// Plain struct holding an emitter, its texture and spawn parameters as minimum/range pairs. Copies
/// in a list do not share changes, so edits must be written back.
/// </summary>
public struct EmitterData
{
    public Emitter Emitter;
    public Texture Texture;
    public Vector4 Color;
    public float MinLife;
    public float LifeRange;
    public Vector3 MinVelocity;
    public Vector3 VelocityRange;
    public float MinSize; 
    public float SizeRange;
    public Vector3 MinPosition;
    public Vector3 PositionRange;

    public bool Running;
    public bool Visible;
    public Transform Transform;

    public EmitterData(Emitter emitter, Texture texture)
    {
        this.Emitter = emitter;
        this.Texture = texture;
        Color = new Vector4(0.0f);
        MinLife = 0.0f;
        LifeRange = 0.0f;
        MinVelocity = new Vector3(0.0f);
        VelocityRange = new Vector3(0f);
        MinSize = 0.0f;
        SizeRange = 0.0f;
        MinPosition = new Vector3(0.0f);
        PositionRange = new Vector3(0.0f);
        Running = true;
        Visible = true;
        Transform = default;
    }
}

public static class ParticleSystem
{
    private static bool initialized = false;
    private static Shader particleShader;
    private static Shader particleRenderShader;
    private static List<EmitterData> emitters;

    /// <summary>
    /// Idempotent while initialized. The list is created only once, so emitters added before a
    /// Deinit survive a later Init.
    /// </summary>
    public static void Init()
    {
        if (!initialized)
        {
            initialized = true;
            emitters ??= new List<EmitterData>();
            // Lets the vertex shader set the point size.
            GPUContext.GL.Enable(EnableCap.ProgramPointSize);
            LoadShaders();
        }
    }
    /// <summary>
    /// Deinit keeps the emitter list, and a later Init goes on with it, so no emitter's GPU
    /// objects are dropped.
    /// </summary>
    public static void Deinit()
    {
        if (initialized)
        {
            initialized = false;
            UnloadShaders();
        }
    }
    /// <summary>
    /// Needs a prior Init. Every emitter is stepped whether or not it is Visible; Running is only
    /// passed to the shader.
    /// </summary>
    public static void Update()
    {
        particleShader.Bind();
        for (int i = 0; i < emitters.Count; i++)
        {
            var emitterData = emitters[i];
            particleShader.SetVector3f("generatedPositionMin", emitterData.MinPosition);
            particleShader.SetVector3f("generatedPositionRange", emitterData.PositionRange);
            particleShader.SetFloat("generatedLifetimeMin", emitterData.MinLife);
            particleShader.SetFloat("generatedLifetimeRange", emitterData.LifeRange);
            particleShader.SetVector3f("generatedVelocityMin", emitterData.MinVelocity);
            particleShader.SetVector3f("generatedVelocityRange", emitterData.VelocityRange);
            // Angular velocity range, time step and model matrix are fixed here rather than taken
            // from EmitterData.
            particleShader.SetFloat("generatedAngularVelocityMin", 1.0f);
            particleShader.SetFloat("generatedAngularVelocityRange", 1.0f);
            particleShader.SetFloat("generatedSizeMin", emitterData.MinSize);
            particleShader.SetFloat("generatedSizeRange", emitterData.SizeRange);
            particleShader.SetBoolean("running", emitterData.Running);
            particleShader.SetFloat("deltaTime", 0.1f);
            particleShader.SetMatrix4f("model", Matrix4x4.Identity);

            emitterData.Emitter.Update();
        }
        particleShader.Unbind();
    }
    public static void Render(Matrix4x4 projectionView, Vector3 cameraPosition)
    {
        // Depth testing is switched back on afterwards no matter what its state was before the
        // call.
        GPUContext.GL.Disable(EnableCap.DepthTest);
        particleRenderShader.Bind();
        particleRenderShader.SetMatrix4f("projectionView", projectionView);
        particleRenderShader.SetVector3f("cameraPosition", cameraPosition);
        for (int i = 0; i < emitters.Count; i++)
        {
            var emitterData = emitters[i];
            if (emitterData.Visible)
            {
                particleRenderShader.SetMatrix4f("model", emitterData.Transform.ToMatrix());
                particleRenderShader.SetVector3f("emitterPosition", emitterData.Transform.Position);
                emitterData.Texture.Bind(0);
                emitterData.Emitter.Render();
                emitterData.Texture.Unbind(0);

            }
        }
        particleRenderShader.Unbind();
        GPUContext.GL.Enable(EnableCap.DepthTest);
    }

    /// <summary>
    /// Stores a copy of the struct; later changes go through index-based setters such as
    /// SetEmitterTransform.
    /// </summary>
    public static void AddEmitterData(EmitterData emitterData)
    {
        emitters.Add(emitterData);
    }
    /// <summary>
    /// Copies the struct out, edits it and stores it back, because changing a field on the list
    /// element directly would not persist.
    /// </summary>
    public static void SetEmitterTransform(Transform t, int index)
    {
        var copy = emitters[index];
        copy.Transform = t;
        emitters[index] = copy;
    }
    private static void LoadShaders()
    {
        particleRenderShader = new Shader(ResourceLoader.LoadText("Assets/ParticleRender.vs"),
                                          ResourceLoader.LoadText("Assets/ParticleRender.fs"));
        // The nine captured outputs follow the Emitter buffer layout order field for field.
        particleShader = new Shader(ResourceLoader.LoadText("Assets/Particle.vs"),
                                    ResourceLoader.LoadText("Assets/Particle.fs"),
                                    new List<string>()
                                    {
                                        "outType", "outPosition","outVelocity",
                                        "outLifetime","outSize","outLife",
                                        "outColor","outAngularVelocity","outRotation"
                                    });
    }
    /// <summary>
    /// Setting both to null lets a later Init reload them, and makes a second unload harmless.
    /// </summary>
    private static void UnloadShaders()
    {
        particleRenderShader?.Dispose();
        particleShader?.Dispose();
        particleRenderShader = null;
        particleShader = null;
    }
}
