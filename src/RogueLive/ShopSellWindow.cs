/*
 * Lists the sellable items of either the bag or the box in pages of fixed-size UI rows, shows
 * details for the selected row, and sells a chosen count through the shared number selecter.
 * InitWindow must run first. OpenWindow(Type) then picks the source ItemBag, builds and sorts the
 * filtered list, sets the page count and draws the rows. Clicking the already selected row, or the
 * sell button, opens the number selecter and queues JobSell on the flow. After a sale the list is
 * rebuilt, sorted and redrawn. The chosen sort order is kept in save data.
 */
namespace RogueLive
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// かばん、箱の売却ウィンドウ
    /// </summary>
    public class ShopSellWindow : MonoBehaviour, IMenuWindow
    {
        /// <summary>
        /// かばん or 箱
        /// </summary>
        public enum Type
        {
            Bag,
            Box
        }

        /// <summary>
        /// ソートの種類
        /// </summary>
        enum Sort
        {
            Food,
            Drug,
            Tool,
            Equip,
            Material
        }

        /// <summary>
        /// ノードのオブジェクト
        /// </summary>
        class Node
        {
            public Image icon { get; set; }
            public TextMeshProUGUI name { get; set; }
            public TextMeshProUGUI price { get; set; }
            public Button button { get; set; }
            public MapObjectTable.Param objParam { get; set; }
            public ItemTable.Param itemParam { get; set; }
            public ItemBag.Node bag { get; set; }
        }

        /// <summary>
        /// itemListのTransform
        /// </summary>
        [SerializeField]
        Transform itemList = default;
        /// <summary>
        /// 詳細のスクロール
        /// </summary>
        [SerializeField]
        ScrollRect detailScroll = default;
        /// <summary>
        /// 詳細のテキスト
        /// </summary>
        [SerializeField]
        TextMeshProUGUI detailText = default;
        /// <summary>
        /// 所持金のテキスト
        /// </summary>
        [SerializeField]
        TextMeshProUGUI moneyText = default;
        /// <summary>
        /// ボタンのテキスト
        /// </summary>
        [SerializeField]
        TextMeshProUGUI buttonText = default;
        /// <summary>
        /// タイトルのテキスト
        /// </summary>
        [SerializeField]
        TextMeshProUGUI headText = default;
        /// <summary>
        /// フロー
        /// </summary>
        Carving.JobFlow flow;
        /// <summary>
        /// アイテムリストのノード
        /// </summary>
        Node[] nodes;
        /// <summary>
        /// 現在のページ
        /// </summary>
        int page;
        /// <summary>
        /// 選択中のノードインデックス
        /// </summary>
        int selectedIndex;
        /// <summary>
        /// アイテムリスト
        /// </summary>
        List<ItemBag.Node> items;
        /// <summary>
        /// かばんか箱か
        /// </summary>
        ItemBag bagList;

        /// <summary>
        /// ウィンドウを初期化する
        /// </summary>
        public void InitWindow()
        {
            // Repeated calls return here because flow is only created below. Update reads flow on
            // every frame, so InitWindow must run before the component becomes active.
            if (flow != null)
            {
                return;
            }
            flow = new Carving.JobFlow(1);
            // There is one Node per child of itemList, so the child count is the page size. Each
            // child must have Icon, Name and Price children and a Button component.
            nodes = new Node[itemList.childCount];
            for (int i = 0, n = nodes.Length; i < n; i++)
            {
                Node node = new Node();
                Transform trans = itemList.GetChild(i);
                node.icon = trans.Find("Icon").GetComponent<Image>();
                node.name = trans.Find("Name").GetComponent<TextMeshProUGUI>();
                node.price = trans.Find("Price").GetComponent<TextMeshProUGUI>();
                node.button = trans.GetComponent<Button>();
                nodes[i] = node;
            }
            // The capacity is the larger of the bag and box counts at init time, so at those
            // counts CreateList fits either source without growing the list.
            items = new List<ItemBag.Node>(Mathf.Max(CommonObjects.itemBag.Count, CommonObjects.itemBox.Count));
        }

        /// <summary>
        /// 更新
        /// </summary>
        void Update()
        {
            // Page changes from the shared selecter are applied only on frames when flow.Update()
            // returns false. selectedIndex is a row position, so the same row slot stays selected
            // on the new page.
            if (!flow.Update() && page != CommonObjects.pageSelecter.page)
            {
                page = CommonObjects.pageSelecter.page;
                UpdateList();
                SelectItem(selectedIndex);
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <returns>アクション</returns>
        public MapObjectController.Decide UpdateWindow()
        {
            // This always returns None, because selling runs through button callbacks and the flow
            // job rather than this polling.
            return MapObjectController.Decide.None;
        }

        /// <summary>
        /// ウィンドウを開く
        /// </summary>
        public void OpenWindow()
        {
        }

        /// <summary>
        /// ウィドウを開く
        /// </summary>
        /// <param name="type">かばんか</param>
        public void OpenWindow(Type type)
        {
            // Any value other than Bag, including Box, falls through to the box.
            switch (type)
            {
                case Type.Bag:
                    bagList = CommonObjects.itemBag;
                    buttonText.SetText("かばんから売る");
                    headText.SetText("かばん売却");
                    break;
                case Type.Box:
                default:
                    bagList = CommonObjects.itemBox;
                    buttonText.SetText("箱から売る");
                    headText.SetText("箱売却");
                    break;
            }
            // The list must be built and sorted before the page count below is computed from
            // items.Count.
            CreateList();
            SortItems();
            gameObject.SetActive(true);
            CommonObjects.pageSelecter.gameObject.SetActive(true);
            // This is ceiling division with a floor of one page. For example, 23 items with 10
            // rows gives (23+9)/10 = 3 pages, and 0 items gives 0, which is raised to 1.
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((items.Count + nodes.Length - 1) / nodes.Length, 1));
            // page and selectedIndex keep their values from the previous opening and are applied
            // again here.
            CommonObjects.pageSelecter.SetPage(page);
            UpdateList();
            SelectItem(selectedIndex);
        }

        /// <summary>
        /// リストを作る
        /// </summary>
        void CreateList()
        {
            // The list is rebuilt from scratch. Only entries whose item table row has the Sell
            // flag are added, so positions in items can differ from positions in bagList.
            items.Clear();
            for (int i = 0, n = bagList.Count; i < n; i++)
            {
                ItemBag.Node node = bagList[i];
                ItemTable.Param param = CommonObjects.itemTable[node.state.id];
                if (param[ItemTable.Flag.Sell])
                {
                    items.Add(node);
                }
            }
        }

        /// <summary>
        /// ウィンドウを閉じる
        /// </summary>
        public void CloseWindow()
        {
            // CloseWindow drops the list and the bag reference. page and selectedIndex are kept
            // for the next opening.
            items.Clear();
            bagList = null;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// リスト更新
        /// </summary>
        void UpdateList()
        {
            // The money is right-aligned in 9 characters inside a monospace tag, followed by the
            // CB unit.
            moneyText.SetText(string.Format("<mspace=1.3em>{0,9}</mspace>CB", CommonObjects.saveManager.saveData.player.Money));
            // ページ数の更新
            int oldPageMax = CommonObjects.pageSelecter.pageMax;
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((items.Count + nodes.Length - 1) / nodes.Length, 1));
            // ページ数が変わっていたら常に最初のページを選択するように
            if (oldPageMax != CommonObjects.pageSelecter.pageMax)
            {
                // The page is read back from the selecter after SetPageMax, so the local page
                // agrees with whatever page the selecter now holds.
                page = CommonObjects.pageSelecter.page;
            }
            for (int i = 0, n = nodes.Length; i < n; i++)
            {
                Node node = nodes[i];
                // Row i on page p shows item i + p × rows. For example, with 10 rows, row 3 on
                // page 2 shows item 23.
                int index = i + page * nodes.Length;
                if (index < items.Count)
                {
                    node.bag = items[index];
                    node.objParam = CommonObjects.mapObjectTable[node.bag.state.id];
                    node.itemParam = CommonObjects.itemTable[node.bag.state.id];
                    node.name.SetText(node.objParam.Name);
                    node.price.SetText(string.Format("<mspace=1.3em>{0,9}</mspace>", node.itemParam.sellPrice));
                    node.icon.gameObject.SetActive(true);
                    node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.itemParam);
                }
                else
                {
                    // Rows past the end of items are blanked and their references set to null.
                    // SelectItem and Sell therefore check the item index before using node data.
                    node.name.SetText("----");
                    node.price.SetText("<mspace=1.3em>----</mspace>");
                    node.objParam = null;
                    node.itemParam = null;
                    node.bag = null;
                    node.icon.gameObject.SetActive(false);
                }
                // Every button is re-enabled here. SelectItem then disables only the selected
                // row's button to mark the selection.
                node.button.interactable = true;
            }
        }

        /// <summary>
        /// アイテムを選択
        /// </summary>
        /// <param name="index">番号</param>
        void SelectItem(int index)
        {
            // This uses the same index mapping as UpdateList. An empty row clears the detail text
            // but still becomes the selection.
            int itemIndex = index + page * nodes.Length;
            if (itemIndex < items.Count)
            {
                Node node = nodes[index];
                StringBuilder sb = new StringBuilder(512);
                // The header shows how many of this item state are held in the bag and in the box.
                // A stack of 0 shows "--" after the bag count; otherwise the stack size is padded
                // to 2 characters.
                sb.Append(string.Format("かばん:<mspace=1.3em>{0,2}/{1}</mspace> 箱:<mspace=1.3em>{2,3}</mspace>\n", CommonObjects.itemBag.CountNum(node.bag.state, node.itemParam), node.itemParam.stack == 0 ? "--" : string.Format("{0,2}", node.itemParam.stack), CommonObjects.itemBox.CountNum(node.bag.state, node.itemParam)));
                // Equipment with stack 0 also shows power over ParamTable.PowerMax. Casting power
                // to int drops its fraction.
                if (node.itemParam[ItemTable.Flag.Equip] && node.itemParam.stack == 0)
                {
                    sb.Append("愛用度:");
                    sb.Append((int)node.bag.state.power);
                    sb.Append("/");
                    sb.Append(ParamTable.PowerMax);
                    sb.Append("\n");
                }
                sb.Append(Utility.ReplaceTagText(node.objParam.detail));
                // The equipTable lookup by the object id can return null; equipment stats are
                // appended only when a row is found.
                EquipTable.Param equipParam = CommonObjects.equipTable[node.objParam.id];
                if (equipParam != null)
                {
                    Utility.GetEquipInfo(equipParam, sb);
                }
                detailText.SetText(sb);
                Utility.UpdateScrollText(detailText);
                // Each selection scrolls the detail text back to the top.
                detailScroll.verticalNormalizedPosition = 1.0f;
            }
            else
            {
                detailText.SetText(string.Empty);
            }
            // The previous button is re-enabled before the new one is disabled. When index equals
            // selectedIndex, the button still ends up disabled.
            nodes[selectedIndex].button.interactable = true;
            nodes[index].button.interactable = false;
            selectedIndex = index;
        }

        /// <summary>
        /// アイテム欄を選んだときの動作
        /// </summary>
        /// <param name="index">番号</param>
        public void OnClickItem(int index)
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // The old index is saved before SelectItem overwrites it. A second click on the row
            // that is already selected starts a sale.
            int oldIndex = selectedIndex;
            SelectItem(index);
            if (oldIndex == index)
            {
                Sell();
            }
        }

        /// <summary>
        /// 売る
        /// </summary>
        void Sell()
        {
            // This guard skips blank rows past the end of items.
            int itemIndex = selectedIndex + page * nodes.Length;
            if (itemIndex < items.Count)
            {
                Node node = nodes[selectedIndex];
                // The selecter is opened with 1, 1 and the held count node.bag.num. The title
                // shows current money plus the price of a single item.
                CommonObjects.numberSelecter.OpenWindow(node.objParam.Name + "を売る個数\n<mspace=1.3em>" + CommonObjects.saveManager.saveData.player.Money + "+" + node.itemParam.sellPrice + "</mspace>CB", 1, 1, node.bag.num);
                // Clearing the flow first ensures only one JobSell is queued, even if selling is
                // requested again.
                flow.Clear();
                flow.PushBack(JobSell);
            }
        }

        /// <summary>
        /// 売る
        /// </summary>
        public void OnClickSell()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            Sell();
        }

        /// <summary>
        /// 売る
        /// </summary>
        /// <returns>継続するか</returns>
        bool JobSell()
        {
            // The flow polls this job. It returns true to keep running and false to finish, and it
            // reads nodes[selectedIndex] on each poll.
            Node node = nodes[selectedIndex];
            switch (CommonObjects.numberSelecter.UpdateWindow())
            {
                case NumberSelecter.Type.OK:
                    // Items with stack 0 are popped one unit at a time by their state. Stackable
                    // items are popped in a single call by count from the bag node.
                    if (node.itemParam.stack == 0)
                    {
                        for (int i = 0, n = CommonObjects.numberSelecter.number; i < n; i++)
                        {
                            bagList.Pop(node.bag.state, 1);
                        }
                    }
                    else
                    {
                        bagList.Pop(node.bag, CommonObjects.numberSelecter.number);
                    }
                    // Money gained is number × sellPrice; for example, selling 3 items at 40 adds
                    // 120. The same totals are added to the sell records.
                    CommonObjects.saveManager.saveData.player.Money += CommonObjects.numberSelecter.number * node.itemParam.sellPrice;
                    CommonObjects.Records.SellNum += CommonObjects.numberSelecter.number;
                    CommonObjects.Records.SellMoney += CommonObjects.numberSelecter.number * node.itemParam.sellPrice;
                    CommonObjects.messageWindow.PushPlayer(node.objParam.Name + "を" + CommonObjects.numberSelecter.number + "個売った");
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
                    // Bag contents have changed, so the filtered list is rebuilt, sorted, redrawn
                    // and the row reselected before the job ends.
                    CreateList();
                    SortItems();
                    UpdateList();
                    SelectItem(selectedIndex);
                    return false;
                case NumberSelecter.Type.ChangeNumber:
                    // The title now shows the total for the chosen number; for example, 3 × 40
                    // shows "+120". The break leads to return true, so the job keeps running.
                    CommonObjects.numberSelecter.SetTitleText(node.objParam.Name + "を売る個数\n<mspace=1.3em>" + CommonObjects.saveManager.saveData.player.Money + "+" + CommonObjects.numberSelecter.number * node.itemParam.sellPrice + "</mspace>CB");
                    break;
                case NumberSelecter.Type.Cancel:
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                    return false;
            }
            // Any other selecter result keeps the job running.
            return true;
        }

        /// <summary>
        /// ソートをクリックしたときの動作
        /// </summary>
        public void OnClickSort()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // The stored sort cycles through the five Sort values in declaration order, Food,
            // Drug, Tool, Equip, Material, and wraps from 4 back to 0.
            CommonObjects.saveManager.saveData.sellItemSort = (CommonObjects.saveManager.saveData.sellItemSort + 1) % typeof(Sort).GetEnumValues().Length;
            SortItems();
            UpdateList();
            SelectItem(selectedIndex);
        }

        /// <summary>
        /// ソートする
        /// </summary>
        void SortItems()
        {
            // A stored value outside the five Sort values matches no case and leaves items in
            // their current order.
            switch ((Sort)CommonObjects.saveManager.saveData.sellItemSort)
            {
                case Sort.Food:
                    items.Sort(ItemBag.CompareFood);
                    break;
                case Sort.Drug:
                    items.Sort(ItemBag.CompareDrug);
                    break;
                case Sort.Equip:
                    items.Sort(ItemBag.CompareEquip);
                    break;
                case Sort.Tool:
                    items.Sort(ItemBag.CompareTool);
                    break;
                case Sort.Material:
                    items.Sort(ItemBag.CompareMaterial);
                    break;
            }
        }
    }
}
