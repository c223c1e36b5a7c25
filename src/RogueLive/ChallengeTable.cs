/*
 * Decodes the challenge table into a dictionary keyed by level. Each record holds a name and one
 * multiplier per Status basic and extended parameter. ReadTable validates the BTLR header, reads
 * the count, skips two reserved words and decodes records in order. The two enum indexers on Param
 * then map a parameter straight to its array slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// 挑戦テーブルの管理
    /// </summary>
    public class ChallengeTable
    {
        /// <summary>
        /// パラメータ
        /// </summary>
        public class Param
        {
            /// <summary>
            /// 挑戦ID
            /// </summary>
            public readonly int level;
            /// <summary>
            /// 挑戦名
            /// </summary>
            public readonly string name;
            /// <summary>
            /// 挑戦基本倍率
            /// </summary>
            private readonly float[] basicParams;
            /// <summary>
            /// 挑戦付加倍率
            /// </summary>
            private readonly float[] extendParams;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public Param(Carving.ByteReader br)
            {
                //挑戦ID
                level = br.ReadInt8();

                //挑戦名
                name = br.ReadString(br.ReadInt32());

                //基本倍率
                basicParams = new float[System.Enum.GetValues(typeof(Status.BasicParameters)).Length];
                // The array length is the number of BasicParameters members, so the file must hold
                // exactly that many floats here, in enum order; adding an enum member changes the
                // record layout.
                for (int i = 0, last = basicParams.Length; i < last; i++)
                {
                    basicParams[i] = br.ReadFloat();
                }

                //付加倍率
                extendParams = new float[System.Enum.GetValues(typeof(Status.ExtendParameters)).Length];
                // Same rule for ExtendParameters: one float per member, in enum order, immediately
                // after the basic block.
                for (int i = 0, last = extendParams.Length; i < last; i++)
                {
                    extendParams[i] = br.ReadFloat();
                }
            }

            /// <summary>
            /// 基本倍率取得
            /// </summary>
            /// <param name="p">パラメータ</param>
            /// <returns>値</returns>
            public float this[Status.BasicParameters p]
            {
                // Indexing by (int)p assumes the enum values run 0..Length-1; a gap or a larger
                // explicit value would fall outside the array.
                get { return basicParams[(int)p]; }
            }

            /// <summary>
            /// 付加倍率取得
            /// </summary>
            /// <param name="p">パラメータ</param>
            /// <returns>値</returns>
            public float this[Status.ExtendParameters p]
            {
                get { return extendParams[(int)p]; }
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
        public ChallengeTable(byte[] bytes)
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
                // The key is the level read as a signed byte, so keys lie in -128..127; two
                // records with the same level make Add throw ArgumentException.
                nodes.Add(node.level, node);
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
                // A missing level yields null instead of throwing.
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
