/*
 * Loads the action table from a binary blob and answers per-action AI settings and skill picks.
 * The constructor hands the bytes to ReadTable. ReadTable checks the four-byte BTLR header, reads
 * the record count, skips one reserved word and builds a string table from the next header word.
 * It then decodes each Param, which in turn decodes a fixed run of skillMax SkillParam records.
 * Lookups go through the id indexer, and RotSkill picks a skill by weighted roulette over the
 * skill slots whose flags match. DebugInfo is a coroutine that shows each skill nickname in the
 * message window, one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// action.dataの管理
    /// </summary>
    public class ActionTable
    {
        /// <summary>
        /// フラグ
        /// </summary>
        [Flags]
        public enum Flag
        {
            /// <summary>
            /// 持つ（複数可）
            /// </summary>
            Lift = unchecked((int)0x80000000),
            /// <summary>
            /// 攻撃
            /// </summary>
            Attack = 0x40000000,
            /// <summary>
            /// 追跡
            /// </summary>
            Chase = 0x20000000,
            /// <summary>
            /// アイテム攻撃
            /// </summary>
            ItemAttack = 0x10000000,
            /// <summary>
            /// 中立
            /// </summary>
            Neutrality = 0x08000000,
        }

        /// <summary>
        /// スキルヤパラメータ
        /// </summary>
        public struct SkillParam
        {
            /// <summary>
            /// フラグ
            /// </summary>
            [Flags]
            public enum Flag
            {
                /// <summary>
                /// ターゲット常時使用
                /// </summary>
                Always = unchecked((int)0x80000000),
                /// <summary>
                /// エネミー
                /// </summary>
                Enemy = 0x40000000,
                /// <summary>
                /// フェロー
                /// </summary>
                Fellow = 0x20000000,
                /// <summary>
                /// 方向と一致したときに使用
                /// </summary>
                Octas = 0x10000000,
                /// <summary>
                /// 一定以下の距離のときに使用（攻撃になる）
                /// </summary>
                NearEnemy = 0x08000000,
            }
            /// <summary>
            /// スキルID
            /// </summary>
            public readonly int id;
            /// <summary>
            /// スキル愛称
            /// </summary>
            public readonly string nickName;
            /// <summary>
            /// 発動レベル
            /// </summary>
            public readonly sbyte level;
            /// <summary>
            /// 距離
            /// </summary>
            public readonly sbyte range;
            /// <summary>
            /// 使用率
            /// </summary>
            public readonly float rate;
            /// <summary>
            /// フラグ
            /// </summary>
            private readonly Flag flag;
            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            /// <param name="stringList">文字列テーブル</param>
            public SkillParam(Carving.ByteReader br, Dictionary<int, string> stringList)
            {
                // Fields are read strictly in file order, so this sequence must match the record
                // layout exactly; reordering or adding a read shifts every later record.
                id = br.ReadInt32();
                // The stored value is a key into the string table built in ReadTable; a key
                // missing from that dictionary makes the indexer throw KeyNotFoundException and
                // aborts the whole load.
                nickName = stringList[br.ReadInt32()];
                level = br.ReadInt8();
                range = br.ReadInt8();
                rate = br.ReadFloat();
                flag = (Flag)br.ReadInt32();
            }

            /// <summary>
            /// 有効判定
            /// </summary>
            /// <returns>有効ならtrue</returns>
            public bool Valid()
            {
                // Empty skill slots carry an id of zero or below, and a default SkillParam (as
                // returned by RotSkill when nothing is picked) has id 0, so both count as invalid.
                return 0 < id;
            }

            /// <summary>
            /// フラグ判定
            /// </summary>
            /// <param name="flag">対象フラグ</param>
            /// <returns>フラグが立っていたら判定</returns>
            public bool this[Flag flag]
            {
                // True only when every bit of the argument is set, so a combined mask such as
                // Enemy|Octas needs both bits; a mask with no bits (0) always yields true.
                get { return (this.flag & flag) == flag; }
            }

            /// <summary>
            /// 文字列化
            /// </summary>
            /// <returns>名前＋レベル</returns>
            public override string ToString()
            {
                // Guards empty slots and the default value so skillTable is never indexed with a
                // non-positive id.
                if (id <= 0)
                {
                    return string.Empty;
                }
                // Builds "name+level" from the skill table, e.g. a skill whose table name is X at
                // level 2 gives "X+2".
                return CommonObjects.skillTable[id].name + "+" + level;
            }
        }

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
            /// フラグ
            /// </summary>
            private readonly Flag flag;
            /// <summary>
            /// アクティブになる射程
            /// </summary>
            public readonly sbyte activateRange;
            /// <summary>
            /// 追跡を維持する射程
            /// </summary>
            public readonly sbyte chaseRange;
            /// <summary>
            /// 視界射程
            /// </summary>
            public readonly sbyte eyesight;
            /// <summary>
            /// 使用スタミナ
            /// </summary>
            public readonly sbyte useStamina;
            /// <summary>
            /// 攻撃射程
            /// </summary>
            public readonly sbyte attackRange;
            /// <summary>
            /// ランダム移動確率
            /// </summary>
            public readonly float randomMoveRate;
            /// <summary>
            /// エスケープ確率
            /// </summary>
            public readonly float escapeRate;
            /// <summary>
            /// スキルリスト
            /// </summary>
            private readonly SkillParam[] skills;
            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="br">読み込み中のバイナリ</param>
            /// <param name="stringList">文字列テーブル</param>
            public Param(Carving.ByteReader br, Dictionary<int, string> stringList)
            {
                // Record layout: id, flag word, five sbyte ranges and costs, two floats, then
                // skillMax skill records.
                id = br.ReadInt32();
                flag = (Flag)br.ReadInt32();
                activateRange = br.ReadInt8();
                chaseRange = br.ReadInt8();
                eyesight = br.ReadInt8();
                useStamina = br.ReadInt8();
                attackRange = br.ReadInt8();
                randomMoveRate = br.ReadFloat();
                escapeRate = br.ReadFloat();

                // Every action stores exactly skillMax slots, used or not; changing skillMax
                // changes how many bytes each record consumes, so it must match the data file.
                skills = new SkillParam[skillMax];
                for (int i = 0, last = skills.Length; i < last; i++)
                {
                    skills[i] = new SkillParam(br, stringList);
                }
            }

            /// <summary>
            /// フラグ判定
            /// </summary>
            /// <param name="flag">対象フラグ</param>
            /// <returns>フラグが立っていたら判定</returns>
            public bool this[Flag flag]
            {
                // Same all-bits test as SkillParam's indexer, applied to the action-level Flag.
                get { return (this.flag & flag) == flag; }
            }

            /// <summary>
            /// スキルのインデックス指定で取得
            /// </summary>
            /// <param name="index">取得したいスキルのインデックス</param>
            /// <returns>スキル</returns>
            public SkillParam GetSkill(int index)
            {
                // index must be 0..skillMax-1; the array does its own bounds check.
                return skills[index];
            }

            /// <summary>
            /// スキル抽選
            /// </summary>
            /// <param name="flag">発動条件</param>
            /// <returns>スキルデータ</returns>
            public SkillParam RotSkill(SkillParam.Flag flag)
            {
                // Weighted roulette: the random draw is reduced by each eligible skill's rate in
                // slot order, and the first skill that brings it to zero or below wins. Example:
                // draw 0.5 with eligible rates 0.3 then 0.4 gives 0.2 after the first and -0.2
                // after the second, so the second skill is returned. If the eligible rates sum
                // below the draw, nothing is picked.
                float rate = Utility.RandomValue;
                for (int i = 0, last = skills.Length; i < last; i++)
                {
                    SkillParam skill = skills[i];
                    // NearEnemy skills are left out of this overload entirely; only the positional
                    // overload can choose them.
                    if (skill[flag] && !skill[SkillParam.Flag.NearEnemy])
                    {
                        rate -= skill.rate;
                        if (rate <= 0.0f)
                        {
                            return skill;
                        }
                    }
                }
                // When nothing is picked, a default SkillParam with id 0 is returned, which
                // callers detect through Valid().
                return new SkillParam();
            }

            /// <summary>
            /// スキル抽選
            /// </summary>
            /// <param name="flag">発動条件</param>
            /// <param name="srcBox">自分のボックス</param>
            /// <param name="srcPos">自分の位置</param>
            /// <param name="srcDir">自分の方向</param>
            /// <param name="dstBox">相手のボックス</param>
            /// <param name="dstPos">相手の位置</param>
            /// <returns>スキルデータ</returns>
            public SkillParam RotSkill(SkillParam.Flag flag, MapNodeBox srcBox, MapPosition srcPos, MapDirection.Type srcDir, MapNodeBox dstBox, MapPosition dstPos)
            {
                // Distance and the Octas test are computed once up front and reused for every
                // slot.
                int dist = srcBox.GetDistance(srcPos, dstPos, dstBox);
                bool octas = srcPos.Octas(dstPos);
                float rate = Utility.RandomValue;

                for (int i = 0, last = skills.Length; i < last; i++)
                {
                    SkillParam skill = skills[i];

                    if (skill[flag])
                    {
                        rate -= skill.rate;
                        // Once the draw reaches zero it stays at or below zero for the rest of the
                        // loop. So if the drawn skill fails the position checks below, the next
                        // matching slot is tried at once, and later slots act as fallbacks in slot
                        // order.
                        if (rate <= 0.0f)
                        {
                            // The Always path ignores skill.range: a NearEnemy skill still needs
                            // dist within ParamTable.NearEnemyRange, and any other skill is
                            // accepted at any distance.
                            if ((flag & SkillParam.Flag.Always) != 0)
                            {
                                if (skill[SkillParam.Flag.NearEnemy])
                                {
                                    if (dist <= ParamTable.NearEnemyRange)
                                    {
                                        return skill;
                                    }
                                }
                                else
                                {
                                    return skill;
                                }
                            }
                            else if (dist == 1)
                            {
                                // At distance 1 the skill's range and Octas flag are not
                                // consulted. The skill is used only if GetNeighborMapObjects,
                                // given srcPos, srcBox, srcDir, dist and 1, finds at least one
                                // Character.
                                List<MapObject> list = GameManager.Map.GetNeighborMapObjects(srcPos, srcBox, srcDir, dist, 1, NodeTypes.Character);
                                if (0 < list.Count)
                                {
                                    // The returned list is emptied before the skill is returned;
                                    // an empty result is left as is.
                                    list.Clear();
                                    return skill;
                                }
                            }
                            else if (dist <= skill.range)
                            {
                                // Beyond one tile the skill must reach the target (dist <= range),
                                // and an Octas-flagged skill also needs srcPos.Octas(dstPos) to
                                // have been true. Example: with flag Enemy and dist 3, a drawn
                                // skill with range 2 is passed over, and the next matching slot
                                // with range 3 or more is returned instead.
                                if (skill[SkillParam.Flag.Octas])
                                {
                                    if (octas)
                                    {
                                        return skill;
                                    }
                                }
                                else
                                {
                                    return skill;
                                }
                            }
                        }
                    }
                }

                // Reached when no matching skill passes its checks or the draw never reaches zero.
                return new SkillParam();
            }
        }
        /// <summary>
        /// スキルの最大数
        /// </summary>
        public static readonly int skillMax = 8;
        /// <summary>
        /// アクションリスト
        /// </summary>
        private Dictionary<int, Param> nodes = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bytes">読み込んだバイナリ</param>
        public ActionTable(byte[] bytes)
        {
            // A false result from ReadTable is only logged; construction still completes.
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
                // This return happens before nodes is assigned, so nodes stays null.
                return false;
            }

            //総数
            int count = br.ReadInt32();
            // Capacity is preset from the header count; a negative count makes the Dictionary
            // constructor throw ArgumentOutOfRangeException.
            nodes = new Dictionary<int, Param>(count);

            //予約領域
            br.ReadInt32();

            //文字列テーブル作成
            Dictionary<int, string> stringList = Carving.Utility.CreateTableString(bytes, br.ReadInt32());

            //データ作成
            for (int i = 0; i < count; i++)
            {
                // Each Param consumes its bytes from the shared reader, so records must be decoded
                // one after another in this loop.
                Param node = new Param(br, stringList);
                // Add throws ArgumentException on a duplicate id, which stops the load partway.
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
                // An unknown id leaves param null, so callers get null rather than an exception.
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
        /// 検証用
        /// </summary>
        /// <returns>コルーチン</returns>
        public IEnumerator DebugInfo()
        {
            // For each action, every valid slot with a non-empty nickname is shown. The coroutine
            // then waits frame by frame until GameManager.WaitTouch clears before it shows the
            // next one.
            foreach (var pair in nodes)
            {
                //スキル名
                for (int i = 0, last = skillMax; i < last; i++)
                {
                    SkillParam skill = pair.Value.GetSkill(i);
                    if (skill.Valid() && 0 < skill.nickName.Length)
                    {
                        CommonObjects.messageWindow.Push(Utility.ReplaceTagText(skill.nickName));
                        GameManager.StartWaitMessage(MessageWindow.Type.Normal);
                        while (GameManager.WaitTouch)
                        {
                            yield return null;
                        }
                    }
                }
            }
        }
    }
}
