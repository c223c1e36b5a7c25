/*
 * Runs the item bag page of the menu: a fixed set of slot rows shows one page of bag entries, and
 * the detail text and action labels follow the selected slot. Slot and button clicks set a pending
 * decision that the menu caller collects through UpdateWindow, which clears it after reading.
 * Trashing opens the number selecter and queues a job on the flow that is polled every frame;
 * while that job runs, Update skips page and shortcut handling. InitWindow must run before
 * OpenWindow or Update, since both use the flow and slot array it builds. Bag indexes are always
 * slot + page * slot count.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RogueLive
{
    /// <summary>
    /// Menu window for the bag; selection and page survive closing, so reopening shows the same
    /// place.
    /// </summary>
    public class ItemWindow : MonoBehaviour, IMenuWindow
    {
        [SerializeField]
        private Transform itemList;                 // アイテムスロットの親
        [SerializeField]
        private ScrollRect detailScroll;            // 詳細テキストのスクロール
        [SerializeField]
        private TextMeshProUGUI detailText;         // アイテム詳細テキスト
        [SerializeField]
        private TextMeshProUGUI stockText;          // 所持数テキスト
        [SerializeField]
        private TextMeshProUGUI useText;            // 使用テキスト
        [SerializeField]
        private TextMeshProUGUI liftText;           // 所持テキスト
        [SerializeField]
        private TextMeshProUGUI liftAllText;       // 持ち物整理テキスト
        [SerializeField]
        private TextMeshProUGUI trashText;          // 捨てるテキスト

        /// <summary>
        /// Per-slot cache of UI parts plus the table rows and bag entry currently shown; the three
        /// data fields are null while the slot is empty.
        /// </summary>
        private class Node
        {
            public Image icon { get; set; }        // アイテムのアイコン
            public TextMeshProUGUI name { get; set; }         // アイテム名テキスト
            public TextMeshProUGUI bagNum { get; set; }       // アイテムの所持スロット数テキスト
            public TextMeshProUGUI boxNum { get; set; }       // アイテムの倉庫の所持スロット数テキスト
            public Button button { get; set; }     // ボタン
            public MapObjectTable.Param objParam { get; set; }    // マップアイテム情報
            public ItemTable.Param itemParam { get; set; }       // アイテム情報
            public ItemBag.Node bag { get; set; }          // バッグノード
        }

        /// <summary>
        /// Declaration order is the cycle order used by OnClickSort.
        /// </summary>
        private enum Sort
        {
            Food,           // 食べ物
            Drug,           // 薬
            Tool,           // 道具
            Equip,          // 装備
            Material,       // 素材
        }

        /// <summary>
        /// Holds at most the trash job; while its Update returns true, this window ignores page and
        /// shortcut input.
        /// </summary>
        private Carving.JobFlow flow;       // 処理フロー
        /// <summary>
        /// One entry per child of itemList, so its length is the page size.
        /// </summary>
        private Node[] nodes;               // UI配列
        /// <summary>
        /// Local copy of the page selecter's page, compared each frame to spot page changes.
        /// </summary>
        private int page;                   // ページ
        /// <summary>
        /// Slot index within the page, 0 to nodes.Length - 1, not a bag index.
        /// </summary>
        private int selectedIndex;          // 選択してるインデックス
        /// <summary>
        /// Pending decision; set by click handlers and cleared by UpdateWindow.
        /// </summary>
        private MapObjectController.Decide action;  // 決定したアクション
        /// <summary>
        /// Starts at Food, so the first sort click applies Drug.
        /// </summary>
        private Sort sort;                  // 並べ替え種類

        public void InitWindow()
        {
            flow = new Carving.JobFlow(1);
            // Child order under itemList sets slot order.
            nodes = new Node[itemList.childCount];
            for (int i = 0, size = nodes.Length; i < size; ++i)
            {
                Node node = new Node();
                var tsf = itemList.GetChild(i);
                // Each slot child needs Icon, Name, Bag and Box children; if Find returns null,
                // GetComponent throws.
                node.icon = tsf.Find("Icon").GetComponent<Image>();
                node.name = tsf.Find("Name").GetComponent<TextMeshProUGUI>();
                node.bagNum = tsf.Find("Bag").GetComponent<TextMeshProUGUI>();
                node.boxNum = tsf.Find("Box").GetComponent<TextMeshProUGUI>();
                node.button = tsf.GetComponent<Button>();
                nodes[i] = node;
            }
        }

        private void Update()
        {
            if (flow.Update())
            {
                return;
            }
            // When the page changes, the same slot position stays selected on the new page.
            if (page != CommonObjects.pageSelecter.page)
            {
                page = CommonObjects.pageSelecter.page;
                UpdateList();
                SelectItem(selectedIndex);
            }
            else
            {
                // A non-negative result is the clicked shortcut slot, which is then bound to the
                // selected item.
                int result = CommonObjects.shortcut.ClickShortcut();
                if(result >= 0)
                {
                    // Guards empty slots; with 8 slots, page 1, slot 2 gives bag index 10.
                    int index = selectedIndex + page * nodes.Length;
                    if(index >= CommonObjects.itemBag.Count)
                    {
                        return;
                    }
                    var node = nodes[selectedIndex];
                    var param = new Save.Shortcut()
                    {
                        type = Save.Shortcut.Type.Item,
                        id = node.objParam.id,
                    };
                    // Uses the index SetShortcut returns, not the requested one, for both the save
                    // data and the 1-based number in the message.
                    int shortcutIndex = CommonObjects.shortcut.SetShortcut(result, param);
                    CommonObjects.saveManager.saveData.shortcut[shortcutIndex] = param;

                    CommonObjects.messageWindow.Push(node.objParam.Name + "をショートカット" + (shortcutIndex + 1) + "に設定");
                    return;
                }
                // A long press clears a shortcut; a slot already set to None is ignored without
                // sound or message.
                result = CommonObjects.shortcut.LongPressingShortcut();
                if(result >= 0)
                {
                    if(CommonObjects.saveManager.saveData.shortcut[result].type == Save.Shortcut.Type.None)
                    {
                        return;
                    }
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                    var param = new Save.Shortcut()
                    {
                        type = Save.Shortcut.Type.None,
                    };
                    int shortcutIndex = CommonObjects.shortcut.SetShortcut(result, param);
                    CommonObjects.saveManager.saveData.shortcut[shortcutIndex] = param;

                    CommonObjects.messageWindow.Push("ショートカットを解除");
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the pending decision once, so one click produces only one decision.
        /// </summary>
        public MapObjectController.Decide UpdateWindow()
        {
            var tmp = action;
            action = MapObjectController.Decide.None;
            return tmp;
        }

        public void OpenWindow()
        {
            gameObject.SetActive(true);
            CommonObjects.shortcut.Clear();
            CommonObjects.pageSelecter.gameObject.SetActive(true);
            // Page count is Count / slots rounded up, at least 1; with 8 slots, 17 items gives (17
            // + 7) / 8 = 3 and 0 items gives 1.
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.itemBag.Count + nodes.Length - 1)
                / nodes.Length, 1));
            CommonObjects.pageSelecter.SetPage(page);
            UpdateList();
            SelectItem(selectedIndex);
        }

        public void CloseWindow()
        {
            gameObject.SetActive(false);
        }

        private void UpdateList()
        {
            // 所持数表示
            stockText.SetText(string.Format("<mspace=1.3em>{0,3}/{1,3}</mspace>",
                CommonObjects.itemBag.Count, CommonObjects.itemBag.itemMax));
            // 更新直後にページ数を更新しないと、削除したときにページ数が更新できなくなることへの対処
            int oldPageMax = CommonObjects.pageSelecter.pageMax;
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.itemBag.Count + nodes.Length - 1)
                / nodes.Length, 1));
            // If the max changed, the selecter may have moved the page; with 8 slots, 17 items
            // dropping to 16 cuts the max from 3 to 2, and page is reread from the selecter.
            if (oldPageMax != CommonObjects.pageSelecter.pageMax)
            {
                page = CommonObjects.pageSelecter.page;
            }
            for (int i = 0, size = nodes.Length; i < size; ++i)
            {
                Node node = nodes[i];
                int index = i + page * nodes.Length;
                if (index < CommonObjects.itemBag.Count)
                {
                    node.bag = CommonObjects.itemBag[index];
                    // アイテム情報取得
                    node.objParam = CommonObjects.mapObjectTable[node.bag.state.id];
                    node.itemParam = CommonObjects.itemTable[node.bag.state.id];
                    // Entries flagged Organized show their name in brackets.
                    if (node.bag.state[MapObjectState.Flag.Organized])
                    {
                        node.name.SetText("[" + node.objParam.Name + "]");
                    }
                    else
                    {
                        node.name.SetText(node.objParam.Name);
                    }
                    // 所持数
                    if (node.itemParam.stack == 0)
                    {
                        // A stack of 0 has no limit to show, so the count is followed by "--".
                        node.bagNum.SetText(string.Format("<mspace=1.3em>{0,2}/--</mspace>", node.bag.num));
                    }
                    else
                    {
                        // Otherwise the count is shown as count/stack.
                        node.bagNum.SetText(string.Format("<mspace=1.3em>{0,2}/{1,2}</mspace>", node.bag.num, node.itemParam.stack));
                    }
                    // 倉庫の所持数
                    node.boxNum.SetText(string.Format("<mspace=1.3em>{0,3}</mspace>", CommonObjects.itemBox.CountNum(node.bag.state, node.itemParam)));
                    node.icon.gameObject.SetActive(true);
                    node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.itemParam);
                }
                else
                {
                    // 情報なし
                    node.name.SetText("----");
                    node.bagNum.SetText("<mspace=1.3em>--/--</mspace>");
                    node.boxNum.SetText("<mspace=1.3em>---</mspace>");
                    node.objParam = null;
                    node.itemParam = null;
                    node.bag = null;
                    node.icon.gameObject.SetActive(false);
                }
                // Every slot is re-enabled here; SelectItem then disables the selected one again,
                // so it must follow this call.
                node.button.interactable = true;
            }
        }

        private void SelectItem(int index)
        {
            // Despite its name, this is the bag index.
            int pageIndex = index + page * nodes.Length;
            if (pageIndex < CommonObjects.itemBag.Count)
            {
                Node node = nodes[index];
                // アイテム詳細
                System.Text.StringBuilder builder = new System.Text.StringBuilder(512);
                // The power line appears only for equipment whose stack is 0; power is truncated
                // to an int.
                if (node.itemParam[ItemTable.Flag.Equip])
                {
                    if (node.itemParam.stack == 0)
                    {
                        builder.Append("愛用度:");
                        builder.Append((int)node.bag.state.power);
                        builder.Append("/");
                        builder.Append(ParamTable.PowerMax);
                        builder.Append("\n");
                    }
                }
                builder.Append(Utility.ReplaceTagText(node.objParam.detail));
                // Items without an equipment row get only the detail text.
                var equipParam = CommonObjects.equipTable[node.objParam.id];
                if (equipParam != null)
                {
                    Utility.GetEquipInfo(equipParam, builder);
                }
                detailText.SetText(builder);
                Utility.UpdateScrollText(detailText);
                // 1.0 scrolls the detail text back to the top.
                detailScroll.verticalNormalizedPosition = 1.0f;
                // 各ボタンの操作可能可否
                // 使用
                useText.color = node.itemParam[ItemTable.Flag.Use] ? Color.white : Color.gray;
                // 所持
                liftText.color = liftAllText.color = node.objParam[MapObjectTable.Flag.Lift] ? Color.white : Color.gray;
                // 捨てる
                trashText.color = node.itemParam[ItemTable.Flag.Trash] ? Color.white : Color.gray;

            }
            else
            {
                // 情報なし
                detailText.SetText(string.Empty);
                // An empty slot grays every action label.
                useText.color = Color.gray;
                liftText.color = liftAllText.color = Color.gray;
                trashText.color = Color.gray;
            }
            // 選択アイテムの代わりに押されると動かないようにする
            nodes[selectedIndex].button.interactable = true;
            // The previous slot is re-enabled before the new one is disabled, so when both are the
            // same slot it ends up disabled.
            nodes[index].button.interactable = false;
            selectedIndex = index;
        }

        // アイテムスロットを押したとき
        public void OnClickItem(int index)
        {
            // The old selection is saved first because SelectItem overwrites it.
            int old = selectedIndex;
            SelectItem(index);
            // Picking the already selected slot uses the item; the click sound plays only when use
            // produced no decision.
            if (old == index)
            {
                Use();
                if (action == MapObjectController.Decide.None)
                {
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                }
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            }
        }

        // アイテムを使用
        private void Use()
        {
            // An empty slot leaves the decision at None with no message.
            int pageIndex = selectedIndex + page * nodes.Length;
            if (pageIndex < CommonObjects.itemBag.Count)
            {
                Node node = nodes[selectedIndex];
                // UseItem runs only if CheckUseItem passes, because && stops at the first false.
                if (GameManager.Player.CheckUseItem(node.bag, node.itemParam) && GameManager.Player.UseItem())
                {
                    action = MapObjectController.Decide.UseItem;
                    return;
                }
                CommonObjects.messageWindow.PushPlayer(node.objParam.Name + "を使えなかった");
            }
            action = MapObjectController.Decide.None;
        }

        // 使用ボタンを押したとき
        public void OnClickUse()
        {
            // Unlike a slot click, this button always plays the click sound before trying.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            Use();
        }

        // 所持ボタンを押したとき
        public void OnClickLift(bool liftAll)
        {
            // Reset first so every failure path leaves None.
            action = MapObjectController.Decide.None;
            int pageIndex = selectedIndex + page * nodes.Length;
            if (pageIndex < CommonObjects.itemBag.Count)
            {
                Node node = nodes[selectedIndex];
                // liftAll selects between the single and the all variant of the check; the table's
                // Lift flag must also be set.
                if (node.objParam[MapObjectTable.Flag.Lift] && GameManager.Player.CheckLiftFromBag(node.bag, liftAll)
                    && GameManager.Player.LiftFromBag())
                {
                    action = MapObjectController.Decide.TakeOutBag;
                    return;
                }
                CommonObjects.messageWindow.PushPlayer(GameManager.Player.Name + "はもてなかった");
            }
            // The click sound plays only on failure or an empty slot, never on success.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
        }

        public void OnClickTrash()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int pageIndex = selectedIndex + page * nodes.Length;
            if (pageIndex < CommonObjects.itemBag.Count)
            {
                Node node = nodes[selectedIndex];
                if (node.itemParam[ItemTable.Flag.Trash])
                {
                    // The count requested is capped by the entry's num.
                    CommonObjects.numberSelecter.OpenWindow(node.objParam.Name + "を捨てる個数", 1, 1, node.bag.num);
                    // Clearing first keeps a single trash job; Update then stays blocked until it
                    // ends.
                    flow.Clear();
                    flow.PushBack(new Carving.JobFlow.Job(JobTrash));
                }
                else
                {
                    CommonObjects.messageWindow.PushPlayer(node.objParam.Name + "をすてられなかった");
                }
            }
        }

        // 整理ボタンを押したとき
        public void OnClickSort()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // Moves to the next value and wraps; from Material, (4 + 1) % 5 gives Food.
            sort = (Sort)(((int)sort + 1) % System.Enum.GetValues(typeof(Sort)).Length);
            switch (sort)
            {
                case Sort.Food: CommonObjects.itemBag.Sort(ItemBag.CompareFood); break;
                case Sort.Drug: CommonObjects.itemBag.Sort(ItemBag.CompareDrug); break;
                case Sort.Equip: CommonObjects.itemBag.Sort(ItemBag.CompareEquip); break;
                case Sort.Tool: CommonObjects.itemBag.Sort(ItemBag.CompareTool); break;
                case Sort.Material: CommonObjects.itemBag.Sort(ItemBag.CompareMaterial); break;
            }
            // After reordering, the same slot index may now show a different item.
            UpdateList();
            SelectItem(selectedIndex);
        }

        // 捨てるときの処理
        private bool JobTrash()
        {
            // Polled every frame by the flow until the number selecter returns OK or Cancel.
            switch(CommonObjects.numberSelecter.UpdateWindow())
            {
                case NumberSelecter.Type.OK:
                    Node node = nodes[selectedIndex];
                    // Removes the confirmed number from the entry selected when the job runs.
                    CommonObjects.itemBag.Pop(node.bag, CommonObjects.numberSelecter.number);
                    CommonObjects.messageWindow.PushPlayer(node.objParam.Name + "を" + CommonObjects.numberSelecter.number + "個すてた");
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);

                    // UpdateList recomputes the page count, so removing the last item of the last
                    // page may move the page.
                    UpdateList();
                    SelectItem(selectedIndex);
                    return false;
                case NumberSelecter.Type.Cancel:
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                    return false;
            }
            // Any other result keeps the job queued, waiting for the player.
            return true;
        }
    }
}
