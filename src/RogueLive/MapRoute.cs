/*
 * Finds a path with A* on the MapManager copy held by this object. Step cost is 1 and the
 * heuristic is horizontal Chebyshev distance. Per-cell work arrays are sized once for the whole
 * map and reused. A generation number in marks stands in for clearing them, and the heap leaves
 * outdated entries in place and skips them when popped. CreateRoute leaves routeList empty when
 * start equals goal, either end is outside the search box, or the goal is not reached within
 * searchMax expansions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// 経路探索(A*)
    /// </summary>
    public class MapRoute
    {
        /// <summary>
        /// 探索用のマップ(MapManagerがノードをコピーする)
        /// </summary>
        public MapManager map { get; private set; }

        // マスごとの作業領域
        private readonly int[] costs;
        private readonly int[] parents;
        private readonly int[] marks;
        private readonly bool[] closed;

        // 探索候補(fの小さい順のヒープ)
        private readonly int[] heap;
        private readonly int[] heapScores;
        private int heapCount;

        // 探索ごとに変える印(作業領域のクリアを省く)
        private int mark;

        public MapRoute(MapPosition size)
        {
            map = new MapManager();

            // Cells are sized from the constructor's map size. For example, 10×4×10 gives 400
            // cells. Each expanded cell pushes at most one heap entry per direction, hence num ×
            // dirs.Length plus one for the start.
            int num = size.x * size.y * size.z;
            costs = new int[num];
            parents = new int[num];
            marks = new int[num];
            closed = new bool[num];
            heap = new int[num * MapDirection.dirs.Length + 1];
            heapScores = new int[num * MapDirection.dirs.Length + 1];
        }

        /// <summary>
        /// 経路を作る
        /// </summary>
        /// <param name="obj">移動するオブジェクト</param>
        /// <param name="up">登れる高さ</param>
        /// <param name="down">下りられる高さ</param>
        /// <param name="searchMax">調べるマスの最大数</param>
        /// <param name="mapSize">探索範囲の大きさ</param>
        /// <param name="mapOffset">探索範囲の原点</param>
        /// <param name="start">開始位置</param>
        /// <param name="goal">目的地</param>
        /// <param name="routeList">最初の1歩から目的地までの経路(見つからなければ空)</param>
        public void CreateRoute(MapObject obj, int up, int down, int searchMax, MapPosition mapSize, MapPosition mapOffset, MapPosition start, MapPosition goal, List<MapPosition> routeList)
        {
            routeList.Clear();

            if (start == goal)
            {
                return;
            }

            // Indices are taken relative to mapOffset inside mapSize, so the search box has to fit
            // within the size given to the constructor.
            int startIndex = GetIndex(start, mapSize, mapOffset);
            if (startIndex < 0 || GetIndex(goal, mapSize, mapOffset) < 0)
            {
                return;
            }

            // A new mark value makes every cost, parent and closed entry from earlier searches
            // count as untouched, without clearing the arrays.
            mark++;
            heapCount = 0;

            Open(startIndex, -1, 0, GetHeuristic(start, goal));

            int searchNum = 0;
            while (heapCount > 0 && searchNum < searchMax)
            {
                int index = Pop();
                // A cell can sit in the heap several times with different scores. Only the first
                // pop expands it, and later copies are skipped here.
                if (closed[index])
                {
                    continue;
                }

                closed[index] = true;
                searchNum++;

                var pos = GetPosition(index, mapSize, mapOffset);
                var dirs = MapDirection.dirs;
                for (int i = 0, last = dirs.Length; i < last; i++)
                {
                    var dir = dirs[i];
                    // Returns an invalid position when the object cannot step that way with its
                    // turn box and climb limits.
                    var next = map.GetMovePosition(obj, dir, pos, up, down, obj.GetTurnBox(dir));
                    if (next.InValid())
                    {
                        continue;
                    }

                    int nextIndex = GetIndex(next, mapSize, mapOffset);
                    if (nextIndex < 0)
                    {
                        continue;
                    }

                    // closed is only meaningful for cells already marked in this search.
                    if (marks[nextIndex] == mark && closed[nextIndex])
                    {
                        continue;
                    }

                    int cost = costs[index] + 1;
                    // A cell is opened when first reached in this search, or reopened when a
                    // cheaper cost is found.
                    if (marks[nextIndex] != mark || cost < costs[nextIndex])
                    {
                        Open(nextIndex, index, cost, cost + GetHeuristic(next, goal));
                    }

                    // 目的地に着いた
                    if (next == goal)
                    {
                        MakeRouteList(nextIndex, mapSize, mapOffset, routeList);
                        return;
                    }
                }
            }
        }

        // 目的地から辿って、最初の1歩からの順に並べる
        private void MakeRouteList(int goalIndex, MapPosition mapSize, MapPosition mapOffset, List<MapPosition> routeList)
        {
            // Walks the parent links back until it reaches the start, whose parent is -1. The
            // start is left out, so start→A→goal yields [A, goal].
            for (int index = goalIndex; parents[index] >= 0; index = parents[index])
            {
                routeList.Add(GetPosition(index, mapSize, mapOffset));
            }

            routeList.Reverse();
        }

        // 水平方向の残りマス数(高さは移動数に影響しない)
        private static int GetHeuristic(MapPosition pos, MapPosition goal)
        {
            return Mathf.Max(Mathf.Abs(pos.x - goal.x), Mathf.Abs(pos.z - goal.z));
        }

        private static int GetIndex(MapPosition pos, MapPosition mapSize, MapPosition mapOffset)
        {
            pos -= mapOffset;

            if (pos.x < 0 || pos.y < 0 || pos.z < 0 ||
                pos.x >= mapSize.x || pos.y >= mapSize.y || pos.z >= mapSize.z)
            {
                return -1;
            }

            // The layout is y-major. For size (10,4,10), position (3,2,5) maps to 100×2 + 10×5 + 3
            // = 253.
            return mapSize.z * mapSize.x * pos.y + mapSize.x * pos.z + pos.x;
        }

        private static MapPosition GetPosition(int index, MapPosition mapSize, MapPosition mapOffset)
        {
            int area = mapSize.z * mapSize.x;
            int y = index / area;
            // This inverts GetIndex. 253/100 = 2 for y, (253%100)/10 = 5 for z, and 253%10 = 3 for
            // x.
            int z = index % area / mapSize.x;
            int x = index % mapSize.x;

            return mapOffset.GetMovedPos(x, y, z);
        }

        private void Open(int index, int parent, int cost, int score)
        {
            // The first touch in a search resets closed, because values left in the array belong
            // to older searches.
            if (marks[index] != mark)
            {
                marks[index] = mark;
                closed[index] = false;
            }

            costs[index] = cost;
            parents[index] = parent;

            // ヒープに追加(古い候補はclosedで読み飛ばす)
            int i = heapCount++;
            while (i > 0)
            {
                int p = (i - 1) / 2;
                // Sift-up into a min-heap on score. Because the test is <=, an equal score stays
                // below its parent.
                if (heapScores[p] <= score)
                {
                    break;
                }

                heap[i] = heap[p];
                heapScores[i] = heapScores[p];
                i = p;
            }

            heap[i] = index;
            heapScores[i] = score;
        }

        private int Pop()
        {
            // Requires heapCount > 0. The last entry moves to the root and sinks past the smaller
            // child until it is no larger than either child.
            int ret = heap[0];

            heapCount--;
            int index = heap[heapCount];
            int score = heapScores[heapCount];

            int i = 0;
            while (true)
            {
                int c = i * 2 + 1;
                if (c >= heapCount)
                {
                    break;
                }

                if (c + 1 < heapCount && heapScores[c + 1] < heapScores[c])
                {
                    c++;
                }

                if (score <= heapScores[c])
                {
                    break;
                }

                heap[i] = heap[c];
                heapScores[i] = heapScores[c];
                i = c;
            }

            heap[i] = index;
            heapScores[i] = score;

            return ret;
        }
    }
}
