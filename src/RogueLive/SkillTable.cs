/*
 * Loads skill records keyed by id. The name and detail text are not stored inline. Each is an
 * integer key into a string dictionary that Carving.Utility builds from the whole byte array and a
 * value read from the header. Flag bits describe a skill's attributes. The Param indexer tests
 * those bits, and Compare orders skills by one chosen flag and then by id. DebugInfo is a
 * coroutine that shows every skill in the message window, waiting for a touch after each.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Carving;

namespace RogueLive
{
    public class SkillTable
    {
        /// <summary>
        /// スキル属性ビット
        /// </summary>
        [System.Flags]
        public enum Flag : int
        {
            /// <summary>
            /// ロックビット
            /// </summary>
            Lock = 1 << 31,
            /// <summary>
            /// アクティブビット
            /// </summary>
            Active = 1 << 30,
            /// <summary>
            /// パッシブビット
            /// </summary>
            Passive = 1 << 29,
            /// <summary>
            /// ゼロステップビット
            /// </summary>
            ZeroStep = 1 << 28,
            /// <summary>
            /// バトルビット
            /// </summary>
            Battle = 1 << 27,
            /// <summary>
            /// マジックビット
            /// </summary>
            Magic = 1 << 26,
            /// <summary>
            /// クラフトビット
            /// </summary>
            Craft = 1 << 25,
            /// <summary>
            /// サバイバルビット
            /// </summary>
            Survival = 1 << 24,
            /// <summary>
            /// ベーシックビット
            /// </summary>
            Basic = 1 << 23,
            /// <summary>
            /// フィジカルビット
            /// </summary>
            Physical = 1 << 22,
            /// <summary>
            /// メンタルビット
            /// </summary>
            Mental = 1 << 21,
            /// <summary>
            /// Testing a Param with None always yields true, since any value ANDed with 0 equals 0.
            /// </summary>
            None = 0,
        }

        /// <summary>
        /// エフェクト最大値
        /// </summary>
        public static readonly int effectMax = 4;

        /// <summary>
        /// あるスキルのパラメータ
        /// </summary>
        public class Param
        {
            /// <summary>
            /// ID
            /// </summary>
            public readonly int id;
            /// <summary>
            /// 表示名
            /// </summary>
            public readonly string name;
            /// <summary>
            /// 解説
            /// </summary>
            public readonly string detail;
            /// <summary>
            /// レベル最大値
            /// </summary>
            public readonly sbyte levelMax;
            /// <summary>
            /// 必要RP
            /// </summary>
            public readonly sbyte cost;
            /// <summary>
            /// クールタイム
            /// </summary>
            public readonly short coolTime;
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
            /// スキル属性
            /// </summary>
            readonly Flag flag;
            /// <summary>
            /// エフェクトパラメータ
            /// </summary>
            readonly Effects.Param[] effects;

            /// <summary>
            /// The name and detail keys are read from the record and looked up in stringList; a key
            /// not present throws KeyNotFoundException and aborts loading.
            /// </summary>
            public Param(ByteReader br, Dictionary<int, string> stringList)
            {
                id = br.ReadInt32();
                name = stringList[br.ReadInt32()];
                detail = stringList[br.ReadInt32()];
                levelMax = br.ReadInt8();
                cost = br.ReadInt8();
                coolTime = br.ReadInt16();
                needLife = br.ReadInt16();
                needStamina = br.ReadInt16();
                needSpirit = br.ReadInt16();
                // The raw int is cast without checking, so bits that match no named member are
                // kept in flag.
                flag = (Flag)br.ReadInt32();
                // Always reads exactly effectMax (4) effect blocks; Effects.Param decides how much
                // each block consumes.
                effects = new Effects.Param[SkillTable.effectMax];
                for (int i = 0, c = effects.Length; i < c; i++)
                {
                    effects[i] = new Effects.Param(br);
                }
            }

            /// <summary>
            /// スキル属性取得
            /// </summary>
            /// <param name="flag"></param>
            /// <returns></returns>
            public bool this[Flag flag]
            {
                // True only when every bit of the argument is set. For example, asking for Battle
                // | Magic on a skill that has only Battle returns false.
                get
                {
                    return ((this.flag & flag) == flag);
                }
            }

            /// <summary>
            /// エフェクトパラメータ取得
            /// </summary>
            /// <param name="index"></param>
            /// <returns></returns>
            public Effects.Param GetEffect(int index)
            {
                // Valid indexes are 0 through effectMax - 1; others throw
                // IndexOutOfRangeException.
                return effects[index];
            }
        }


        Dictionary<int, Param> nodes;

        public SkillTable(byte[] bytes)
        {
            if(!ReadTable(bytes))
            {
                Debug.LogError("failed read table");
            }
        }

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

            // Unlike the other tables, the second header int here is not discarded. It is passed
            // together with the full byte array to build the string dictionary, and this must
            // happen before the records are read because every Param needs it.
            var stringList = Carving.Utility.CreateTableString(bytes,br.ReadInt32());

            // set all items.
            for (int i = 0; i < itemCount; i++)
            {
                Param item = new Param(br, stringList);
                nodes.Add(item.id, item);
            }

            return true;
        }

        public Param this[int id]
        {
            get
            {
                return nodes[id];
            }
        }

        public int Count
        {
            get { return nodes.Count; }
        }

        /// <summary>
        /// Skills that have the flag sort first, and ties fall back to ascending id. For example, a
        /// (id 5, flag set) versus b (id 2, not set) gives -1. If both or neither have the flag,
        /// the result is 5 - 2 = 3, so b sorts first.
        /// </summary>
        public static int Compare(Param a, Param b, Flag flag)
        {
            var af = a[flag];
            var bf = b[flag];

            if (af && !bf) return -1;
            if (!af && bf) return 1;

            return a.id - b.id;
        }

        /// <summary>
        /// For each entry, the coroutine pushes "id:name:detail" through ReplaceTagText, starts a
        /// normal wait, and yields one frame at a time while GameManager.WaitTouch is true. The
        /// entries are shown in dictionary enumeration order.
        /// </summary>
        public IEnumerator DebugInfo()
        {
            foreach(var p in nodes)
            {
                CommonObjects.messageWindow.Push(Utility.ReplaceTagText(
                    p.Value.id + ":" + p.Value.name + ":" + p.Value.detail));
                GameManager.StartWaitMessage(MessageWindow.Type.Normal);
                while (GameManager.WaitTouch)
                    yield return null;
            }
        }
    }
}
