// Stand-in for the data behind Unity's NavMesh (UnityEngine.AI): a baked walkable grid. Each column of the
// grid holds the tops of the colliders there where an agent fits (slope, height, clearance), eroded by the
// agent's radius from walls and drops; neighbours join when their heights differ by at most the climb.
// Queries snap onto it, trace along it, and find paths with A* (corners after string pulling).
using System;
using System.Collections.Generic;
using UnityEngine.AI;

namespace UnityEngine.StandIn
{
    internal sealed class NavGrid
    {
        private static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };

        public readonly NavMeshBuildSettings Settings;
        public readonly float Cell;
        private readonly float _minX, _minZ;
        private readonly int _nx, _nz;
        private int[] _colStart;
        private float[] _y, _gx, _gz;
        private int[] _col, _comp, _links;
        private bool[] _carved;
        private int _carveFrame = -1;
        private long _carveSum = -1;
        private int _obstacleVersion = -1;

        /// <summary>Changes whenever the carved cells change, so agents can plan again.</summary>
        public int CarveVersion { get; private set; }

        // A* scratch.
        private float[] _g;
        private int[] _parent, _stamp, _closed;
        private int _search;

        public int Count => _y.Length;

        /// <summary>Whether the data holding the grid is loaded (agents on an unloaded grid leave it).</summary>
        public bool Loaded { get; set; }

        private NavGrid(NavMeshBuildSettings settings, float cell, float minX, float minZ, int nx, int nz)
        {
            Settings = settings;
            Cell = cell;
            _minX = minX;
            _minZ = minZ;
            _nx = nx;
            _nz = nz;
        }

        private float Climb => Mathf.Max(0.01f, Settings.agentClimb);

        // ---- bake ----

        /// <summary>Bakes the walkable grid of the colliders' shapes within bounds; null when nothing is walkable.</summary>
        public static NavGrid Bake(NavMeshBuildSettings settings, List<Collider> sources, Bounds bounds)
        {
            var shapes = new List<Shape>();
            var all = new Bounds();
            foreach (var c in sources)
            {
                if (!Object.IsAlive(c) || !c.BuildShape(out var s)) continue;
                var b = s.Bounds;
                if (!b.Intersects(bounds)) continue;
                if (shapes.Count == 0) all = b; else all.Encapsulate(b);
                shapes.Add(s);
            }
            if (shapes.Count == 0) return null;

            // The cell size comes from the agent radius alone (half of it, kept between 0.1 and
            // 0.3), so any voxel size in the build settings is not read; Unity's own bake uses a
            // voxel of a third of the agent radius unless a manual voxel size is set.
            float cell = Mathf.Clamp(settings.agentRadius * 0.5f, 0.1f, 0.3f);
            float minX = Mathf.Max(bounds.min.x, all.min.x), maxX = Mathf.Min(bounds.max.x, all.max.x);
            float minZ = Mathf.Max(bounds.min.z, all.min.z), maxZ = Mathf.Min(bounds.max.z, all.max.z);
            float minY = bounds.min.y, maxY = bounds.max.y;
            int nx = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / cell)), nz = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / cell));
            if ((long)nx * nz > 16_000_000) return null;
            var grid = new NavGrid(settings, cell, minX, minZ, nx, nz);

            // Coarse buckets of shapes by their footprint.
            const float bucket = 4f;
            int bx = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / bucket)), bz = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / bucket));
            var buckets = new List<int>[bx * bz];
            var boxes = new Bounds[shapes.Count];
            for (int k = 0; k < shapes.Count; k++)
            {
                var b = boxes[k] = shapes[k].Bounds;
                int i0 = Mathf.Clamp((int)((b.min.x - minX) / bucket), 0, bx - 1), i1 = Mathf.Clamp((int)((b.max.x - minX) / bucket), 0, bx - 1);
                int j0 = Mathf.Clamp((int)((b.min.z - minZ) / bucket), 0, bz - 1), j1 = Mathf.Clamp((int)((b.max.z - minZ) / bucket), 0, bz - 1);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                        (buckets[i + j * bx] ??= new List<int>()).Add(k);
            }

            float cosSlope = Mathf.Cos(Mathf.Clamp(settings.agentSlope, 0f, 89.9f) * Mathf.Deg2Rad);
            float height = Mathf.Max(0.1f, settings.agentHeight), climb = grid.Climb, half = cell * 0.5f;
            float top = maxY + 1f;
            var columns = new List<(float y, float gx, float gz)>[nx * nz];
            var spans = new List<(float hi, float lo, Vector3 n)>();
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    float x = minX + (i + 0.5f) * cell, z = minZ + (j + 0.5f) * cell;
                    var list = buckets[Mathf.Min((int)((x - minX) / bucket), bx - 1) + Mathf.Min((int)((z - minZ) / bucket), bz - 1) * bx];
                    if (list == null) continue;
                    spans.Clear();
                    foreach (int k in list)
                    {
                        var b = boxes[k];
                        if (x < b.min.x - half || x > b.max.x + half || z < b.min.z - half || z > b.max.z + half) continue;
                        if (shapes[k].VerticalSpan(x, z, top, out float hi, out float lo, out var n)) spans.Add((hi, lo, n));
                    }
                    foreach (var s in spans)
                    {
                        float y = s.hi;
                        if (s.n.y < cosSlope || y < minY || y > maxY) continue;
                        bool clear = true;
                        foreach (var o in spans)
                        {
                            if (o.lo < y + height && o.hi > y + 0.01f) { clear = false; break; }
                        }
                        if (!clear) continue;
                        // Thin things between cell centres: the cell's footprint over the climb band.
                        Vector3 qMin = new Vector3(x - half, y + climb, z - half), qMax = new Vector3(x + half, y + height, z + half);
                        foreach (int k in list)
                        {
                            var b = boxes[k];
                            if (b.max.x < qMin.x || b.min.x > qMax.x || b.max.z < qMin.z || b.min.z > qMax.z || b.max.y < qMin.y || b.min.y > qMax.y) continue;
                            if (shapes[k].OverlapsAabb(qMin, qMax)) { clear = false; break; }
                        }
                        if (!clear) continue;
                        var col = columns[i + j * nx] ??= new List<(float, float, float)>();
                        bool dup = false;
                        for (int m = 0; m < col.Count; m++)
                        {
                            if (Mathf.Abs(col[m].y - y) < 0.05f) { dup = true; if (y > col[m].y) col[m] = (y, -s.n.x / s.n.y, -s.n.z / s.n.y); break; }
                        }
                        if (!dup) col.Add((y, -s.n.x / s.n.y, -s.n.z / s.n.y));
                    }
                }
            }

            // Erode by the agent radius: every column within it needs ground within the climb.
            int reach = Mathf.CeilToInt(settings.agentRadius / cell);
            float r2 = settings.agentRadius * settings.agentRadius;
            var kept = new List<(float y, float gx, float gz)>[nx * nz];
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    var col = columns[i + j * nx];
                    if (col == null) continue;
                    foreach (var node in col)
                    {
                        bool ok = true;
                        for (int di = -reach; di <= reach && ok; di++)
                        {
                            for (int dj = -reach; dj <= reach && ok; dj++)
                            {
                                if ((di * di + dj * dj) * cell * cell > r2 + 1e-6f) continue;
                                int ii = i + di, jj = j + dj;
                                if (ii < 0 || jj < 0 || ii >= nx || jj >= nz) { ok = false; break; }
                                var other = columns[ii + jj * nx];
                                bool found = false;
                                if (other != null)
                                {
                                    foreach (var o in other)
                                    {
                                        if (Mathf.Abs(o.y - node.y) <= climb) { found = true; break; }
                                    }
                                }
                                ok = found;
                            }
                        }
                        if (ok) (kept[i + j * nx] ??= new List<(float, float, float)>()).Add(node);
                    }
                }
            }

            grid.Pack(kept);
            return grid.Count > 0 ? grid : null;
        }

        private void Pack(List<(float y, float gx, float gz)>[] columns)
        {
            int n = 0;
            foreach (var c in columns) n += c?.Count ?? 0;
            _colStart = new int[columns.Length + 1];
            _y = new float[n];
            _gx = new float[n];
            _gz = new float[n];
            _col = new int[n];
            int k = 0;
            for (int c = 0; c < columns.Length; c++)
            {
                _colStart[c] = k;
                if (columns[c] == null) continue;
                foreach (var node in columns[c])
                {
                    _y[k] = node.y;
                    _gx[k] = node.gx;
                    _gz[k] = node.gz;
                    _col[k] = c;
                    k++;
                }
            }
            _colStart[columns.Length] = k;
            _carved = new bool[n];
            _g = new float[n];
            _parent = new int[n];
            _stamp = new int[n];
            _closed = new int[n];

            // The joined neighbour in each of the 8 directions (-1 for none).
            _links = new int[n * 8];
            for (int i = 0; i < n; i++)
            {
                for (int d = 0; d < 8; d++) _links[i * 8 + d] = Neighbor(i, d, false);
            }

            // Connected parts, so an unreachable goal is known without a search.
            _comp = new int[n];
            for (int i = 0; i < n; i++) _comp[i] = -1;
            var queue = new Queue<int>();
            int label = 0;
            for (int s = 0; s < n; s++)
            {
                if (_comp[s] >= 0) continue;
                _comp[s] = label;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int cur = queue.Dequeue();
                    for (int d = 0; d < 8; d++)
                    {
                        int nb = Neighbor(cur, d, false);
                        if (nb >= 0 && _comp[nb] < 0) { _comp[nb] = label; queue.Enqueue(nb); }
                    }
                }
                label++;
            }
        }

        // ---- cells ----

        private int ColumnOf(float x, float z)
        {
            int i = (int)Math.Floor((x - _minX) / Cell), j = (int)Math.Floor((z - _minZ) / Cell);
            return i < 0 || j < 0 || i >= _nx || j >= _nz ? -1 : i + j * _nx;
        }

        private Vector3 CellCenter(int node)
        {
            int c = _col[node];
            return new Vector3(_minX + (c % _nx + 0.5f) * Cell, _y[node], _minZ + (c / _nx + 0.5f) * Cell);
        }

        /// <summary>The surface height of a node's cell at (x, z).</summary>
        private float Height(int node, float x, float z)
        {
            var c = CellCenter(node);
            float h = Cell * 0.5f;
            float dx = Mathf.Clamp(x - c.x, -h, h), dz = Mathf.Clamp(z - c.z, -h, h);
            return _y[node] + _gx[node] * dx + _gz[node] * dz;
        }

        /// <summary>The point of a node's cell nearest to p, on its surface.</summary>
        private Vector3 OnCell(int node, Vector3 p)
        {
            var c = CellCenter(node);
            float h = Cell * 0.5f;
            float x = Mathf.Clamp(p.x, c.x - h, c.x + h), z = Mathf.Clamp(p.z, c.z - h, c.z + h);
            return new Vector3(x, Height(node, x, z), z);
        }

        /// <summary>The node of the next column in direction d whose height joins this one; diagonals need a
        /// joined orthogonal on both sides.</summary>
        private int Neighbor(int node, int d, bool carve)
        {
            int c = _col[node], i = c % _nx + DX[d], j = c / _nx + DZ[d];
            if (i < 0 || j < 0 || i >= _nx || j >= _nz) return -1;
            if (d >= 4 && (Neighbor(node, DX[d] > 0 ? 0 : 1, carve) < 0 || Neighbor(node, DZ[d] > 0 ? 2 : 3, carve) < 0)) return -1;
            return Join(node, i + j * _nx, carve);
        }

        private int Join(int node, int column, bool carve)
        {
            int best = -1;
            float bestDy = Climb;
            for (int k = _colStart[column]; k < _colStart[column + 1]; k++)
            {
                float dy = Mathf.Abs(_y[k] - _y[node]);
                if (dy <= bestDy && (!carve || !_carved[k])) { best = k; bestDy = dy; }
            }
            return best;
        }

        // ---- queries ----

        /// <summary>The nearest point of the walkable surface to p within maxDistance.</summary>
        public bool Nearest(Vector3 p, float maxDistance, out Vector3 position, out int node)
        {
            position = p;
            node = -1;
            if (float.IsNaN(maxDistance) || maxDistance < 0f) return false;
            float reachF = Mathf.Min(maxDistance, 1e4f) / Cell + 1f;
            int ci = (int)Math.Floor((p.x - _minX) / Cell), cj = (int)Math.Floor((p.z - _minZ) / Cell);
            int reach = (int)Mathf.Min(reachF, Mathf.Max(_nx, _nz) + 1);
            int i0 = Math.Max(0, ci - reach), i1 = Math.Min(_nx - 1, ci + reach);
            int j0 = Math.Max(0, cj - reach), j1 = Math.Min(_nz - 1, cj + reach);
            float best = maxDistance * maxDistance;
            for (int i = i0; i <= i1; i++)
            {
                for (int j = j0; j <= j1; j++)
                {
                    int c = i + j * _nx;
                    for (int k = _colStart[c]; k < _colStart[c + 1]; k++)
                    {
                        if (_carved[k]) continue;
                        var q = OnCell(k, p);
                        float d = (q - p).sqrMagnitude;
                        if (d <= best) { best = d; node = k; position = q; }
                    }
                }
            }
            return node >= 0;
        }

        /// <summary>
        /// Walks the surface from (from, node) toward to. Returns false when the walk is cut short (an edge
        /// or a carved cell), with end at the last point reached.
        /// </summary>
        public bool Trace(Vector3 from, int node, Vector3 to, out Vector3 end, out int endNode)
        {
            end = from;
            endNode = node;
            Vector3 flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
            float len = flat.magnitude;
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / (Cell * 0.4f)));
            bool carve = !_carved[node];
            int cur = node;
            for (int s = 1; s <= steps; s++)
            {
                Vector3 p = from + flat * ((float)s / steps);
                int col = ColumnOf(p.x, p.z);
                if (col < 0) return false;
                if (col != _col[cur])
                {
                    int next = Step(cur, col, carve);
                    if (next < 0) return false;
                    cur = next;
                    if (carve && _carved[cur]) return false;
                    if (!_carved[cur]) carve = true;
                }
                end = new Vector3(p.x, Height(cur, p.x, p.z), p.z);
                endNode = cur;
            }
            return true;
        }

        private int Step(int node, int column, bool carve)
        {
            int c = _col[node], i = c % _nx, j = c / _nx, ti = column % _nx, tj = column / _nx;
            int di = ti - i, dj = tj - j;
            if (Math.Abs(di) > 1 || Math.Abs(dj) > 1) return -1;
            if (di != 0 && dj != 0)
            {
                int a = Join(node, (i + di) + j * _nx, carve), b = Join(node, i + (j + dj) * _nx, carve);
                if (a < 0 || b < 0) return -1;
            }
            return Join(node, column, carve);
        }

        /// <summary>
        /// A* from start to goal. Complete when the goal's cell is reached; otherwise the path ends at the
        /// reachable cell nearest to the goal. Corners start at start and are string-pulled.
        /// </summary>
        public bool FindPath(Vector3 start, int startNode, Vector3 goal, int goalNode, List<Vector3> corners, out bool complete)
        {
            corners.Clear();
            complete = false;
            if (startNode < 0) return false;
            _search++;
            var open = new PriorityQueue<int, float>();
            _g[startNode] = 0f;
            _parent[startNode] = -1;
            _stamp[startNode] = _search;
            open.Enqueue(startNode, H(startNode, goal));
            int closest = startNode;
            float closestH = H(startNode, goal);
            bool reachable = goalNode >= 0 && _comp[goalNode] == _comp[startNode];
            int closedCount = 0;
            while (open.Count > 0)
            {
                int cur = open.Dequeue();
                if (_closed[cur] == _search) continue;
                _closed[cur] = _search;
                closedCount++;
                float h = H(cur, goal);
                if (h < closestH) { closestH = h; closest = cur; }
                if (cur == goalNode) { complete = true; closest = cur; break; }
                bool carve = !_carved[cur];
                for (int d = 0; d < 8; d++)
                {
                    int nb = _links[cur * 8 + d];
                    if (nb < 0 || _closed[nb] == _search) continue;
                    if (carve && (_carved[nb] || (d >= 4 && (_carved[_links[cur * 8 + (DX[d] > 0 ? 0 : 1)]] || _carved[_links[cur * 8 + (DZ[d] > 0 ? 2 : 3)]])))) continue;
                    // Each step costs its flat cell distance plus the height change, with no area
                    // types, area costs or area masks, while Unity weighs the distance travelled
                    // by each area's cost and lets an area mask exclude areas from the search.
                    float step = (d < 4 ? Cell : Cell * 1.41421356f) + Mathf.Abs(_y[nb] - _y[cur]);
                    float g = _g[cur] + step;
                    if (_stamp[nb] == _search && g >= _g[nb]) continue;
                    _stamp[nb] = _search;
                    _g[nb] = g;
                    _parent[nb] = cur;
                    open.Enqueue(nb, g + H(nb, goal));
                }
                // An unreachable goal: the nearest reachable cell is the flat-distance best; a bounded search finds it.
                if (!reachable && closedCount > 200000) break;
            }

            var nodes = new List<int>();
            for (int n = closest; n >= 0; n = _parent[n]) nodes.Add(n);
            nodes.Reverse();
            Vector3 last = complete ? goal : OnCell(closest, goal);
            var points = new List<Vector3>(nodes.Count + 1) { start };
            for (int i = 1; i < nodes.Count - 1; i++) points.Add(CellCenter(nodes[i]));
            points.Add(last);
            var pointNodes = new List<int>(nodes.Count + 1) { startNode };
            for (int i = 1; i < nodes.Count - 1; i++) pointNodes.Add(nodes[i]);
            pointNodes.Add(nodes[nodes.Count - 1]);

            // String pulling: from each corner, the farthest point in plain sight along the surface.
            corners.Add(start);
            int at = 0;
            while (at < points.Count - 1)
            {
                // The farthest in sight: the end if visible, else a doubling search then bisection.
                int next = at + 1, lastPoint = points.Count - 1;
                if (Visible(points, pointNodes, at, lastPoint)) next = lastPoint;
                else
                {
                    int stride = 2, bad = lastPoint;
                    while (at + stride < lastPoint && Visible(points, pointNodes, at, at + stride)) { next = at + stride; stride *= 2; }
                    if (at + stride < lastPoint) bad = at + stride;
                    while (bad - next > 1)
                    {
                        int mid = (next + bad) / 2;
                        if (Visible(points, pointNodes, at, mid)) next = mid; else bad = mid;
                    }
                }
                corners.Add(points[next]);
                at = next;
            }
            return true;
        }

        private bool Visible(List<Vector3> points, List<int> nodes, int from, int to) =>
            Trace(points[from], nodes[from], points[to], out _, out int reached) && reached == nodes[to];

        /// <summary>Octile distance to the goal (the grid's exact cost on flat ground), a hair over to break ties.</summary>
        private float H(int node, Vector3 goal)
        {
            var c = CellCenter(node);
            float dx = Mathf.Abs(c.x - goal.x), dz = Mathf.Abs(c.z - goal.z);
            return (Mathf.Max(dx, dz) + 0.41421356f * Mathf.Min(dx, dz)) * 1.001f;
        }

        // ---- carving ----

        /// <summary>Marks the cells under carving obstacles (once per frame), widened by the agent radius.</summary>
        public void UpdateCarving(List<NavMeshObstacle> obstacles)
        {
            if (_carveFrame == Time.frameCount && _obstacleVersion == NavMesh.ObstacleVersion) return;
            _carveFrame = Time.frameCount;
            _obstacleVersion = NavMesh.ObstacleVersion;
            Array.Clear(_carved, 0, _carved.Length);
            foreach (var o in obstacles)
            {
                // An obstacle carves as soon as it is active and enabled with carving on, and its
                // cells are marked again whenever the frame or the obstacle version changes;
                // carveOnlyStationary, moveThreshold and timeToStationary are not read, while
                // Unity by default carves only an obstacle that has stayed still for its time to
                // stationary.
                if (!o.carving || !o.isActiveAndEnabled) continue;
                var t = o.transform;
                // The obstacle's shape is not read: every carving obstacle is carved as the box
                // given by center and size, while Unity carves a capsule obstacle by its radius
                // and height. Cells are marked whole by their centres rather than the mesh being
                // cut along the obstacle's outline.
                Vector3 c = t.TransformPoint(o.center), e = Vector3.Scale(o.size * 0.5f, Physics.Abs(t.lossyScale));
                Quaternion inv = Quaternion.Inverse(t.rotation);
                float r = Settings.agentRadius, reach = new Vector2(e.x, e.z).magnitude + r;
                int i0 = Mathf.Max(0, (int)((c.x - reach - _minX) / Cell)), i1 = Mathf.Min(_nx - 1, (int)((c.x + reach - _minX) / Cell));
                int j0 = Mathf.Max(0, (int)((c.z - reach - _minZ) / Cell)), j1 = Mathf.Min(_nz - 1, (int)((c.z + reach - _minZ) / Cell));
                for (int i = i0; i <= i1; i++)
                {
                    for (int j = j0; j <= j1; j++)
                    {
                        int col = i + j * _nx;
                        for (int k = _colStart[col]; k < _colStart[col + 1]; k++)
                        {
                            var l = inv * (CellCenter(k) - c);
                            if (Mathf.Abs(l.x) <= e.x + r && Mathf.Abs(l.z) <= e.z + r && l.y >= -e.y - Climb && l.y <= e.y) _carved[k] = true;
                        }
                    }
                }
            }
            long sum = 0;
            for (int k = 0; k < _carved.Length; k++)
            {
                if (_carved[k]) sum += 1 + k * 7919L;
            }
            if (sum != _carveSum)
            {
                _carveSum = sum;
                CarveVersion++;
            }
        }
    }
}
