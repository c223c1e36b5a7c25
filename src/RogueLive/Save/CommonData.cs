/*
 * Defines serializable records for settings, a per-slot index of save summaries, and player,
 * fellow, event and map-object state. Settings start from ParamTable defaults, and
 * CommonData.Deserialize pushes them to the sound manager, message window and camera, scaling
 * percent values to 0–1. CommonData.Serialize keeps one summary per slot in ascending slot order,
 * and Reset rebuilds that index from save file names on disk. PlayerData and FellowData copy
 * values between live objects and their own fields in both directions. Their Serialize and
 * Deserialize walk the same lists in the same order, so array indexes line up.
 */
using System;                           // Serializable, DateTime, Enum
using System.Collections.Generic;       // List
using System.Diagnostics;               // ConditionalAttribute
using UnityEngine;                      // SerializeField
using Status = RogueLive.Status;        // Status

namespace RogueLive.Save
{
    /// <summary>
    /// 設定データの構造体
    /// </summary>
    [System.Serializable]
    public class Settings
    {
        /// <summary>
        /// Percent value; CommonData.Deserialize divides it by 100 before handing it to the sound
        /// manager, so 80 becomes 0.8.
        /// </summary>
        public int bgmVolume;               //< BGMの音量 0 ～ 100
        public int seVolume;                //< SEの音量 0 ～ 100
        public int touchSensitivity;        //< タッチの感度 0 ～ 100
        /// <summary>
        /// Also divided by 100 into the 0–1 alpha passed to the message window.
        /// </summary>
        public int messageAlpha;            //< メッセージウインドウの透明度 0 ～ 100
        /// <summary>
        /// Applied unscaled as the main camera's far clip plane in CommonData.Deserialize.
        /// </summary>
        public int farClip;                 //< カメラの視点距離
        public int drawDistance;            //< エリアの描画距離
        public int cameraSpeed;             //< カメラのオートスピード 0 ～ 100
        public bool cameraHorizontalReverse;    //< カメラの左右スワイプ方向反転
        public bool cameraVerticalReverse;      //< カメラの上下スワイプ方向反転
        /// <summary>
        /// Reset puts this at 0, the value listed for hiding shadows.
        /// </summary>
        public int shadowType;              //< 影のタイプ 0:表示しない, 1:ソフト影, 2:ハード影
        public bool playerDamageFilter;     //< プレイヤーのダメージ時効果を抑制する
        public bool enemyDamageFilter;      //< エネミーのダメージ時効果を抑制する
        public bool fellowDamageFilter;     //< 仲間のダメージ時効果を抑制する
        public bool itemDamageFilter;       //< アイテムのダメージ時効果を抑制する
        public bool liftFilter;             //< 持ち上げ時効果を抑制する
        public bool throwFilter;            //< 投げる時効果を抑制する
        public bool hintFilter;             //< ヒント演出を表示しない

        /// <summary> コンストラクタ </summary>
        public Settings() { Reset(); }

        /// <summary>
        /// 設定をリセット
        /// </summary>
        public void Reset()
        {
            // The constructor calls this, so a new instance already holds the ParamTable defaults;
            // the boolean options and shadowType have no table entry and reset to false and 0.
            bgmVolume = ParamTable.BgmVolumeDefault;
            seVolume = ParamTable.SeVolumeDefault;
            touchSensitivity = ParamTable.TouchSensitivityDefault;
            messageAlpha = ParamTable.MessageAlphaDefault;
            farClip = ParamTable.FarClipDefault;
            drawDistance = ParamTable.DrawDistanceDefault;
            cameraSpeed = ParamTable.CameraSpeedDefault;
            cameraHorizontalReverse = false;
            cameraVerticalReverse = false;
            shadowType = 0;
            playerDamageFilter = false;
            enemyDamageFilter = false;
            fellowDamageFilter = false;
            itemDamageFilter = false;
            liftFilter = false;
            throwFilter = false;
            hintFilter = false;
        }
    }

    /// <summary>
    /// 共通データの構造体
    /// </summary>
    /// <remarks>
    /// ゲームを起動するとき最初に読み込む
    /// 全てのセーブデータを共有するための情報
    /// </remarks>
    [System.Serializable]
    public class CommonData
    {
        /// <summary>
        /// セーブ情報の構造体
        /// </summary>
        [System.Serializable]
        public class SaveInfo
        {
            /// <summary>
            /// Key used by Find in GetInfo, DeleteSlot and Serialize; Serialize adds an entry only
            /// when none has this slot, so it never creates a duplicate itself.
            /// </summary>
            public int slot;                //< スロット番号
            /// <summary>
            /// Copied from PlayerData.simpleName; Reset writes a placeholder text for slots rebuilt
            /// from files.
            /// </summary>
            public string name;             //< プレイヤーのシンプルな名前
            public float playTime;          //< プレイ時間
            public bool male;               //< プレイヤーの性別
            public int level;               //< プレイヤーのレベル
            public int mapID;               //< マップ番号
            /// <summary>
            /// Convert back with DateTime.FromBinary; Serialize records the local current time,
            /// while Reset takes the file's last write time.
            /// </summary>
            public long saveTime;           //< セーブした時刻(DateTime.ToBinary)
            public int challengeLevel;      //< 挑戦レベル
        }

        /// <summary>セーブデータの最大値</summary>
        public static readonly int slotMax = 99;

        /// <summary>
        /// Private but serialized, so the index is stored with the rest while callers reach it only
        /// through GetInfo, DeleteSlot, Serialize and Reset.
        /// </summary>
        [SerializeField]
        private List<SaveInfo> saves = new List<SaveInfo>();        //< セーブ情報のリスト
        /// <summary>
        /// Slot that Serialize writes its summary for; Reset sets it back to 0.
        /// </summary>
        public int currentSlot;                         //< 現在のセーブ位置
        /// <summary>
        /// Created with the object, so the Settings constructor's defaults apply until the field is
        /// replaced.
        /// </summary>
        public Settings settings = new Settings();      //< 設定

        /// <summary>
        /// JSONデータを作成
        /// </summary>
        /// <param name="save">セーブデータ</param>
        public void Serialize(SaveData save)
        {
            // Updating in place keeps one entry per slot, so saving twice to slot 3 refreshes the
            // same summary rather than adding a second.
            SaveInfo info = saves.Find(x => x.slot == currentSlot);
            if (info == null)
            {
                info = new SaveInfo { slot = currentSlot };
                saves.Add(info);
                // Sorting happens only when an entry is added: slots 1, 5 plus a new 3 become 1,
                // 3, 5.
                saves.Sort((x, y) => x.slot - y.slot);
            }

            // Every summary field is overwritten on each save, so a placeholder from Reset
            // disappears the first time that slot is saved.
            info.name = save.player.simpleName;
            info.playTime = save.records.PlayTime;
            info.male = save.player.male;
            info.level = save.player.Level;
            info.mapID = save.mapID;
            info.saveTime = System.DateTime.Now.ToBinary();
            info.challengeLevel = save.challengeLevel;
        }

        /// <summary>
        /// 共通データを有効化
        /// </summary>
        public void Deserialize()
        {
            // 設定を反映する
            CommonObjects.soundManager.bgmVolume = settings.bgmVolume / 100.0f;
            // Percent settings are scaled here, e.g. seVolume 50 becomes 0.5; the sound manager,
            // message window and camera controller must already exist when this runs.
            CommonObjects.soundManager.seVolume = settings.seVolume / 100.0f;
            CommonObjects.messageWindow.SetAlpha(settings.messageAlpha / 100.0f);
            // farClip is passed through as is, without scaling.
            CommonObjects.cameraController.mainCamera.farClipPlane = settings.farClip;
        }

        /// <summary>
        /// セーブ情報の取得
        /// </summary>
        /// <param name="slot">スロット番号</param>
        /// <returns>セーブ情報</returns>
        public SaveInfo GetInfo(int slot)
        { return saves.Find(x => x.slot == slot); }

        /// <summary>
        /// スロットを削除
        /// </summary>
        /// <param name="slot">スロット番号</param>
        public void DeleteSlot(int slot)
        {
            // Find returns the first match or null when the slot has no summary; List.Remove then
            // searches for that null and leaves the list unchanged when it holds none.
            SaveInfo info = saves.Find(x => x.slot == slot);
            saves.Remove(info);
        }

        /// <summary>
        /// リセットする
        /// </summary>
        /// <remarks>
        /// データが破壊された場合、セーブファイルをもとに再構築する
        /// </remarks>
        public void Reset()
        {
            // The whole index is discarded and rebuilt from file names alone, since no file
            // contents are read here.
            currentSlot = 0;
            saves.Clear();
            // Any exception from the directory scan is swallowed, keeping the entries added before
            // it and currentSlot at 0.
            try
            {
                System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(Application.persistentDataPath);
                // Matches names such as save007.dat; the pattern alone does not fix how many
                // characters follow save.
                System.IO.FileInfo[] fileInfos = dirInfo.GetFiles("save*.dat");
                for (int i = 0, n = fileInfos.Length; i < n; ++i)
                {
                    System.IO.FileInfo fileInfo = fileInfos[i];

                    int slot;
                    // Characters 4 to 6 are the slot digits: save007.dat gives "007" and slot 7,
                    // while save12.dat gives "12." which fails to parse and is skipped. Only 0 to
                    // slotMax - 1, that is 0–98, are accepted.
                    if (int.TryParse(fileInfo.Name.Substring(4, 3), out slot) &&
                        slot >= 0 && slot < slotMax)
                    {
                        // Only the slot, a placeholder name, the initial map and the file time are
                        // known; playTime, level, male and challengeLevel stay at 0 or false.
                        SaveInfo info = new SaveInfo
                        {
                            slot = slot,
                            name = "不明データ",
                            mapID = ParamTable.MapInit,
                            saveTime = fileInfo.LastWriteTime.ToBinary()
                        };
                        // Appended in the order GetFiles returns, without the sort Serialize
                        // applies; names sharing the same three digits, like save007.dat and
                        // save007b.dat, each add an entry for slot 7.
                        saves.Add(info);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// バッファ情報の構造体
    /// </summary>
    [System.Serializable]
    public class Buffs
    {
        /// <summary>効果の情報</summary>
        [System.Serializable]
        public class Effect
        {
            public int step;    //< 経過時間
            public int duration;  //< 効果時間
            /// <summary>必要パラメータ配列</summary>
            public float[] param = new float[Effects.Param.paramMax];

            public int itemID;  //< アイテム番号で判別
            public int skillID; //< スキル番号で判別
            public int level;   //< 装備者のレベルで判別
            public Effects.Type type;
            public Effects.Flag flag;
            public string json;
        }
        public string name;     //< バフ名称
        /// <summary>
        /// The argument only sets the list's capacity; the list starts empty.
        /// </summary>
        public List<Effect> elements = new List<Effect>(Effects.Param.paramMax);   //< バフ要素リスト
    }

    /// <summary>
    /// プレイヤーデータの構造体
    /// </summary>
    [System.Serializable]
    public class PlayerData
    {
        /// <summary>コンストラクタ</summary>
        public PlayerData()
        {
            // The constructor reads CommonObjects.levelTable and mapObjectTable, so those tables
            // must be loaded before any PlayerData is created.
            name = nickname = ParamTable.NameInit;
            simpleName = name;
            level = ParamTable.LevelInit;
            // Starting exp is the level table's exp entry for the initial level.
            exp = CommonObjects.levelTable[ParamTable.LevelInit].exp;
            parameters = new short[Status.BasicParametersList.Length];
            // Only sized here to one element per equip part; Serialize or SetEquip fills the
            // elements.
            equips = new MapObjectState[Status.EquipPartsList.Length];
            // A status built from the player's map object table entry supplies the base parameters
            // and starting current values below.
            Status.ExtendStatus status = new Status.ExtendStatus(null, CommonObjects.mapObjectTable[ParamTable.PlayerID]);
            // Entry i of parameters matches BasicParametersList[i]; Serialize and Deserialize use
            // the same order.
            for (int i = 0, n = Status.BasicParametersList.Length; i < n; ++i)
            { parameters[i] = status[Status.BasicParametersList[i]]; }
            life = status.life.Now;
            stamina = status.stamina.Now;
            spirit = status.spirit.Now;
            resistance = status.resistance.Now;
            mentalDefence = status.mentalDefence.Now;
            // One Buffs per BuffManager.Type value, so every element holds an instance when
            // construction ends.
            buffs = new Buffs[System.Enum.GetValues(typeof(BuffManager.Type)).Length];
            for (int i = 0, n = buffs.Length; i < n; ++i)
            {
                buffs[i] = new Buffs();
            }
        }

        public string simpleName { get; set; }  //< プレイヤーのシンプルな名前
        public string name;         //< プレイヤーの名前
        public string nickname;     //< プレイヤーの愛称
        public bool male;           //< プレイヤーは男性ですか
        /// <summary>
        /// Public field: assigning it directly, as the constructor does, skips the clamp in the
        /// Level property.
        /// </summary>
        public int level;           //< プレイヤーのレベル
        /// <summary>
        /// Direct writes skip the clamp in Exp; only the property enforces the cap.
        /// </summary>
        public int exp;             //< プレイヤーの経験値
        public int money;           //< プレイヤーの所持金
        /// <summary>
        /// Entry i belongs to Status.BasicParametersList[i].
        /// </summary>
        public short[] parameters;  //< 能力値
        /// <summary>
        /// Entry i belongs to Status.EquipPartsList[i].
        /// </summary>
        public MapObjectState[] equips; //< 装備
        /// <summary>
        /// Current values are copied to and from the player object; Deserialize applies them after
        /// StatusAjustment.
        /// </summary>
        public float life;              //< ライフ
        public float stamina;           //< スタミナ
        public float spirit;            //< スピリット
        public float resistance;        //< 抵抗力
        public float mentalDefence;     //< 精神防御力
        public Buffs[] buffs;           //< プレイヤーのバフ情報
        /// <summary>
        /// Not set by the constructor, so a new PlayerData starts at 0; the Stomach property clamps
        /// to 0–StomachMax.
        /// </summary>
        public float stomach;       //< 満腹度

        /// <summary>テスト</summary>
        [ConditionalAttribute("RLDEBUG")]
        public void Test()
        {
        }

        /// <summary>
        /// プレイヤーレベル
        /// </summary>
        public int Level
        {
            get { return level; }
            // Clamped to 0–LevelMax: with LevelMax 50, assigning 60 stores 50 and -3 stores 0.
            set { level = Mathf.Clamp(value, 0, ParamTable.LevelMax); }
        }

        /// <summary>
        /// プレイヤー所持金
        /// </summary>
        public int Money
        {
            get { return money; }
            // Clamped to 0–MoneyMax, so spending more than is held leaves 0.
            set { money = Mathf.Clamp(value, 0, ParamTable.MoneyMax); }
        }

        /// <summary>
        /// プレイヤー経験値
        /// </summary>
        public int Exp
        {
            get { return exp; }
            set
            {
                // The cap is one below the exp listed for LevelMax + 1: if that entry were 1000,
                // exp stops at 999. The table needs an entry at index LevelMax + 1.
                int max = CommonObjects.levelTable[ParamTable.LevelMax + 1].exp - 1;
                exp = Mathf.Clamp(value, 0, max);
            }
        }

        /// <summary>
        /// プレイヤー満腹度
        /// </summary>
        public float Stomach
        {
            get { return stomach; }
            // Float overload of Mathf.Clamp; values below 0 become 0.
            set { stomach = Mathf.Clamp(value, 0, ParamTable.StomachMax); }
        }

        /// <summary>プレイヤーの装備のテスト</summary>
        [ConditionalAttribute("RLDEBUG")]
        public void SetEquip(int weapon, int head, int body, int accessory1, int accessory2)
        {
            // Calls to this method are dropped from code compiled without RLDEBUG; each part gets
            // a new state holding only the given id.
            equips[(int)Status.EquipParts.Weapon] = new MapObjectState() { id = weapon };
            equips[(int)Status.EquipParts.Head] = new MapObjectState() { id = head };
            equips[(int)Status.EquipParts.Body] = new MapObjectState() { id = body };
            equips[(int)Status.EquipParts.Accessory1] = new MapObjectState() { id = accessory1 };
            equips[(int)Status.EquipParts.Accessory2] = new MapObjectState() { id = accessory2 };
        }

        /// <summary>基礎ステータスのパラメータのテスト</summary>
        [ConditionalAttribute("RLDEBUG")]
        public void SetParameters(params short[] parameters)
        {
            // Copies this.parameters.Length values; passing fewer makes Array.Copy throw, and
            // extra ones are ignored.
            System.Array.Copy(parameters, this.parameters, this.parameters.Length);
        }

        /// <summary>
        /// プレイヤーデータのシリアライズを行う
        /// </summary>
        public void Serialize()
        {
            // Pulls the live player's values into this object, the opposite direction to
            // Deserialize.
            PlayerObject pl = GameManager.Player;
            for (int i = 0, n = Status.BasicParametersList.Length; i < n; ++i)
            {
                Status.BasicParameters key = Status.BasicParametersList[i];
                // Written in the same index order that Deserialize reads.
                parameters[i] = pl.status[key];
            }

            for (int i = 0, n = Status.EquipPartsList.Length; i < n; ++i)
            {
                Status.EquipParts key = Status.EquipPartsList[i];
                equips[i] = pl.equipItems[key];
            }

            life = pl.Life;
            stamina = pl.Stamina;
            spirit = pl.Spirit;
            resistance = pl.Resistance;
            mentalDefence = pl.MentalDefence;

            // Buff state is written into the buffs array created by the constructor.
            pl.buffs.Serialize(buffs);
        }

        /// <summary>
        /// プレイヤーデータのデシリアライズを行う
        /// </summary>
        public void Deserialize()
        {
            // GameManager.Player must exist; parameters and equipment are restored first.
            PlayerObject pl = GameManager.Player;
            for (int i = 0, n = Status.BasicParametersList.Length; i < n; ++i)
            {
                Status.BasicParameters key = Status.BasicParametersList[i];
                pl.status[key] = parameters[i];
            }

            for (int i = 0, n = Status.EquipPartsList.Length; i < n; ++i)
            {
                Status.EquipParts key = Status.EquipPartsList[i];
                pl.equipItems[key] = equips[i];
            }
            // Runs after parameters and equipment are restored and before current values are set,
            // so the saved life and other values are assigned after this adjustment.
            pl.StatusAjustment();
            pl.Life = life;
            pl.Stamina = stamina;
            pl.Spirit = spirit;
            pl.Resistance = resistance;
            pl.MentalDefence = mentalDefence;

            // Buffs are restored last, after all status values.
            pl.buffs.Deserialize(buffs);
        }

        /// <summary>
        /// スキルセットのコスト
        /// </summary>
        public int SkillSetCost { get { return Mathf.CeilToInt(level * ParamTable.SkillSetCostCoef + ParamTable.SkillSetCostIntercept); } }
    }

    /// <summary>
    /// 仲間データの構造体
    /// </summary>
    [System.Serializable]
    public class FellowData
    {
        /// <summary>
        /// Copied from and back to obj.info.state.
        /// </summary>
        public MapObjectState state;    //< 基本的な状態
        /// <summary>
        /// These private fields are serialized but reachable only through Serialize and
        /// Deserialize.
        /// </summary>
        [SerializeField]
        private float life;             //< ライフ
        [SerializeField]
        private float stamina;          //< スタミナ
        [SerializeField]
        private float spirit;           //< スピリット
        [SerializeField]
        private float resistance;       //< 抵抗力
        [SerializeField]
        private float mentalDefence;    //< 精神防御力

        /// <summary>
        /// JSONデータを作成
        /// </summary>
        public void Serialize(MapObject obj)
        {
            // Mirror of Deserialize: each field read here is written back there in the same order.
            state = obj.info.state;
            life = obj.Life;
            stamina = obj.Stamina;
            spirit = obj.Spirit;
            resistance = obj.Resistance;
            mentalDefence = obj.MentalDefence;
        }

        /// <summary>
        /// JSONデータをデシリアライズする
        /// </summary>
        public void Deserialize(MapObject obj)
        {
            obj.info.state = state;
            obj.Life = life;
            obj.Stamina = stamina;
            obj.Spirit = spirit;
            obj.Resistance = resistance;
            obj.MentalDefence = mentalDefence;
        }
    }

    /// <summary>
    /// イベントデータの構造体
    /// </summary>
    [System.Serializable]
    public class EventData
    {
        /// <summary>
        /// Fixed at four entries; the indexer throws IndexOutOfRangeException outside 0–3.
        /// </summary>
        [SerializeField]
        private float[] param = new float[4];       //< 独自のパラメータ

        public int id;          //< IDで判別
        public int startStep;   //< 開始経過時間
        /// <summary>
        /// 0 means the event has not ended; Completed is true for any other value, negatives
        /// included.
        /// </summary>
        public int endStep;     //< 終了経過時間

        /// <summary>
        /// アクセサ
        /// </summary>
        public float this[int index]
        {
            get { return param[index]; }
            set { param[index] = value; }
        }

        /// <summary>
        /// 完了チェック
        /// </summary>
        public bool Completed { get { return endStep != 0 ; } }
    }

    /// <summary>
    /// マップオブジェクトデータの構造体
    /// </summary>
    [System.Serializable]
    public class MapObjectData
    {
        /// <summary>基本的な状態</summary>
        public MapObjectState state;
        /// <summary>マップのタイル座標</summary>
        public MapPosition pos;
        /// <summary>マップの方角</summary>
        public MapDirection.Type dir;
    }

    /// <summary>
    /// マップデータの構造体
    /// </summary>
    [System.Serializable]
    public class MapData
    {
        public int id;                                                  //< マップID
        /// <summary>
        /// Object records of this map; starts empty rather than null.
        /// </summary>
        public List<MapObjectData> objs = new List<MapObjectData>();    //< マップオブジェクトデータ
    }
}
