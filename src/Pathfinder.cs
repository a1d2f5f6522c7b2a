using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// A* over the cell grid in eight directions. A diagonal step needs both side cells open, so a
    /// path never cuts a corner. Costs are 1 per straight step and √2 per diagonal step.
    /// </summary>
    public class Pathfinder
    {
        /// <summary>
        /// The first four steps are straight and the last four diagonal; the d &gt;= 4 tests below
        /// rely on this order.
        /// </summary>
        static readonly int[] StepX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] StepY = { 0, 0, 1, -1, 1, -1, 1, -1 };
        const float Diagonal = 1.41421356f;

        readonly int width, depth;
        readonly Func<int, int, bool> open;
        readonly float[] cost;
        /// <summary>
        /// seen and done hold the number of the search that last touched a cell, so a cell counts
        /// only when its stamp equals search and the arrays need no clearing between calls.
        /// </summary>
        readonly int[] parent, seen, done;
        int search;
        float[] heapKey = new float[64];
        int[] heapNode = new int[64];
        int heapCount;

        public Pathfinder(int width, int depth, Func<int, int, bool> open)
        {
            this.width = Mathf.Max(0, width);
            this.depth = Mathf.Max(0, depth);
            this.open = open;
            int cells = this.width * this.depth;
            cost = new float[cells];
            parent = new int[cells];
            seen = new int[cells];
            done = new int[cells];
        }

        bool Inside(int x, int y) { return x >= 0 && y >= 0 && x < width && y < depth; }

        static float Estimate(int x, int y, Vector2Int end)
        {
            int dx = Mathf.Abs(end.x - x), dy = Mathf.Abs(end.y - y);
            // Octile distance, which never overestimates the true cost: dx 3, dy 1 gives 3 + 1 -
            // 0.586 = 3.414, which is two straight steps and one diagonal.
            return dx + dy + (Diagonal - 2f) * Mathf.Min(dx, dy);
        }

        /// <summary>
        /// Returns the cells from start to end, both included, or an empty list. budget caps the
        /// number of cells expanded. With partial set, a search that cannot reach end returns the
        /// path to the explored cell closest to it instead. edge, when given, must also accept
        /// every step.
        /// </summary>
        public List<Vector2Int> Find(Vector2Int start, Vector2Int end, int budget, bool partial, Func<Vector2Int, Vector2Int, bool> edge = null)
        {
            var path = new List<Vector2Int>();
            if (!Inside(start.x, start.y) || !open(start.x, start.y)) return path;
            // When the counter would reach its limit it restarts at 1 and the stamps are wiped, so
            // an old stamp can never match the new number.
            if (++search == int.MaxValue) { search = 1; Array.Clear(seen, 0, seen.Length); Array.Clear(done, 0, done.Length); }
            heapCount = 0;
            int first = start.x + start.y * width;
            seen[first] = search; cost[first] = 0f; parent[first] = -1;
            Push(Estimate(start.x, start.y, end), first);
            int best = first, reached = -1, expanded = 0;
            float bestEstimate = Estimate(start.x, start.y, end);
            // A budget of zero or less expands nothing, so the result is only start with partial
            // and empty without it.
            while (heapCount > 0 && expanded < budget)
            {
                int node = Pop();
                // A cell is pushed again each time a cheaper cost is found; only its first pop
                // counts and later copies are skipped.
                if (done[node] == search) continue;
                done[node] = search; expanded++;
                int x = node % width, y = node / width;
                if (x == end.x && y == end.y) { reached = node; break; }
                float estimate = Estimate(x, y, end);
                // On equal estimates the cell reached more cheaply is kept.
                if (estimate < bestEstimate || (estimate == bestEstimate && cost[node] < cost[best])) { bestEstimate = estimate; best = node; }
                for (int d = 0; d < 8; d++)
                {
                    int nx = x + StepX[d], ny = y + StepY[d];
                    if (!Inside(nx, ny)) continue;
                    int next = nx + ny * width;
                    if (done[next] == search || !open(nx, ny)) continue;
                    if (d >= 4 && (!Inside(x + StepX[d], y) || !open(x + StepX[d], y) || !Inside(x, y + StepY[d]) || !open(x, y + StepY[d]))) continue;
                    float step = cost[node] + (d >= 4 ? Diagonal : 1f);
                    // This is tested before edge, so edge is only asked about steps that would
                    // improve a cell.
                    if (seen[next] == search && cost[next] <= step) continue;
                    if (edge != null && !edge(new Vector2Int(x, y), new Vector2Int(nx, ny))) continue;
                    seen[next] = search; cost[next] = step; parent[next] = node;
                    Push(step + Estimate(nx, ny, end), next);
                }
            }
            if (reached < 0 && !partial) return path;
            // The start's parent is -1, which ends the walk.
            for (int node = reached >= 0 ? reached : best; node >= 0; node = parent[node]) path.Add(new Vector2Int(node % width, node / width));
            path.Reverse();
            return path;
        }

        void Push(float key, int node)
        {
            // The heap doubles when full: 64, 128, 256 and so on.
            if (heapCount == heapKey.Length) { Array.Resize(ref heapKey, heapCount * 2); Array.Resize(ref heapNode, heapCount * 2); }
            int i = heapCount++;
            while (i > 0)
            {
                int up = (i - 1) / 2;
                if (heapKey[up] <= key) break;
                heapKey[i] = heapKey[up]; heapNode[i] = heapNode[up]; i = up;
            }
            heapKey[i] = key; heapNode[i] = node;
        }

        int Pop()
        {
            int top = heapNode[0];
            // The last entry is taken out and sifted down from the root; callers pop only while
            // heapCount is above zero.
            float key = heapKey[--heapCount]; int node = heapNode[heapCount];
            int i = 0;
            while (true)
            {
                int child = i * 2 + 1;
                if (child >= heapCount) break;
                if (child + 1 < heapCount && heapKey[child + 1] < heapKey[child]) child++;
                if (key <= heapKey[child]) break;
                heapKey[i] = heapKey[child]; heapNode[i] = heapNode[child]; i = child;
            }
            heapKey[i] = key; heapNode[i] = node;
            return top;
        }
    }
}
