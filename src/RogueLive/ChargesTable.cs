/*
 * Loads the charges table as an ordered list of group-id and item-id pairs. ReadTable checks the
 * BTLR header, reads the count, skips two reserved words and appends each record in file order.
 * Entries are therefore reached by position rather than by key, and repeated group ids are kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// charges.dataの管理
    /// </summary>
    public class ChargesTable
    {
        /// <summary>
        /// パラメータ
        /// </summary>
        public class Param
        {
            /// <summary>
            /// グループID
            /// </summary>
            public readonly string groupID;
            /// <summary>
            /// アイテムID
            /// </summary>
            public readonly int itemID;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public Param(Carving.ByteReader br)
            {
                // The Int32 read first is passed to ReadString to get the group id, and the item
                // id follows it.
                groupID = br.ReadString(br.ReadInt32());
                itemID = br.ReadInt32();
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
        public ChargesTable(byte[] bytes)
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
            // A negative header count makes the List constructor throw
            // ArgumentOutOfRangeException.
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
        /// パラメータ取得
        /// </summary>
        /// <param name="index">インデックス</param>
        /// <returns>パラメータ</returns>
        public Param this[int index]
        {
            // Positional access: index must be 0..Count-1, otherwise List throws
            // ArgumentOutOfRangeException.
            get { return nodes[index]; }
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
