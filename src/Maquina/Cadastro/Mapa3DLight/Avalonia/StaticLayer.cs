/*
 * Collects static map geometry of one layer type into a HashGrid and draws it through a shared
 * Batch and Shader. Circle layers store each circle as a 4-vertex quad with position, uv and
 * sensor. Other layers store polygons and polylines as triangles with position and sensor. Before
 * storing, each shape's indices are shifted by the grid's index offset at its first point. Draw
 * uploads the legend's color ranges to the shader, then feeds the 3 by 3 block of grid cells
 * around a position to the batch, flushing once per cell.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia
{
    internal sealed class StaticLayer
    {
        private LayerType layerType;
        /// <summary>
        /// Unit quad centred on the origin; Add(Point2D, ...) scales it by the diameter and moves
        /// it to the circle centre. Stride is 5 floats: position, uv, sensor.
        /// </summary>
        private float[] quadVertices =
           [ //Local Pixel
               // PosX | PosY | UvX | UvY | Sensor
                -0.5f,  -0.5f,  0, 0, 0,     // 0: LT
                 0.5f,  -0.5f,  1, 0, 0,     // 1: RT
                 0.5f,   0.5f,  1, 1, 0,     // 2: RB
                -0.5f,   0.5f,  0, 1, 0      // 3: LB
           ];

        /// <summary>
        /// Scratch copy that each circle Add rewrites in place; quadVertices stays the unit
        /// template.
        /// </summary>
        private float[] quadVerticesBuffer =
           [
                -0.5f,  -0.5f,  0, 0, 0,
                 0.5f,  -0.5f,  1, 0, 0,
                 0.5f,   0.5f,  1, 1, 0,
                -0.5f,   0.5f,  0, 1, 0
           ];

        /// <summary>
        /// Two triangles, 0-1-2 and 2-3-0, cover the quad.
        /// </summary>
        private ushort[] quadIndices = { 0, 1, 2, 2, 3, 0 };
        private ushort[] quadIndicesBuffer =  { 0, 1, 2, 2, 3, 0 };

        private HashGrid hashGrid;
        private LegendWithPaint legend;
        private ColorRange[] ranges;
        private Shader shader;
        private Batch batch;

        public StaticLayer(LayerType layerType, Batch batch, Shader shader)
        {
            this.layerType = layerType;
            // The vertex layout follows the layer type and matches what the Add overloads write: 5
            // floats for circles and 3 for the rest.
            if (layerType is LayerType.Circle)
            {
                hashGrid = new HashGrid(new BufferLayout(
                    new LayoutElement(Shader.DataType.Vector2f, "v_position"),
                    new LayoutElement(Shader.DataType.Vector2f, "v_uv"),
                    new LayoutElement(Shader.DataType.Float, "v_sensor")
                    ));
            }
            else
            {
                hashGrid = new HashGrid(new BufferLayout(
                    new LayoutElement(Shader.DataType.Vector2f, "v_position"),
                     new LayoutElement(Shader.DataType.Float, "v_sensor")
                    ));
            }

            this.shader = shader;
            this.batch = batch;
        }

        public void SetLegend(LegendWithPaint legend)
        {
            this.legend = legend;
            // Ranges are copied to an array here, so Draw sees them as they were when SetLegend
            // ran.
            this.ranges = legend.GetRanges().ToArray();
        }

        public void SetShader(Shader shader)
        {
            this.shader = shader;
        }

        public void SetBatch(Batch batch)
        {
            this.batch = batch;
        }


        public void Add(Polygon2D polygon, float sensor)
        {
            // Debug.Assert checks only in debug builds; in other builds a polygon is added to any
            // layer.
            Debug.Assert(layerType is LayerType.Polygon, "Adicinonando poligonos em layer de circulo");

            if (polygon.PolyLine2D.Points.Count == 0)
                return;

            // The first point picks the grid cell whose index offset is added to every index.
            Point2D zero = polygon.PolyLine2D.Points[0];

            double[] flatPoints = polygon.PolyLine2D.Points.SelectMany(p => new double[]
            {
                p.X,
                p.Y
            }).ToArray();

            // Earcut works on the flat x, y list and returns triangle corners as indices into the
            // point list.
            List<int> indices = Earcut.Tessellate(
                flatPoints: flatPoints           
            );

            float[] vertices = polygon.PolyLine2D.Points.SelectMany(p => new float[]
            {
                (float)p.X,
                (float)p.Y,
                sensor
            }).ToArray();

            // Each Earcut index is shifted by the grid's offset for the first point: an offset of
            // 12 turns 0, 1, 2 into 12, 13, 14.
            ushort[] indicesUshort = indices.Select(i => (ushort)(i + hashGrid.GetIndexOffset((float)zero.X, (float)zero.Y))).ToArray();

            hashGrid.Add(vertices, indicesUshort);
        }

        public void Add(PolyLine2D polyline, float thickness, float sensor)
        {
            if (polyline.Points.Count == 0)
                return;

            Point2D zero = polyline.Points[0];
            Vector2[] points = polyline.Points.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
            // The line is meshed to the given thickness with round joints and caps, then indexed.
            // Its 3-float vertices match the polygon layout, and no layer-type check is made.
            var line = PolylineMesher.Create(points, thickness, PolylineMesher.JointStyle.ROUND, PolylineMesher.EndCapStyle.ROUND);
            var indexed = Indexer.ToIndexed(line);
            float[] vertices = indexed.vertices.SelectMany(p => new float[]
            {
                p.X,
                p.Y,
                sensor
            }).ToArray();
            ushort[] indicesUshort = indexed.indices.Select(i => (ushort)(i + hashGrid.GetIndexOffset((float)zero.X, (float)zero.Y))).ToArray();
            hashGrid.Add(vertices, indicesUshort);
        }

        public void Add(Point2D position, float radius, float sensor)
        {
            Debug.Assert(layerType == LayerType.Circle, "Adicinonando poligonos em layer de circulo");

            for (int i = 0; i < quadVertices.Length; i += 5)
            {
                // Each quad corner at (+-0.5) times the diameter: radius 10 at (100, 50) gives
                // corners from (90, 40) to (110, 60).
                quadVerticesBuffer[i]     = quadVertices[i] * 2.0f * radius + (float)position.X;
                quadVerticesBuffer[i + 1] = quadVertices[i + 1] * 2.0f * radius + (float)position.Y;
                // The uv values come from the template; only position and sensor change per
                // circle.
                quadVerticesBuffer[i + 4] = sensor;
            }

            // The top-left corner picks the grid cell, as the first point does for polygons.
            ushort indexOffset = hashGrid.GetIndexOffset(quadVerticesBuffer[0], quadVerticesBuffer[1]);

            for (int i = 0; i < quadIndices.Length; i++)
            {
                quadIndicesBuffer[i] = (ushort)(quadIndices[i] + indexOffset);
                // Only debug builds check that the shifted index is not 65535, the ushort maximum.
                Debug.Assert(quadIndicesBuffer[i] != ushort.MaxValue, "Indice exige tamanho maior do que 16 bits");
            }


            hashGrid.Add(quadVerticesBuffer, quadIndicesBuffer);
        }

        public LayerType GetLayerType()
        {
            return layerType;
        }


        public void Draw(Vector3 position)
        {
            // Without a shader or batch nothing is drawn and no error is raised.
            if (shader == null)
                return;

            if (batch == null)
                return;

            shader.Bind();
            batch.Begin();

            if (ranges != null)
            {
                for (int i = 0; i <= ranges.Length - 1; i++)
                {
                    // Legend channels run from 0 to 255 and are scaled to 0 to 1: 255 gives 1.0
                    // and 128 about 0.502.
                    Vector4 color = new Vector4(
                        ranges[i].Color.Red / 255f,
                        ranges[i].Color.Green / 255f,
                        ranges[i].Color.Blue / 255f,
                        ranges[i].Color.Alpha / 255f);

                    shader.SetVector4f(ShaderString.GetColor(i), color);
                    shader.SetFloat(ShaderString.GetMin(i), ranges[i].StartRange);
                    shader.SetFloat(ShaderString.GetMax(i), ranges[i].EndRange);
                }

                // count tells the shader how many color, min and max entries are set; with no
                // legend it is 0.
                shader.SetInteger("count", ranges.Length);
            }
            else
            {
                shader.SetInteger("count", 0);
            }

            // Nine cells are drawn, at offsets -200, 0 and 200 on each axis from position,
            // starting with the centre.
            float gridX = 0.0f + position.X;
            float gridY = 0.0f + position.Y;
            DrawGrid(gridX, gridY, batch);

            gridX = 200.0f + position.X;
            gridY = 0.0f + position.Y;
            DrawGrid(gridX, gridY, batch);

            gridX = -200.0f + position.X;
            gridY = 0.0f + position.Y;
            DrawGrid(gridX, gridY, batch);

            gridX = 0.0f + position.X;
            gridY = 200.0f + position.Y;
            DrawGrid(gridX, gridY, batch);

            gridX = 200.0f + position.X;
            gridY = 200.0f + position.Y;
            DrawGrid(gridX, gridY, batch);

            gridX = -200.0f + position.X;
            gridY = 200.0f + position.Y;
            DrawGrid(gridX, gridY, batch);

            gridX = 0.0f + position.X;
            gridY = -200.0f + position.Y;
            DrawGrid(gridX, gridY, batch);

            gridX = 200.0f + position.X;
            gridY = -200.0f + position.Y;
            DrawGrid(gridX, gridY, batch);

            gridX = -200.0f + position.X;
            gridY = -200.0f + position.Y;
            DrawGrid(gridX, gridY, batch);
        }


        private unsafe void DrawGrid(float x, float y, Batch batch)
        {
            if (hashGrid.Check(x, y))
            {
                UnsafeArray<float> vertices = hashGrid.GetVertices(x, y);
                UnsafeArray<ushort> indices = hashGrid.GetIndices(x, y);
                batch.AddVertices(vertices.GetPointer(), vertices.GetSize());
                batch.AddIndices(indices.GetPointer(), indices.GetSize());
            }

            // End runs even when the cell is empty, so each of the nine calls flushes and issues
            // its own draw.
            batch.End();
        }


    }
}
