/*
 * Turns progress on an equipment part into exchange rewards. The table is a list of power
 * thresholds, each offering one DropItem per part, read in file order after the BTLR header, the
 * count and two reserved words. GetItems reads the stored progress for the item's part from the
 * quest's save event data. It advances that progress by the challenge level times
 * ParamTable.ExchangeDelta, writes it back and returns the rewards of every threshold newly
 * crossed. SearchLevel finds the last threshold a power has reached; both methods rely on the list
 * being sorted by ascending power.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// exchange.dataの管理
    /// </summary>
    public class ExchangeTable
    {
        /// <summary>
        /// 種別
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// アイテム
            /// </summary>
            Item = 0,
            /// <summary>
            /// スキル
            /// </summary>
            Skill,
            /// <summary>
            /// レシピ
            /// </summary>
            Recipe,
        }
        /// <summary>
        /// 部分を交換するアイテムデータ
        /// </summary>
        public class DropItem
        {
            /// <summary>
            /// 種別
            /// </summary>
            public readonly Type type;
            /// <summary>
            /// アイテムIDやスキルID
            /// </summary>
            public readonly int id;
            /// <summary>
            /// 獲得数
            /// </summary>
            public readonly sbyte num;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public DropItem(Carving.ByteReader br)
            {
                // Layout per slot: type as one signed byte, id, count.
                type = (Type)br.ReadInt8();
                id = br.ReadInt32();
                num = br.ReadInt8();

                switch (type)
                {
                    case Type.Item: break;
                    case Type.Skill: break;
                    case Type.Recipe: break;
                }
            }

            /// <summary>
            /// 有効判定
            /// </summary>
            /// <returns>有効ならtrue</returns>
            public bool Valid()
            {
                // Slots with id zero or below are empty.
                return 0 < id;
            }
        }
        /// <summary>
        /// 部分を交換するアイテムの数
        /// </summary>
        public static readonly int partsNum = 4;
        /// <summary>
        /// パラメータ
        /// </summary>
        public class Param
        {
            /// <summary>
            /// 達していないといけないパワー
            /// </summary>
            public readonly int power;
            /// <summary>
            /// 部分をきかえるのアイテムリスト
            /// </summary>
            private readonly DropItem[] items;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public Param(Carving.ByteReader br)
            {
                power = br.ReadInt32();
                // Every record has exactly partsNum slots, one per part index 0..3 as computed in
                // GetItems.
                items = new DropItem[partsNum];
                for (int i = 0, last = items.Length; i < last; i++)
                {
                    items[i] = new DropItem(br);
                }
            }

            /// <summary>
            /// ドロップアイテム取得
            /// </summary>
            /// <param name="index">インデックス</param>
            /// <returns>ドロップアイテム</returns>
            public DropItem GetDropItem(int index)
            {
                return items[index];
            }
        }
        /// <summary>
        /// パラメータリスト
        /// </summary>
        private List<Param> nodes = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bytes">読み込んだバイナリ</param>
        public ExchangeTable(byte[] bytes)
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
            nodes = new List<Param>(count);

            //予約領域２ワード分
            br.ReadInt32();
            br.ReadInt32();

            //データ作成
            for (int i = 0; i < count; i++)
            {
                Param node = new Param(br);
                nodes.Add(node);
            }

            return true;
        }

        /// <summary>
        /// 交換アイテム獲得
        /// </summary>
        /// <param name="itemID">アイテムID</param>
        /// <param name="questID">クエストID</param>
        /// <param name="level">挑戦レベル</param>
        /// <param name="now">現在のパワー</param>
        /// <param name="max">最大値パワー</param>
        /// <param name="name">交換部分の名前</param>
        /// <returns>交換アイテム</returns>
        public List<DropItem> GetItems(int itemID, int questID, int level, out int now, out int max, out string name)
        {
            // itemID must exist in the equip table: an unknown id gives null, and the flag tests
            // below need a record.
            EquipTable.Param equip = CommonObjects.equipTable[itemID];
            // The part index follows the same priority as ComparerEquipParts: weapon 0, head 1,
            // body 2, accessory 3, and 0 when no flag is set.
            int parts = 0;
            if (equip[EquipTable.Flag.Weapon])
            {
                parts = 0;
            }
            else if (equip[EquipTable.Flag.Head])
            {
                parts = 1;
            }
            else if (equip[EquipTable.Flag.Body])
            {
                parts = 2;
            }
            else if (equip[EquipTable.Flag.Accessory])
            {
                parts = 3;
            }

            name = Status.GetEquipPartsName((Status.EquipParts)parts);

            bool created;
            Save.EventData data = CommonObjects.saveManager.saveData.GetEventData(questID, out created);

            // Stored progress is rounded up to a whole power, e.g. 7.2 becomes 8.
            int start = Mathf.CeilToInt(data[parts]);
            // The last threshold is the cap; this needs at least one record, since an empty list
            // makes nodes[-1] throw.
            int end = nodes[nodes.Count - 1].power;

            //最大値ならすでに何もすることない
            if (end <= start)
            {
                // At the cap nothing changes, and null is returned rather than an empty list.
                now = start;
                max = end;
                return null;
            }

            // New progress is capped at the top threshold. Example: with thresholds 0, 10, 20, 30,
            // a start of 8 and level × ExchangeDelta = 15, check is 23.
            int check = Mathf.Min(Mathf.CeilToInt(start + (level * ParamTable.ExchangeDelta)), end);

            //蓄積する
            data[parts] = check;

            //提供するアイテム抽選
            List<DropItem> list = new List<DropItem>();
            // Rewards come from the thresholds after the one already reached, up to the one now
            // reached. In the example SearchLevel(8) = 0 and SearchLevel(23) = 2, so items from
            // records 1 and 2 are returned. If check stays in the same band as start, the list is
            // empty but the progress is still saved.
            for (int i = SearchLevel(start) + 1, last = SearchLevel(check); i <= last; i++)
            {
                list.Add(nodes[i].GetDropItem(parts));
            }

            //表示用
            now = check;
            // max is the next threshold to reach, in the example record 3's power of 30; once the
            // top is reached it stays on the last record.
            max = nodes[Mathf.Min(SearchLevel(check) + 1, nodes.Count - 1)].power;

            return list;
        }

        /// <summary>
        /// 現在のパワーから達してる配列のインデックスを検索
        /// </summary>
        /// <param name="power">パワー</param>
        /// <returns>配列番号</returns>
        private int SearchLevel(int power)
        {
            // Scans from the highest threshold down and returns the first one whose power is at
            // most the argument. A result of -1 means even the first threshold is above it, which
            // makes GetItems collect from record 0.
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                ExchangeTable.Param param = nodes[i];
                if (param.power <= power)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
