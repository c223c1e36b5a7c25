/*
 * Decodes the camp table from a BTLR-headered binary into a dictionary keyed by id. ReadTable
 * checks the header, reads the record count, skips two reserved words and decodes each Param in
 * sequence from the shared reader. The indexer then returns records by id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// camp.dataの管理
    /// </summary>
    public class CampTable
    {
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
            /// 名前
            /// </summary>
            public readonly string name;
            /// <summary>
            /// 詳細
            /// </summary>
            public readonly string detail;
            /// <summary>
            /// ポップアップマップID
            /// </summary>
            public readonly int mapID;
            /// <summary>
            /// コスト
            /// </summary>
            public readonly int cost;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public Param(Carving.ByteReader br)
            {
                // Layout per record: id, name, detail, map id, cost. Each string is preceded by an
                // Int32 that is passed to ReadString.
                id = br.ReadInt32();
                name = br.ReadString(br.ReadInt32());
                detail = br.ReadString(br.ReadInt32());
                mapID = br.ReadInt32();
                cost = br.ReadInt32();

                if (CommonObjects.mapTable != null)
                {

                }
            }
        }

        /// <summary>
        /// パラメータリスト
        /// </summary>
        private Dictionary<int, Param> nodes = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bytes">読み込んだバイナリ</param>
        public CampTable(byte[] bytes)
        {
            // Failure is only logged; when the header check fails, nodes stays null.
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
            // Capacity comes from the header count; duplicate ids make Add below throw
            // ArgumentException.
            nodes = new Dictionary<int, Param>(count);

            //予約領域２ワード分
            br.ReadInt32();
            br.ReadInt32();

            //データ作成
            for (int i = 0; i < count; i++)
            {
                Param node = new Param(br);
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
            // Unlike the TryGetValue lookups in the other tables, an unknown id throws
            // KeyNotFoundException here.
            get { return nodes[id]; }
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
