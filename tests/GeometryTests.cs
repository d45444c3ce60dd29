/*
 * Checks the engine's geometry helpers with no window or GL context. Earcut is judged by the
 * summed area and placement of its triangles, PolylineMesher by how far its points reach, and
 * Indexer, HashGrid and GeometryList by the exact vertex and index arrays they return. UnsafeArray
 * is checked by its count, size and values after growth, and Transform by round trips of points.
 * The private helpers at the end rebuild points from flat arrays, sum triangle areas and compare
 * vectors within a tolerance, so each test can state its expectations as plain numbers.
 */
using System.Numerics;
using Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
using Xunit;

namespace Mapa3DLight.Tests;

/// <summary>
/// The rules under the map's geometry: triangulation, line meshing, indexing, the hash grid,
/// geometry lists, growable arrays and transforms.
/// </summary>
public sealed class GeometryTests
{
    [Fact]
    public void EarcutSplitsAConvexPolygonIntoItsArea()
    {
        // Flat x,y pairs for a 2 by 2 square, counterclockwise.
        double[] square = { 0, 0, 2, 0, 2, 2, 0, 2 };

        List<int> indices = Earcut.Tessellate(flatPoints: square);

        // A simple polygon of n points splits into n - 2 triangles: 4 - 2 = 2 triangles, so 6
        // indices.
        Assert.Equal(6, indices.Count);
        // Area adds the absolute area of each triangle, so overlapping triangles would push the
        // sum above 4 and uncovered parts would pull it below; the last argument compares to six
        // decimals.
        Assert.Equal(4.0, Area(square, indices), 6);
    }

    [Fact]
    public void EarcutKeepsEveryTriangleOfAClockwiseConcavePolygonInside()
    {
        // A U shape, clockwise: its gap must stay empty.
        double[] u = { 0, 0, 0, 3, 1, 3, 1, 1, 2, 1, 2, 3, 3, 3, 3, 0 };

        List<int> indices = Earcut.Tessellate(u);

        // Eight points give 8 - 2 = 6 triangles, so 18 indices.
        Assert.Equal(3 * (8 - 2), indices.Count);
        // The 3 by 3 square (9) less the 1 by 2 gap spanning x 1 to 2 and y 1 to 3 (2) leaves 7.
        Assert.Equal(7.0, Area(u, indices), 6);
        for (int i = 0; i < indices.Count; i += 3)
        {
            // A triangle's centroid always lies inside it, so a centroid in the gap (1 < x < 2, y
            // > 1) means that triangle covers part of the gap.
            Vector2 centroid = (Point(u, indices[i]) + Point(u, indices[i + 1]) + Point(u, indices[i + 2])) / 3;
            Assert.False(centroid.X > 1 && centroid.X < 2 && centroid.Y > 1, $"triangle in the gap at {centroid}");
        }
    }

    [Fact]
    public void EarcutDropsCollinearAndRepeatedPoints()
    {
        // Midpoints on two edges, and the first point repeated at the end.
        double[] square = { 0, 0, 1, 0, 2, 0, 2, 2, 0, 2, 0, 1, 0, 0 };

        // Seven points: two are midpoints on straight edges and the last repeats the first, yet
        // the area must still come to 4.
        List<int> indices = Earcut.Tessellate(square);

        Assert.Equal(4.0, Area(square, indices), 6);
        // GetRange hands Area one triangle at a time, so a triangle over three collinear points
        // would score 0 and fail.
        for (int i = 0; i < indices.Count; i += 3)
            Assert.True(Math.Abs(Area(square, indices.GetRange(i, 3))) > 0, "empty triangle");
    }

    [Fact]
    public void EarcutGivesNothingForFewerThanThreePoints()
    {
        // Two points cannot make a triangle.
        Assert.Empty(Earcut.Tessellate(new double[] { 0, 0, 1, 1 }));
        // The third point repeats the first, so only two distinct points remain and no triangle is
        // expected.
        Assert.Empty(Earcut.Tessellate(new double[] { 0, 0, 1, 1, 0, 0 }));
    }

    [Fact]
    public void PolylineMesherGivesTheSegmentItsWidthAndRoundCaps()
    {
        // A horizontal segment of length 10; width 2 puts each side 1 unit from it.
        Vector2[] points = { new Vector2(0, 0), new Vector2(10, 0) };

        List<Vector2> triangles = PolylineMesher.Create(points, 2, PolylineMesher.JointStyle.ROUND, PolylineMesher.EndCapStyle.ROUND);

        // The output is a flat triangle list, three points per triangle.
        Assert.Equal(0, triangles.Count % 3);
        // The long sides lie at y = 1 and y = -1, half the width.
        Assert.Equal(1, triangles.Max(p => p.Y), 4);
        Assert.Equal(-1, triangles.Min(p => p.Y), 4);
        // Each cap is a half circle of radius 1 beyond its end.
        Assert.Equal(-1, triangles.Min(p => p.X), 4);
        Assert.Equal(11, triangles.Max(p => p.X), 4);
        // Every point must lie within the half-width of the segment, plus float slack; a band with
        // round caps meets this, while square cap corners would not.
        Assert.All(triangles, p => Assert.True(DistanceToSegment(p, points[0], points[1]) <= 1.0001f));
        // (-√0.5, √0.5) is 1 unit from (0,0) at 135 degrees, so it lies on the left cap's arc.
        Assert.Contains(triangles, p => Vector2.Distance(p, new Vector2(-MathF.Sqrt(0.5f), MathF.Sqrt(0.5f))) < 0.0001f);
    }

    [Fact]
    public void IndexerSharesEqualPoints()
    {
        Vector2 a = new Vector2(0, 0), b = new Vector2(1, 0), c = new Vector2(1, 1), d = new Vector2(0, 1);

        // A triangle list in which c and a each appear twice.
        var indexed = Indexer.ToIndexed(new List<Vector2> { a, b, c, c, d, a });

        // Each distinct point appears once, in first-seen order.
        Assert.Equal(new[] { a, b, c, d }, indexed.vertices);
        // Each input point maps to its vertex's index, so the repeated c and a reuse 2 and 0.
        Assert.Equal(new ushort[] { 0, 1, 2, 2, 3, 0 }, indexed.indices);
    }

    [Fact]
    public void HashGridFilesGeometryByCellAndOffsetsItsIndices()
    {
        // The layout has three floats per vertex (a Vector2f position and a Float sensor), so each
        // array here is x, y, sensor for three vertices.
        HashGrid grid = new HashGrid(PolygonLayout());

        grid.Add(new float[] { 10, 10, 0, 20, 10, 0, 20, 20, 0 }, new ushort[] { 0, 1, 2 });

        // Cells are 200 units wide, centred on multiples of 200.
        Assert.True(grid.Check(-100, 99));
        // The test expects -100 to be inside the origin's cell and 100 to be outside it; 100 and
        // -101 fall in empty neighbouring cells.
        Assert.False(grid.Check(100, 0));
        Assert.False(grid.Check(-101, 0));
        // GetIndexOffset gives the number of vertices already in the point's cell, here 3. The
        // next geometry's indices must start from it, as the second Add's 3, 4, 5 do.
        Assert.Equal(3, grid.GetIndexOffset(50, -50));
        // (150, 0) falls in the empty cell centred on 200.
        Assert.Equal(0, grid.GetIndexOffset(150, 0));

        grid.Add(new float[] { 30, 30, 1, 40, 30, 1, 40, 40, 1 }, new ushort[] { 3, 4, 5 });

        Assert.Equal(6, grid.GetIndexOffset(0, 0));
        // GetSize counts bytes: 6 vertices × 3 floats × 4 bytes = 72.
        Assert.Equal(18u * 4, grid.GetVertices(0, 0).GetSize());
        // The backing array can be longer than its count, so only the first six entries are
        // compared.
        Assert.Equal(new ushort[] { 0, 1, 2, 3, 4, 5 }, grid.GetIndices(0, 0).GetArray()[..6]);
    }

    [Fact]
    public void GeometryListNeverReusesIdsAndRebasesIndices()
    {
        GeometryList list = new GeometryList(PolygonLayout());

        uint first = list.Add(new float[] { 0, 0, 0, 1, 0, 0, 1, 1, 0 }, new ushort[] { 0, 1, 2 });
        uint second = list.Add(new float[] { 5, 5, 0, 6, 5, 0, 6, 6, 0, 5, 6, 0 }, new ushort[] { 0, 1, 2, 2, 3, 0 });

        // Ids are handed out in order from 0.
        Assert.Equal((0u, 1u), (first, second));
        // Each geometry's indices are shifted by the vertices before it: the second's 0,1,2,2,3,0
        // becomes 3,4,5,5,6,3 after the first's three vertices.
        Assert.Equal(new ushort[] { 0, 1, 2, 3, 4, 5, 5, 6, 3 }, Used(list.GetIndices()));
        // 3 + 4 vertices at three floats each gives 21.
        Assert.Equal(7u * 3, list.GetVertices().Count);

        list.Remove(first);
        uint third = list.Add(new float[] { 9, 9, 0, 8, 9, 0, 8, 8, 0 }, new ushort[] { 0, 1, 2 });

        // The lists follow the dictionary's order, which may reuse the removed slot, so the
        // triangles are compared by the points they join.
        Assert.Equal(2u, third);
        // The third id is 2, not the freed 0, and the removed first triangle's points are gone.
        Assert.Equal(
            new[] { "5,5 6,5 6,6", "6,6 5,6 5,5", "9,9 8,9 8,8" },
            Triangles(list).Order());

        // A removal after the lists were built, and a geometry that grows in place, show in
        // the next lists.
        list.Remove(third);

        Assert.Equal(new[] { "5,5 6,5 6,6", "6,6 5,6 5,5" }, Triangles(list).Order());

        // The replacement has five vertices, and its third triangle joins vertices 0, 1 and 4, the
        // new point (0,0).
        list.Replace(second, new float[] { 1, 1, 0, 2, 1, 0, 2, 2, 0, 1, 2, 0, 0, 0, 0 }, new ushort[] { 0, 1, 2, 2, 3, 0, 0, 1, 4 });

        Assert.Equal(new[] { "1,1 2,1 0,0", "1,1 2,1 2,2", "2,2 1,2 1,1" }, Triangles(list).Order());
        // Only the second geometry's five vertices remain: 5 × 3 = 15 floats.
        Assert.Equal(5u * 3, list.GetVertices().Count);
    }

    [Fact]
    public void UnsafeArrayGrowsAndKeepsItsValues()
    {
        // Room for 4 floats at first, so 10000 appends must grow the storage many times.
        UnsafeArray<float> array = new UnsafeArray<float>(4);

        for (int i = 0; i < 10000; i++)
            array.Append(i);
        array.AppendRange(new float[] { -1, -2 });

        Assert.Equal(10002u, array.Count);
        // GetSize is the count times the element size, in bytes.
        Assert.Equal(10002u * sizeof(float), array.GetSize());
        Assert.Equal(9999f, array[9999]);
        Assert.Equal(-2f, array[10001]);
        unsafe
        {
            // The raw pointer must see the values written through Append.
            Assert.Equal(1234f, array.GetPointer()[1234]);
        }
    }

    [Fact]
    public void TransformInverseUndoesItAndRelativeToGivesTheFrameBetween()
    {
        // Position (1,2,3), a quarter turn about Z and a uniform scale of 2.
        Transform turned = new Transform(new Vector3(1, 2, 3), Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2), new Vector3(2));
        Vector3 point = new Vector3(4, -5, 6);

        AssertNear(point, turned.Inverse().ApplyPoint(turned.ApplyPoint(point)));

        // The map draws the vehicle with this: the vehicle's front (0, 8), turned a quarter,
        // lands 8 units left of a view centred on it.
        Transform vehicle = new Transform(new Vector3(100, 0, 0), Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2), Vector3.One);
        Transform view = new Transform(new Vector3(100, 0, 0), Quaternion.Identity, Vector3.One);

        // The view sits at the vehicle's position, so only the quarter turn separates the two
        // frames: (0,8) turned counterclockwise is (-8,0).
        AssertNear(new Vector3(-8, 0, 0), view.RelativeTo(vehicle).Inverse().ApplyPoint(new Vector3(0, 8, 0)));

        // With a different scale on each axis, ToRelative still undoes ApplyPoint.
        Transform stretched = new Transform(new Vector3(1, 2, 3), Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2), new Vector3(2, 3, 4));

        AssertNear(point, stretched.ToRelative(stretched.ApplyPoint(point)));
        // Both routes from world to local coordinates must agree on where the world origin lands.
        AssertNear(stretched.ToRelative(Vector3.Zero), stretched.Inverse().Position);

        // In a Z-up world, looking at the origin from -Y turns local +Z (the back) to -Y and local
        // +Y to +Z.
        Transform eye = new Transform(new Vector3(0, -10, 0), Quaternion.Identity, Vector3.One);
        eye.LookAt(Vector3.Zero, Vector3.UnitZ);

        AssertNear(new Vector3(0, -1, 0), Vector3.Transform(Vector3.UnitZ, eye.Rotation));
        AssertNear(Vector3.UnitZ, Vector3.Transform(Vector3.UnitY, eye.Rotation));
    }

    /// <summary>
    /// Three floats per vertex, which the 3 * i stride in Triangles and the arrays in the tests
    /// rely on.
    /// </summary>
    private static BufferLayout PolygonLayout()
    {
        return new BufferLayout(
            new LayoutElement(Shader.DataType.Vector2f, "v_position"),
            new LayoutElement(Shader.DataType.Float, "v_sensor"));
    }

    /// <summary>
    /// Writes each triangle as its three x,y pairs, so geometry can be compared whatever its index
    /// values are.
    /// </summary>
    private static IEnumerable<string> Triangles(GeometryList list)
    {
        UnsafeArray<float> vertices = list.GetVertices();
        ushort[] indices = Used(list.GetIndices());
        // The stride of 3 skips the sensor float; whole-number floats print as plain digits, such
        // as "5,5".
        return indices.Chunk(3).Select(t => string.Join(" ", t.Select(i => $"{vertices[3 * i]},{vertices[3 * i + 1]}")));
    }

    /// <summary>
    /// Trims the backing array to Count.
    /// </summary>
    private static ushort[] Used(UnsafeArray<ushort> array) => array.GetArray()[..(int)array.Count];

    private static Vector2 Point(double[] flat, int i) => new Vector2((float)flat[2 * i], (float)flat[2 * i + 1]);

    private static double Area(double[] flat, List<int> indices)
    {
        double area = 0;
        for (int i = 0; i < indices.Count; i += 3)
        {
            Vector2 a = Point(flat, indices[i]), b = Point(flat, indices[i + 1]), c = Point(flat, indices[i + 2]);
            // Half the absolute cross product of two edges is the triangle's area.
            area += Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / 2;
        }
        return area;
    }

    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        // t is p's projection onto ab as a fraction of its length, clamped to 0..1, so points
        // beyond either end measure to the nearest endpoint, as a round cap needs.
        float t = Math.Clamp(Vector2.Dot(p - a, b - a) / Vector2.DistanceSquared(a, b), 0, 1);
        return Vector2.Distance(p, a + (b - a) * t);
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 0.0001f, $"expected {expected}, got {actual}");
    }
}
