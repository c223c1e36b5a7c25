/*
 * A cell position on the map grid, with x and z in whole cells and y in half-cell steps. It
 * converts to and from world coordinates, measures Chebyshev-style distances, and lists
 * surrounding cells ring by ring. GetRoundPositions fills and returns one shared static list, so
 * each call overwrites the previous result and the caller clears it after use. Its initial
 * capacity of 121 equals 1 + 8×(1+2+3+4+5), which is exactly five rings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// マップ上の位置(x,zは1マス1単位、yは半マス0.5単位)
    /// </summary>
    [System.Serializable]
    public struct MapPosition
    {
        public int x;
        public int y;
        public int z;

        /// <summary>
        /// 無効な位置
        /// </summary>
        public static readonly MapPosition InvalidPos = new MapPosition(-1, -1, -1);

        /// <summary>
        /// 周囲の位置リスト(使った側がClearする)
        /// </summary>
        private static readonly List<MapPosition> roundPositions = new List<MapPosition>(121);

        public MapPosition(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// ワールド座標から変換
        /// </summary>
        /// <param name="worldPos">ワールド座標</param>
        public MapPosition(Vector3 worldPos)
        {
            x = Mathf.RoundToInt(worldPos.x);
            // 足元(0.5単位)もコライダーの中心(+0.25)も同じマスにする
            y = Mathf.RoundToInt(worldPos.y * 2.0f - 0.25f);
            z = Mathf.RoundToInt(worldPos.z);
        }

        /// <summary>
        /// 無効な位置か
        /// </summary>
        /// <returns>マップ外(負の値)ならtrue</returns>
        public bool InValid()
        {
            // InvalidPos (-1,-1,-1) reports true here.
            return x < 0 || y < 0 || z < 0;
        }

        /// <summary>
        /// ワールド座標に変換
        /// </summary>
        /// <returns>ワールド座標</returns>
        public Vector3 ToWorldPosition()
        {
            return new Vector3(x, y * 0.5f, z);
        }

        /// <summary>
        /// 移動した位置を得る
        /// </summary>
        public MapPosition GetMovedPos(int dx, int dy, int dz)
        {
            return new MapPosition(x + dx, y + dy, z + dz);
        }

        /// <summary>
        /// 1マス上
        /// </summary>
        public MapPosition GetUp()
        {
            return new MapPosition(x, y + 1, z);
        }

        /// <summary>
        /// 1マス下
        /// </summary>
        public MapPosition GetDown()
        {
            return new MapPosition(x, y - 1, z);
        }

        /// <summary>
        /// 距離(斜めも1マス)
        /// </summary>
        /// <param name="pos">相手の位置</param>
        /// <returns>マス数</returns>
        public int GetDistance(MapPosition pos)
        {
            // The largest axis difference wins, and y is counted in half-cell units. For example,
            // (0,0,0) to (3,1,2) is 3.
            return Mathf.Max(Mathf.Abs(x - pos.x), Mathf.Abs(y - pos.y), Mathf.Abs(z - pos.z));
        }

        /// <summary>
        /// 高さに係数をかけた距離
        /// </summary>
        /// <param name="pos">相手の位置</param>
        /// <param name="heightCoef">高さの係数</param>
        /// <returns>マス数</returns>
        public int GetDistance(MapPosition pos, float heightCoef)
        {
            // The height difference is scaled and then truncated. With heightCoef 0.5 a y
            // difference of 3 becomes 1.
            return Mathf.Max(Mathf.Abs(x - pos.x), Mathf.Abs(z - pos.z), (int)(Mathf.Abs(y - pos.y) * heightCoef));
        }

        /// <summary>
        /// 8方向の直線上にあるか(高さは無視)
        /// </summary>
        /// <param name="pos">相手の位置</param>
        public bool Octas(MapPosition pos)
        {
            int dx = Mathf.Abs(x - pos.x);
            int dz = Mathf.Abs(z - pos.z);
            // True for straight or exactly diagonal lines. For example, dx 2 and dz 2 is true, but
            // dx 2 and dz 1 is false.
            return dx == 0 || dz == 0 || dx == dz;
        }

        /// <summary>
        /// 自分の位置と周囲の位置を近い順に得る
        /// 各周はdirの方向から時計回り
        /// </summary>
        /// <param name="outerNum">周の数</param>
        /// <param name="dir">最初の方向</param>
        /// <returns>位置リスト(使った側がClearする)</returns>
        public List<MapPosition> GetRoundPositions(int outerNum, MapDirection.Type dir)
        {
            roundPositions.Clear();
            // The centre cell always comes first, followed by outerNum rings of 8r cells each.
            roundPositions.Add(this);

            var d = MapDirection.GetMovePosition(new MapPosition(0, 0, 0), dir);
            for (int r = 1; r <= outerNum; r++)
            {
                // 北西の角から時計回りの何番目から始めるか
                int start = 0;
                int count = 8 * r;
                for (int i = 0; i < count; i++)
                {
                    var p = RoundOffset(r, i);
                    if (p.x == d.x * r && p.z == d.z * r)
                    {
                        start = i;
                        break;
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    var p = RoundOffset(r, (start + i) % count);
                    // Every listed cell keeps this position's y. Only x and z are offset.
                    roundPositions.Add(new MapPosition(x + p.x, y, z + p.z));
                }
            }

            return roundPositions;
        }

        // r周目の北西の角から時計回りにi番目
        private static MapPosition RoundOffset(int r, int i)
        {
            // Each side holds 2r cells. For r = 1 the order is
            // (-1,1),(0,1),(1,1),(1,0),(1,-1),(0,-1),(-1,-1),(-1,0): along the north, down the
            // east, back along the south, then up the west.
            int side = i / (2 * r);
            int n = i % (2 * r);
            switch (side)
            {
                case 0:
                    return new MapPosition(-r + n, 0, r);
                case 1:
                    return new MapPosition(r, 0, r - n);
                case 2:
                    return new MapPosition(r - n, 0, -r);
                default:
                    return new MapPosition(-r, 0, -r + n);
            }
        }

        public static bool operator ==(MapPosition a, MapPosition b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(MapPosition a, MapPosition b)
        {
            return !(a == b);
        }

        public static MapPosition operator -(MapPosition a, MapPosition b)
        {
            return new MapPosition(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public override string ToString()
        {
            return "(" + x + "," + y + "," + z + ")";
        }
    }
}
