/*
 * Keeps shapes of a single kind (filled polygons, thick polylines or circle quads) as interleaved
 * float vertices and ushort indices in a GeometryList, and draws them with a Shader through a
 * Batch. Each Add overload turns its input into triangles and returns the id from GeometryList,
 * and Replace and Remove take that id later. The layer type given to the constructor picks the
 * vertex layout, and each Add or Replace overload suits just one type, which only Debug.Assert
 * checks. Draw needs both a shader and a batch set. It uploads the legend's colour ranges as
 * uniforms and then submits the whole vertex and index buffers in one Begin/End pair.
 */
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

using System.Diagnostics;
using System.Numerics;

using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Mathematics.Model;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Solribex.Mathematics.Model.Drawing;

using static Silk.NET.OpenGL.GL;

internal sealed class DynamicLayer
{
    /// <summary>
    /// Fixed for the layer's lifetime because the GeometryList layout is built from it in the
    /// constructor.
    /// </summary>
    private LayerType layerType;
    private GeometryList? geometryList;
    private LegendWithPaint? legend;
    /// <summary>
    /// Copy of the legend's ranges taken by SetLegend; Draw reads only this array, never the legend
    /// itself.
    /// </summary>
    private ColorRange[]? ranges;
    private Shader? shader;
    private Batch? batch;

    /// <summary>
    /// Template unit square centred on the origin, five floats per vertex in the order x, y, u, v,
    /// sensor, matching the circle layout.
    /// </summary>
    private float[] quadVertices = new float[]
       {
            -0.5f, -0.5f, 0.0f, 0.0f, 0.0f, // bottom left
             0.5f, -0.5f, 1.0f, 0.0f, 0.0f,// bottom right
             0.5f,  0.5f, 1.0f, 1.0f, 0.0f,// top right
            -0.5f,  0.5f, 0.0f, 1.0f, 0.0f // top left
       };

    /// <summary>
    /// Scratch array that the circle Add and Replace fill; only x, y and sensor are written, so u
    /// and v keep the template's values.
    /// </summary>
    private float[] quadVerticesBuffer = new float[]
   {
            -0.5f, -0.5f, 0.0f, 0.0f, 0.0f, // bottom left
             0.5f, -0.5f, 1.0f, 0.0f, 0.0f,// bottom right
             0.5f,  0.5f, 1.0f, 1.0f, 0.0f,// top right
            -0.5f,  0.5f, 0.0f, 1.0f, 0.0f // top left
   };

    /// <summary>
    /// Two triangles covering the four template corners.
    /// </summary>
    private ushort[] quadIndices = new ushort[] // note that we start from 0!
    {
            0, 1, 2,
            2, 3, 0
    };

    private ushort[] quadIndicesBuffer = new ushort[] // note that we start from 0!
  {
            0, 1, 2,
            2, 3, 0
        };

    public DynamicLayer(LayerType layerType, Batch batch, Shader shader)
    {
        this.layerType = layerType;
        if (layerType == LayerType.Circle)
        {
            // The circle layout uses five floats per vertex, so the quad arrays step by 5.
            geometryList = new GeometryList(new BufferLayout([
                new LayoutElement(Shader.DataType.Vector2f, "v_position", false),
                new LayoutElement(Shader.DataType.Vector2f, "v_uv", false),
                new LayoutElement(Shader.DataType.Float, "v_sensor", false)
                ]));

        }
        else
        {
            // Polygon and line layers share a three-float stride of x, y and sensor.
            geometryList = new GeometryList(new BufferLayout([
                new LayoutElement(Shader.DataType.Vector2f, "v_position", false),
                new LayoutElement(Shader.DataType.Float, "v_sensor", false)
                ]));
        }

        this.shader = shader;
        this.batch = batch;
    }

    public void SetLegend(LegendWithPaint legend)
    {
        this.legend = legend;
        ranges = legend.GetRanges().ToArray();
    }

    public void SetShader(Shader shader)
    {
        this.shader = shader;
    }

    public void SetBatch(Batch batch)
    {
        this.batch = batch;
    }

    /// <summary>
    /// Tessellates the outline with Earcut and stores it with the sensor value on every vertex; the
    /// cast to ushort assumes the outline has at most 65536 points.
    /// </summary>
    public uint Add(Polygon2D polygon, float sensor)
    {
        Debug.Assert(layerType == LayerType.Polygon, "Adicinonando poligonos em layer de outro tipo");
        // Earcut takes flat x, y pairs, and the empty hole array makes it treat the whole outline
        // as one ring.
        var vertex = polygon.PolyLine2D.Points.SelectMany(p => new double[] { p.X, p.Y }).ToArray();

        var indicesList = Earcut.Tessellate(vertex, Array.Empty<int>());

        // Built from the same points in the same order, so Earcut's indices point at the matching
        // float vertices.
        var vertexf = polygon.PolyLine2D.Points.SelectMany(p => new float[] { (float)p.X, (float)p.Y,sensor }).ToArray();
        var indices = indicesList.Select(i => (ushort)i).ToArray();
        return geometryList.Add(vertexf, indices);

    }
    /// <summary>
    /// PolylineMesher returns a plain triangle list with round joins and caps, and
    /// Indexer.ToIndexed merges it into shared vertices and indices.
    /// </summary>
    public uint Add(PolyLine2D polyline, float thickness, float sensor)
    {
        Debug.Assert(layerType == LayerType.Line, "Adicinonando linhas em layer de outro tipo");
        var points = polyline.Points.Select(p=> new Vector2((float)p.X, (float)p.Y)).ToArray();
        List<Vector2> trianglesV2 = PolylineMesher.Create(points, thickness, PolylineMesher.JointStyle.ROUND, PolylineMesher.EndCapStyle.ROUND);

        (Vector2[] verticesV2, ushort[] indices) = Indexer.ToIndexed(trianglesV2);

        var vertices = verticesV2.SelectMany(p => new float[] {  p.X,  p.Y, sensor }).ToArray();
        return geometryList.Add(vertices, indices);
    }
    public uint Add(Point2D position, float radius, float sensor)
    {
        Debug.Assert(layerType == LayerType.Circle, "Adicinonando poligonos em layer de outro tipo");

        // Steps one vertex (5 floats) at a time through the template.
        for (int i = 0; i < quadVertices.Length; i += 5)
        {
            // Offsets are scaled by the diameter, so the quad's half-width is radius; radius 4 at
            // (10, 0) gives x from 6 to 14.
            quadVerticesBuffer[i + 0] = quadVertices[i + 0] * 2.0f * radius + (float)position.X;
            quadVerticesBuffer[i + 1] = quadVertices[i + 1] * 2.0f * radius + (float)position.Y;
            // The sensor goes in the fifth slot, read through the v_sensor attribute.
            quadVerticesBuffer[i + 4] = sensor;
        }

        for (int i = 0; i < quadIndices.Length; i++)
        {
            quadIndicesBuffer[i] = quadIndices[i];
        }
        return geometryList.Add(quadVerticesBuffer, quadIndicesBuffer);
    }

    /// <summary>
    /// Runs the same tessellation as the polygon Add but keeps the existing id.
    /// </summary>
    public void Replace(uint id, Polygon2D polygon, float sensor)
    {
        Debug.Assert(layerType == LayerType.Polygon, "Adicinonando poligonos em layer de outro tipo");
        var vertex = polygon.PolyLine2D.Points.SelectMany(p => new double[] { p.X, p.Y }).ToArray();

        var indicesList = Earcut.Tessellate(vertex, Array.Empty<int>());

        var vertexf = polygon.PolyLine2D.Points.SelectMany(p => new float[] { (float)p.X, (float)p.Y, sensor }).ToArray();
        var indices = indicesList.Select(i => (ushort)i).ToArray();

        geometryList.Replace(id, vertexf, indices);
    }
    public void Replace(uint id, PolyLine2D polyline, float thickness, float sensor)
    {
        Debug.Assert(layerType == LayerType.Line, "Adicinonando linhas em layer de outro tipo");
        var points = polyline.Points.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
        List<Vector2> trianglesV2 = PolylineMesher.Create(points, thickness, PolylineMesher.JointStyle.ROUND, PolylineMesher.EndCapStyle.ROUND);
        (Vector2[] verticesV2, ushort[] indices) = Indexer.ToIndexed(trianglesV2);
        var vertices = verticesV2.SelectMany(p => new float[] { p.X, p.Y, sensor }).ToArray();

        geometryList.Replace(id, vertices, indices);
    }
    /// <summary>
    /// Fills the scratch quad exactly as the circle Add does, then replaces the geometry under id.
    /// </summary>
    public void Replace(uint id, Point2D position, float radius, float sensor)
    {
        Debug.Assert(layerType == LayerType.Circle, "Adicinonando poligonos em layer de outro tipo");

        for (int i = 0; i < quadVertices.Length; i += 5)
        {
            quadVerticesBuffer[i + 0] = quadVertices[i + 0] * 2.0f * radius + (float)position.X;
            quadVerticesBuffer[i + 1] = quadVertices[i + 1] * 2.0f * radius + (float)position.Y;
            quadVerticesBuffer[i + 4] = sensor;
        }

        for (int i = 0; i < quadIndices.Length; i++)
        {
            quadIndicesBuffer[i] = quadIndices[i];
        }
        geometryList.Replace(id, quadVerticesBuffer, quadIndicesBuffer);
    }

    public void Remove(uint id)
    {
        geometryList.Remove(id);
    }
    public LayerType GetLayerType() { return layerType; }

    public void Draw(Vector3 position)
    {
        // Without a shader or batch the layer draws nothing and returns quietly.
        if (shader == null)
            return;
        if (batch == null)
            return;

        shader.Bind();


        batch.Begin();

        if (ranges != null)
        {
            for (int i = 0; i < ranges.Length; i++)
            {
                // Legend channels run from 0 to 255 and are scaled to 0 to 1; for example 255
                // gives 1.0 and 128 gives about 0.502.
                var color = new Vector4(ranges[i].Color.Red / 255.0f,
                    ranges[i].Color.Green / 255.0f,
                    ranges[i].Color.Blue / 255.0f,
                    ranges[i].Color.Alpha / 255.0f);
                // Each range gets its own indexed uniform names for colour, min and max.
                shader.SetVector4f(ShaderString.GetColor(i), color);
                shader.SetFloat(ShaderString.GetMin(i), ranges[i].StartRange);
                shader.SetFloat(ShaderString.GetMax(i), ranges[i].EndRange);
            }
            // Tells the shader how many indexed ranges are valid; it is 0 when no legend is set.
            shader.SetInteger("count", ranges.Length);
        }
        else
        {
            shader.SetInteger("count", 0);
        }

        var vertexBuffer = geometryList.GetVertices();
        var indexBuffer = geometryList.GetIndices();

        // An empty layer skips the upload, but Begin and End still run as a pair.
        if (indexBuffer.Count != 0)
        {
            unsafe
            {
                // Passes raw pointers and byte sizes of the GeometryList buffers, which needs an
                // unsafe context.
                batch.AddVertices(vertexBuffer.GetPointer(), vertexBuffer.GetSize());
                batch.AddIndices(indexBuffer.GetPointer(), indexBuffer.GetSize());
            }
        }

        batch.End();

        

    }
}
