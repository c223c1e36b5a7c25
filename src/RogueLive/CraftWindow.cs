/*
 * Shows the player's known recipes as a paged list of fixed rows, shows the selected recipe's
 * materials, required stats and description, and starts crafting. InitWindow must run first: it
 * wraps each child of recipeList in a Node, and OpenWindow then sets the shared page selector's
 * page count, fills the rows through UpdateList and re-marks the selection through SelectRecipe.
 * Craft caps the count by bag space and materials, opens the shared number selector, and queues
 * JobCraftNum on flow so that it is polled each frame until the selector answers. A successful
 * craft is held in action until the caller collects it once through UpdateWindow. Update also
 * follows the page selector and redraws the rows when its page changes.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RogueLive
{
    /// <summary>
    /// 生産ウィンドウ
    /// </summary>
    public class CraftWindow : MonoBehaviour, IMenuWindow
    {
        /// <summary>
        /// レシピ一覧
        /// </summary>
        [SerializeField]
        Transform recipeList = null;

        /// <summary>
        /// スクロールビュー
        /// </summary>
        [SerializeField]
        ScrollRect detailScroll = null;
        
        /// <summary>
        /// 詳細テキスト
        /// </summary>
        [SerializeField]
        TextMeshProUGUI detailText = null;
        
        /// <summary>
        /// ジョブ
        /// </summary>
        Carving.JobFlow flow = null;

        /// <summary>
        /// レシピ一覧ノード
        /// </summary>
        Node[] nodes = null;

        /// <summary>
        /// ページ番号
        /// </summary>
        int page = 0;

        /// <summary>
        /// 選択中の位置
        /// </summary>
        int selectedIndex = 0;

        /// <summary>
        /// Pending result for the caller. JobCraftNum sets it to Craft, and UpdateWindow resets it
        /// to None after reading it, so each craft is reported once.
        /// </summary>
        MapObjectController.Decide action = MapObjectController.Decide.None;

        /// <summary>
        /// Current sort key. OnClickSort advances it before sorting, so the first click sorts by
        /// Drug, not Food.
        /// </summary>
        Sort sort = Sort.Food;
        /// <summary>
        /// 初期化
        /// </summary>
        public void InitWindow()
        {
            // Update calls flow.Update with no null check, so InitWindow has to run before the
            // window is first enabled.
            flow = new Carving.JobFlow(1);

            // One Node per child row. The row count is also the page size in every index
            // calculation, where list position = row + page * nodes.Length.
            nodes = new Node[recipeList.childCount];
            for (int i = 0, n = nodes.Length; i < n; ++i)
            {
                Node node = new Node();
                Transform t = recipeList.GetChild(i);
                // Each row child needs children named Icon, Name, Bag and Box with these
                // components, plus a Button on itself; if Find returns null, the GetComponent call
                // on it throws.
                node.icon = t.Find("Icon").GetComponent<Image>();
                node.name = t.Find("Name").GetComponent<TextMeshProUGUI>();
                node.bagNum = t.Find("Bag").GetComponent<TextMeshProUGUI>();
                node.boxNum = t.Find("Box").GetComponent<TextMeshProUGUI>();
                node.button = t.GetComponent<Button>();
                nodes[i] = node;
            }
        }

        void Update()
        {
            // Page changes are only picked up when flow.Update returns false.
            if (!flow.Update())
            {
                if (page != CommonObjects.pageSelecter.page)
                {
                    page = CommonObjects.pageSelecter.page;
                    UpdateList();
                    // The same row position is re-selected on the new page. On a shorter last page
                    // it can lie past the end, and SelectRecipe then clears the details.
                    SelectRecipe(selectedIndex);
                }
            }
        }

        /// <summary>
        /// UI更新
        /// </summary>
        /// <returns>アクション内容</returns>
        public MapObjectController.Decide UpdateWindow()
        {
            // Hand out the pending action and clear it, so the next call returns None unless
            // another craft succeeds.
            MapObjectController.Decide result = action;
            action = MapObjectController.Decide.None;
            return result;
        }
        
        /// <summary>
        /// ウィンドウを開く
        /// </summary>
        public void OpenWindow()
        {
            gameObject.SetActive(true);
            CommonObjects.pageSelecter.gameObject.SetActive(true);
            // Page count is the rounded-up quotient of recipes by rows, at least 1. For example,
            // 23 recipes and 10 rows give (23+9)/10 = 3 pages, and 0 recipes give 0, raised to 1.
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.recipeBag.Count + nodes.Length - 1) / nodes.Length, 1));
            // Return to the page this window last showed.
            CommonObjects.pageSelecter.SetPage(page);
            UpdateList();
            SelectRecipe(selectedIndex);
        }

        /// <summary>
        /// ウィンドウを閉じる
        /// </summary>
        public void CloseWindow()
        {
            gameObject.SetActive(false);
        }

        void UpdateList()
        {
            // ページ更新
            int pageMax = CommonObjects.pageSelecter.pageMax;
            // Recomputed because the recipe count can change while the window is open. When the
            // maximum changes, the local page is re-read from the selector so that both agree.
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.recipeBag.Count + nodes.Length - 1) / nodes.Length, 1));
            if (pageMax != CommonObjects.pageSelecter.pageMax)
            {
                page = CommonObjects.pageSelecter.page;
            }
                        
            for (int i = 0, n = nodes.Length; i < n; ++i)
            {
                Node node = nodes[i];
                // List position of this row. For example, row 3 on page 2 with 10 rows is recipe
                // 23.
                int index = i + page * nodes.Length;
                if (index < CommonObjects.recipeBag.Count)
                {
                    int id = CommonObjects.recipeBag[index];
                    node.recipeParam = CommonObjects.recipeTable[id];
                    node.objParam = CommonObjects.mapObjectTable[node.recipeParam.itemID];
                    node.name.SetText(node.objParam.Name);
                    ItemTable.Param param = CommonObjects.itemTable[node.recipeParam.itemID];
                    if (param != null)
                    {
                        // Bag count for the crafted item. Items with no ItemTable entry show 0.
                        node.itemNum = ItemBag.AutoCountNum(new MapObjectState { id = node.recipeParam.itemID }, param);
                    }
                    else
                    {
                        node.itemNum = 0;
                    }
                    // Counts are right-aligned in a monospaced TextMeshPro span; {0,2} pads to two
                    // characters.
                    node.bagNum.SetText(string.Format("<mspace=1.3em>{0,2}</mspace>", node.itemNum));
                    // The Box column always shows 0 here.
                    node.boxNum.SetText(string.Format("<mspace=1.3em>{0,3}</mspace>", 0));
                    node.icon.gameObject.SetActive(true);
                    // The icon comes from the item's ItemTable entry, looked up again by the same
                    // id.
                    node.icon.sprite = CommonObjects.menuWindow.GetIcon(CommonObjects.itemTable[node.recipeParam.itemID]);
                }
                else
                {
                    // Rows past the end show dashes and drop their params. SelectRecipe and Craft
                    // check the list position before reading them.
                    node.name.SetText("----");
                    node.bagNum.SetText("<mspace=1.3em>--</mspace>");
                    node.boxNum.SetText("<mspace=1.3em>---</mspace>");
                    node.recipeParam = null;
                    node.objParam = null;
                    node.itemNum = 0;
                    node.icon.gameObject.SetActive(false);
                }
                // Every row is re-enabled here; SelectRecipe then disables only the selected row,
                // which is how the selection is shown.
                node.button.interactable = true;
            }
        }
        
        /// <summary>
        /// レシピを選択
        /// </summary>
        void SelectRecipe(int index)
        {
            // index is a row on the current page; i is its position in recipeBag.
            int i = index + page * nodes.Length;
            if (i < CommonObjects.recipeBag.Count)
            {
                MapObjectTable.Param objParam = nodes[index].objParam;
                RecipeTable.Param recipeParam = nodes[index].recipeParam;
                
                StringBuilder s = new StringBuilder(512);
                
                // 必要素材
                for (int j = 0; j < RecipeTable.materialMax; ++j)
                {
                    RecipeTable.MaterialItem material = recipeParam.GetMaterial(j);
                    // Recipes use up to materialMax slots, and unused slots are skipped.
                    if (!material.Valid()) continue;
                    MapObjectTable.Param param = CommonObjects.mapObjectTable[material.id];
                    // Count of this material held. The item parameter is passed as null here,
                    // unlike the count in UpdateList.
                    int num = ItemBag.AutoCountNum(new MapObjectState { id = material.id }, null);
                    // Each material line shows the name, the amount the recipe needs, then the
                    // amount held.
                    s.Append(string.Format("<mspace=1.8em>{0,12}</mspace> <mspace=1.3em>{1,2}/{2,2}</mspace>\n", param.Name, material.num, num));
                }

                // 必要パラメータ
                s.Append(string.Format("<mspace=1.8em>  ライフ:</mspace><mspace=1.3em>{0,3}/{1,3}</mspace><mspace=1.8em>   スタミナ:</mspace><mspace=1.3em>{2,3}/{3,3}</mspace>\n",
                    recipeParam.needLife, Mathf.CeilToInt(GameManager.Player.Life), recipeParam.needStamina, Mathf.CeilToInt(GameManager.Player.Stamina)));
                // Each stat is shown as needed/current, with current values rounded up, so a life
                // of 12.2 shows as 13.
                s.Append(string.Format("<mspace=1.8em>スピリット:</mspace><mspace=1.3em>{0,3}/{1,3}</mspace><mspace=1.8em>    生産数:</mspace><mspace=1.3em>{2,3}</mspace>\n",
                    recipeParam.needSpirit, Mathf.CeilToInt(GameManager.Player.Spirit), recipeParam.craftNum));

                // テキスト
                s.Append(Utility.ReplaceTagText(objParam.detail));
                
                // 装備情報
                EquipTable.Param equipParam = CommonObjects.equipTable[objParam.id];
                // Equipment stats are appended only when the item has an EquipTable entry.
                if (equipParam != null)
                {
                    Utility.GetEquipInfo(equipParam, s);
                }

                // テキスト表示
                detailText.SetText(s);
                // The scroll layout is refreshed after the text changes, and the view jumps back
                // to the top, since 1.0 is the top in a ScrollRect.
                Utility.UpdateScrollText(detailText);
                detailScroll.verticalNormalizedPosition = 1.0f;
            }
            else
            {
                // Empty row: the details are cleared, but the row is still marked as selected
                // below.
                detailText.SetText(string.Empty);
            }
            // The old button is re-enabled before the new one is disabled. When index equals
            // selectedIndex, the button therefore ends disabled.
            nodes[selectedIndex].button.interactable = true;
            nodes[index].button.interactable = false;
            selectedIndex = index;
        }

        /// <summary>
        /// レシピを選択
        /// </summary>
        /// <param name="index">位置</param>
        public void OnClickRecipe(int index)
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // Read before SelectRecipe overwrites selectedIndex, so that a second click on the
            // same row can be detected.
            int oldIndex = selectedIndex;
            SelectRecipe(index);
            if (oldIndex == index)  // 2度押し
            {
                Craft();
            }
        }

        /// <summary>
        /// 生産処理
        /// </summary>
        void Craft()
        {
            // 有効性の確認
            int i = selectedIndex + page * nodes.Length;
            // Nothing happens when the selected row is empty.
            if (i < CommonObjects.recipeBag.Count)
            {
                MapObjectTable.Param objParam = nodes[selectedIndex].objParam;
                RecipeTable.Param recipeParam = nodes[selectedIndex].recipeParam;
                ItemTable.Param itemParam = CommonObjects.itemTable[objParam.id];
                int num = recipeParam.craftNum; // 生産数
                // For items that go into the bag, the limit starts at how many fit (AutoPutInNum);
                // otherwise it starts at craftNum.
                if (itemParam != null && objParam[MapObjectTable.Flag.PutIn])
                {
                    num = ItemBag.AutoPutInNum(new MapObjectState { id = objParam.id }, itemParam);
                    if (num <= 0)
                    {
                        CommonObjects.messageWindow.PushPlayer("かばんがぱんぱんだ");
                        return;
                    }
                }
                for (int j = 0; j < RecipeTable.materialMax; ++j)
                {
                    RecipeTable.MaterialItem material = recipeParam.GetMaterial(j);
                    if (!material.Valid()) continue;
                    int n = ItemBag.AutoCountNum(new MapObjectState { id = material.id }, null);
                    // Each batch of craftNum items uses material.num of this material, with whole
                    // batches only. For example, craftNum 2, material.num 3 and 10 held give 10/3
                    // = 3 batches, so 6; the smallest result over all materials wins.
                    num = Mathf.Min(num, n / material.num * recipeParam.craftNum);
                }
                // Zero here means at least one material cannot cover a single batch.
                if (num <= 0)
                {
                    CommonObjects.messageWindow.PushPlayer("材料がたりない");
                    return;
                }

                // 生産数入力
                CommonObjects.numberSelecter.OpenWindow(objParam.Name + "の生産個数", recipeParam.craftNum, 1, num);
                // Any queued job is dropped before JobCraftNum is queued, so Update polls only the
                // count dialog.
                flow.Clear();
                flow.PushBack(new Carving.JobFlow.Job(JobCraftNum));
            }
        }

        /// <summary>
        /// レシピ生産
        /// </summary>
        public void OnClickCraft()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            Craft();
        }

        /// <summary>
        /// レシピ生産個数決定
        /// </summary>
        bool JobCraftNum()
        {
            // Returns true to keep the job alive while the selector is still open, and false once
            // it answers OK or Cancel.
            switch (CommonObjects.numberSelecter.UpdateWindow())
            {
            case NumberSelecter.Type.OK:
                {
                    // 生産
                    RecipeTable.Param recipeParam = nodes[selectedIndex].recipeParam;
                    // Craft runs only if CheckCraft accepts the chosen number. Failure in either
                    // plays the miss sound and shows a message.
                    if (GameManager.Player.CheckCraft(recipeParam, CommonObjects.numberSelecter.number) && GameManager.Player.Craft())
                    {
                        action = MapObjectController.Decide.Craft;
                    }
                    else
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                        MapObjectTable.Param objParam = nodes[selectedIndex].objParam;
                        CommonObjects.messageWindow.PushPlayer(objParam.Name + "をつくれなかった");
                    }
                }
                // The job ends after OK, whether or not the craft succeeded.
                return false;
            case NumberSelecter.Type.Cancel:
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// ソートボタン
        /// </summary>
        public void OnClickSort()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // Steps to the next Sort value and wraps from Material back to Food, using the enum's
            // five members.
            sort = (Sort)(((int)sort + 1) % Enum.GetValues(typeof(Sort)).Length);
            switch (sort)
            {
            case Sort.Food: CommonObjects.recipeBag.Sort(RecipeBag.CompareFood); break;
            case Sort.Drug: CommonObjects.recipeBag.Sort(RecipeBag.CompareDrug); break;
            case Sort.Equip: CommonObjects.recipeBag.Sort(RecipeBag.CompareEquip); break;
            case Sort.Tool: CommonObjects.recipeBag.Sort(RecipeBag.CompareTool); break;
            case Sort.Material: CommonObjects.recipeBag.Sort(RecipeBag.CompareMaterial); break;
            }
            // The rows are refilled in the new order, and the same row position is re-selected,
            // which may now hold a different recipe.
            UpdateList();
            SelectRecipe(selectedIndex);
        }

        /// <summary>
        /// ソートタイプ
        /// </summary>
        enum Sort
        {
            /// <summary> 食材 </summary>
            Food,
            /// <summary> 薬品 </summary>
            Drug,
            /// <summary> 道具類 </summary>
            Tool,
            /// <summary> 装備 </summary>
            Equip,
            /// <summary> 素材 </summary>
            Material,
        }

        /// <summary>
        /// レシピノード
        /// </summary>
        class Node
        {
            /// <summary> アイコン </summary>
            public Image icon { get; set; }
            /// <summary> アイテム名 </summary>
            public TextMeshProUGUI name { get; set; }
            /// <summary> 所持アイテム数 </summary>
            public TextMeshProUGUI bagNum { get; set; }
            /// <summary> 倉庫アイテム数 </summary>
            public TextMeshProUGUI boxNum { get; set; }
            /// <summary> ボタン </summary>
            public Button button { get; set; }
            /// <summary> レシピパラメータ </summary>
            public RecipeTable.Param recipeParam { get; set; }
            /// <summary> オブジェクトパラメータ </summary>
            public MapObjectTable.Param objParam { get; set; }
            /// <summary> アイテム総数 </summary>
            public int itemNum { get; set; }
        }
    }
}
