/*
 * Loads hint texts into a list and shows them through the shared message window. ReadTable checks
 * the BTLR header, reads the count, skips two reserved words and appends each text in file order.
 * PushHint pushes a heading and one random hint unless the player's hint filter setting is on.
 * DebugInfo shows every hint one at a time and waits for a touch between them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// hint.dataの管理
    /// </summary>
    public class HintTable
    {
        /// <summary>
        /// パラメータ
        /// </summary>
        public class Param
        {
            /// <summary>
            /// ヒントテキスト
            /// </summary>
            public readonly string text;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            public Param(Carving.ByteReader br)
            {
                // The Int32 read first is passed to ReadString.
                text = br.ReadString(br.ReadInt32());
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
        public HintTable(byte[] bytes)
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
        /// パラメータ取得
        /// </summary>
        /// <param name="index">インデックス</param>
        /// <returns>パラメータ</returns>
        public Param this[int index]
        {
            // index must be 0..Count-1.
            get { return nodes[index]; }
        }

        /// <summary>
        /// 総数
        /// </summary>
        public int Count
        {
            get { return nodes.Count; }
        }

        /// <summary>
        /// メッセージ表示
        /// </summary>
        public void PushHint()
        {
            // When hintFilter is true, neither the heading nor the hint is pushed.
            if (!CommonObjects.saveManager.commonData.settings.hintFilter)
            {
                CommonObjects.messageWindow.Push("<align=\"center\">～ヒント～</align>");
                // Random.Range with int bounds excludes the upper bound, so the pick is
                // 0..Count-1. An empty table gives index 0, and the list indexer then throws.
                CommonObjects.messageWindow.Push(Utility.ReplaceTagText(this[UnityEngine.Random.Range(0, Count)].text));
            }
        }

        /// <summary>
        /// 検証用
        /// </summary>
        /// <returns>コルーチン</returns>
        public IEnumerator DebugInfo()
        {
            foreach (Param node in nodes)
            {
                CommonObjects.messageWindow.Push(Utility.ReplaceTagText(node.text));
                GameManager.StartWaitMessage(MessageWindow.Type.Normal);
                // Yields one frame at a time while WaitTouch is true, so the next hint is pushed
                // only after the current one is dismissed.
                while (GameManager.WaitTouch)
                {
                    yield return null;
                }
            }
        }
    }
}
