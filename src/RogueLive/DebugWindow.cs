/*
 * A debug menu panel that flips static flags (NoDamage, NoAction, FullPower, Winning, SaveFail,
 * CommonSaveFail) and applies values typed into input fields. The values go to money, step count,
 * map, challenge level, player stats, skills, recipes, items and event save data. Most handlers
 * play a click sound, then parse their field and write the result straight into CommonObjects save
 * data or GameManager.Player. Handlers with table lookups are wrapped in empty catch blocks, so
 * bad input or a failed lookup just ends the click. Item gains and map moves run as coroutines
 * that hold the player's action or mother job flow with Utility.JobWait. The item coroutine
 * removes its wait at the end, while the map move leaves it in place through the scene load.
 */
using System.Collections;
using UnityEngine;
using AssetBundles;
using TMPro;
using RogueLive.Save;

namespace RogueLive
{
    /// <summary>
    /// デバッグウィンドウ
    /// </summary>
    public class DebugWindow : MonoBehaviour, IMenuWindow
    {
        /// <summary>
        /// お金入力
        /// </summary>
        [SerializeField]
        TMP_InputField moneyInput = null;
        
        /// <summary>
        /// アイテム入力
        /// </summary>
        [SerializeField]
        TMP_InputField itemInput = null;

        /// <summary>
        /// スキル入力
        /// </summary>
        [SerializeField]
        TMP_InputField skillInput = null;
        
        /// <summary>
        /// レシピ入力
        /// </summary>
        [SerializeField]
        TMP_InputField recipeInput = null;

        /// <summary>
        /// 経験値入力
        /// </summary>
        [SerializeField]
        TMP_InputField expInput = null;
        
        /// <summary>
        /// マップ入力
        /// </summary>
        [SerializeField]
        TMP_InputField mapInput = null;
        
        /// <summary>
        /// 経過歩数入力
        /// </summary>
        [SerializeField]
        TMP_InputField stepInput = null;

        /// <summary>
        /// ライフ入力
        /// </summary>
        [SerializeField]
        TMP_InputField lifeInput = null;
        
        /// <summary>
        /// スタミナ入力
        /// </summary>
        [SerializeField]
        TMP_InputField staminaInput = null;
        
        /// <summary>
        /// スピリット入力
        /// </summary>
        [SerializeField]
        TMP_InputField spiritInput = null;
        
        /// <summary>
        /// 耐久力入力
        /// </summary>
        [SerializeField]
        TMP_InputField resistanceInput = null;
        
        /// <summary>
        /// 精神防御入力
        /// </summary>
        [SerializeField]
        TMP_InputField mentalDefenceInput = null;

        /// <summary>
        /// イベント番号入力
        /// </summary>
        [SerializeField]
        TMP_InputField EventIDInput = null;
        
        /// <summary>
        /// 挑戦レベル入力
        /// </summary>
        [SerializeField]
        TMP_InputField ChallengeInput = null;
        
        /// <summary>
        /// イベントパラメータ入力
        /// </summary>
        [SerializeField]
        TMP_InputField[] EventParamInput = null;
        
        /// <summary>
        /// ノーダメージか？
        /// </summary>
        public static bool NoDamage { get; set; }
        
        /// <summary>
        /// ノーアクションか？
        /// </summary>
        public static bool NoAction { get; set; }
        
        /// <summary>
        /// フルパワーか？
        /// </summary>
        public static bool FullPower { get; set; }
        
        /// <summary>
        /// ウィニングランか？
        /// </summary>
        public static bool Winning { get; set; }

        /// <summary>
        /// セーブ失敗
        /// </summary>
        public static bool SaveFail { get; private set; }

        /// <summary>
        /// 共通データセーブ失敗
        /// </summary>
        public static bool CommonSaveFail { get; private set; }

        /// <summary>
        /// 初期化
        /// </summary>
        public void InitWindow()
        {
        }

        /// <summary>
        /// UI更新
        /// </summary>
        /// <returns>アクション内容</returns>
        public MapObjectController.Decide UpdateWindow()
        {
            // This window never reports an action to the caller.
            return MapObjectController.Decide.None;
        }
        
        /// <summary>
        /// ウィンドウを開く
        /// </summary>
        public void OpenWindow()
        {
            gameObject.SetActive(true);
            // On open, only these fields are refilled from current values; the other fields keep
            // whatever was last typed.
            moneyInput.text = CommonObjects.saveManager.saveData.player.Money.ToString();
            stepInput.text = CommonObjects.Step.ToString();
            mapInput.text = CommonObjects.saveManager.saveData.mapID.ToString();
            ChallengeInput.text = CommonObjects.saveManager.saveData.challengeLevel.ToString();
        }

        /// <summary>
        /// ウィンドウを閉じる
        /// </summary>
        public void CloseWindow()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// ノーダメージボタン
        /// </summary>
        public void OnClickNoDamage()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // Flips the flag. It is static, so it keeps its value after the window closes and
            // across instances.
            if (NoDamage) NoDamage = false;
            else NoDamage = true;
        }

        /// <summary>
        /// デバッグ情報ボタン
        /// </summary>
        public void OnClickDebugInfo()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            DebugInfo debugInfo = CommonObjects.debugInfo;
            // Flips the debug info overlay's visibility based on its own activeSelf.
            debugInfo.gameObject.SetActive(!debugInfo.gameObject.activeSelf);
        }

        /// <summary>
        /// パラメータテーブルボタン
        /// </summary>
        public void OnClickParamTable()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
        }
        
        /// <summary>
        /// ノーアクションボタン
        /// </summary>
        public void OnClickNoAction()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            if (NoAction) NoAction = false;
            else NoAction = true;
        }

        /// <summary>
        /// フルパワーボタン
        /// </summary>
        public void OnClickFullPower()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            if (FullPower) FullPower = false;
            else FullPower = true;
        }

        /// <summary>
        /// ウィニングランボタン
        /// </summary>
        public void OnClickWinning()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            if (Winning) Winning = false;
            else Winning = true;
        }

        /// <summary>
        /// 装備パワー加算ボタン
        /// </summary>
        public void OnClickFavorite()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            for (int i = 0, n = Status.EquipPartsList.Length; i < n; ++i)
            {
                // Every equipment part gets ParamTable.PowerMax. The loop index is cast directly
                // to EquipParts.
                GameManager.Player.equipItems.SetPower((Status.EquipParts)i, ParamTable.PowerMax);
            }
        }
        
        /// <summary>
        /// セーブ失敗ON/OFF
        /// </summary>
        public void OnClickSaveFail()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // The setter is private, so only this button and OnClickCommonSaveFail's counterpart
            // change these flags.
            SaveFail = !SaveFail;
        }
        
        /// <summary>
        /// 共通データセーブ失敗ON/OFF
        /// </summary>
        public void OnClickCommonSaveFail()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            CommonSaveFail = !CommonSaveFail;
        }

        /// <summary>
        /// 食べ過ぎフラグリセット
        /// </summary>
        public void OnClickInitCharges()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            AppC.Init();
        }

        /// <summary>
        /// FPSボタン
        /// </summary>
        public void OnClickChangeFPS()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // Cycles -1 → 30 → 60 → -1. vSync is turned off so the fixed rates take effect, then
            // turned back on for -1. Any other current frame rate matches no case and nothing
            // changes.
            switch (Application.targetFrameRate)
            {
            case -1:
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 30;
                break;
            case 30:
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 60;
                break;
            case 60:
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = -1;
                break;
            }
        }
        
        /// <summary>
        /// ストアボタン
        /// </summary>
        public void OnClickStore()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // The store URI is built from this app's own identifier.
            string url = "market://details?id=" + Application.identifier;
            Application.OpenURL(url);
        }

        /// <summary>
        /// 素材追加ボタン
        /// </summary>
        public void OnClickItem(int num)
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            try
            {
                // Ignored while the player is busy, so the item flow below does not cut into a
                // running action.
                if (GameManager.Player.Running()) return;   // 動作中は抜ける

                // アイテムを入手する
                int mapObjID = int.Parse(itemInput.text);
                // int.Parse throws on non-numeric text, which the empty catch swallows. An unknown
                // id gives null and exits before any flow changes.
                MapObjectTable.Param param = CommonObjects.mapObjectTable[mapObjID];
                if (param == null) return;

                // 入手アクション開始
                GameManager.Player.actionFlow.Clear();
                // JobWait holds the action flow until GetItem pops it when the gain finishes.
                GameManager.Player.actionFlow.PushBack(Utility.JobWait);

                // アイテム入手
                StartCoroutine(GetItem(param, num));
            }
            catch { }
        }

        /// <summary>
        /// スキル追加ボタン
        /// </summary>
        public void OnClickSkill()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            try
            {
                if (GameManager.Player.Running()) return;   // 動作中は抜ける
                
                // スキルを覚える
                int skillID = int.Parse(skillInput.text);
                SkillTable.Param skillParam = CommonObjects.skillTable[skillID];
                // Learns one level above the current one; for example, a skill at level 2 is
                // pushed at level 3.
                int level = GameManager.Player.GetSkillLevel(skillID) + 1;
                SkillState skill = new SkillState { id = skillID, level = level, set = true };
                // The skill is applied through skillUpTable only when skillBag.Push accepts it.
                if (CommonObjects.skillBag.Push(skill, skillParam))
                {
                    CommonObjects.skillUpTable.LearnSkillorRecipe(skill, false, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// レシピ追加ボタン
        /// </summary>
        public void OnClickRecipe()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            try
            {
                if (GameManager.Player.Running()) return;   // 動作中は抜ける
                
                // レシピを覚える
                int recipeID = int.Parse(recipeInput.text);
                RecipeTable.Param recipeParam = CommonObjects.recipeTable[recipeID];
                MapObjectTable.Param objParam = CommonObjects.mapObjectTable[recipeParam.itemID];
                // Push is reached only if both lookups above succeed. A null entry causes a
                // NullReferenceException on the next member access, and the catch then skips the
                // push.
                CommonObjects.recipeBag.Push(recipeID);
            }
            catch { }
        }

        /// <summary>
        /// アイテム入手
        /// </summary>
        IEnumerator GetItem(MapObjectTable.Param param, int putInNum)
        {
            // The item is flagged Save and stamped with the current step.
            MapObjectState state = new MapObjectState { id = param.id, flag = MapObjectState.Flag.Save, step = CommonObjects.Step };
            // All three callbacks are empty, so gaining, storing or destroying the item shows no
            // message. After this finishes, PopFront removes the JobWait pushed by OnClickItem.
            yield return Utility.GetItem(state, putInNum, GameManager.Player, (string name, int num) =>
            {
                // アイテムを手に入れた
            },
            (string name, int num) =>
            {
                // アイテムを倉庫にいれた
            },
            (string name) =>
            {
                // アイテムを消滅させた
            });

            // アクション終了
            GameManager.Player.actionFlow.PopFront();
        }

        /// <summary>
        /// お金入力ボタン
        /// </summary>
        public void OnClickMoney()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int money;
            if (int.TryParse(moneyInput.text, out money))
            {
                // Written straight into save data with no range check, so negative amounts are
                // accepted.
                CommonObjects.saveManager.saveData.player.Money = money;
            }
        }

        /// <summary>
        /// 経験値入力ボタン
        /// </summary>
        public void OnClickExp()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int exp;
            if (int.TryParse(expInput.text, out exp))
            {
                Utility.GetExp(exp);
            }
        }
        
        /// <summary>
        /// マップ入力ボタン
        /// </summary>
        public void OnClickMap()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int mapID;
            if (int.TryParse(mapInput.text, out mapID))
            {
                try
                {
                    // The lookup runs first, so a failed id leaves the mother flow untouched.
                    MapTable.Param mapParam = CommonObjects.mapTable[mapID];
                    GameManager.Player.motherFlow.Clear();
                    // The mother flow is cleared and held with JobWait for the whole move.
                    GameManager.Player.motherFlow.PushBack(Utility.JobWait);

                    CommonObjects.effectDisplay.RaycastTarget = true;
                    GameManager.CallStartCoroutine(MoveMap(mapParam));
                }
                catch { }
            }
        }

        /// <summary>
        /// マップ移動
        /// </summary>
        /// <param name="mapParam">マップパラメータ</param>
        IEnumerator MoveMap(MapTable.Param mapParam)
        {
            // マップメッセージを消去
            GameManager.FlushMessage();

            // プレイヤー取得
            PlayerObject playerObj = GameManager.Player;

            // かばんに入れる
            if (playerObj.CheckPutInBagItem())
            {
                // Items waiting to go into the bag are put away before leaving the map.
                playerObj.PutInBagItem();
            }

            // 持ち上げた物を捨てる
            Utility.DropLiftedObject(playerObj.liftUpObject, false);

            // フェードアウト
            CommonObjects.effectDisplay.FadeOut(0.0f);
            while (CommonObjects.effectDisplay.FadeRunning()) yield return null;

            // セーブ
            int mapID = mapParam.id;
            // The arrival always uses entry point 1.
            int mapEntry = 1;
            // Both the map backup data and the save data below record the destination.
            CommonObjects.mapBackupData.mapID = mapID;
            CommonObjects.mapBackupData.mapEntryID = mapEntry;

            // マップ退去イベント発動 (終了を待てるよう、その間は待ちを外す)
            playerObj.motherFlow.PopFront();
            yield return GameManager.Event.ActivateEvent(Events.ActivateFlag.MapOut);
            // JobWait goes back to the front after the event so the flow stays held through saving
            // and the scene load; this coroutine does not remove it.
            playerObj.motherFlow.PushFront(Utility.JobWait);
            
            CommonObjects.saveManager.saveData.mapEntryID = mapEntry;
            CommonObjects.saveManager.saveData.startCamp = false;
            // Map state is serialized for the destination id before the slot save.
            CommonObjects.saveManager.Serialize(mapID);
            yield return CommonObjects.saveManager.Save(CommonObjects.saveManager.commonData.currentSlot);
            // Common data is saved only if the slot save reports no error. The scene change below
            // happens either way.
            if (CommonObjects.saveManager.error == SaveManager.Error.None)
            {
                yield return CommonObjects.saveManager.SaveCommon();
            }

            // シーン切り替え
            CommonObjects.MoveMap();
            // The scene name is Map plus the zero-padded four-digit id, so map 12 loads Map0012
            // from the map's bundle.
            AssetBundleLoadOperation req = AssetCache.LoadLevelAsync(mapParam.bundle, string.Format("Map{0:d4}", mapID), false);
            yield return AssetCache.WaitRequest(req);
        }

        /// <summary>
        /// ライフ入力ボタン
        /// </summary>
        public void OnClickLife()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int life;
            if (int.TryParse(lifeInput.text, out life))
            {
                // The parsed whole number is assigned directly, with no range check.
                GameManager.Player.Life = life;
            }
        }

        /// <summary>
        /// スタミナ入力ボタン
        /// </summary>
        public void OnClickStamina()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int stamina;
            if (int.TryParse(staminaInput.text, out stamina))
            {
                GameManager.Player.Stamina = stamina;
            }
        }
        
        /// <summary>
        /// スピリット入力ボタン
        /// </summary>
        public void OnClickSpirit()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int spirit;
            if (int.TryParse(spiritInput.text, out spirit))
            {
                GameManager.Player.Spirit = spirit;
            }
        }

        /// <summary>
        /// 耐久力入力ボタン
        /// </summary>
        public void OnClickResistance()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int resistance;
            if (int.TryParse(resistanceInput.text, out resistance))
            {
                GameManager.Player.Resistance = resistance;
            }
        }
        
        /// <summary>
        /// 精神防御入力ボタン
        /// </summary>
        public void OnClickMentalDefence()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int mentalDefence;
            if (int.TryParse(mentalDefenceInput.text, out mentalDefence))
            {
                GameManager.Player.MentalDefence = mentalDefence;
            }
        }
        
        /// <summary>
        /// 経過歩数入力ボタン
        /// </summary>
        public void OnClickStep()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int step;
            // Negative step counts are rejected; zero is allowed.
            if (int.TryParse(stepInput.text, out step) && step >= 0)
            {
                CommonObjects.Step = step;
            }
        }
        
        /// <summary>
        /// 挑戦レベル入力ボタン
        /// </summary>
        public void OnClickChallenge()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int challengeLevel;
            if (int.TryParse(ChallengeInput.text, out challengeLevel) && challengeLevel >= 0)
            {
                try
                {
                    ChallengeTable.Param challengeParam = CommonObjects.challengeTable[challengeLevel];
                    // The stored level is the table entry's level field, not the typed number. A
                    // failed lookup is swallowed by the catch.
                    CommonObjects.saveManager.saveData.challengeLevel = challengeParam.level;
                }
                catch { }
            }
        }
        
        /// <summary>
        /// イベントID入力ボタン
        /// </summary>
        public void OnClickEventID()
        {
            int eventID;
            if (int.TryParse(EventIDInput.text, out eventID))
            {
                if (eventID > 0)
                {
                    Save.EventData data = CommonObjects.saveManager.saveData.GetEventDataNoAdd(eventID);
                }
            }
        }
        
        /// <summary>
        /// イベントパラメータ入力ボタン
        /// </summary>
        public void OnClickEventParam(int index)
        {
            int eventID;
            float param;
            // index selects both the input field and the event data slot that receives the value.
            if (int.TryParse(EventIDInput.text, out eventID) && float.TryParse(EventParamInput[index].text, out param))
            {
                if (eventID > 0)
                {
                    bool created;
                    // GetEventData returns the entry for this id and reports through created
                    // whether one had to be made; the value then goes into slot index.
                    Save.EventData data = CommonObjects.saveManager.saveData.GetEventData(eventID, out created);
                    data[index] = param;
                }
            }
        }
        
        /// <summary>
        /// クエスト開始ボタン
        /// </summary>
        public void OnClickStartQuest()
        {
            int eventID;
            if (int.TryParse(EventIDInput.text, out eventID))
            {
                QuestTable.Param param = CommonObjects.questTable[eventID];
                // Only ids that exist in QuestTable get event data here.
                if (param != null)
                {
                    bool created;
                    Save.EventData data = CommonObjects.saveManager.saveData.GetEventData(eventID, out created);
                }
            }
        }
        
        /// <summary>
        /// クエスト達成ボタン
        /// </summary>
        public void OnClickCompleteQuest()
        {
            int eventID;
            if (int.TryParse(EventIDInput.text, out eventID))
            {
                QuestTable.Param param = CommonObjects.questTable[eventID];
                if (param != null)
                {
                    bool created;
                    Save.EventData data = CommonObjects.saveManager.saveData.GetEventData(eventID, out created);
                    // Completion stores the player's level in slot 3 and the current step as
                    // endStep.
                    data[3] = GameManager.Player.Level;
                    data.endStep = CommonObjects.Step;
                }
            }
        }
        
        /// <summary>
        /// クエスト破棄ボタン
        /// </summary>
        public void OnClickDeleteQuest()
        {
            int eventID;
            if (int.TryParse(EventIDInput.text, out eventID))
            {
                // Deletes without checking QuestTable, so any event id typed here is removed.
                CommonObjects.saveManager.saveData.DeleteEventData(eventID);
            }
        }
    }
}
