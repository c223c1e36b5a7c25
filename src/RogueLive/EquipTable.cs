/*
 * Decodes equipment records into a dictionary keyed by id. Each record holds a slot flag word, a
 * level, a range, a stamina cost, one 16-bit bonus per Status extended parameter, movement and
 * throw values and three recovery rates. ReadTable checks the BTLR header, reads the count, skips
 * two reserved words and decodes records in order. Param answers flag tests directly or by equip
 * part through a fixed part-to-flag table. ComparerEquipParts orders records by slot and then by
 * level taken from the map object table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// 装備テーブルの管理
    /// </summary>
    public class EquipTable
    {
        /// <summary>
        /// フラグ
        /// </summary>
        [Flags]
        public enum Flag
        {
            /// <summary>
            /// 武器
            /// </summary>
            Weapon = unchecked((int)0x80000000),
            /// <summary>
            /// 頭
            /// </summary>
            Head = 0x40000000,
            /// <summary>
            /// 体
            /// </summary>
            Body = 0x20000000,
            /// <summary>
            /// アクセサリ
            /// </summary>
            Accessory = 0x10000000,
        }

        /// <summary>
        /// 装備パラメータ
        /// </summary>
        public class Param
        {
            /// <summary>
            /// ID
            /// </summary>
            public readonly int id;
            /// <summary>
            /// フラグ
            /// </summary>
            private Flag flag;
            /// <summary>
            /// 装備レベル
            /// </summary>
            public readonly sbyte equipLevel;
            /// <summary>
            /// 射程
            /// </summary>
            public readonly sbyte range;
            /// <summary>
            /// 使用スタミナ
            /// </summary>
            public readonly sbyte useStamina;
            /// <summary>
            /// 装備パラメータ
            /// </summary>
            private readonly short[] extendParams;
            /// <summary>
            /// 登る
            /// </summary>
            public readonly sbyte moveUp;
            /// <summary>
            /// 下りる
            /// </summary>
            public readonly sbyte moveDown;
            /// <summary>
            /// 投てき距離
            /// </summary>
            public readonly sbyte throwDistance;
            /// <summary>
            /// 体力回復
            /// </summary>
            public readonly float lifeRecover;
            /// <summary>
            /// スタミナ回復
            /// </summary>
            public readonly float staminaRecover;
            /// <summary>
            /// 霊力回復
            /// </summary>
            public readonly float spiritRecover;
            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public Param(Carving.ByteReader br)
            {
                // Fields are read in file order; the bonus block sits between the stamina cost and
                // the movement values.
                id = br.ReadInt32();
                flag = (Flag)br.ReadInt32();
                equipLevel = br.ReadInt8();
                range = br.ReadInt8();
                useStamina = br.ReadInt8();
                // One Int16 per ExtendParameters member in enum order; adding an enum member
                // changes the record size.
                extendParams = new short[System.Enum.GetValues(typeof(Status.ExtendParameters)).Length];
                for (int i = 0, last = extendParams.Length; i < last; i++)
                {
                    extendParams[i] = br.ReadInt16();
                }

                moveUp = br.ReadInt8();
                moveDown = br.ReadInt8();
                throwDistance = br.ReadInt8();
                lifeRecover = br.ReadFloat();
                staminaRecover = br.ReadFloat();
                spiritRecover = br.ReadFloat();
            }

            /// <summary>
            /// 付加パラメータ
            /// </summary>
            /// <param name="p">パラメータ</param>
            /// <returns>値</returns>
            public short this[Status.ExtendParameters p]
            {
                // Assumes the enum values run 0..Length-1, matching the array's size.
                get { return extendParams[(int)p]; }
            }

            /// <summary>
            /// フラグ判定
            /// </summary>
            /// <param name="flag">対象フラグ</param>
            /// <returns>フラグが立っていたら判定</returns>
            public bool this[Flag flag]
            {
                // True only when every bit of the argument is set.
                get { return (this.flag & flag) == flag; }
            }

            /// <summary>
            /// 装備箇所判定
            /// </summary>
            /// <param name="parts">部位</param>
            /// <returns>フラグが立っていたら判定</returns>
            public bool this[Status.EquipParts parts]
            {
                // Maps the part to its flag through equipPartsFlags and reuses the flag test, so
                // (int)parts must be 0..4. The last two table entries both map to Accessory, so
                // any accessory passes the test for either of those parts.
                get { return this[equipPartsFlags[(int)parts]]; }
            }

            /// <summary>
            /// フラグテーブル
            /// </summary>
            private static readonly Flag[] equipPartsFlags =
            {
                Flag.Weapon,
                Flag.Head,
                Flag.Body,
                Flag.Accessory,
                Flag.Accessory,
            };
        }

        /// <summary>
        /// パラメータリスト
        /// </summary>
        private Dictionary<int, Param> nodes = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bytes">読み込んだバイナリ</param>
        public EquipTable(byte[] bytes)
        {
            if (!ReadTable(bytes))
            {
                Debug.LogError("failed read table");
            }
        }

        /// <summary>
        /// テーブルの読み込み処理
        /// </summary>
        /// <param name="bytes">読み込んだバイナリ</param>
        /// <returns>読み込めたらtrue</returns>
        private bool ReadTable(byte[] bytes)
        {
            Carving.ByteReader br = new Carving.ByteReader(bytes);

            //ヘッダに「BTLR」コードチェック
            if (br.ReadInt8() != (sbyte)'B' || br.ReadInt8() != (sbyte)'T' || br.ReadInt8() != (sbyte)'L' || br.ReadInt8() != (sbyte)'R')
            {
                return false;
            }

            //総数
            int count = br.ReadInt32();
            // Capacity comes from the header count; a negative count throws
            // ArgumentOutOfRangeException.
            nodes = new Dictionary<int, Param>(count);

            //予約領域２ワード分
            br.ReadInt32();
            br.ReadInt32();

            //データ作成
            for (int i = 0; i < count; i++)
            {
                Param node = new Param(br);
                // Duplicate ids make Add throw ArgumentException.
                nodes.Add(node.id, node);
            }

            return true;
        }

        /// <summary>
        /// パラメータ取得
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>パラメータ</returns>
        public Param this[int id]
        {
            get
            {
                Param param;
                // Unknown ids give null.
                nodes.TryGetValue(id, out param);
                return param;
            }
        }

        /// <summary>
        /// 総数
        /// </summary>
        public int Count
        {
            get { return nodes.Count; }
        }

        /// <summary>
        /// 装備箇所をソート比較
        /// </summary>
        /// <param name="a">比較元データ</param>
        /// <param name="b">比較先データ</param>
        /// <returns>差分</returns>
        public static int ComparerEquipParts(Param a, Param b)
        {
            // Nulls sort after every non-null record, and two nulls compare equal.
            if (a != null && b == null)
            {
                return -1;
            }
            else if (a == null && b != null)
            {
                return 1;
            }
            else if (a == null && b == null)
            {
                return 0;
            }

            // Slot rank is weapon 0, head 1, body 2, accessory 3, taking the first flag set in
            // that order. A record with none of the four flags keeps 0 and ranks with weapons.
            int aParts = 0;
            int bParts = 0;

            if (a[Flag.Weapon])
            {
                aParts = 0;
            }
            else if (a[Flag.Head])
            {
                aParts = 1;
            }
            else if (a[Flag.Body])
            {
                aParts = 2;
            }
            else if (a[Flag.Accessory])
            {
                aParts = 3;
            }

            if (b[Flag.Weapon])
            {
                bParts = 0;
            }
            else if (b[Flag.Head])
            {
                bParts = 1;
            }
            else if (b[Flag.Body])
            {
                bParts = 2;
            }
            else if (b[Flag.Accessory])
            {
                bParts = 3;
            }

            if (aParts == bParts)
            {
                // Within the same slot, the higher level sorts first, using levels from
                // mapObjectTable rather than this table. For example, a at level 3 and b at level
                // 5 gives 5 - 3 = 2, so b sorts ahead. The sbyte operands are promoted to int, so
                // the difference cannot overflow.
                sbyte aLevel = CommonObjects.mapObjectTable[a.id].level;
                sbyte bLevel = CommonObjects.mapObjectTable[b.id].level;
                return bLevel - aLevel;
            }
            else
            {
                // Different slots sort by lower rank first, e.g. head (1) against body (2) gives
                // -1.
                return aParts - bParts;
            }
        }
    }
}
