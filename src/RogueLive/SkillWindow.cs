/*
 * A paged menu window that lists the skills marked as set, lets the player select and use one,
 * assign it to a shortcut, and change the sort order. OpenWindow copies the set skills from the
 * skill bag and sorts them by the mode stored in save data. It then fills the fixed node slots for
 * the current page. Update refreshes when the shared page selector changes page and handles
 * shortcut clicks and long presses. A successful use leaves a decision that UpdateWindow returns
 * once and then resets. InitWindow must run before the other methods, since it builds the nodes
 * and the skill list.
 */
using System.Collections.Generic;   // List
using UnityEngine;                  // SerializeField, MonoBehaviour, gameObject, Transform, Mathf, Sprite, Color
using UnityEngine.UI;               // Image, Button, ScrollRect
using TMPro;                        // TextMeshProUGUI
using SkillParam = RogueLive.SkillTable.Param;    // SkillParam
using SkillFlag = RogueLive.SkillTable.Flag;      // SkillFlag
using Decide = RogueLive.MapObjectController.Decide;  // Decide

namespace RogueLive
{
    /// <summary>
    /// スキルウィンドウ
    /// </summary>
    public class SkillWindow : MonoBehaviour, IMenuWindow
    {
        /// <summary>ソートのタイプ</summary>
        private enum Sort
        {
            /// <summary>
            /// Declaration order is the cycle order of OnClickSort and the value stored in
            /// saveData.skillSort: 0 for Battle up to 4 for Basic.
            /// </summary>
            Battle,     //< 戦闘
            Magic,      //< 魔法
            Survival,   //< サバイバル
            Craft,      //< クラフト
            Basic,      //< ユーティリティ
        }

        /// <summary>
        /// Binds one child of skillList to the skill shown in it; state and param are null when the
        /// slot is empty.
        /// </summary>
        private class Node
        {
            public Image icon { get; set; }             //< アイコン表示Image
            public TextMeshProUGUI name { get; set; }   //< 名前のText
            public TextMeshProUGUI coolTime { get; set; }   //< 回復時間のText    
            public Button button { get; set; }          //< ボタンコンポーネント
            public SkillState state { get; set; }       //< スキルの状態
            public SkillParam param { get; set; }       //< スキルの情報
        }

        /// <summary>
        /// Its children are the node slots, and their count sets how many skills fit on one page.
        /// </summary>
        [SerializeField]
        private Transform skillList;            //< スキルリスト
        [SerializeField]
        private ScrollRect detailScroll;        //< 詳細スクロール
        [SerializeField]
        private TextMeshProUGUI detailText;     //< 詳細表示Text
        [SerializeField]
        private TextMeshProUGUI useText;        //< 使うボタンのText

        private Node[] nodes;                   //< ノードリスト
        /// <summary>
        /// Kept across close and open, so the window reopens on the last page viewed.
        /// </summary>
        private int page;                       //< ページ
        /// <summary>
        /// Index into nodes, not into skills; the skill index is selectedIndex + page *
        /// nodes.Length.
        /// </summary>
        private int selectedIndex;              //< 選択位置
        /// <summary>
        /// Pending decision from Use, handed out once by UpdateWindow.
        /// </summary>
        private Decide action;                  //< 行動
        /// <summary>
        /// Only skills whose set flag is on, in the current sort order; cleared on close.
        /// </summary>
        private List<SkillState> skills;        //< スキルの状態リスト

        /// <summary>
        /// 初期化
        /// </summary>
        public void InitWindow()
        {
            // Every child needs Icon, Name and CoolTime children and a Button, or the lookups
            // below throw.
            nodes = new Node[skillList.childCount]; 
            for (int i = 0, n = nodes.Length; i < n; ++i)
            {
                Node node = new Node();

                Transform child = skillList.GetChild(i);
                node.icon = child.Find("Icon").GetComponent<Image>();
                node.name = child.Find("Name").GetComponent<TextMeshProUGUI>();
                node.coolTime = child.Find("CoolTime").GetComponent<TextMeshProUGUI>();
                node.button = child.GetComponent<Button>();

                nodes[i] = node;
            }

            // Capacity only; OpenWindow fills it.
            skills = new List<SkillState>(CommonObjects.skillBag.Count);
        }

        /// <summary>
        /// 更新
        /// </summary>
        private void Update()
        {
            // The page selector can change page on its own, so each frame compares pages and
            // refreshes the list when they differ.
            if (page != CommonObjects.pageSelecter.page)
            {
                page = CommonObjects.pageSelecter.page;
                UpdateList();
                // Keeps the same slot position selected on the new page.
                SelectSkill(selectedIndex);
            }
            else
            {
                // A non-negative index means a shortcut was clicked this frame.
                int index = CommonObjects.shortcut.ClickShortcut();
                if (index >= 0)
                {
                    // Checks that the selected slot holds a skill on this page: with 6 nodes, page
                    // 2 and slot 1 give skill index 13.
                    int k = selectedIndex + page * nodes.Length;
                    if (k < skills.Count)
                    {
                        SkillState state = nodes[selectedIndex].state;
                        SkillParam param = nodes[selectedIndex].param;  // スキル表
                        // Only active skills can be placed on a shortcut; a passive one is ignored
                        // without a message.
                        if (param[SkillFlag.Active])
                        {   // アクティブスキル
                            Save.Shortcut shortcut = new Save.Shortcut() { type = Save.Shortcut.Type.Skill, id = state.id };
                            // SetShortcut returns the index it actually used, and the save data is
                            // written at that same index so the displayed and saved shortcuts
                            // agree.
                            int oldIndex = CommonObjects.shortcut.SetShortcut(index, shortcut);
                            CommonObjects.saveManager.saveData.shortcut[oldIndex] = shortcut;
                            CommonObjects.messageWindow.Push(param.name + state.LevelString() + "をショートカット" + (oldIndex + 1) + "に設定");
                        }
                    }
                }
                else
                {
                    index = CommonObjects.shortcut.LongPressingShortcut();
                    // A long press clears a shortcut only when one is assigned; an empty shortcut
                    // does nothing.
                    if (index >= 0 && CommonObjects.saveManager.saveData.shortcut[index].type != Save.Shortcut.Type.None)
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                        Save.Shortcut shortcut = new Save.Shortcut() { type = Save.Shortcut.Type.None };
                        int oldIndex = CommonObjects.shortcut.SetShortcut(index, shortcut);
                        CommonObjects.saveManager.saveData.shortcut[oldIndex] = shortcut;
                        CommonObjects.messageWindow.Push("ショートカットを解除");
                    }
                }
            }
        }

        /// <summary>
        /// ウィンドウ更新
        /// </summary>
        /// <returns>行動</returns>
        public Decide UpdateWindow()
        {
            // Reading the decision resets it, so each use is reported only once.
            Decide result = action;
            action = Decide.None;
            return result;
        }

        /// <summary>
        /// メニューウィンドウを開く
        /// </summary>
        public void OpenWindow()
        {
            // Rebuilt on every open, so skills set or unset while the window was closed are picked
            // up.
            skills.Clear();
            for (int i = 0, n = CommonObjects.skillBag.Count; i < n; ++i)
            {
                if (CommonObjects.skillBag[i].set)
                { skills.Add(CommonObjects.skillBag[i]); }
            }

            SortSkills();

            gameObject.SetActive(true);
            CommonObjects.shortcut.Clear();

            CommonObjects.pageSelecter.gameObject.SetActive(true);
            // Page count is the ceiling of count over nodes, with a minimum of 1: 13 skills on 6
            // nodes give (13 + 5) / 6 = 3 pages, and 0 skills still give 1.
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((skills.Count + nodes.Length - 1) / nodes.Length, 1));
            // Restores the page remembered in the page field.
            CommonObjects.pageSelecter.SetPage(page);
            UpdateList();
            // Reapplies the previous slot index as the selection.
            SelectSkill(selectedIndex);
        }

        /// <summary>
        /// メニューウィンドウを閉じる
        /// </summary>
        public void CloseWindow()
        {
            // Nodes keep their last bound state and param until the next UpdateList.
            skills.Clear();
            gameObject.SetActive(false);
        }

        private void UpdateList()
        {
            // If the page count changed, the selector may have moved its page, so page is reread
            // from it; otherwise the local page stays.
            int oldMax = CommonObjects.pageSelecter.pageMax;
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((skills.Count + nodes.Length - 1) / nodes.Length, 1));
            if (oldMax != CommonObjects.pageSelecter.pageMax)
            { page = CommonObjects.pageSelecter.page; }

            for (int i = 0, n = nodes.Length; i < n; ++i)
            {
                Node node = nodes[i];
                int k = i + page * nodes.Length;
                if (k < skills.Count)
                {
                    node.state = skills[k];
                    node.param = CommonObjects.skillTable[node.state.id];
                    node.name.SetText(node.param.name + node.state.LevelString());
                    // Remaining cool time is coolTime minus the steps since last use, floored at
                    // 0: coolTime 10, Step 105 and useStep 100 give 5. {0,3} pads to three
                    // characters inside monospace.
                    node.coolTime.SetText(string.Format("<mspace=1.3em>{0,3}</mspace>", Mathf.Max(0, node.param.coolTime - (CommonObjects.Step - node.state.useStep))));
                    node.icon.gameObject.SetActive(true);
                    node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.param);
                }
                else
                {
                    node.name.SetText("----");
                    node.coolTime.SetText("<mspace=1.3em>---</mspace>");
                    // Clearing state and param marks the slot empty for later reads.
                    node.state = null;
                    node.param = null;
                    node.icon.gameObject.SetActive(false);
                }
                // Every button is re-enabled here; SelectSkill then disables only the selected
                // one.
                node.button.interactable = true;
            }
        }

        private void SelectSkill(int index)
        {
            int k = index + page * nodes.Length;
            if (k < skills.Count)
            {
                SkillParam param = nodes[index].param;
                // Each cost is shown against the player's current value rounded up, so a life of
                // 12.3 displays as 13.
                string text = string.Format("<mspace=1.8em>  ライフ:</mspace><mspace=1.3em>{0,3}/{1,3}</mspace><mspace=1.8em>   スタミナ:</mspace><mspace=1.3em>{2,3}/{3,3}</mspace>\n",
                    param.needLife, Mathf.CeilToInt(GameManager.Player.Life), param.needStamina, Mathf.CeilToInt(GameManager.Player.Stamina));
                string text2 = string.Format("<mspace=1.8em>スピリット:</mspace><mspace=1.3em>{0,3}/{1,3}</mspace><mspace=1.8em> クールタイム:</mspace><mspace=1.3em>{2,3}</mspace>\n",
                    param.needSpirit, Mathf.CeilToInt(GameManager.Player.Spirit), param.coolTime);
                detailText.SetText(text + text2 + Utility.ReplaceTagText(param.detail));
                Utility.UpdateScrollText(detailText);
                // 1.0 scrolls the detail view to its top for each new selection.
                detailScroll.verticalNormalizedPosition = 1.0f;
                // Grey use text marks a passive skill, which Use will not activate.
                useText.color = param[SkillFlag.Active] ? Color.white : Color.grey;
            }
            else
            {
                detailText.SetText(string.Empty);
                useText.color = Color.grey;
            }
            // Re-enabling the old button before disabling the new one keeps the button disabled
            // when the same index is selected again.
            nodes[selectedIndex].button.interactable = true;
            nodes[index].button.interactable = false;
            selectedIndex = index;
        }

        /// <summary>
        /// スキルボタンクリック時
        /// </summary>
        /// <param name="index">クリック位置</param>
        public void OnClickSkill(int index)
        {
            int old = selectedIndex;
            SelectSkill(index);
            // A second click on the already selected node uses it; a first click only selects it,
            // with a click sound.
            if (old == index) { Use(); } else { CommonObjects.soundManager.PlaySE(SoundManager.SE.Click); }
        }

        private void Use()
        {
            // Cleared first so a failed attempt leaves no stale decision.
            action = Decide.None;

            int k = selectedIndex + page * nodes.Length;
            if (k < skills.Count)
            {
                SkillState state = nodes[selectedIndex].state;
                SkillParam param = nodes[selectedIndex].param;
                // Short-circuit order: UseSkill runs only if the skill is active and CheckUseSkill
                // passes.
                if (param[SkillFlag.Active] &&
                    GameManager.Player.CheckUseSkill(state, param, string.Empty) &&
                    GameManager.Player.UseSkill())
                {
                    skills[k] = state;   // 使用させる
                    // ZeroStep skills yield UseZeroStepSkill and the rest UseOneStepSkill;
                    // returning skips the click sound played on failure.
                    action = param[SkillFlag.ZeroStep] ? Decide.UseZeroStepSkill : Decide.UseOneStepSkill;
                    return;
                }
            }
            // Reached for an empty slot, a passive skill, or a failed check or use.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
        }

        /// <summary>
        /// 使用ボタンクリック時
        /// </summary>
        public void OnClickUse()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            Use();
        }

        /// <summary>
        /// ソートボタンクリック時
        /// </summary>
        public void OnClickSort()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

            // Steps to the next mode and wraps: 4 (Basic) plus 1, modulo 5, is 0 (Battle). Stored
            // in save data so the choice persists.
            CommonObjects.saveManager.saveData.skillSort = (CommonObjects.saveManager.saveData.skillSort + 1) % System.Enum.GetValues(typeof(Sort)).Length;

            SortSkills();
            UpdateList();
            SelectSkill(selectedIndex);
        }

        private void SortSkills()
        {
            // Values outside the enum fall to default and leave the order as is. List.Sort is not
            // stable, so skills that compare equal may swap places between sorts.
            switch ((Sort)CommonObjects.saveManager.saveData.skillSort)
            {
                case Sort.Battle: skills.Sort(SkillBag.CompareBattle); break;
                case Sort.Magic: skills.Sort(SkillBag.CompareMagic); break;
                case Sort.Craft: skills.Sort(SkillBag.CompareCraft); break;
                case Sort.Survival: skills.Sort(SkillBag.CompareSurvival); break;
                case Sort.Basic: skills.Sort(SkillBag.CompareBasic); break;
                default: break;
            }
        }
    }
}
