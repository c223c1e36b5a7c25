/*
 * Serialized settings for one map event, edited in the Unity inspector. They cover the type, event
 * ID, script assets, numeric parameters, text, activation triggers, target kinds and accepted
 * facings. Activated decides whether a set of trigger flags fires the entry, and Execute disables
 * entries marked once. The script helpers overwrite settings for entries generated at runtime.
 * EventInfo fills executor and info, and Check runs only in RLDEBUG builds.
 */
using System.Diagnostics;
using System;
using UnityEngine;

namespace RogueLive.Events
{
    [Serializable]
    public class EventParam
    {
        /// <summary>
        /// Its sign selects saved, temporary or no event data in EventBase.
        /// </summary>
        [SerializeField]
        private int evendIDSerialized;

        /// <summary>
        /// Chooses the event class built for the entry and the rule branch Check applies.
        /// </summary>
        [SerializeField]
        private Type typeSerialized;

        /// <summary>
        /// Cleared by PopScriptFile after its text is read.
        /// </summary>
        [SerializeField]
        private TextAsset scriptFileSerialized;

        [SerializeField]
        private TextAsset subScriptFileSerialized;

        /// <summary>
        /// Execute clears enable when this is set.
        /// </summary>
        [SerializeField]
        private bool once; // 1度だけ起動

        /// <summary>
        /// The trigger fields below are matched against ActivateFlag bits in Activated.
        /// </summary>
        [Header("Activates")]

        [SerializeField]
        private bool into; // 侵入時起動

        [SerializeField]
        private bool goout; // 退出時起動

        [SerializeField]
        private bool turn; // 向き変更時起動

        [SerializeField]
        private bool touch; // タッチ

        [SerializeField]
        private bool mapin; // マップイン時起動（シーンロード時）

        [SerializeField]
        private bool fadein; // マップインフェード時起動

        [SerializeField]
        private bool dead; // 死亡時起動

        [SerializeField]
        private bool damage; // ダメージ時起動

        [SerializeField]
        private bool attack; // 攻撃時起動

        [SerializeField]
        private bool deadend; // 死亡（行動完了）時起動

        [SerializeField]
        private bool mapout; // マップアウト時起動

        [SerializeField]
        private bool stepend; // ステップ終了起動

        /// <summary>
        /// Read by TargetObject, which Activated calls only when none of its deciding flags is
        /// present.
        /// </summary>
        [Header("Targets")]

        [SerializeField]
        private bool targetPlayer = false; // プレイヤー踏みたおし可能か

        [SerializeField]
        private bool targetNPC = false; // NPC踏みたおし可能か

        [SerializeField]
        private bool targetEnemy = false; // 敵踏みたおし可能か

        [SerializeField]
        private bool targetItem = false; // アイテム踏みたおし可能か

        /// <summary>
        /// Meaning depends on type and is read by position. For a Door, slot 0 is the lock level
        /// and slot 1 the key item ID; for Destroy, slot 0 is the probability and slot 1 the label.
        /// </summary>
        [Header("Parameters")]

        [SerializeField]
        private float[] paramSerialized;

        [SerializeField]
        [TextArea]
        private string textSerialized;

        /// <summary>
        /// Activated and EventInfo.Init skip the entry while this is false; Execute and the script
        /// helpers write it.
        /// </summary>
        public bool enable = true;

        /// <summary>
        /// Facing filter read by TargetDirection; all eight start ticked, so a new entry accepts
        /// any facing.
        /// </summary>
        [SerializeField]
        [Header("Directions")]

        private bool north = true;

        [SerializeField]
        private bool northEast = true;

        [SerializeField]
        private bool east = true;

        [SerializeField]
        private bool southEast = true;

        [SerializeField]
        private bool south = true;

        [SerializeField]
        private bool southWest = true;

        [SerializeField]
        private bool west = true;

        [SerializeField]
        private bool northWest = true;

        public int evendID
        {
            get { return evendIDSerialized; }
        }

        public string text
        {
            get { return textSerialized; }
        }

        public Type type
        {
            get { return typeSerialized; }
        }

        public TextAsset scriptFile
        {
            get { return scriptFileSerialized; }
        }

        public TextAsset subScriptFile
        {
            get { return subScriptFileSerialized; }
        }

        /// <summary>
        /// Runtime event built by EventInfo; stays null for disabled and action entries.
        /// </summary>
        public EventBase executor { get; set; }

        /// <summary>
        /// Owning EventInfo, which supplies StartNext's sibling list and DropSetEvent's position.
        /// </summary>
        public EventInfo info { get; set; }

        /// <summary>
        /// No bounds check is made, so an index past the inspector array throws
        /// IndexOutOfRangeException; each event type relies on its slots being filled.
        /// </summary>
        public float GetParam(int index)
        {
            return paramSerialized[index];
        }

        public void SetParam(int index, float value)
        {
            paramSerialized[index] = value;
        }

        public int ParamCount
        {
            get { return paramSerialized.Length; }
        }

        /// <summary>
        /// True if any ticked kind matches: players, NPCs or fellows, enemies, or pass or no-pass
        /// items. With nothing ticked, no object matches.
        /// </summary>
        private bool TargetObject(MapObject obj)
        {
            if (targetPlayer && obj.IsPlayer) { return true; }
            if (targetNPC)
            {
                if (obj.param[MapObjectTable.Flag.NPC] || obj.info.state[MapObjectState.Flag.Fellow])
                {
                    return true;
                }
            }
            if (targetEnemy && obj.param[MapObjectTable.Flag.Enemy]) { return true; }
            if (targetItem)
            {
                if (obj.IsPassItem || obj.IsNotPassItem) { return true; }
            }

            return false;
        }

        /// <summary>
        /// Returns the tick box for the object's current facing; a facing outside the eight listed
        /// gives false.
        /// </summary>
        private bool TargetDirection(MapObject obj)
        {
            switch (obj.dir)
            {
                case MapDirection.Type.North: return north;
                case MapDirection.Type.Northeast: return northEast;
                case MapDirection.Type.East: return east;
                case MapDirection.Type.Southeast: return southEast;
                case MapDirection.Type.South: return south;
                case MapDirection.Type.Southwest: return southWest;
                case MapDirection.Type.West: return west;
                case MapDirection.Type.Northwest: return northWest;
            }

            return false;
        }

        /// <summary>
        /// Flags are checked in a fixed order. Into, GoOut, Turn, Touch and Damage only reject when
        /// unticked and otherwise fall through. The first of Attack, Dead, DeadEnd, MapIn, FadeIn,
        /// MapOut or StepEnd present decides alone and skips the target and facing checks, so obj
        /// is dereferenced only on the fall-through path. Example: Touch with touch ticked, a
        /// player with targetPlayer ticked, facing North with north ticked, returns true.
        /// </summary>
        public bool Activated(MapObject obj, ActivateFlag flag)
        {
            if (!enable) { return false; }

            if ((flag & ActivateFlag.Into) != 0)
            {
                if (!into) { return false; }
            }

            if ((flag & ActivateFlag.GoOut) != 0)
            {
                if (!goout) { return false; }
            }

            if ((flag & ActivateFlag.Turn) != 0)
            {
                if (!turn) { return false; }
            }

            if ((flag & ActivateFlag.Touch) != 0)
            {
                if (!touch) { return false; }
            }

            if ((flag & ActivateFlag.Damage) != 0)
            {
                if (!damage) { return false; }
            }

            if ((flag & ActivateFlag.Attack) != 0)
            {
                return attack;
            }

            if ((flag & ActivateFlag.Dead) != 0)
            {
                return dead;
            }

            if ((flag & ActivateFlag.DeadEnd) != 0)
            {
                return deadend;
            }

            if ((flag & ActivateFlag.MapIn) != 0)
            {
                return mapin;
            }

            if ((flag & ActivateFlag.FadeIn) != 0)
            {
                return fadein;
            }

            if ((flag & ActivateFlag.MapOut) != 0)
            {
                return mapout;
            }

            if ((flag & ActivateFlag.StepEnd) != 0)
            {
                return stepend;
            }

            if (!TargetObject(obj)) { return false; }
            if (!TargetDirection(obj)) { return false; }

            return true;
        }

        /// <summary>
        /// After a once entry runs, Activated returns false for it; the result is always true.
        /// </summary>
        public bool Execute()
        {
            if (once) { enable = false; }

            return true;
        }

        // 以下はスクリプトで呼ぶ処理(スクリプトからの呼び出しASセットが必要)

        public void TalkScript(int eventID, TextAsset text)
        {
            // Sets up a script entry fired by touch, death or damage, for every target kind and
            // facing. Trigger fields not set here keep their current values.
            enable = true;
            evendIDSerialized = eventID;
            typeSerialized = Type.Script;
            scriptFileSerialized = text;
            touch = true;
            dead = true;
            damage = true;

            targetPlayer = true;
            targetNPC = true;
            targetEnemy = true;
            targetItem = true;

            north = true;
            northEast = true;
            east = true;
            southEast = true;
            south = true;
            southWest = true;
            west = true;
            northWest = true;
        }

        public void EnemyScript(int eventID, TextAsset text)
        {
            // Like TalkScript, but fired by death, damage or death-end instead of touch.
            enable = true;
            evendIDSerialized = eventID;
            typeSerialized = Type.Script;
            scriptFileSerialized = text;
            dead = true;
            damage = true;
            deadend = true;

            targetPlayer = true;
            targetNPC = true;
            targetEnemy = true;
            targetItem = true;

            north = true;
            northEast = true;
            east = true;
            southEast = true;
            south = true;
            southWest = true;
            west = true;
            northWest = true;
        }

        public void ActionScript(TextAsset text)
        {
            // Sets only enable, type and script; the event ID, triggers, targets and facings stay
            // as they were.
            enable = true;
            typeSerialized = Type.Action;
            scriptFileSerialized = text;
        }

        public string PopScriptFile()
        {
            // Hands the script text out once: the asset reference is cleared, so a second call
            // hits a null asset.
            string text = scriptFileSerialized.text;
            scriptFileSerialized = null;
            return text;
        }

        [Conditional("RLDEBUG")]
        public void Check(MapObject obj)
        {
            // Compared, alongside -1, with param 0 of Respawn and TreasureBox entries.
            int fixed_item_manual = 2000; // 説明書固定配置工房

            // スクリプトor説明書ならマップ外のイベントは警告
            switch (type)
            {
                case Type.Script:
                case Type.Door:
                case Type.TreasureBox:
                case Type.Respawn:
                {
                    if (evendID > 0 && (obj == null || !obj.IsCharacter))
                    {
                        // Integer division takes the map part of the ID: for example, 12005 / 1000
                        // gives map 12.
                        if (evendID / 1000 != CommonObjects.saveManager.saveData.mapID)
                        {
                            // 警告：このマップのイベントじゃないぞ
                        }
                    }
                    break;
                }
            }

            switch (type)
            {
                case Type.Message:
                {
                    if (paramSerialized.Length == 1 && GetParam(0) >= 0f && GetParam(0) <= 3f && text.Length == 0)
                    {
                        // 表示するメッセージがないぞ
                    }
                    break;
                }
                case Type.Camp:
                {
                    if (paramSerialized.Length == 1 && GetParam(0) <= 0f)
                    {
                        // unknown camp error
                    }
                    break;
                }
                case Type.MapOut:
                {
                    if (paramSerialized.Length == 2 && GetParam(0) > 0f && GetParam(1) > 0f && !into)
                    {
                    }
                    break;
                }
                case Type.MapIn:
                {
                    if (paramSerialized.Length == 1 && GetParam(0) <= 0f)
                    {
                        // マップインの行き先がマイナス
                    }
                    break;
                }
                case Type.Marker:
                {
                    if (paramSerialized.Length == 1 && GetParam(0) <= 0f)
                    {
                        // マーカーアイコンが不正
                    }
                    break;
                }
                case Type.Door:
                {
                    if (paramSerialized.Length == 2 && GetParam(0) >= 0f && GetParam(1) >= 0f && !touch)
                    {
                        // 踏みたおし設定以外は有効な設定がないぞ
                    }
                    break;
                }
                case Type.Unkown:
                {
                    if (paramSerialized.Length >= 2 && GetParam(0) <= 0f)
                    {
                        // 不思議な宝箱配置数は生成の安全のためにプラスが必要
                    }

                    int fixed_item = 0;
                    // Reads info[1], so the owning EventInfo needs at least two entries. When that
                    // entry is Respawn its param 0 is the value tested; otherwise fixed_item stays
                    // 0.
                    if (info[1].type == Type.Respawn)
                    {
                        fixed_item = (int)info[1].GetParam(0);
                        if (fixed_item != -1 && fixed_item != fixed_item_manual)
                        {
                            // 固定配置じゃないぞ
                        }
                    }

                    // Params from slot 1 on are item IDs looked up in itemTable.
                    for (int i = 1, imax = ParamCount; i < imax; i++)
                    {
                        int item = (int)GetParam(i);
                        ItemTable.Param paramItem = CommonObjects.itemTable[item];
                        if (paramItem != null && paramItem[ItemTable.Flag.Rare] && fixed_item != -1)
                        {
                            // 不思議な宝箱でレアアイテムを出現させるなら固定配置が必要
                        }
                    }
                    break;
                }
                case Type.Destroy:
                {
                    if (paramSerialized.Length == 2 && GetParam(0) > 0f && GetParam(0) <= 1f && GetParam(1) < 0f)
                    {
                        // ラベルは不正
                    }
                    break;
                }
                case Type.Fishing:
                {
                    if (paramSerialized.Length == 2 && GetParam(0) >= 0f && GetParam(0) <= 10f && CommonObjects.mapObjectTable[(int)GetParam(1)] == null)
                    {
                        // 魚じゃねえぞ
                    }
                    break;
                }
                case Type.TreasureBox:
                {
                    // Param 0 is read before the length check, so a TreasureBox entry needs at
                    // least one param; item IDs start at slot 2.
                    int fixed_box = (int)GetParam(0);
                    if (paramSerialized.Length >= 3)
                    {
                        if (fixed_box == -1 || fixed_box == fixed_item_manual)
                        {
                            if (GetParam(1) >= 0f && GetParam(2) > 0f && touch && !mapin)
                            {
                            }
                        }
                    }

                    for (int i = 2, imax = ParamCount; i < imax; i++)
                    {
                        int item = (int)GetParam(i);
                        ItemTable.Param paramItem = CommonObjects.itemTable[item];
                        if (paramItem != null && paramItem[ItemTable.Flag.Rare] && fixed_box != -1)
                        {
                        }
                    }
                    break;
                }
                case Type.Activate:
                {
                    if (paramSerialized.Length >= 2 && GetParam(0) >= 0f && GetParam(0) > 1f)
                    {
                    }
                    break;
                }
                case Type.Respawn:
                {
                    if (paramSerialized.Length == 1)
                    {
                        if (GetParam(0) == -1f || GetParam(0) == fixed_item_manual)
                        {
                            if (mapin && !dead)
                            {
                            }
                        }
                    }
                    break;
                }
                case Type.Light:
                {
                    if (paramSerialized.Length != 0)
                    {
                    }
                    break;
                }
                case Type.Script:
                {
                    // Script entries are told apart by the script asset's name; the Spawn scripts
                    // take item IDs from slot 4 on.
                    if (scriptFile.name == "Spawn" || scriptFile.name == "RandomSpawn")
                    {
                        if (paramSerialized.Length >= 5 && GetParam(0) >= 0f)
                        {
                            if (GetParam(1) == 0f || GetParam(1) == 1f)
                            {
                                if (GetParam(2) == 0f || GetParam(2) == 1f)
                                {
                                    if (GetParam(3) < 0f && GetParam(3) > 1f)
                                    {
                                        // 移動特技の入手率は0から1
                                    }
                                }
                            }
                        }

                        for (int i = 4, imax = ParamCount; i < imax; i++)
                        {
                            int item = (int)GetParam(i);
                            ItemTable.Param paramItem = CommonObjects.itemTable[item];
                            if (paramItem != null && paramItem[ItemTable.Flag.Rare])
                            {
                                // 固定配置でレアアイテムを出現させるなら不思議な宝箱にして
                            }
                        }
                    }
                    else if (scriptFile.name == "BookBase")
                    {
                        // BookBase expects a sub-script asset and reads its text.
                        if (subScriptFile.text.Length == 0)
                        {
                            // 説明書のイベントがない
                        }
                    }
                    else if (scriptFile.name == "Egg")
                    {
                        if (paramSerialized.Length >= 1 && GetParam(0) > 0f && GetParam(0) >= 4f)
                        {
                        }
                    }
                    else if (scriptFile.name == "Learn")
                    {
                        if (paramSerialized.Length == 3 && GetParam(0) >= 0f && GetParam(0) <= 1f && GetParam(1) > 0f && GetParam(2) < 0f)
                        {
                        }
                    }
                    else if (scriptFile.name == string.Empty)
                    {
                        // スクリプトファイルの未設定箇所あり
                    }
                    break;
                }
                case Type.Action:
                {
                    if (scriptFile.name == string.Empty)
                    {
                        // スクリプトファイルの未設定箇所あり
                    }
                    break;
                }
                case Type.DropSet:
                {
                    // Matches DropSetEvent: param 0 is the item set and param 1 the drop rate.
                    if (paramSerialized.Length == 2 && GetParam(0) > 0f && GetParam(1) <= 0f)
                    {
                        // ドロップ率は0以下
                    }
                    break;
                }
                case Type.None:
                {
                    break;
                }
            }
        }
    }
}
