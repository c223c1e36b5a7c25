/*
 * Shows the bag and the storage box side by side as one paged list and moves items between them.
 * CreateList merges bag and box nodes into BagAndBox entries: stackable items of the same id share
 * an entry, and non-stacking items each get their own. SortItems orders the entries, UpdateList
 * fills the visible rows for the current page, and SelectItem fills the detail pane; every change
 * to the items runs these steps again in that order. Counts from the put-in and take-out buttons
 * are asked through the shared number picker, which a JobFlow job polls until OK or Cancel.
 * Replenish refills the bag from the box using a configured id list.
 */
using Carving;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RogueLive
{
    public class BoxWindow : MonoBehaviour, IMenuWindow
    {
        [SerializeField]
        private Transform itemList = default;
        [SerializeField]
        private ScrollRect detailScroll = default;
        [SerializeField]
        private TextMeshProUGUI detailText = default;

        /// <summary>
        /// Holds the pending number-picker job; while flow.Update reports work, Update leaves page
        /// changes alone so the list does not shift under an open picker.
        /// </summary>
        private JobFlow flow;
        private Node[] nodes;
        /// <summary>
        /// Zero-based page, copied from the shared page selector; rows map to items as row + page *
        /// nodes.Length.
        /// </summary>
        private int page = 0;
        /// <summary>
        /// Row index within the current page, not an index into items; the matching entry is
        /// items[selectedIndex + page * nodes.Length].
        /// </summary>
        private int selectedIndex = 0;
        private MapObjectController.Decide action;
        /// <summary>
        /// Merged bag/box entries built by CreateList, then sorted; emptied again on close.
        /// </summary>
        private List<BagAndBox> items;

        public void InitWindow()
        {
            flow = new JobFlow(1);
            items = new List<BagAndBox>();
            // One Node per child row of itemList; each child needs Icon, Name, Bag and Box
            // children plus a Button, otherwise Find returns null and the GetComponent call
            // throws.
            nodes = new Node[itemList.childCount];
            for (int i = 0, imax = nodes.Length; i < imax; ++i)
            {
                Node node = new Node();
                Transform child = itemList.GetChild(i);
                node.icon = child.Find("Icon").GetComponent<Image>();
                node.name = child.Find("Name").GetComponent<TextMeshProUGUI>();
                node.bagNum = child.Find("Bag").GetComponent<TextMeshProUGUI>();
                node.boxNum = child.Find("Box").GetComponent<TextMeshProUGUI>();
                node.button = child.GetComponent<Button>();
                nodes[i] = node;
            }
        }

        private void Update()
        {
            // The selector's page is only read when no job is running, and each change redraws the
            // rows and reselects the same row slot on the new page.
            if (!flow.Update())
            {
                if (page != CommonObjects.pageSelecter.page)
                {
                    page = CommonObjects.pageSelecter.page;
                    UpdateList();
                    SelectItem(selectedIndex);
                }
            }
        }

        public MapObjectController.Decide UpdateWindow()
        {
            // Hands out the stored decision once and resets it to None, so the caller sees each
            // decision on a single poll.
            MapObjectController.Decide action = this.action;
            this.action = MapObjectController.Decide.None;
            return action;
        }

        public void OpenWindow()
        {
            // The list is rebuilt on every open because the bag may have changed while the window
            // was hidden; page and selectedIndex survive from the last visit.
            CreateList();
            SortItems();
            gameObject.SetActive(true);
            CommonObjects.pageSelecter.gameObject.SetActive(true);
            // Page count is a ceiling division kept at least 1: with 10 rows, 25 entries give (25
            // + 9) / 10 = 3 pages, and 0 entries give 0, raised to 1.
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((items.Count + nodes.Length - 1) / nodes.Length, 1));
            CommonObjects.pageSelecter.SetPage(page);
            UpdateList();
            SelectItem(selectedIndex);
        }

        private void CreateList()
        {
            items.Clear();
            // Every bag node becomes its own entry first, so that stackable box nodes below can
            // join an entry that already holds the bag side.
            for (int i = 0, imax = CommonObjects.itemBag.Count; i < imax; ++i)
            {
                items.Add(new BagAndBox
                {
                    bag = CommonObjects.itemBag[i],
                });
            }
            for (int i = 0, imax = CommonObjects.itemBox.Count; i < imax; ++i)
            {
                var node = CommonObjects.itemBox[i];
                var itemParam = CommonObjects.itemTable[node.state.id];
                // A stack size of 0 marks a non-stacking item, so each such box node stays a
                // separate entry instead of merging by id.
                if (itemParam.stack == 0)
                {
                    items.Add(new BagAndBox
                    {
                        box = node,
                    });
                }
                else
                {
                    // The predicate skips entries without a bag node, so a stackable box node
                    // joins the first bag entry with the same id, or else starts a box-only entry.
                    var bagAndBox = items.Find(x => x.bag != null ? x.bag.state.id == node.state.id : false);
                    if (bagAndBox != null)
                    {
                        bagAndBox.box = node;
                    }
                    else
                    {
                        items.Add(new BagAndBox
                        {
                            box = node,
                        });
                    }
                }
            }
        }

        public void CloseWindow()
        {
            // Only the entries are dropped; page and selectedIndex are kept, so reopening returns
            // to the same page and row.
            items.Clear();
            gameObject.SetActive(false);
        }

        private void UpdateList()
        {
            // The old maximum is read before SetPageMax so a change in page count can be spotted,
            // for example after the last entry of the final page moves out.
            int pageMax = CommonObjects.pageSelecter.pageMax;
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((items.Count + nodes.Length - 1) / nodes.Length, 1));
            if (pageMax != CommonObjects.pageSelecter.pageMax)
            {
                // When the page count changed, the local page is re-read from the selector so rows
                // are drawn for whatever page it now reports.
                page = CommonObjects.pageSelecter.page;
            }
            for (int i = 0, imax = nodes.Length; i < imax; ++i)
            {
                Node node = nodes[i];
                int num = i + page * nodes.Length;
                if (num < items.Count)
                {
                    node.item = items[num];
                    // The bag node is preferred, so the shown name and icon come from the bag side
                    // whenever both sides exist.
                    var state = node.item.bag ?? node.item.box;
                    node.mapObjectParam = CommonObjects.mapObjectTable[state.state.id];
                    node.itemParam = CommonObjects.itemTable[state.state.id];
                    node.name.SetText(node.mapObjectParam.Name);
                    // Bag column is count over stack size, with "--" when the stack size is 0;
                    // mspace makes the digits fixed width and ",2" pads them, so bag 3 with stack
                    // 9 shows " 3/ 9".
                    if (node.item.bag == null)
                    {
                        if (node.itemParam.stack == 0)
                        {
                            node.bagNum.SetText("<mspace=1.3em> 0/--</mspace>");
                        }
                        else
                        {
                            node.bagNum.SetText($"<mspace=1.3em> 0/{node.itemParam.stack,2}</mspace>");
                        }
                    }
                    else
                    {
                        if (node.itemParam.stack == 0)
                        {
                            node.bagNum.SetText($"<mspace=1.3em>{node.item.bag.num,2}/--</mspace>");
                        }
                        else
                        {
                            node.bagNum.SetText($"<mspace=1.3em>{node.item.bag.num,2}/{node.itemParam.stack,2}</mspace>");
                        }
                    }
                    // Box column is a count padded to width 3, or 0 when the entry has no box
                    // node.
                    if (node.item.box != null)
                    {
                        node.boxNum.SetText($"<mspace=1.3em>{node.item.box.num,3}</mspace>");
                    }
                    else
                    {
                        node.boxNum.SetText("<mspace=1.3em>  0</mspace>");
                    }
                    node.icon.gameObject.SetActive(true);
                    node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.itemParam);
                }
                else
                {
                    // Rows past the last entry are blanked and their data nulled; callers check
                    // the item index against items.Count before touching row data.
                    node.name.SetText("----");
                    node.bagNum.SetText("<mspace=1.3em>--/--</mspace>");
                    node.boxNum.SetText("<mspace=1.3em>---</mspace>");
                    node.mapObjectParam = null;
                    node.itemParam = null;
                    node.item = null;
                    node.icon.gameObject.SetActive(false);
                }
                // All rows are made clickable here; SelectItem then disables the chosen row's
                // button to mark it as selected.
                node.button.interactable = true;
            }
        }

        private void SelectItem(int index)
        {
            // Relies on UpdateList having already filled nodes for the current page, because the
            // detail is read from the row's cached params, not from items.
            int num = index + page * nodes.Length;
            if (num < items.Count)
            {
                var node = nodes[index];
                MapObjectTable.Param mapObjectParam = node.mapObjectParam;
                // Only non-stacking equipment shows the power line, once for the bag copy and once
                // for the box copy when an entry holds both.
                var equip = node.itemParam[ItemTable.Flag.Equip] && node.itemParam.stack == 0;
                StringBuilder detail = new StringBuilder(512);
                if (equip && node.item.bag != null)
                {
                    detail.Append("愛用度:");
                    detail.Append((int)node.item.bag.state.power);
                    detail.Append("/");
                    detail.Append(ParamTable.PowerMax);
                    detail.Append("\n");
                }
                if (equip && node.item.box != null)
                {
                    detail.Append("愛用度:");
                    detail.Append((int)node.item.box.state.power);
                    detail.Append("/");
                    detail.Append(ParamTable.PowerMax);
                    detail.Append("\n");
                }
                detail.Append(Utility.ReplaceTagText(mapObjectParam.detail));
                // Equipment stats are added only when equipTable has an entry for this id; for
                // other items the lookup is expected to give null.
                var equipParam = CommonObjects.equipTable[mapObjectParam.id];
                if (equipParam != null)
                {
                    Utility.GetEquipInfo(equipParam, detail);
                }
                detailText.SetText(detail);
                Utility.UpdateScrollText(detailText);
                // Resets the detail scroll to the top so a long text from the previous item does
                // not leave the new one scrolled down.
                detailScroll.verticalNormalizedPosition = 1f;
            }
            else
            {
                detailText.SetText(string.Empty);
            }
            // The previous row is re-enabled before the new one is disabled, so clicking the row
            // that is already selected leaves it disabled.
            nodes[selectedIndex].button.interactable = true;
            nodes[index].button.interactable = false;
            selectedIndex = index;
        }

        private void AutoInAndOut()
        {
            int num = selectedIndex + page * nodes.Length;
            if (num < items.Count)
            {
                var node = nodes[selectedIndex];
                // Putting into the box comes first: a double-click moves bag items to the box
                // while the box has room, and takes items out only otherwise.
                if (node.item.bag != null && node.item.bag.num > 0)
                {
                    if (node.item.box == null || node.item.box.num < ParamTable.ItemBoxStackMax)
                    {
                        int bagNum = node.item.bag.num;
                        // Free box space is the whole box cap for a new box entry, or the cap
                        // minus the current count: with a cap of 99, a box holding 97 and a bag of
                        // 5 puts in min(5, 2) = 2.
                        int boxNum = node.item.box == null ? ParamTable.ItemBoxStackMax : ParamTable.ItemBoxStackMax - node.item.box.num;
                        int putIn = Mathf.Min(bagNum, boxNum);
                        if (putIn > 0)
                        {
                            PutIn(putIn);
                        }
                        // Returns after the put-in branch, so one double-click never both puts
                        // items in and takes items out.
                        return;
                    }
                }
                if (node.item.box != null && node.item.box.num > 0)
                {
                    int boxNum = node.item.box.num;
                    // Bag room is the stack size (1 for non-stacking items) when the bag has none,
                    // or stack minus the bag count: stack 9 with bag 4 leaves 5, so a box of 3
                    // takes out 3; a non-stacking item already in the bag gives a negative room
                    // and nothing moves.
                    int bagNum = node.item.bag == null ? (node.itemParam.stack == 0 ? 1 : node.itemParam.stack) : node.itemParam.stack - node.item.bag.num;
                    int takeOut = Mathf.Min(boxNum, bagNum);
                    if (takeOut > 0)
                    {
                        TakOut(takeOut);
                    }
                }
            }
        }

        public void OnClickItem(int index)
        {
            // The old selection is captured before SelectItem overwrites it, to tell a second
            // click on the same row from a click on a new row.
            int selectedIndex = this.selectedIndex;
            SelectItem(index);
            if (selectedIndex == index)
            {
                // A second click on the selected row moves items automatically; PutIn and TakOut
                // play their own sounds, and nothing plays when no move is possible.
                AutoInAndOut();
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            }
        }

        public void OnClickPutIn()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int num = selectedIndex + page * nodes.Length;
            if (num < items.Count)
            {
                var node = nodes[selectedIndex];
                if (node.item.bag != null)
                {
                    int bagNum = node.item.bag.num;
                    // Same box-space rule as the auto move; a full box gives 0, so the box-full
                    // message is shown instead of the picker.
                    int boxNum = node.item.box == null ? ParamTable.ItemBoxStackMax : ParamTable.ItemBoxStackMax - node.item.box.num;
                    int maxNum = Mathf.Min(bagNum, boxNum);
                    if (maxNum > 0)
                    {
                        CommonObjects.numberSelecter.OpenWindow(node.mapObjectParam.Name + "を入れる個数", 1, 1, maxNum);
                        // The picker is opened first, then JobPutIn replaces any queued job and
                        // polls the picker's result on each frame.
                        flow.Clear();
                        flow.PushBack(JobPutIn);
                    }
                    else
                    {
                        CommonObjects.messageWindow.PushPlayer("箱がぱんぱんだ");
                    }
                }
            }
        }

        private void PutIn(int num)
        {
            var node = nodes[selectedIndex];
            // The box push is tried before the bag pop, so when the box refuses (null) the bag is
            // left untouched and nothing is lost.
            var boxNode = CommonObjects.itemBox.Push(node.item.bag.state, num, node.itemParam);
            if (boxNode == null)
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                CommonObjects.messageWindow.PushPlayer("箱がぱんぱんだ");
                return;
            }
            var bagNode = CommonObjects.itemBag.Pop(node.item.bag, num);
            CommonObjects.messageWindow.PushPlayer(node.mapObjectParam.Name + "を" + num + "個入れた");
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);
            // The entry is pointed at the nodes the bag and box now return, so the visible list
            // stays valid without rebuilding or re-sorting items.
            node.item.bag = bagNode;
            node.item.box = boxNode;
            UpdateList();
            SelectItem(selectedIndex);
        }

        private bool JobPutIn()
        {
            // Returns true to keep the job waiting while the picker has no result, and false to
            // end it after OK or Cancel.
            switch (CommonObjects.numberSelecter.UpdateWindow())
            {
                case NumberSelecter.Type.OK:
                    {
                        PutIn(CommonObjects.numberSelecter.number);
                        return false;
                    }
                case NumberSelecter.Type.Cancel:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                        return false;
                    }
                case NumberSelecter.Type.None:
                default:
                    {
                        return true;
                    }
            }
        }

        public void OnClickTakeOut()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            int num = selectedIndex + page * nodes.Length;
            if (num < items.Count)
            {
                var node = nodes[selectedIndex];
                if (node.item.box != null)
                {
                    int boxNum = node.item.box.num;
                    // Same bag-room rule as the auto move; when it leaves no room, the bag-full
                    // message is shown.
                    int bagNum = node.item.bag == null ? (node.itemParam.stack == 0 ? 1 : node.itemParam.stack) : node.itemParam.stack - node.item.bag.num;
                    int maxNum = Mathf.Min(boxNum, bagNum);
                    if (maxNum > 0)
                    {
                        CommonObjects.numberSelecter.OpenWindow(node.mapObjectParam.Name + "を出す個数", 1, 1, maxNum);
                        flow.Clear();
                        flow.PushBack(JobTakeOut);
                    }
                    else
                    {
                        CommonObjects.messageWindow.PushPlayer("かばんがぱんぱんだ");
                    }
                }
            }
        }

        private void TakOut(int num)
        {
            var node = nodes[selectedIndex];
            // Mirrors PutIn: the bag push is tried first, and on failure the box is left
            // unchanged.
            var bagNode = CommonObjects.itemBag.Push(node.item.box.state, num, node.itemParam);
            if (bagNode == null)
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                CommonObjects.messageWindow.PushPlayer("かばんがぱんぱんだ");
                return;
            }
            var boxNode = CommonObjects.itemBox.Pop(node.item.box, num);
            CommonObjects.messageWindow.PushPlayer(node.mapObjectParam.Name + "を" + num + "個出した");
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);
            node.item.box = boxNode;
            node.item.bag = bagNode;
            UpdateList();
            SelectItem(selectedIndex);
        }

        private bool JobTakeOut()
        {
            switch (CommonObjects.numberSelecter.UpdateWindow())
            {
                case NumberSelecter.Type.OK:
                    {
                        TakOut(CommonObjects.numberSelecter.number);
                        return false;
                    }
                case NumberSelecter.Type.Cancel:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                        return false;
                    }
                case NumberSelecter.Type.None:
                default:
                    {
                        return true;
                    }
            }
        }

        /// <summary>
        /// ReplenishItems is a list of item ids separated by ';'; int.Parse throws if any part is
        /// not a number.
        /// </summary>
        private static readonly char[] splitter = new char[] { ';' };
        public void OnClickReplenish()
        {
            bool sound = false;
            var ids = ParamTable.ReplenishItems.Split(splitter);
            for (int i = 0, imax = ids.Length; i < imax; ++i)
            {
                int id = int.Parse(ids[i]);
                var state = new MapObjectState() { id = id };
                var mapObjectParam = CommonObjects.mapObjectTable[id];
                var itemParam = CommonObjects.itemTable[id];
                // Moves as many as both allow: bag room of 3 with 10 in the box moves 3, and an
                // empty box or a full bag moves none for that id.
                int putInNum = CommonObjects.itemBag.PutInNum(state, itemParam);
                int boxNum = CommonObjects.itemBox.CountNum(state, itemParam);
                int num = Mathf.Min(putInNum, boxNum);
                if (num > 0)
                {
                    // Pops by a state that carries only the id, instead of by entry node, since
                    // the ids come from the config rather than from the list.
                    CommonObjects.itemBox.Pop(state, num);
                    CommonObjects.itemBag.Push(state, num, itemParam);
                    CommonObjects.messageWindow.PushPlayer(mapObjectParam.Name + "を" + num + "個かばんに入れた");
                    sound = true;
                }
            }
            // One lift sound for the whole refill, or a failure message when no id moved anything.
            if (sound)
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);
            }
            else
            {
                CommonObjects.messageWindow.PushPlayer("補充できない");
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            }
            // The list is fully rebuilt and re-sorted because several entries may have changed and
            // no entry nodes were updated by the moves.
            CreateList();
            SortItems();
            UpdateList();
            SelectItem(selectedIndex);
        }

        /// <summary>
        /// Each comparer sorts by the bag node when there is one, else by the box node, matching
        /// the node shown in the row.
        /// </summary>
        private static int CompareFood(BagAndBox a, BagAndBox b)
        {
            return ItemBag.CompareFood(a.bag ?? a.box, b.bag ?? b.box);
        }

        private static int CompareDrug(BagAndBox a, BagAndBox b)
        {
            return ItemBag.CompareDrug(a.bag ?? a.box, b.bag ?? b.box);
        }

        private static int CompareEquip(BagAndBox a, BagAndBox b)
        {
            return ItemBag.CompareEquip(a.bag ?? a.box, b.bag ?? b.box);
        }

        private static int CompareTool(BagAndBox a, BagAndBox b)
        {
            return ItemBag.CompareTool(a.bag ?? a.box, b.bag ?? b.box);
        }

        private static int CompareMaterial(BagAndBox a, BagAndBox b)
        {
            return ItemBag.CompareMaterial(a.bag ?? a.box, b.bag ?? b.box);
        }

        public void OnClickSort()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            // Cycles through the Sort values and wraps, so with five values 4 becomes 0; the
            // choice is kept in save data and reused on the next open.
            CommonObjects.saveManager.saveData.boxSort = (CommonObjects.saveManager.saveData.boxSort + 1) % System.Enum.GetValues(typeof(Sort)).Length;
            SortItems();
            UpdateList();
            SelectItem(selectedIndex);
        }

        private void SortItems()
        {
            // The stored int is cast back to Sort; a value outside the enum hits default and
            // leaves the order unchanged.
            switch ((Sort)CommonObjects.saveManager.saveData.boxSort)
            {
                case Sort.Food:
                    items.Sort(CompareFood);
                    break;
                case Sort.Drug:
                    items.Sort(CompareDrug);
                    break;
                case Sort.Equip:
                    items.Sort(CompareEquip);
                    break;
                case Sort.Tool:
                    items.Sort(CompareTool);
                    break;
                case Sort.Material:
                    items.Sort(CompareMaterial);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// One visible row: its widgets, set once in InitWindow, plus the entry and table params
        /// for the current page, refilled by UpdateList.
        /// </summary>
        private class Node
        {
            public Image icon { get; set; }
            public TextMeshProUGUI name { get; set; }
            public TextMeshProUGUI bagNum { get; set; }
            public TextMeshProUGUI boxNum { get; set; }
            public Button button { get; set; }
            public BagAndBox item { get; set; }
            public MapObjectTable.Param mapObjectParam { get; set; }
            public ItemTable.Param itemParam { get; set; }
        }

        /// <summary>
        /// Pairs a bag node with a box node of the same item; as built by CreateList at least one
        /// side is set, and PutIn and TakOut may fill both.
        /// </summary>
        private class BagAndBox
        {
            public ItemBag.Node bag;
            public ItemBag.Node box;
        }

        /// <summary>
        /// The declaration order is the order that OnClickSort cycles through, and the int in save
        /// data is cast to these values, so reordering them changes what saved values mean.
        /// </summary>
        private enum Sort
        {
            Food,
            Drug,
            Tool,
            Equip,
            Material
        }
    }
}
