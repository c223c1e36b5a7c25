/*
 * Loads recipe records from a binary table and indexes them by recipe id. The table must start
 * with the bytes 'B','T','L','R', followed by a record count and two 32-bit values that are
 * skipped. After that come the records themselves. Each Param reads its fields in a fixed order
 * from the shared ByteReader, including materialMax MaterialItem slots, so the order of reads in
 * the constructors is the record layout. If the header check fails, the constructor only logs an
 * error and nodes stays null, so the table must not be queried after that error.
 */
using System.Collections.Generic;
using UnityEngine;
using Carving;

namespace RogueLive
{
    /// <summary>
    /// レシピテーブルクラス
    /// </summary>
    public class RecipeTable
    {
        /// <summary>
        /// 素材内包数最大値
        /// </summary>
        public static readonly int materialMax = 6;

        /// <summary>
        /// 素材アイテム
        /// </summary>
        public class MaterialItem
        {
            public readonly int id;
            public readonly sbyte num;

            /// <summary>
            /// Reads a 32-bit id and then an 8-bit count; Param calls this once per slot, so these
            /// two reads must stay in this order.
            /// </summary>
            public MaterialItem(ByteReader br)
            {
                id = br.ReadInt32();
                num = br.ReadInt8();
            }

            /// <summary>
            /// Returns true only for a positive id; because every record stores the same number of
            /// slots, this check is how a caller tells which slots to use.
            /// </summary>
            public bool Valid()
            {
                return id > 0;
            }
        }

        public class Param
        {
            /// <summary>
            /// ID
            /// </summary>
            public readonly int id;
            /// <summary>
            /// 生産するアイテムID
            /// </summary>
            public readonly int itemID;
            /// <summary>
            /// あたり生産個数
            /// </summary>
            public readonly sbyte craftNum;
            /// <summary>
            /// 素材リスト
            /// </summary>
            readonly MaterialItem[] materials;
            /// <summary>
            /// 必要ライフ
            /// </summary>
            public readonly short needLife;
            /// <summary>
            /// 必要体力
            /// </summary>
            public readonly short needStamina;
            /// <summary>
            /// 必要精神力
            /// </summary>
            public readonly short needSpirit;
            /// <summary>
            /// ボーナスID
            /// </summary>
            public readonly int bonusItem;
            /// <summary>
            /// ボーナス個数
            /// </summary>
            public readonly sbyte bonusNum;
            /// <summary>
            /// ボーナス確率
            /// </summary>
            public readonly float bonusRate;
            /// <summary>
            /// テクニカルスコア加算値
            /// </summary>
            public readonly float technicalBonus;
            /// <summary>
            /// インテレクトスコア加算値
            /// </summary>
            public readonly float intellectBonus;

            /// <summary>
            /// The reads run in this order: id, itemID, craftNum, the material slots, the three
            /// need values, bonusItem, bonusNum, bonusRate, technicalBonus, intellectBonus.
            /// Reordering them would shift every later field and every later record.
            /// </summary>
            public Param(ByteReader br)
            {
                id = br.ReadInt32();
                itemID = br.ReadInt32();
                craftNum = br.ReadInt8();
                // The slot count comes from materialMax rather than from the data, so changing
                // materialMax changes how much of each record is consumed and must agree with the
                // table file.
                materials = new MaterialItem[RecipeTable.materialMax];
                for (int i = 0, c = materials.Length; i < c; i++)
                {
                    materials[i] = new MaterialItem(br);
                }
                needLife = br.ReadInt16();
                needStamina = br.ReadInt16();
                needSpirit = br.ReadInt16();
                bonusItem = br.ReadInt32();
                bonusNum = br.ReadInt8();
                bonusRate = br.ReadFloat();
                technicalBonus = br.ReadFloat();
                intellectBonus = br.ReadFloat();
            }

            /// <summary>
            /// 素材取得
            /// </summary>
            /// <param name="index"></param>
            /// <returns></returns>
            public MaterialItem GetMaterial(int index)
            {
                // Valid indexes are 0 through materialMax - 1 (0 to 5); anything else throws
                // IndexOutOfRangeException. The slot is returned even when Valid() is false.
                return materials[index];
            }
        }

        /// <summary>
        /// Keyed by Param.id; assigned only after the header check passes.
        /// </summary>
        Dictionary<int, Param> nodes;

        public RecipeTable(byte[] bytes)
        {
            // A failed header is reported only through the log; no exception is thrown and the
            // object is still created.
            if(!ReadTable(bytes))
            {
                Debug.LogError("failed read table");
            }
        }

        /// <summary>
        /// The header bytes and the two skipped ints are consumed from the same reader, so the
        /// first Param starts right after them.
        /// </summary>
        bool ReadTable(byte[] bytes)
        {
            ByteReader br = new ByteReader(bytes);

            // is bytes header ?
            if (br.ReadInt8() != 'B' || br.ReadInt8() != 'T' || br.ReadInt8() != 'L' || br.ReadInt8() != 'R')
                return false;

            // get header param.
            int itemCount = br.ReadInt32();
            nodes = new Dictionary<int, Param>(itemCount);

            // skip array start
            br.ReadInt32();

            // skip array count
            br.ReadInt32();

            // set all items.
            for (int i = 0; i < itemCount; i++)
            {
                Param item = new Param(br);
                // A repeated id makes Dictionary.Add throw ArgumentException, which stops loading
                // partway.
                nodes.Add(item.id, item);
            }

            return true;
        }

        public Param this[int id]
        {
            get
            {
                // An id that is not in the table throws KeyNotFoundException.
                return nodes[id];
            }
        }

        public int Count { get { return nodes.Count; } }
    }
}
