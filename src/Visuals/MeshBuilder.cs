/*
 * Builds a triangle mesh from procedural shapes and turns it into a Unity Mesh. Each shape method
 * adds to four shared lists: positions, normals, UVs and triangle indices. Geometry from many
 * calls, and from other builders through Append, therefore ends up in one mesh, which Build
 * creates once all shapes are added. Flat-faced shapes go through Quad, QuadPoints and Triangle,
 * which give each face its own vertices. QuadPoints and Triangle also turn each face away from an
 * inside point the caller passes. Disc, Ribbon, Sphere and Tube share vertices across a grid or
 * fan instead.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrareZa.Visuals;

internal sealed class MeshBuilder
{
    /// <summary>
    /// The positions list. _normals and _uvs hold one entry per position at the same index, and
    /// every method adds to all three in step, which Build and Append rely on.
    /// </summary>
    private readonly List<Vector3> _vertices = [];
    private readonly List<Vector3> _normals = [];
    private readonly List<Vector2> _uvs = [];
    /// <summary>
    /// Indices into the vertex lists, read three at a time. Each method offsets them by the vertex
    /// count at its start, so earlier geometry is untouched.
    /// </summary>
    private readonly List<int> _triangles = [];

    /// <summary>
    /// This counts triangles, not vertices. A Ribbon or Tube with a single point adds vertices but
    /// no triangles, and this stays true.
    /// </summary>
    internal bool IsEmpty => _triangles.Count == 0;

    /// <summary>
    /// Adds a cuboid as six separate quads, one centered on each face at center ± axis × half
    /// extent. When cross(ax, ay) equals az, as with right, up and forward, the negated in-plane
    /// vector on each opposite face keeps Quad's normal pointing away from center.
    /// </summary>
    internal void Box(Vector3 center, Vector3 ax, Vector3 ay, Vector3 az, Vector3 half)
    {
        Quad(center + az * half.z, ax * half.x, ay * half.y);
        Quad(center - az * half.z, -ax * half.x, ay * half.y);
        Quad(center + ax * half.x, -az * half.z, ay * half.y);
        Quad(center - ax * half.x, az * half.z, ay * half.y);
        Quad(center + ay * half.y, ax * half.x, -az * half.z);
        Quad(center - ay * half.y, ax * half.x, az * half.z);
    }

    internal void Box(Vector3 center, Vector3 size)
    {
        // Size is the full extent and is halved here, so size (1.30, 0.20, 0.70) spans ±0.65,
        // ±0.10 and ±0.35 around center.
        Box(center, Vector3.right, Vector3.up, Vector3.forward, size * 0.5f);
    }

    internal void Beam(Vector3 from, Vector3 to, float width, float depth, Vector3 depthHint)
    {
        float length = Vector3.Distance(from, to);
        // Endpoints closer than 0.0001 add nothing, which also avoids dividing by a zero length
        // below.
        if (length < 0.0001f) return;
        Vector3 y = (to - from) / length;
        // Removes the part of depthHint along the beam so the depth axis is perpendicular to it.
        // For a beam along up with hint forward, z stays forward and x becomes cross(up, forward),
        // which is right.
        Vector3 z = (depthHint - Vector3.Dot(depthHint, y) * y).normalized;
        // When the hint is parallel to the beam, the projection is zero and normalizing gives
        // zero, so an axis perpendicular to the beam is taken instead.
        if (z.sqrMagnitude < 0.000001f) z = Vector3.Cross(y, Vector3.right).normalized;
        Vector3 x = Vector3.Cross(y, z);
        // A beam from (0, 0.85, z) to (0, 1.35, z) has length 0.5, so its y half extent is 0.25
        // around the midpoint y of 1.10.
        Box((from + to) * 0.5f, x, y, z, new Vector3(width * 0.5f, length * 0.5f, depth * 0.5f));
    }

    /// <summary>
    /// Adds a flat ring in the XY plane, with a thickness of depth along Z, made of straight
    /// pieces. Each piece gets a front quad, a back quad, an outer wall and an inner wall.
    /// </summary>
    internal void Ring(Vector3 center, float inner, float outer, float depth, int segments)
    {
        Vector3 z = Vector3.forward * depth * 0.5f;
        for (int i = 0; i < segments; i++)
        {
            Vector3 a = Radial(Mathf.PI * 2f * i / segments), b = Radial(Mathf.PI * 2f * (i + 1) / segments);
            // This point lies at mid-radius inside the solid piece, and QuadPoints turns each face
            // away from it. For the inner wall, that makes the normal face the hole.
            Vector3 c = center + (a + b).normalized * (inner + outer) * 0.5f;
            Vector3 ai = center + a * inner, bi = center + b * inner, ao = center + a * outer, bo = center + b * outer;
            QuadPoints(ai + z, ao + z, bo + z, bi + z, c);
            QuadPoints(ai - z, ao - z, bo - z, bi - z, c);
            QuadPoints(ao - z, ao + z, bo + z, bo - z, c);
            QuadPoints(ai - z, ai + z, bi + z, bi - z, c);
        }
    }

    private static Vector3 Radial(float a) => new(Mathf.Cos(a), Mathf.Sin(a), 0f);

    /// <summary>
    /// Like Ring but in the XZ plane between heights bottom and top. Each segment adds only a top
    /// face, an outer wall and an inner wall, with no underside.
    /// </summary>
    internal void Annulus(Vector3 center, float inner, float outer, float bottom, float top, int segments)
    {
        for (int i = 0; i < segments; i++)
        {
            Vector3 a = Horizontal(Mathf.PI * 2f * i / segments), b = Horizontal(Mathf.PI * 2f * (i + 1) / segments);
            Vector3 c = center + (a + b).normalized * (inner + outer) * 0.5f + Vector3.up * (bottom + top) * 0.5f;
            Vector3 ib = center + a * inner + Vector3.up * bottom, iB = center + b * inner + Vector3.up * bottom;
            Vector3 ob = center + a * outer + Vector3.up * bottom, oB = center + b * outer + Vector3.up * bottom;
            Vector3 v = Vector3.up * (top - bottom);
            QuadPoints(ib + v, ob + v, oB + v, iB + v, c);
            QuadPoints(ob, oB, oB + v, ob + v, c);
            QuadPoints(ib, iB, iB + v, ib + v, c);
        }
    }

    /// <summary>
    /// Adds a strip with two vertices per point, at ±width/2 along sides[i]. The sides list needs
    /// at least as many entries as points.
    /// </summary>
    internal void Ribbon(IList<Vector3> points, IList<Vector3> sides, float width, float tileLength)
    {
        int v = _vertices.Count;
        float distance = 0;
        for (int i = 0; i < points.Count; i++)
        {
            // V grows with path length divided by tileLength. Points one unit apart with
            // tileLength 2 give V values of 0, 0.5, 1 and 1.5.
            if (i > 0) distance += Vector3.Distance(points[i - 1], points[i]);
            // The clamped indices give a central difference between neighbours, falling back to a
            // one-sided difference at the first and last point.
            Vector3 tangent = (points[Mathf.Min(i + 1, points.Count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
            Vector3 half = sides[i] * (width * 0.5f), normal = Vector3.Cross(tangent, sides[i]).normalized;
            _vertices.Add(points[i] - half); _vertices.Add(points[i] + half);
            _normals.Add(normal); _normals.Add(normal);
            _uvs.Add(new Vector2(0, distance / tileLength)); _uvs.Add(new Vector2(1, distance / tileLength));
        }
        for (int i = 0; i < points.Count - 1; i++)
        {
            // q is point i's left vertex and q+1 its right; q+2 and q+3 are the same pair for
            // point i+1.
            int q = v + i * 2;
            _triangles.Add(q); _triangles.Add(q + 2); _triangles.Add(q + 1);
            _triangles.Add(q + 1); _triangles.Add(q + 2); _triangles.Add(q + 3);
        }
    }

    /// <summary>
    /// Adds a triangle fan in the XY plane, with every normal along forward.
    /// </summary>
    internal void Disc(Vector3 center, float radius, int segments, float uvScale = 1f)
    {
        int first = _vertices.Count;
        _vertices.Add(center); _normals.Add(Vector3.forward); _uvs.Add(new Vector2(.5f, .5f) * uvScale);
        Vector3 p = default;
        // The loop runs to segments inclusive, so the last rim vertex repeats the first at 2π and
        // the fan can use first+2+i without wrapping.
        for (int i = 0; i <= segments; i++)
        {
            float a = Mathf.PI * 2f * i / segments;
            p = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
            _vertices.Add(center + p * radius); _normals.Add(Vector3.forward);
            // Maps the rim onto the circle inscribed in the unit UV square, then scales the result
            // by uvScale.
            _uvs.Add(new Vector2(.5f + p.x * .5f, .5f + p.y * .5f) * uvScale);
        }
        for (int i = 0; i < segments; i++)
        { _triangles.Add(first); _triangles.Add(first + 1 + i); _triangles.Add(first + 2 + i); }
    }

    private static Vector3 Horizontal(float a) => new(Mathf.Cos(a), 0, Mathf.Sin(a));

    private void QuadPoints(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
    {
        Vector3 n = Vector3.Cross(b - a, c - a).normalized;
        // If the normal points from the centroid back toward inside, swapping b and d reverses the
        // winding and the normal is negated, so the face points away from inside.
        if (Vector3.Dot(n, (a + b + c + d) * .25f - inside) < 0)
        { (b, d) = (d, b); n = -n; }
        int v = _vertices.Count;
        _vertices.Add(a); _vertices.Add(b); _vertices.Add(c); _vertices.Add(d);
        for (int i = 0; i < 4; i++) _normals.Add(n);
        _uvs.Add(Planar(a, n)); _uvs.Add(Planar(b, n)); _uvs.Add(Planar(c, n)); _uvs.Add(Planar(d, n));
        _triangles.Add(v); _triangles.Add(v + 1); _triangles.Add(v + 2);
        _triangles.Add(v); _triangles.Add(v + 2); _triangles.Add(v + 3);
    }

    internal void Prism(Vector3 center, float radius, float bottom, float top, int sides)
    {
        Frustum(center, radius, radius, bottom, top, sides);
    }

    internal void Frustum(Vector3 center, float bottomRadius, float topRadius, float bottom, float top, int sides)
    {
        // Despite the name topCenter, this point sits at mid-height on the axis; it is the inside
        // reference for the walls and both caps.
        Vector3 topCenter = center + Vector3.up * ((bottom + top) * 0.5f);
        // This rotates the corners by half a segment. With 4 sides the corners fall at 45° and
        // 135°, so the flat faces face ±X and ±Z.
        float offset = Mathf.PI / sides;
        for (int i = 0; i < sides; i++)
        {
            Vector3 a = Horizontal(offset + Mathf.PI * 2f * i / sides);
            Vector3 b = Horizontal(offset + Mathf.PI * 2f * (i + 1) / sides);
            Vector3 p0 = center + a * bottomRadius + Vector3.up * bottom;
            Vector3 p1 = center + b * bottomRadius + Vector3.up * bottom;
            Vector3 p2 = center + a * topRadius + Vector3.up * top;
            Vector3 p3 = center + b * topRadius + Vector3.up * top;
            QuadPoints(p0, p1, p3, p2, topCenter);
            Triangle(center + Vector3.up * top, p2, p3, topCenter);
            Triangle(center + Vector3.up * bottom, p0, p1, topCenter);
        }
    }

    /// <summary>
    /// Rows run from the +Y pole (v = 0) to the −Y pole (v = π), and each row has segments+1
    /// vertices.
    /// </summary>
    internal void Sphere(Vector3 center, float radius, int rings, int segments, float uTiles)
    {
        int first = _vertices.Count;
        Vector3 p = default;
        for (int y = 0; y <= rings; y++)
        {
            float v = Mathf.PI * y / rings;
            for (int x = 0; x <= segments; x++)
            {
                float u = Mathf.PI * 2f * x / segments;
                p = new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));
                _vertices.Add(center + p * radius); _normals.Add(p);
                // U runs from 0 to uTiles. The repeated last column at 2π carries U = uTiles, so
                // the texture does not wrap back across the seam.
                _uvs.Add(new Vector2(uTiles * x / segments, (float)y / rings));
            }
        }

        int stride = segments + 1;
        for (int y = 0; y < rings; y++)
        for (int x = 0; x < segments; x++)
        {
            // a is column x of row y, and b is the same column one row down.
            int a = first + y * stride + x, b = a + stride;
            _triangles.Add(a); _triangles.Add(a + 1); _triangles.Add(b);
            _triangles.Add(a + 1); _triangles.Add(b + 1); _triangles.Add(b);
        }
    }

    /// <summary>
    /// Adds a double pyramid: a ring of sides points around center joined to apexes at ±length/2,
    /// with center as the inside reference.
    /// </summary>
    internal void Crystal(Vector3 center, float length, float radius, int sides)
    {
        Vector3 top = center + Vector3.up * (length * 0.5f), bottom = center - Vector3.up * (length * 0.5f);
        Vector3[] ring = new Vector3[sides];
        for (int i = 0; i < sides; i++)
        {
            float a = Mathf.PI * 2f * i / sides;
            ring[i] = center + new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius);
        }
        for (int i = 0; i < sides; i++)
        {
            var b = ring[(i + 1) % sides];
            Triangle(top, ring[i], b, center);
            Triangle(bottom, ring[i], b, center);
        }
    }

    internal void Tube(IList<Vector3> points, IList<float> radii, int sides)
    {
        int first = _vertices.Count;
        float distance = 0;
        for (int r = 0; r < points.Count; r++)
        {
            if (r > 0) distance += Vector3.Distance(points[r - 1], points[r]);
            Vector3 tangent = (points[Mathf.Min(r + 1, points.Count - 1)] - points[Mathf.Max(r - 1, 0)]).normalized;
            // The frame is rebuilt from world up at each point. When the tangent is nearly
            // vertical, this cross product is near zero, so right is used instead.
            Vector3 side = Vector3.Cross(tangent, Vector3.up);
            Vector3 normal = side.sqrMagnitude < 0.0001f ? Vector3.right : side.normalized;
            Vector3 binormal = Vector3.Cross(normal, tangent).normalized;
            // The ring's circumference, with the radius floored at 0.01, so U measures arc length
            // in world units while V is raw path length.
            float u = Mathf.PI * 2f * Mathf.Max(radii[r], 0.01f);
            for (int s = 0; s <= sides; s++)
            {
                float angle = Mathf.PI * 2f * s / sides;
                Vector3 dir = normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle);
                _vertices.Add(points[r] + dir * radii[r]); _normals.Add(dir);
                _uvs.Add(new Vector2(u * s / sides, distance));
            }
        }

        int stride = sides + 1;
        for (int r = 0; r + 1 < points.Count; r++)
        for (int s = 0; s < sides; s++)
        {
            int a = first + r * stride + s, b = a + stride;
            _triangles.Add(a); _triangles.Add(b); _triangles.Add(a + 1);
            _triangles.Add(a + 1); _triangles.Add(b); _triangles.Add(b + 1);
        }
    }

    internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
    {
        Vector3 n = Vector3.Cross(b - a, c - a).normalized;
        // As in QuadPoints, swapping b and c reverses the winding when the normal faces inside.
        if (Vector3.Dot(n, (a + b + c) / 3f - inside) < 0) { (b, c) = (c, b); n = -n; }
        int v = _vertices.Count;
        _vertices.Add(a); _vertices.Add(b); _vertices.Add(c);
        _normals.Add(n); _normals.Add(n); _normals.Add(n);
        _uvs.Add(Planar(a, n)); _uvs.Add(Planar(b, n)); _uvs.Add(Planar(c, n));
        _triangles.Add(v); _triangles.Add(v + 1); _triangles.Add(v + 2);
    }

    private static Vector2 Planar(Vector3 p, Vector3 normal)
    {
        var a = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
        // Projects onto the plane the normal faces most. A dominant Y uses (x, z), a dominant X
        // uses (z, y), and otherwise (x, y) is used; ties go to Y, then X.
        return a.y >= a.x && a.y >= a.z ? new Vector2(p.x, p.z) : a.x >= a.z ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y);
    }

    private void Quad(Vector3 center, Vector3 u, Vector3 v)
    {
        Vector3 n = Vector3.Cross(u, v).normalized;
        int b = _vertices.Count;
        _vertices.Add(center - u - v);
        _vertices.Add(center + u - v);
        _vertices.Add(center + u + v);
        _vertices.Add(center - u + v);
        for (int i = 0; i < 4; i++) _normals.Add(n);
        float width = u.magnitude * 2f, height = v.magnitude * 2f;
        // The UV origin comes from the face's world position and its size is in world units, so a
        // 1.3 by 0.2 face spans 1.3 by 0.2 in UV.
        Vector2 uv = new(center.x + center.z, center.y);
        _uvs.Add(uv);
        _uvs.Add(uv + new Vector2(width, 0f));
        _uvs.Add(uv + new Vector2(width, height));
        _uvs.Add(uv + new Vector2(0f, height));
        _triangles.Add(b); _triangles.Add(b + 1); _triangles.Add(b + 2);
        _triangles.Add(b); _triangles.Add(b + 2); _triangles.Add(b + 3);
    }

    internal void Append(MeshBuilder other, Matrix4x4 matrix)
    {
        int first = _vertices.Count;
        for (int i = 0; i < other._vertices.Count; i++)
        {
            _vertices.Add(matrix.MultiplyPoint3x4(other._vertices[i]));
            _normals.Add(matrix.MultiplyVector(other._normals[i]).normalized);
            _uvs.Add(other._uvs[i]);
        }
        // Indices are shifted by this builder's vertex count before the copy, so they reference
        // the copied vertices.
        foreach (int index in other._triangles) _triangles.Add(first + index);
    }

    /// <summary>
    /// Creates a new Mesh from everything added so far and leaves the lists unchanged.
    /// </summary>
    internal Mesh Build(string name)
    {
        Mesh mesh = new() { name = name };
        // 16-bit indices address at most 65,536 vertices, so larger meshes switch to 32-bit before
        // data is set.
        if (_vertices.Count > 65_000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(_vertices);
        mesh.SetNormals(_normals);
        mesh.SetUVs(0, _uvs);
        Color32[] colors = new Color32[_vertices.Count];
        // Pure white vertex colors leave the material color unchanged in shaders that multiply by
        // vertex color.
        for (int i = 0; i < colors.Length; i++) colors[i] = new Color32(255, 255, 255, 255);
        mesh.colors32 = colors;
        // The vertices are set first because Unity checks triangle indices against the vertex
        // count.
        mesh.SetTriangles(_triangles, 0);
        // This must follow SetNormals and SetUVs, because tangents are derived from both.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
