/*
 * Runs an in-game menu panel with a status sheet, a paged quest list with a detail view for each
 * quest, play records, guide and help text, option controls, and yes/no prompts for leaving to the
 * title scene or opening external pages. Menu buttons call OnClickContents with an enum value,
 * which stores the current view in nowMain and builds it; OnClickBack reads nowMain to take that
 * view down and show the menu buttons again. Slow steps such as asset loads, prompts and fades are
 * queued as jobs on a JobFlow that Update advances each frame, and Back does nothing while
 * flow.Running() reports true. Status, records, help text and quest script output all share one
 * StringBuilder, and InitWindow must run before any other call because it creates flow, questNodes
 * and that builder.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Text;
using Carving;
using AssetBundles;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using RogueLive.Save;

namespace RogueLive
{
    public class JournalWindow : MonoBehaviour, IMenuWindow
    {
        /// <summary>
        /// Buttons pass these integer values to OnClickContents, and the same values index
        /// mainContents, so the order here must match both. Only code sets QuestDetail and None:
        /// None before any view is chosen, and QuestDetail while a single quest is shown.
        /// </summary>
        public enum MainContents
        {
            Status,
            Quests,         // クエスト
            Records,        // 記録
            OperationGuide, // 操作説明
            Help,           // ゲーム説明
            Settings,       // オプション

            ToTitle,   // タイトル画面へ
            ToSite,    // 公式サイトへ
            ToStore,   // ストア
            QuestDetail,
            None,
        }

        /// <summary>
        /// One row of the quest list. It holds the three text labels found under a child of
        /// questList, plus the quest record and table entry that UpdateQuestList last wrote into
        /// it, so LoadQuest can read them back by row.
        /// </summary>
        class QuestNode
        {
            public TextMeshProUGUI id { get; set; }
            public TextMeshProUGUI name { get; set; }
            public TextMeshProUGUI progress { get; set; }
            public QuestTable.Param questParam { get; set; }
            public EventData questData { get; set; }
        }

        #region param

        [SerializeField]
        private TextMeshProUGUI headText = null;

        [SerializeField]
        private TextMeshProUGUI textArea = null;

        [SerializeField]
        private ScrollRect scrollRect = null;

        [SerializeField]
        private GameObject backButton = null;

        /// <summary>
        /// Indexed by (int)MainContents in InitWindow, so ToStore (value 8) reads the ninth entry.
        /// ActiveMainContents switches every entry on or off together.
        /// </summary>
        [SerializeField]
        private GameObject[] mainContents = null;

        /// <summary>
        /// Each child becomes one QuestNode, so the child count sets how many rows a page holds.
        /// </summary>
        [SerializeField]
        private Transform questList = null;

        [SerializeField]
        private GameObject settings = null;

        [SerializeField]
        private Slider bgmVolumeSlider = null;

        [SerializeField]
        private TextMeshProUGUI bgmVolumeValue;

        [SerializeField]
        private Slider seVolumeSlider = null;

        [SerializeField]
        private TextMeshProUGUI seVolumeValue;

        [SerializeField]
        private Slider touchSensitivitySlider = null;

        [SerializeField]
        private TextMeshProUGUI touchSensitivityValue;

        [SerializeField]
        private Slider messageAlphaSlider = null;

        [SerializeField]
        private TextMeshProUGUI messageAlphaValue;

        [SerializeField]
        private Slider farClipSlider = null;

        [SerializeField]
        private TextMeshProUGUI farClipValue;

        [SerializeField]
        private Slider drawDistanceSlider = null;

        [SerializeField]
        private TextMeshProUGUI drawDistanceValue;

        [SerializeField]
        private Slider cameraSleedSlider = null;

        [SerializeField]
        private TextMeshProUGUI cameraSleedValue;

        [SerializeField]
        private Toggle cameraHorizontalReverse = null;

        [SerializeField]
        private Toggle cameraVerticalReverse = null;

        /// <summary>
        /// One toggle per shadow type. InitSettings turns on shadows[shadowType], so the saved type
        /// must be a valid index into this array.
        /// </summary>
        [SerializeField]
        private Toggle[] shadows = null;

        [SerializeField]
        private Toggle playerDamageFilter = null;

        [SerializeField]
        private Toggle enemyDamageFilter = null;

        [SerializeField]
        private Toggle fellowDamageFilter = null;

        [SerializeField]
        private Toggle itemDamageFilter = null;

        [SerializeField]
        private Toggle liftFilter = null;

        [SerializeField]
        private Toggle throwFilter = null;

        [SerializeField]
        private Toggle hintFilter = null;

        /// <summary>
        /// Queue of per-frame jobs advanced by Update. While it holds a job, Back is ignored and
        /// quest page changes are not drawn.
        /// </summary>
        private JobFlow flow;
        /// <summary>
        /// The view now shown. OnClickBack and OpenWindow branch on it.
        /// </summary>
        private MainContents nowMain;

        private QuestNode[] questNodes;
        /// <summary>
        /// Only InitQuests fills this, so OpenWindow and Update read it only after the quest view
        /// has been entered at least once.
        /// </summary>
        private List<EventData> questData;
        /// <summary>
        /// Current quest page. It is kept across closing and reopening the window and across
        /// returning from a quest detail.
        /// </summary>
        private int questPage;
        /// <summary>
        /// Shared buffer. Status, records, guide and help clear it with Length = 0 before writing,
        /// and a quest script's text call clears it as well.
        /// </summary>
        private StringBuilder text;

        #endregion

        #region public

        /// <summary>
        /// Finds the labels for every quest row and sets the starting state: no view chosen and the
        /// back button hidden.
        /// </summary>
        public void InitWindow()
        {
            flow = new JobFlow(2);
            nowMain = MainContents.None;
            backButton.SetActive(false);
            questNodes = new QuestNode[questList.childCount];
            text = new StringBuilder(1024);

            for(int i = 0, length = questNodes.Length; i < length; ++i)
            {
                var node = new QuestNode();
                var trans = questList.GetChild(i);
                // Each row child must have children named ID, Name and Progress that carry text
                // components. If any is missing, Find returns null and the GetComponent call
                // throws.
                node.id = trans.Find("ID").GetComponent<TextMeshProUGUI>();
                node.name = trans.Find("Name").GetComponent<TextMeshProUGUI>();
                node.progress = trans.Find("Progress").GetComponent<TextMeshProUGUI>();
                questNodes[i] = node;
            }

            // google playへのリンクボタンのテキストを変更
            var storeText = mainContents[(int)MainContents.ToStore].GetComponentInChildren<TextMeshProUGUI>();
            storeText.SetText("Google Playでレビューする");
        }

        /// <summary>
        /// 更新
        /// </summary>
        private void Update()
        {
            // Rows are redrawn only when three things hold: no job is running, the list view (not
            // a detail) is showing, and the shared selector's page differs from questPage. Copying
            // the page first means each page change redraws once.
            if(!flow.Update() && nowMain == MainContents.Quests && questPage != CommonObjects.pageSelecter.page)
            {
                questPage = CommonObjects.pageSelecter.page;
                UpdateQuestList();
            }
        }

        public MapObjectController.Decide UpdateWindow()
        {
            // This window makes no decision of its own and always reports None to its caller.
            return MapObjectController.Decide.None;
        }

        /// <summary>
        /// ウインドウの有効化
        /// </summary>
        public void OpenWindow()
        {
            gameObject.SetActive(true);

            // Reopening rebuilds status and records so they show current values. The quest view
            // only re-shows the shared page selector with the page count and questPage, and every
            // other view keeps the content it had.
            switch (nowMain)
            {
            case MainContents.Status:
                InitStatus();
                break;

            case MainContents.Records:
                InitRecords();
                break;

            case MainContents.Quests:
                CommonObjects.pageSelecter.gameObject.SetActive(true);
                // The page count is a ceiling division with a floor of one. For 23 quests over 10
                // rows, (23 + 9) / 10 = 3 pages; for 0 quests the result is 0, which Max raises to
                // 1.
                CommonObjects.pageSelecter.SetPageMax(Mathf.Max((questData.Count + questNodes.Length - 1) / questNodes.Length, 1));
                CommonObjects.pageSelecter.SetPage(questPage);
                break;
            }
        }

        /// <summary>
        /// ウインドウの無効化
        /// </summary>
        public void CloseWindow()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// メインコンテンツの有効無効化
        /// </summary>
        private void ActiveMainContents(bool active)
        {
            // When shown, the header is reset to the menu title. When hidden it is left alone,
            // because each view writes its own header.
            for (int i = 0, loopMax = mainContents.Length; i < loopMax; ++i)
            {
                mainContents[i].SetActive(active);
            }

            if (active)
            {
                headText.SetText("日記");
            }
        }

        /// <summary>
        /// 戻るボタン
        /// </summary>
        public void OnClickBack()
        {
            // The click sound plays even when the guard below ignores the press.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

            // A queued job (asset load, prompt or fade) keeps the view as its coroutine left it
            // until that job is popped.
            if (flow.Running())
            {
                return;
            }

            switch (nowMain)
            {
            case MainContents.Status:
            case MainContents.Records:
            case MainContents.OperationGuide:
            case MainContents.Help:
                backButton.SetActive(false);
                textArea.gameObject.SetActive(false);
                textArea.SetText(string.Empty);
                ActiveMainContents(true);
                scrollRect.verticalNormalizedPosition = 1.0f;
                break;

            case MainContents.Settings:
                backButton.SetActive(false);
                settings.SetActive(false);
                ActiveMainContents(true);
                scrollRect.verticalNormalizedPosition = 1.0f;
                break;

            case MainContents.Quests:
                backButton.SetActive(false);
                questList.gameObject.SetActive(false);
                CommonObjects.pageSelecter.gameObject.SetActive(false);
                ActiveMainContents(true);
                scrollRect.verticalNormalizedPosition = 1.0f;
                break;

            // From a quest detail, Back returns to the list rather than the menu. InitQuests
            // fetches the quest list again and keeps questPage.
            case MainContents.QuestDetail:
                textArea.gameObject.SetActive(false);
                textArea.SetText(string.Empty);
                nowMain = MainContents.Quests;
                InitQuests();
                break;
            }
        }

        /// <summary>
        /// コンテンツクリック
        /// </summary>
        /// <param name="contents"> ボタンで保持しているメニュー番号 </param>
        public void OnClickContents(int contents)
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

            // The button's integer is cast straight to the enum. A value with no case below
            // changes nowMain and nothing else.
            nowMain = (MainContents)contents;

            switch (nowMain)
            {
            case MainContents.Status:
                InitStatus();
                scrollRect.verticalNormalizedPosition = 1.0f;
                break;

            case MainContents.Quests:
                InitQuests();
                break;

            case MainContents.Records:
                InitRecords();
                scrollRect.verticalNormalizedPosition = 1.0f;
                break;

            case MainContents.OperationGuide:
                // Guide and help load asynchronously. JobWait keeps flow running so Back is
                // ignored, and raycast hits on the effect display stay on until the coroutine pops
                // the job and turns them off.
                flow.Clear();
                flow.PushBack(Utility.JobWait);
                CommonObjects.effectDisplay.RaycastTarget = true;
                StartCoroutine(OperationGuide());
                break;

            case MainContents.Help:
                flow.Clear();
                flow.PushBack(Utility.JobWait);
                CommonObjects.effectDisplay.RaycastTarget = true;
                StartCoroutine(Help());
                break;

            case MainContents.Settings:
                InitSettings();
                break;

            case MainContents.ToTitle:
                // The prompt opens here, and the queued job polls for the answer each frame.
                CommonObjects.choicesSelecter.OpenWindow("タイトル画面に戻ります\nセーブしていないゲーム状態は失われます", ChoicesSelecter.yesNo);
                flow.Clear();
                flow.PushBack(JobChoiceToTitle);
                break;

            case MainContents.ToSite:
                CommonObjects.choicesSelecter.OpenWindow("公式サイトへ移動します", ChoicesSelecter.yesNo);
                flow.Clear();
                flow.PushBack(JobChoiceToSite);
                break;

            case MainContents.ToStore:
                // Two jobs run in order. The first opens the prompt and returns false, then the
                // second polls for the answer.
                flow.Clear();
                flow.PushBack(JobStartToStore);
                flow.PushBack(JobUpdateToStore);
                break;
            }
        }

        #region status

        /// <summary>
        /// Builds the status sheet into the shared buffer from the saved player record and the live
        /// player's status, then replaces the menu with the text area.
        /// </summary>
        private void InitStatus()
        {
            headText.SetText("ステータス");
            textArea.gameObject.SetActive(true);
            backButton.SetActive(true);
            ActiveMainContents(false);

            var player = CommonObjects.saveManager.saveData.player;
            var status = GameManager.Player.status;

            // Inside a TextMeshPro monospace tag, labels are right-aligned to nine characters and
            // values to three, so the colons line up. For example, level 7 prints as "  7" before
            // the slash.
            string normalFormat = "<mspace=2.0em>{0,9}:{1}</mspace>\n";
            string statusFormat = "<mspace=2.0em>{0,9}:{1,3}</mspace>\n";
            // Setting Length to 0 empties the shared buffer but keeps its capacity for reuse.
            text.Length = 0;
            text.Append(string.Format(normalFormat, "難易度", CommonObjects.challengeTable[CommonObjects.saveManager.saveData.challengeLevel].name));
            text.Append(string.Format(normalFormat, "フルネーム", player.simpleName));
            text.Append(string.Format(normalFormat, "ニックネーム", player.nickname));
            text.Append(string.Format(normalFormat, "性別", player.male ? "男性" : "女性"));
            text.Append(string.Format("<mspace=2.0em>{0,9}:{1,3}/{2,3}</mspace>\n", "レベル", player.level, ParamTable.LevelMax));
            text.Append(string.Format(normalFormat, "経験値", player.Exp));
            text.Append(string.Format(normalFormat, "レベルアップ経験値", CommonObjects.levelTable.LevelUpExp(player.Level)));
            text.Append(string.Format("<mspace=2.0em>{0,9}:{1}CB</mspace>\n", "所持金", player.Money));
            text.Append(string.Format("<mspace=2.0em>{0,9}:{1,3}/{2,3}</mspace>\n", "満腹度", player.Stomach, ParamTable.StomachMax));
            text.Append("<align=center><color=#ffff00>基本パラメータ</color></align>\n");

            for (int i = 0, loopMax = Status.BasicParametersList.Length; i < loopMax; ++i)
            {
                var param = Status.BasicParametersList[i];
                text.Append(string.Format(statusFormat, Status.GetParamName(param), status[param]));
            }

            text.Append("<align=center><color=#ffff00>拡張パラメータ</color></align>\n");
            string extendFormat = "<mspace=2.0em>{0,9}:{1,3}/{2,3}</mspace>\n";
            // These five extended stats show current over max. Current values are floats rounded
            // up, so a life of 12.1 shows as 13.
            text.Append(string.Format(extendFormat, Status.GetParamName(Status.ExtendParameters.Life), Mathf.CeilToInt(GameManager.Player.Life), status[Status.ExtendParameters.Life]));
            text.Append(string.Format(extendFormat, Status.GetParamName(Status.ExtendParameters.Stamina), Mathf.CeilToInt(GameManager.Player.Stamina), status[Status.ExtendParameters.Stamina]));
            text.Append(string.Format(extendFormat, Status.GetParamName(Status.ExtendParameters.Spirit), Mathf.CeilToInt(GameManager.Player.Spirit), status[Status.ExtendParameters.Spirit]));
            text.Append(string.Format(extendFormat, Status.GetParamName(Status.ExtendParameters.Resistance), Mathf.CeilToInt(GameManager.Player.Resistance), status[Status.ExtendParameters.Resistance]));
            text.Append(string.Format(extendFormat, Status.GetParamName(Status.ExtendParameters.MentalDefence), Mathf.CeilToInt(GameManager.Player.MentalDefence), status[Status.ExtendParameters.MentalDefence]));

            // The loop starts at index 5 and so skips the first five entries of the list. The five
            // lines above print Life, Stamina, Spirit, Resistance and MentalDefence with current
            // values instead.
            for (int i = 5, loopMax = Status.ExtendParametersList.Length; i < loopMax; ++i)
            {
                var param = Status.ExtendParametersList[i];
                text.Append(string.Format(statusFormat, Status.GetParamName(param), status[param]));
            }

            textArea.SetText(text);
        }

        #endregion

        #region settings

        /// <summary>
        /// Copies the stored option values into every control and shows the settings panel.
        /// OnClickReset calls it again to show the defaults after a reset.
        /// </summary>
        private void InitSettings()
        {
            headText.SetText("オプション");
            settings.SetActive(true);
            backButton.SetActive(true);
            ActiveMainContents(false);

            var set = CommonObjects.saveManager.commonData.settings;
            bgmVolumeSlider.value = set.bgmVolume;
            // Value labels here use plain ToString, while the change handlers pad to width three.
            // So 5 shows as "5" on opening and as "  5" after the slider moves.
            bgmVolumeValue.SetText(set.bgmVolume.ToString());
            seVolumeSlider.value = set.seVolume;
            seVolumeValue.SetText(set.seVolume.ToString());
            touchSensitivitySlider.value = set.touchSensitivity;
            touchSensitivityValue.SetText(set.touchSensitivity.ToString());
            messageAlphaSlider.value = set.messageAlpha;
            messageAlphaValue.SetText(set.messageAlpha.ToString());
            farClipSlider.value = set.farClip;
            farClipValue.SetText(set.farClip.ToString());
            drawDistanceSlider.value = set.drawDistance;
            drawDistanceValue.SetText(set.drawDistance.ToString());
            cameraSleedSlider.value = set.cameraSpeed;
            cameraSleedValue.SetText(set.cameraSpeed.ToString());
            cameraHorizontalReverse.isOn = set.cameraHorizontalReverse;
            cameraVerticalReverse.isOn = set.cameraVerticalReverse;
            // Only the toggle for the saved type is switched on here; the other shadow toggles are
            // not touched.
            shadows[set.shadowType].isOn = true;
            playerDamageFilter.isOn = set.playerDamageFilter;
            enemyDamageFilter.isOn = set.enemyDamageFilter;
            fellowDamageFilter.isOn = set.fellowDamageFilter;
            itemDamageFilter.isOn = set.itemDamageFilter;
            liftFilter.isOn = set.liftFilter;
            throwFilter.isOn = set.throwFilter;
            hintFilter.isOn = set.hintFilter;
            scrollRect.verticalNormalizedPosition = 1.0f;
        }

        #endregion

        #region quests

        /// <summary>
        /// Each entry into the list fetches quests from the quest table again, then passes the page
        /// count and current page to the shared selector before filling the rows.
        /// </summary>
        private void InitQuests()
        {
            headText.SetText("クエスト");
            questList.gameObject.SetActive(true);
            backButton.SetActive(true);
            ActiveMainContents(false);
            questData = CommonObjects.questTable.GetQuestList();
            CommonObjects.pageSelecter.gameObject.SetActive(true);
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((questData.Count + questNodes.Length - 1) / questNodes.Length, 1));
            CommonObjects.pageSelecter.SetPage(questPage);
            UpdateQuestList();

            scrollRect.verticalNormalizedPosition = 1.0f;
        }

        private void UpdateQuestList()
        {
            // If the page count changes, the selector's page may change with it. questPage is
            // therefore read back from the selector before the rows are filled.
            int oldMax = CommonObjects.pageSelecter.pageMax;
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((questData.Count + questNodes.Length - 1) / questNodes.Length, 1));
            if (oldMax != CommonObjects.pageSelecter.pageMax)
            {
                questPage = CommonObjects.pageSelecter.page;
            }

            for(int i = 0, length = questNodes.Length; i < length; ++i)
            {
                var node = questNodes[i];
                // Rows map to list positions page by page. With 10 rows, questPage 1 and row 3
                // give index 13.
                int index = i + questPage * questNodes.Length;

                // Rows past the end of the list show "----" with a blank number and progress.
                // Their questData and questParam keep older values, but OnClickQuest never opens
                // such a row.
                if(index < questData.Count)
                {
                    node.questData = questData[index];
                    // The table entry is looked up by the record's id. The number shown is the
                    // table's own no field, right-aligned to three characters.
                    node.questParam = CommonObjects.questTable[node.questData.id];
                    node.id.SetText(string.Format("No.{0,3}", node.questParam.no));
                    node.name.SetText(node.questParam.name.ReplaceTagText());
                    node.progress.SetText(node.questData.Completed ? "済" : string.Empty);
                }
                else
                {
                    node.id.SetText(string.Empty);
                    node.name.SetText("----");
                    node.progress.SetText(string.Empty);
                }
            }
        }

        /// <summary>
        /// index is the row position. The same page arithmetic as in UpdateQuestList turns it into
        /// a list position, and a click on an empty row queues no job.
        /// </summary>
        public void OnClickQuest(int index)
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

            int listIndex = index + questPage * questNodes.Length;
            if (listIndex < questData.Count)
            {
                flow.Clear();
                flow.PushBack(Utility.JobWait);
                CommonObjects.effectDisplay.RaycastTarget = true;
                // The row index is passed, not the list index, because the row already holds the
                // record and table entry.
                StartCoroutine(LoadQuest(index));
            }
        }

        /// <summary>
        /// Shows one quest. It switches to the detail view, loads the asset "Quest" plus the id
        /// from the events bundle, and runs it as a Lua script that can write the detail text. It
        /// then prints step counts, client and map above that text, and finally pops the JobWait
        /// that OnClickQuest queued.
        /// </summary>
        private IEnumerator LoadQuest(int index)
        {
            var node = questNodes[index];

            questList.gameObject.SetActive(false);
            // A null argument formats as an empty string, so an unfinished quest gets no
            // completion mark.
            headText.SetText(string.Format("No.{0} {1} {2}", node.questParam.no, node.questParam.name.ReplaceTagText(), (node.questData.Completed ? "済" : null)));
            ActiveMainContents(false);
            textArea.gameObject.SetActive(true);
            CommonObjects.pageSelecter.gameObject.SetActive(false);
            scrollRect.verticalNormalizedPosition = 1.0f;
            // Set before the load, so Back, once allowed again, returns to the list.
            nowMain = MainContents.QuestDetail;

            var req = AssetCache.LoadAssetAsync("events", "Quest" + node.questParam.id, typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            
            var script = new LuaManager();
            // The script writes into the shared buffer. If it never calls text, the buffer keeps
            // whatever it last held, and that is what appears below.
            var scriptCommand = new ScriptCommand()
            {
                detailText = text,
                eventData = node.questData
            };
            // The object is exposed to Lua under the name event, so scripts call event.get,
            // event.text and event.completed.
            script.Import("event", scriptCommand);
            script.CompileCoroutine(req.GetAsset<TextAsset>().text);
            script.CreateCoroutine();
            // Resume is called until the script finishes, all within this frame. A script that
            // yields many times still completes before the text is built.
            while (!script.Finished())
            {
                script.Resume();
            }

            // Elapsed steps are end minus start for a completed quest, otherwise the current step
            // minus start; start 100 and current step 250 give 150. The client and map lines
            // appear only for ids above zero.
            textArea.SetText(string.Format("開始ステップ:{0}\n終了ステップ:{1}\n経過ステップ:{2}\nクリアレベル:{3}{4}{5}\n\n{6}",
                node.questData.startStep,
                node.questData.Completed ? node.questData.endStep.ToString() : "--",
                node.questData.Completed ? node.questData.endStep - node.questData.startStep : CommonObjects.Step - node.questData.startStep,
                node.questData.Completed ? node.questData[3].ToString() : "--",
                node.questParam.client > 0 ? "\n\n依頼人:" + CommonObjects.mapObjectTable[node.questParam.client].FullName : string.Empty,
                node.questParam.mapID > 0 ? "\nマップ:" + CommonObjects.mapTable[node.questParam.mapID].name : string.Empty,
                scriptCommand.detailText.ToString().ReplaceTagText()
            ));

            // Releases the window: the queued job is removed and raycast hits on the effect
            // display are turned off.
            flow.PopFront();
            CommonObjects.effectDisplay.RaycastTarget = false;
        }

        #endregion

        #region records

        /// <summary>
        /// Records view. Each counter's label is right-aligned to ten characters, and play time and
        /// damage figures are cast to int, which drops fractions.
        /// </summary>
        private void InitRecords()
        {
            headText.SetText("記録");
            ActiveMainContents(false);
            textArea.gameObject.SetActive(true);
            backButton.SetActive(true);

            string normalFormat = "<mspace=2.0em>{0,10}:{1}</mspace>\n";
            text.Length = 0;
            text.Append(string.Format(normalFormat, "難易度", CommonObjects.challengeTable[CommonObjects.saveManager.saveData.challengeLevel].name));
            text.Append(string.Format(normalFormat, "プレイ時間", Carving.Utility.TimeString((int)CommonObjects.Records.PlayTime)));
            text.Append(string.Format(normalFormat, "ステップ数", CommonObjects.Step));
            text.Append(string.Format(normalFormat, "歩数", CommonObjects.Records.WalkNum));
            text.Append(string.Format(normalFormat, "キャンプイン回数", CommonObjects.Records.CampInNum));
            text.Append(string.Format(normalFormat, "死亡回数", CommonObjects.Records.DeadNum));
            text.Append(string.Format(normalFormat, "殺害数", CommonObjects.Records.KillNum));
            text.Append(string.Format(normalFormat, "アイテム破壊数", CommonObjects.Records.BreakNum));
            text.Append(string.Format(normalFormat, "攻撃した回数", CommonObjects.Records.AttackNum));
            text.Append(string.Format(normalFormat, "攻撃された回数", CommonObjects.Records.DamageNum));
            text.Append(string.Format(normalFormat, "総与ダメージ", (int)CommonObjects.Records.AttackDamage));
            text.Append(string.Format(normalFormat, "総被ダメージ", (int)CommonObjects.Records.ReceivedDamage));
            text.Append(string.Format(normalFormat, "最大与ダメージ", (int)CommonObjects.Records.AttackMax));
            text.Append(string.Format(normalFormat, "最大被ダメージ", (int)CommonObjects.Records.ReceivedMax));
            text.Append(string.Format(normalFormat, "攻撃を回避した回数", CommonObjects.Records.AvoidNum));
            text.Append(string.Format(normalFormat, "攻撃を回避された回数", CommonObjects.Records.AvoidedNum));
            text.Append(string.Format(normalFormat, "アイテム取得個数", CommonObjects.Records.PutInItem));
            text.Append(string.Format(normalFormat, "食事回数", CommonObjects.Records.UseFood));
            text.Append(string.Format(normalFormat, "薬品使用回数", CommonObjects.Records.UseDrug));
            text.Append(string.Format(normalFormat, "道具使用回数", CommonObjects.Records.UseTool));
            text.Append(string.Format(normalFormat, "スキル発動回数", CommonObjects.Records.UseSkill));
            text.Append(string.Format(normalFormat, "スキルセット回数", CommonObjects.Records.SetSkill));
            text.Append(string.Format(normalFormat, "アイテムをもった回数", CommonObjects.Records.LiftItem));
            text.Append(string.Format(normalFormat, "アイテムをなげた回数", CommonObjects.Records.ThrowItem));
            text.Append(string.Format(normalFormat, "生産アイテム個数", CommonObjects.Records.CraftNum));
            text.Append(string.Format(normalFormat, "武器変更回数", CommonObjects.Records.ChangeWeaponNum));
            text.Append(string.Format(normalFormat, "頭変更回数", CommonObjects.Records.ChangeHeadNum));
            text.Append(string.Format(normalFormat, "胴変更回数", CommonObjects.Records.ChangeBodyNum));
            text.Append(string.Format(normalFormat, "アクセサリ変更回数", CommonObjects.Records.ChangeAccessoryNum));
            text.Append(string.Format(normalFormat, "かばんを開いた回数", CommonObjects.Records.OpenBag));
            text.Append(string.Format(normalFormat, "総取得金額", CommonObjects.Records.TotalMoney));
            text.Append(string.Format(normalFormat, "購入アイテム個数", CommonObjects.Records.BuyNum));
            text.Append(string.Format(normalFormat, "売却アイテム個数", CommonObjects.Records.SellNum));
            text.Append(string.Format(normalFormat, "総購入金額", CommonObjects.Records.BuyMoney));
            text.Append(string.Format(normalFormat, "総売却金額", CommonObjects.Records.SellMoney));
            text.Append(string.Format(normalFormat, "マップ移動回数", CommonObjects.Records.MoveMap));
            text.Append(string.Format(normalFormat, "キャンプ移動回数", CommonObjects.Records.MoveCamp));
            text.Append(string.Format(normalFormat, "救援要請回数", CommonObjects.Records.Rescue));
            text.Append(string.Format(normalFormat, "宝箱を開けた回数", CommonObjects.Records.TresureBox));
            text.Append(string.Format(normalFormat, "鑑定をした回数", CommonObjects.Records.JudgeNum));
            text.Append(string.Format(normalFormat, "アイテム探索個数", CommonObjects.Records.SearchNum));
            text.Append(string.Format(normalFormat, "テイムした回数", CommonObjects.Records.TameNum));
            text.Append(string.Format(normalFormat, "召喚した回数", CommonObjects.Records.SummonNum));
            text.Append(string.Format(normalFormat, "愛用品数", CommonObjects.Records.PowerNum));
            text.Append(string.Format(normalFormat, "発掘した回数", CommonObjects.Records.DigNum));
            text.Append(string.Format(normalFormat, "課金ダウンロード数", CommonObjects.Records.ChargesDownloadNum));
            textArea.SetText(text);
        }

        #endregion

        #region guide&help

        /// <summary>
        /// 操作説明ロード
        /// </summary>
        private IEnumerator OperationGuide()
        {
            headText.SetText("操作説明");
            ActiveMainContents(false);
            textArea.gameObject.SetActive(true);
            backButton.SetActive(true);

            // The text comes from the events bundle and passes through ReplaceTagText before
            // display. The scroll position resets only after the new text is set.
            var req = AssetCache.LoadAssetAsync("events", "OperationGuide", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);

            text.Length = 0;
            text.Append(req.GetAsset<TextAsset>().text);
            textArea.SetText(text.ToString().ReplaceTagText());
            scrollRect.verticalNormalizedPosition = 1.0f;

            // Pops the JobWait queued by OnClickContents, which lets Back work again.
            flow.PopFront();
            CommonObjects.effectDisplay.RaycastTarget = false;
        }

        /// <summary>
        /// ゲーム説明ロード
        /// </summary>
        private IEnumerator Help()
        {
            headText.SetText("ゲーム説明");
            ActiveMainContents(false);
            textArea.gameObject.SetActive(true);
            backButton.SetActive(true);

            // Same sequence as OperationGuide, using the Help asset.
            var req = AssetCache.LoadAssetAsync("events", "Help", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);

            text.Length = 0;
            text.Append(req.GetAsset<TextAsset>().text);
            textArea.SetText(text.ToString().ReplaceTagText());
            scrollRect.verticalNormalizedPosition = 1.0f;

            flow.PopFront();
            CommonObjects.effectDisplay.RaycastTarget = false;
        }

        #endregion

        #region other

        /// <summary>
        /// title
        /// </summary>
        private bool JobChoiceToTitle()
        {
            // Polls the yes/no window each frame. On 0 it starts ToTitle and returns true, so the
            // job stays queued until ToTitle pops it after the fade. On 1 it returns false. Any
            // other value returns true and polling goes on.
            switch (CommonObjects.choicesSelecter.UpdateWindow())
            {
            case 0:
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                CommonObjects.effectDisplay.RaycastTarget = true;
                StartCoroutine(ToTitle());
                return true;

            case 1:
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                return false;
            }

            return true;
        }

        /// <summary>
        /// タイトル画面に戻る
        /// </summary>
        private IEnumerator ToTitle()
        {
            // Pending messages are flushed and the BGM stopped before the fade.
            GameManager.FlushMessage();
            CommonObjects.messageWindow.PushSystem("タイトル画面に戻ります");
            CommonObjects.soundManager.StopBGM();

            CommonObjects.effectDisplay.FadeOut();
            while (CommonObjects.effectDisplay.FadeRunning())
            {
                yield return null;
            }

            // The job is popped only after the fade ends, and then the Title scene loads from the
            // title bundle.
            flow.PopFront();
            var req = AssetCache.LoadLevelAsync("title", "Title", false);
            yield return AssetCache.WaitRequest(req);
        }

        /// <summary>
        /// hp site
        /// </summary>
        private bool JobChoiceToSite()
        {
            // Either answer, 0 or 1, ends the job by returning false; only 0 opens the site URL.
            // Any other value keeps polling.
            switch (CommonObjects.choicesSelecter.UpdateWindow())
            {
            case 0:
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                Application.OpenURL(ParamTable.WebSiteURL);
                return false;

            case 1:
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                return false;
            }

            return true;
        }

        /// <summary>
        /// store
        /// </summary>
        private bool JobStartToStore()
        {
            // Runs once. It opens the prompt and returns false, so the queue moves on to
            // JobUpdateToStore.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            CommonObjects.choicesSelecter.OpenWindow("Google Playに移動します", ChoicesSelecter.yesNo);
            return false;
        }

        /// <summary>
        /// ストアへ
        /// </summary>
        private bool JobUpdateToStore()
        {
            // Same polling as JobChoiceToSite, but answer 0 opens the store URL instead.
            switch (CommonObjects.choicesSelecter.UpdateWindow())
            {
            case 0:
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                Application.OpenURL(ParamTable.GooglePlayURL);
                return false;

            case 1:
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                return false;
            }

            return true;
        }

        #endregion

        #region config_function

        #region volume

        /// <summary>
        /// BGMボリューム変更
        /// </summary>
        public void OnChangeBGMVolume()
        {
            // Each slider handler writes the slider value, truncated to int, into the shared
            // settings object and shows it padded to three characters.
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.bgmVolume = (int)bgmVolumeSlider.value;
            bgmVolumeValue.SetText(string.Format("{0,3}", (int)bgmVolumeSlider.value));
            // Volume goes to the sound manager as a fraction of the slider's maximum: 80 on a
            // slider that runs to 100 gives 0.8.
            CommonObjects.soundManager.bgmVolume = bgmVolumeSlider.value / bgmVolumeSlider.maxValue;
        }

        /// <summary>
        /// SEボリューム変更
        /// </summary>
        public void OnChangeSEVolume()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.seVolume = (int)seVolumeSlider.value;
            seVolumeValue.SetText(string.Format("{0,3}", (int)seVolumeSlider.value));
            CommonObjects.soundManager.seVolume = seVolumeSlider.value / seVolumeSlider.maxValue;
        }

        #endregion

        #region touch

        /// <summary>
        /// タッチ感度変更
        /// </summary>
        public void OnChangeTouchSensitivity()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.touchSensitivity = (int)touchSensitivitySlider.value;
            touchSensitivityValue.SetText(string.Format("{0,3}", (int)touchSensitivitySlider.value));
        }

        #endregion

        #region message

        /// <summary>
        /// メッセージ透過変更
        /// </summary>
        public void OnChangeMessageAlpha()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.messageAlpha = (int)messageAlphaSlider.value;
            messageAlphaValue.SetText(string.Format("{0,3}", (int)messageAlphaSlider.value));
            // Alpha is divided by a fixed 100, not by the slider maximum, so 60 gives 0.6.
            CommonObjects.messageWindow.SetAlpha(messageAlphaSlider.value / 100f);
        }

        #endregion

        #region camera

        /// <summary>
        /// カメラ描画クリッピング
        /// </summary>
        public void OnChangeFarClip()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.farClip = (int)farClipSlider.value;
            farClipValue.SetText(string.Format("{0,3}", (int)farClipSlider.value));
            // Takes effect at once. The camera's far plane gets the untruncated slider value,
            // while the stored setting is truncated to int.
            CommonObjects.cameraController.mainCamera.farClipPlane = farClipSlider.value;
        }

        /// <summary>
        /// オブジェクト描画クリッピング
        /// </summary>
        public void OnChangeDrawDistance()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.drawDistance = (int)drawDistanceSlider.value;
            drawDistanceValue.SetText(string.Format("{0,3}", (int)drawDistanceSlider.value));
            // After the setting is stored, every map object on the current map is told to apply
            // its draw distance again.
            GameManager.Map.ForEachMapObjects((x) => { x.SetDrawDistance(); });
        }

        /// <summary>
        /// カメラ移動速度
        /// </summary>
        public void OnChangeCameraSpeed()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.cameraSpeed = (int)cameraSleedSlider.value;
            // The value is stored only; nothing else is applied here.
            cameraSleedValue.SetText(string.Format("{0,3}", (int)cameraSleedSlider.value));
        }

        /// <summary>
        /// カメラ移動の左右反転変更
        /// </summary>
        public void OnChangeCameraHorizontalReverse()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            // The toggle handlers store isOn directly in the shared settings.
            settings.cameraHorizontalReverse = cameraHorizontalReverse.isOn;
        }

        /// <summary>
        /// カメラ移動の上下反転変更
        /// </summary>
        public void OnChangeCameraVerticalReverse()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.cameraVerticalReverse = cameraVerticalReverse.isOn;
        }

        /// <summary>
        /// 影の表示
        /// </summary>
        public void OnChangeShadow(int type)
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.shadowType = type;
            // Shadows take effect at once through Utility.SetShadow, as well as being stored.
            Utility.SetShadow(type);
        }

        #endregion

        #region effect_filter

        /// <summary>
        /// プレイヤーがダメージを受けたときの画面エフェクトのON/OFF
        /// </summary>
        public void OnChangePlayerDamageFilter()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            // The filter handlers only store the toggle state.
            settings.playerDamageFilter = playerDamageFilter.isOn;
        }

        /// <summary>
        /// 敵がダメージを受けたときの画面エフェクトのON/OFF
        /// </summary>
        public void OnChangeEnemyDamageFilter()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.enemyDamageFilter = enemyDamageFilter.isOn;
        }

        /// <summary>
        /// 仲間がダメージを受けたときの画面エフェクトのON/OFF
        /// </summary>
        public void OnChangeFellowDamageFilter()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.fellowDamageFilter = fellowDamageFilter.isOn;
        }

        /// <summary>
        /// アイテムのダメージフィルタのON/OFF
        /// </summary>
        public void OnChangeItemDamageFilter()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.itemDamageFilter = itemDamageFilter.isOn;
        }

        #endregion

        #region other

        /// <summary>
        /// 持ち上げフィルタのON/OFF
        /// </summary>
        public void OnChangeLiftFilter()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.liftFilter = liftFilter.isOn;
        }
        /// <summary>
        /// 投げフィルタのON/OFF
        /// </summary>
        public void OnChangeThrowFilter()
        {
            var settings = CommonObjects.saveManager.commonData.settings;
            settings.throwFilter = throwFilter.isOn;
        }
        /// <summary>
        /// ヒントフィルタのON/OFF
        /// </summary>
        public void OnChangeHintFilter()
        {
            CommonObjects.saveManager.commonData.settings.hintFilter = hintFilter.isOn;
        }

        #endregion
        #endregion

        public void OnClickReset()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // The settings in the save data are reset first, then InitSettings writes them back
            // into every control.
            CommonObjects.saveManager.commonData.settings.Reset();
            InitSettings();
        }

        public void OnClickCheckBox()
        {
            // Only plays the click sound; the toggle's own handler stores its value.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
        }

        #endregion

        /// <summary>
        /// スクリプト通信
        /// </summary>
        [MoonSharpUserData]
        class ScriptCommand
        {
            /// <summary>
            /// MoonSharpVisible(false) hides the two properties from Lua. The methods below are
            /// marked true, so Lua can call them even though they are private.
            /// </summary>
            [MoonSharpVisible(false)]
            public StringBuilder detailText { get; set; }
            [MoonSharpVisible(false)]
            public EventData eventData { get; set; }

            [MoonSharpVisible(true)]
            float get(int index)
            {
                // The index is passed straight through to the event data. LoadQuest reads index 3
                // from the same data for the clear level.
                return eventData[index];
            }
            [MoonSharpVisible(true)]
            void text(string t)
            {
                // The call replaces the buffer's contents instead of adding to them, so only the
                // string from the last text call is shown.
                detailText.Length = 0;
                detailText.Append(t);
            }
            [MoonSharpVisible(true)]
            bool completed()
            {
                return eventData.Completed;
            }
        }
    }
}
