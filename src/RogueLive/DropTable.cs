/*
 * Decodes drop records into a dictionary keyed by record id. Each record holds exactly dropItemMax
 * candidate items plus a drop set id, experience and money. ReadTable checks the BTLR header,
 * reads the count, skips two reserved words and decodes each Param, which reads its DropItem slots
 * in order from the same reader. Unused slots are stored too and are told apart by Valid().
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// drop.dataの管理
    /// </summary>
    public class DropTable
    {
        /// <summary>
        /// ドロップアイテム
        /// </summary>
        public class DropItem
        {
            /// <summary>
            /// アイテムID
            /// </summary>
            public readonly int id;
            /// <summary>
            /// 素材ならID数
            /// </summary>
            public readonly sbyte num;
            /// <summary>
            /// 確率
            /// </summary>
            public readonly float rate;
            /// <summary>
            /// エフェクトタイプ
            /// </summary>
            public readonly Effects.Type effectType;
            /// <summary>
            /// 必要レベル
            /// </summary>
            public readonly sbyte needLevel;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public DropItem(Carving.ByteReader br)
            {
                // Layout per slot: id, count, rate, effect type as an Int32, required level.
                id = br.ReadInt32();
                num = br.ReadInt8();
                rate = br.ReadFloat();
                // The cast does no range check, so an unknown number becomes an unnamed
                // Effects.Type value.
                effectType = (Effects.Type)br.ReadInt32();
                needLevel = br.ReadInt8();
            }

            /// <summary>
            /// 有効判定
            /// </summary>
            /// <returns>有効ならtrue</returns>
            public bool Valid()
            {
                // Slots with id zero or below are placeholders that fill out the fixed slot count.
                return 0 < id;
            }
        }

        /// <summary>
        /// 最大アイテム数
        /// </summary>
        public static readonly int dropItemMax = 5;

        /// <summary>
        /// パラメータ
        /// </summary>
        public class Param
        {
            /// <summary>
            /// ID
            /// </summary>
            public readonly int id;
            /// <summary>
            /// 落とすアイテム
            /// </summary>
            private readonly DropItem[] drops;
            /// <summary>
            /// 獲得テーブル
            /// </summary>
            public readonly int dropSet;
            /// <summary>
            /// 獲得経験値
            /// </summary>
            public readonly short exp;
            /// <summary>
            /// 獲得お金
            /// </summary>
            public readonly int money;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public Param(Carving.ByteReader br)
            {
                id = br.ReadInt32();
                // Every record has exactly dropItemMax slots; changing the constant changes how
                // many bytes each record consumes.
                drops = new DropItem[dropItemMax];
                for (int i = 0, last = drops.Length; i < last; i++)
                {
                    drops[i] = new DropItem(br);
                }
                // These three fields follow the drop slots in the file, so they must be read after
                // the loop.
                dropSet = br.ReadInt32();
                // exp is a 16-bit value, so it ranges over -32768..32767.
                exp = br.ReadInt16();
                money = br.ReadInt32();
            }

            /// <summary>
            /// ドロップアイテム取得
            /// </summary>
            /// <param name="index">インデックス</param>
            /// <returns>ドロップアイテム</returns>
            public DropItem GetDropItem(int index)
            {
                // index must be 0..dropItemMax-1.
                return drops[index];
            }
        }

        /// <summary>
        /// パラメータリスト
        /// </summary>
        private Dictionary<int, Param> nodes;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bytes">読み込んだバイナリ</param>
        public DropTable(byte[] bytes)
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
    }
}
