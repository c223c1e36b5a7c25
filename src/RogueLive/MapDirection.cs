/*
 * Provides grid direction arithmetic over a numbered enum of eight horizontal directions, a plain
 * Up and Down, and an eight-direction ring for each of Up and Down. Turning, reversing, angle
 * lookup and movement all work by offsetting the enum value within its ring, and the tables angles
 * and crossDirs are indexed by a flat direction's value minus one. GetHorizontalDirection turns a
 * position difference into degrees and passes it to GetDirByAngle, which snaps it to one of the
 * eight flat directions; GetMovePosition steps a position one cell in any direction.
 */
using Carving;
using System;
using System.Diagnostics;
using UnityEngine;

namespace RogueLive
{
    public static class MapDirection
    {
        /// <summary>
        /// Flat directions 1 to 8 run clockwise from North; Up is 9 with its ring at 10 to 17, Down
        /// is 18 with its ring at 19 to 26, so every ring keeps the same order and an offset of 9
        /// links each Up value to its Down value.
        /// </summary>
        public enum Type
        {
            None = 0, North = 0x1, Northeast = 0x2, East = 0x3, Southeast = 0x4, South = 0x5, Southwest = 0x6, West = 0x7,
            Northwest = 0x8, Up = 0x9, UpNorth = 0xa, UpNortheast = 0xb, UpEast = 0xc, UpSoutheast = 0xd, UpSouth = 0xe,
            UpSouthwest = 0xf, UpWest = 0x10, UpNorthwest = 0x11, Down = 0x12, DownNorth = 19, DownNortheast = 20, DownEast = 21,
            DownSoutheast = 22, DownSouth = 23, DownSouthwest = 24, DownWest = 25, DownNorthwest = 26
        }

        /// <summary>
        /// Degrees clockwise from north, indexed by a flat direction's value minus 1, so East (3)
        /// reads 90.
        /// </summary>
        private static readonly float[] angles = new float[] { 0, 45, 90, 135, 180, 225, 270, 315 };

        /// <summary>
        /// 方向の列挙の為の配列
        /// </summary>
        public static readonly Type[] dirs = new Type[]
        {
            Type.North,
            Type.Northeast,
            Type.East,
            Type.Southeast,
            Type.South,
            Type.Southwest,
            Type.West,
            Type.Northwest
        };

        /// <summary>
        /// 8方向を4方向に変換
        /// </summary>
        public static readonly MapDirection.Type[] crossDirs = new MapDirection.Type[]
        {
            Type.North,
            Type.North,
            Type.East,
            Type.South,
            Type.South,
            Type.South,
            Type.West,
            Type.North
        };

        /// <summary>
        /// 向きを回転する
        /// </summary>
        /// <param name="dir">方向</param>
        /// <param name="step">マス数</param>
        /// <returns>回転した方向</returns>
        public static Type Turn(Type dir, int step = 1)
        {
            // Each ring rotates within itself: subtract the ring's base, add step modulo 8, add
            // the base back. Example: West (7) with step 3 gives (6 + 3) % 8 + 1 = 2, Northeast.
            switch (dir)
            {
                case Type.North:
                case Type.Northeast:
                case Type.East:
                case Type.Southeast:
                case Type.South:
                case Type.Southwest:
                case Type.West:
                case Type.Northwest:
                    // A negative step gets one 8 added, so -1 turns like 7: North with -1 gives (0
                    // + 7) % 8 + 1 = 8, Northwest.
                    step = (step >= 0 ? step : step + 8);
                    return (Type)((((int)dir - 1) + step) % 8 + 1);
                case Type.UpNorth:
                case Type.UpNortheast:
                case Type.UpEast:
                case Type.UpSoutheast:
                case Type.UpSouth:
                case Type.UpSouthwest:
                case Type.UpWest:
                case Type.UpNorthwest:
                    step = (step >= 0 ? step : step + 8);
                    return (Type)((((int)dir - 10 + step) % 8) + 10);
                case Type.DownNorth:
                case Type.DownNortheast:
                case Type.DownEast:
                case Type.DownSoutheast:
                case Type.DownSouth:
                case Type.DownSouthwest:
                case Type.DownWest:
                case Type.DownNorthwest:
                    step = (step >= 0 ? step : step + 8);
                    return (Type)((((int)dir - 19 + step) % 8) + 19);
            }
            // None, Up and Down have no horizontal part and come back unchanged.
            return dir;
        }

        /// <summary>
        /// 水平方向の反対の方向を返す
        /// </summary>
        /// <param name="dir">方向</param>
        /// <returns>反対の方向</returns>
        public static Type HorizontalCounter(Type dir)
        {
            // Four eighth-turns make half a circle, e.g. UpEast (12) becomes UpWest (16).
            return Turn(dir, 4);
        }

        /// <summary>
        /// 垂直方向の反対の方向を返す
        /// </summary>
        /// <param name="dir">方向</param>
        /// <returns>反対の方向</returns>
        public static Type VerticalCounter(Type dir)
        {
            switch (dir)
            {
                case Type.Up:
                case Type.UpNorth:
                case Type.UpNortheast:
                case Type.UpEast:
                case Type.UpSoutheast:
                case Type.UpSouth:
                case Type.UpSouthwest:
                case Type.UpWest:
                case Type.UpNorthwest:
                    // Adding 9 moves to the same horizontal slot in the Down block, e.g. UpNorth
                    // 10 becomes DownNorth 19 and Up 9 becomes Down 18.
                    return dir + 9;
                case Type.Down:
                case Type.DownNorth:
                case Type.DownNortheast:
                case Type.DownEast:
                case Type.DownSoutheast:
                case Type.DownSouth:
                case Type.DownSouthwest:
                case Type.DownWest:
                case Type.DownNorthwest:
                    return dir - 9;
            }
            // Flat directions and None have no vertical part and are returned as they are.
            return dir;
        }

        /// <summary>
        /// 方向から角度を得る
        /// </summary>
        /// <param name="dir">方向</param>
        /// <returns>角度</returns>
        public static float GetAngle(Type dir)
        {
            switch (dir)
            {
                case Type.North:
                case Type.Northeast:
                case Type.East:
                case Type.Southeast:
                case Type.South:
                case Type.Southwest:
                case Type.West:
                case Type.Northwest:
                    // The Up and Down rings reuse the flat angles, so UpEast and DownEast also
                    // give 90; Up, Down and None fall through to 0.
                    return angles[(int)dir - 1];
                case Type.UpNorth:
                case Type.UpNortheast:
                case Type.UpEast:
                case Type.UpSoutheast:
                case Type.UpSouth:
                case Type.UpSouthwest:
                case Type.UpWest:
                case Type.UpNorthwest:
                    return angles[(int)dir - 10];
                case Type.DownNorth:
                case Type.DownNortheast:
                case Type.DownEast:
                case Type.DownSoutheast:
                case Type.DownSouth:
                case Type.DownSouthwest:
                case Type.DownWest:
                case Type.DownNorthwest:
                    return angles[(int)dir - 19];
            }
            return 0.0f;
        }

        /// <summary>
        /// 8方向の向きを4方向の向きに変換する
        /// </summary>
        /// <param name="dir">8方向の向き</param>
        /// <returns>4方向の向き</returns>
        public static Type Get8dirsTo4dirs(Type dir)
        {
            // The index is dir - 1, so the eight flat directions are expected here; diagonals fold
            // to North or South, e.g. Northeast gives North and Southwest gives South.
            return crossDirs[(int)dir-1];
        }

        /// <summary>
        /// マップ上の位置から方向を取得する
        /// originから見てtargetがどの方角にいるか
        /// </summary>
        /// <param name="origin">原点</param>
        /// <param name="target">対象位置</param>
        /// <returns>方向</returns>
        public static Type GetHorizontalDirection(MapPosition origin, MapPosition target)
        {
            // Equal x and z give None whatever the y values are.
            if (target.x == origin.x && target.z == origin.z)
            {
                return Type.None;
            }
            // With the x difference as the first argument, the angle is measured from +z toward
            // +x, so north is 0 and east is 90 as in the angles table. Example: dx = -1, dz = 0
            // gives -90 degrees, which GetDirByAngle turns into West.
            float angle = Mathf.Atan2(target.x - origin.x, target.z - origin.z);
            //  Mathf.Atan2(0, 1) = 0
            //  Mathf.Atan2(1, 1) = 45(0.785398)
            //  Mathf.Atan2(1, 0) = 90(1.570796)
            //  Mathf.Atan2(1, -1) = 135(2.356194)
            //  Mathf.Atan2(0, -1) = 180(3.141593)
            //  Mathf.Atan2(-1, -1) = -135(-2.356194)
            //  Mathf.Atan2(-1, 0) = -90(-1.570796)
            //  Mathf.Atan2(-1, 1) = -45(-0.785398)
            return GetDirByAngle(angle * Mathf.Rad2Deg);
        }

        /// <summary>
        /// 指定の位置から指定の方向に1マス移動した位置を取得する
        /// </summary>
        /// <param name="pos">位置</param>
        /// <param name="dir">方向</param>
        /// <returns>移動した位置</returns>
        public static MapPosition GetMovePosition(MapPosition pos, Type dir)
        {
            // y, x and z are changed by three independent switches, so a combined direction such
            // as UpNortheast raises y and also increments x and z.
            switch (dir)
            {
                case Type.Up:
                case Type.UpNorth:
                case Type.UpNortheast:
                case Type.UpEast:
                case Type.UpSoutheast:
                case Type.UpSouth:
                case Type.UpSouthwest:
                case Type.UpWest:
                case Type.UpNorthwest:
                    pos.y++;
                    break;
                case Type.Down:
                case Type.DownNorth:
                case Type.DownNortheast:
                case Type.DownEast:
                case Type.DownSoutheast:
                case Type.DownSouth:
                case Type.DownSouthwest:
                case Type.DownWest:
                case Type.DownNorthwest:
                    pos.y--;
                    break;
            }
            switch (dir)
            {
                case Type.Northeast:
                case Type.East:
                case Type.Southeast:
                case Type.UpNortheast:
                case Type.UpEast:
                case Type.UpSoutheast:
                case Type.DownNortheast:
                case Type.DownEast:
                case Type.DownSoutheast:
                    pos.x++;
                    break;
                case Type.Southwest:
                case Type.West:
                case Type.Northwest:
                case Type.UpSouthwest:
                case Type.UpWest:
                case Type.UpNorthwest:
                case Type.DownSouthwest:
                case Type.DownWest:
                case Type.DownNorthwest:
                    pos.x--;
                    break;
            }
            switch (dir)
            {
                case Type.North:
                case Type.Northeast:
                case Type.Northwest:
                case Type.UpNorth:
                case Type.UpNortheast:
                case Type.UpNorthwest:
                case Type.DownNorth:
                case Type.DownNortheast:
                case Type.DownNorthwest:
                    pos.z++;
                    break;
                case Type.Southeast:
                case Type.South:
                case Type.Southwest:
                case Type.UpSoutheast:
                case Type.UpSouth:
                case Type.UpSouthwest:
                case Type.DownSoutheast:
                case Type.DownSouth:
                case Type.DownSouthwest:
                    pos.z--;
                    break;
            }
            return pos;
        }

        /// <summary>
        /// 絶対的なy軸角度から方向を得る
        /// </summary>
        /// <param name="yAngle">y軸角度</param>
        /// <returns>方向</returns>
        public static Type GetDirByAngle(float yAngle)
        {
            // Shifting by 22.5 centres each 45-degree sector on its direction, so 350 becomes
            // 372.5, then 12.5 after the modulo, and falls in sector 0, North.
            yAngle += 22.5f;
            // A negative angle gets 360 added once before the modulo: -90 becomes -67.5, then
            // 292.5, index 6, West.
            float angle = ((yAngle < 0 ? yAngle + 360.0f : yAngle)) % 360;
            return dirs[(int)angle/45];
        }

        /// <summary>
        /// 方向の差を得る
        /// </summary>
        /// <param name="origin">原点</param>
        /// <param name="target">対象位置</param>
        /// <returns>方向の差分</returns>
        public static int DirDiff(Type origin, Type target)
        {
            // Gives the signed shortest turn from origin to target in eighths, positive clockwise.
            // Example: North (1) to Northwest (8) is 7, which becomes -1; West (7) to North (1) is
            // -6, which becomes 2. A half turn stays 4 or -4 as computed.
            int diff = (int)target - (int)origin;
            if (diff > 4)
            {
                return diff - 8;
            }
            if (diff < -4)
            {
                return 8 + diff;
            }
            return diff;
        }

        /// <summary>
        /// Empty body; calls to it are kept only in builds that define RLDEBUG.
        /// </summary>
        [Conditional("RLDEBUG")]
        public static void Test()
        {
        }
    }
}
