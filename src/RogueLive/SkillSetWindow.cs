/*
 * Lists the skills in the shared skill bag in pages of UI rows, shows the requirements and details
 * of the selected skill, and toggles whether each skill is set within the player's skill set cost.
 * OpenWindow sets the page count, draws the rows and shows the cost. Update follows the shared
 * page selecter. Clicking the selected row again, or the set button, toggles that skill. Any
 * toggle marks change, and CloseWindow then calls the player's ResetSkillEffect. Sorting reorders
 * the skill bag itself, while the sort choice lives only in this component.
 */
namespace RogueLive
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// スキルセットのウィンドウ
    /// </summary>
    public class SkillSetWindow : MonoBehaviour, IMenuWindow
    {
        /// <summary>
        /// ノードのオブジェクト
        /// </summary>
        class Node
        {
            public Image icon { get; set; }
            public TextMeshProUGUI name { get; set; }
            public TextMeshProUGUI cost { get; set; }
            public TextMeshProUGUI set { get; set; }
            public Button button { get; set; }
            public SkillState state { get; set; }
            public SkillTable.Param param { get; set; }
        }

        /// <summary>
        /// スキルのソート方法
        /// </summary>
        enum Sort
        {
            Battle,
            Magic,
            Survival,
            Craft,
            Basic
        }

        /// <summary>
        /// スキルリストのTransform
        /// </summary>
        [SerializeField]
        Transform skillList = default;
        /// <summary>
        /// 詳細のスクロール
        /// </summary>
        [SerializeField]
        ScrollRect detailScroll = default;
        /// <summary>
        /// 詳細テキスト
        /// </summary>
        [SerializeField]
        TextMeshProUGUI detailText = default;
        /// <summary>
        /// コストテキスト
        /// </summary>
        [SerializeField]
        TextMeshProUGUI costText = default;
        /// <summary>
        /// セットテキスト
        /// </summary>
        [SerializeField]
        TextMeshProUGUI setText = default;
        /// <summary>
        /// リストのノード
        /// </summary>
        Node[] nodes;
        /// <summary>
        /// 現在のページ
        /// </summary>
        int page;
        /// <summary>
        /// 選択中のスキル
        /// </summary>
        int selectedIndex;
        /// <summary>
        /// アクション
        /// </summary>
        MapObjectController.Decide action;
        /// <summary>
        /// 変更したか
        /// </summary>
        bool change;
        /// <summary>
        /// ソート方法
        /// </summary>
        Sort sort;

        /// <summary>
        /// ウィンドウを初期化する
        /// </summary>
        public void InitWindow()
        {
            // Each call rebuilds one Node per child of skillList. Each child must have Icon, Name,
            // Cost and Set children and a Button component.
            nodes = new Node[skillList.childCount];
            for (int i = 0, n = nodes.Length; i < n; i++)
            {
                Node node = new Node();
                node.icon = skillList.GetChild(i).Find("Icon").GetComponent<Image>();
                node.name = skillList.GetChild(i).Find("Name").GetComponent<TextMeshProUGUI>();
                node.cost = skillList.GetChild(i).Find("Cost").GetComponent<TextMeshProUGUI>();
                node.set = skillList.GetChild(i).Find("Set").GetComponent<TextMeshProUGUI>();
                node.button = skillList.GetChild(i).GetComponent<Button>();
                nodes[i] = node;
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        void Update()
        {
            // There is no job flow here, so a page change is redrawn on the next frame. The same
            // row slot stays selected.
            if (page != CommonObjects.pageSelecter.page)
            {
                page = CommonObjects.pageSelecter.page;
                UpdateList();
                SelectSkill(selectedIndex);
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <returns>アクション</returns>
        public MapObjectController.Decide UpdateWindow()
        {
            // The pending action is returned once and reset, so the next call yields None.
            MapObjectController.Decide action = this.action;
            this.action = MapObjectController.Decide.None;
            return action;
        }

        /// <summary>
        /// ウィドウを開く
        /// </summary>
        public void OpenWindow()
        {
            // change is cleared on opening, so only toggles made during this opening lead to
            // ResetSkillEffect on close.
            change = false;
            gameObject.SetActive(true);
            CommonObjects.pageSelecter.gameObject.SetActive(true);
            // This is ceiling division over the skill count with a floor of one page. For example,
            // 11 skills with 10 rows gives 2 pages.
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.skillBag.Count + nodes.Length - 1) / nodes.Length, 1));
            CommonObjects.pageSelecter.SetPage(page);
            UpdateList();
            SelectSkill(selectedIndex);
            // The cost text must be refreshed on opening because set states can change outside
            // this window.
            UpdateCost();
        }

        /// <summary>
        /// ウィンドウを閉じる
        /// </summary>
        public void CloseWindow()
        {
            if (change)
            {
                // Player skill effects are recomputed only when something was toggled. Clearing
                // change prevents a second reset on a later close.
                GameManager.Player.ResetSkillEffect();
                change = false; // 反映済み
            }
            gameObject.SetActive(false);
        }

        /// <summary>
        /// リスト更新
        /// </summary>
        void UpdateList()
        {
            // ページ数の更新
            int oldPageMax = CommonObjects.pageSelecter.pageMax;
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.skillBag.Count + nodes.Length - 1) / nodes.Length, 1));
            // ページ数が変わっていたら常に最初のページを選択するように
            if (oldPageMax != CommonObjects.pageSelecter.pageMax)
            {
                page = CommonObjects.pageSelecter.page;
            }

            for (int i = 0, n = nodes.Length; i < n; i++)
            {
                Node node = nodes[i];
                // Row i on page p shows skill i + p × rows, the same mapping that SelectSkill and
                // Set use.
                int index = i + page * nodes.Length;
                if (index < CommonObjects.skillBag.Count)
                {
                    node.state = CommonObjects.skillBag[index];
                    node.param = CommonObjects.skillTable[node.state.id];
                    // The name is followed by the level string. The cost is right-aligned in 3
                    // monospace characters, and set skills show "ON".
                    node.name.SetText(node.param.name + node.state.LevelString());
                    node.cost.SetText(string.Format("<mspace=1.3em>{0,3}</mspace>", node.param.cost));
                    node.set.SetText(node.state.set ? "ON" : string.Empty);
                    node.icon.gameObject.SetActive(true);
                    node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.param);
                }
                else
                {
                    node.name.SetText("----");
                    node.cost.SetText("<mspace=1.3em>---</mspace>");
                    node.set.SetText(string.Empty);
                    // Blank rows null their state and param, so other methods check the skill
                    // index before using them.
                    node.state = null;
                    node.param = null;
                    node.icon.gameObject.SetActive(false);
                }
                node.button.interactable = true;
            }
        }

        /// <summary>
        /// スキルを選択
        /// </summary>
        /// <param name="index">番号</param>
        void SelectSkill(int index)
        {
            int skillIndex = index + page * nodes.Length;
            if (skillIndex < CommonObjects.skillBag.Count)
            {
                SkillTable.Param param = nodes[index].param;
                SkillState state = nodes[index].state;
                // Life and stamina are shown as required over current, with current rounded up;
                // for example, Life 12.2 shows 13.
                string text0 = string.Format("<mspace=1.8em>  ライフ:</mspace><mspace=1.3em>{0,3}/{1,3}</mspace><mspace=1.8em>   スタミナ:</mspace><mspace=1.3em>{2,3}/{3,3}</mspace>\n", param.needLife, Mathf.CeilToInt(GameManager.Player.Life), param.needStamina, Mathf.CeilToInt(GameManager.Player.Stamina));
                string text1 = string.Format("<mspace=1.8em>スピリット:</mspace><mspace=1.3em>{0,3}/{1,3}</mspace><mspace=1.8em> クールタイム:</mspace><mspace=1.3em>{2,3}</mspace>\n", param.needSpirit, Mathf.CeilToInt(GameManager.Player.Spirit), param.coolTime);
                detailText.SetText(text0 + text1 + Utility.ReplaceTagText(param.detail));
                Utility.UpdateScrollText(detailText);
                detailScroll.verticalNormalizedPosition = 1.0f;
                // The set button label follows the selected skill's state, showing 解除 when the
                // skill is set and セット otherwise.
                setText.SetText(state.set ? "解除" : "セット");
            }
            else
            {
                detailText.SetText(string.Empty);
            }
            nodes[selectedIndex].button.interactable = true;
            nodes[index].button.interactable = false;
            selectedIndex = index;
        }

        /// <summary>
        /// スキル欄を選んだときの動作
        /// </summary>
        /// <param name="index">番号</param>
        public void OnClickSkill(int index)
        {
            // The click sound plays only when the selection moves. Set plays its own sound when
            // the same row is clicked again.
            int oldIndex = selectedIndex;
            SelectSkill(index);
            if (oldIndex == index)
            {
                Set();
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            }
        }

        /// <summary>
        /// セット処理
        /// </summary>
        void Set()
        {
            int index = selectedIndex + page * nodes.Length;
            if (index < CommonObjects.skillBag.Count)
            {
                Node node = nodes[selectedIndex];
                // Locked skills can't be toggled in either direction; only a click sound plays.
                if (node.param[SkillTable.Flag.Lock])
                {
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                    return;
                }
                // Unsetting is always allowed. It lowers the used cost, and the row and button
                // labels are updated here.
                if (node.state.set)
                {
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                    node.state.set = false;
                    node.set.SetText(string.Empty);
                    setText.SetText("セット");
                    change = true;
                    UpdateCost();
                    return;
                }
                else if (node.param.cost + CalcSkillCost() <= CommonObjects.saveManager.saveData.player.SkillSetCost)
                {
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);
                    node.state.set = true;
                    node.set.SetText("ON");
                    setText.SetText("解除");
                    // The newly set skill is moved in the skill bag with MoveTop, and
                    // Records.SetSkill counts only set operations.
                    CommonObjects.skillBag.MoveTop(node.state);
                    CommonObjects.Records.SetSkill++;
                    change = true;
                    UpdateCost();
                    return;
                }
                else
                {
                    CommonObjects.messageWindow.PushPlayer("スキルコストが足りない");
                }
            }
            // This is reached for a blank row or a refusal for cost, and it plays a click sound.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
        }

        /// <summary>
        /// 決定
        /// </summary>
        public void OnClickSet()
        {
            Set();
        }

        /// <summary>
        /// すべて外す
        /// </summary>
        public void OnClickAllRemove()
        {
            // Locked skills keep their set state. change is marked even if nothing was actually
            // unset.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
            for (int i = 0, n = CommonObjects.skillBag.Count; i < n; i++)
            {
                SkillState skill = CommonObjects.skillBag[i];
                var param = CommonObjects.skillTable[skill.id];
                if (!param[SkillTable.Flag.Lock])
                {
                    skill.set = false;
                }
            }
            change = true;
            UpdateList();
            SelectSkill(selectedIndex);
            UpdateCost();
        }

        /// <summary>
        /// ソートをクリックしたときの動作
        /// </summary>
        public void OnClickSort()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // The sort field starts at Battle, so the first click sorts by Magic. The bag itself
            // is reordered but the choice is not saved.
            sort = (Sort)(((int)sort + 1) % typeof(Sort).GetEnumValues().Length);
            switch (sort)
            {
                case Sort.Battle:
                    CommonObjects.skillBag.Sort(SkillBag.CompareBattle);
                    break;
                case Sort.Magic:
                    CommonObjects.skillBag.Sort(SkillBag.CompareMagic);
                    break;
                case Sort.Craft:
                    CommonObjects.skillBag.Sort(SkillBag.CompareCraft);
                    break;
                case Sort.Survival:
                    CommonObjects.skillBag.Sort(SkillBag.CompareSurvival);
                    break;
                case Sort.Basic:
                    CommonObjects.skillBag.Sort(SkillBag.CompareBasic);
                    break;
            }
            UpdateList();
            SelectSkill(selectedIndex);
        }

        /// <summary>
        /// スキルコスト更新
        /// </summary>
        void UpdateCost()
        {
            // The text shows used cost over the player's limit, each right-aligned in 3
            // characters.
            costText.SetText(string.Format("<mspace=1.3em>{0,3}/{1,3}</mspace>", CalcSkillCost(), CommonObjects.saveManager.saveData.player.SkillSetCost));
        }

        /// <summary>
        /// スキルコストを計算する
        /// </summary>
        /// <returns>スキルコスト</returns>
        int CalcSkillCost()
        {
            // The cost is recomputed on each call by summing the skill table cost of every set
            // skill in the bag.
            int cost = 0;
            for (int i = 0, n = CommonObjects.skillBag.Count; i < n; i++)
            {
                SkillState skill = CommonObjects.skillBag[i];
                if (skill.set)
                {
                    cost += CommonObjects.skillTable[skill.id].cost;
                }
            }
            return cost;
        }
    }
}
