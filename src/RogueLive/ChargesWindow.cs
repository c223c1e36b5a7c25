/*
 * Lists the paid items from the charges table with how many of each the store reports as bought,
 * and downloads them into the bag. A first click selects a row and a second click on it, or the
 * download button, asks for a count through the number picker. On OK, StartDownload runs as a
 * coroutine while JobWait keeps the job flow busy; it grants the items, saves the slot, and only
 * after a successful save lowers the store's count, undoing the grant when the save fails. The buy
 * button asks yes or no through ChoicesSelecter before opening the store view.
 */
using Carving;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RogueLive.Save;

namespace RogueLive
{
    public class ChargesWindow : MonoBehaviour, IMenuWindow
    {
        [SerializeField]
        private Transform itemList = default;
        [SerializeField]
        private ScrollRect detailScroll = default;
        [SerializeField]
        private TextMeshProUGUI detailText = default;

        /// <summary>
        /// Holds one pending dialog job; Update skips page tracking while it runs, and the buy and
        /// download buttons do nothing while it is running.
        /// </summary>
        private JobFlow flow;
        private Node[] nodes;
        private int page = 0;
        private int selectedIndex = 0;

        public void InitWindow()
        {
            flow = new JobFlow(1);
            nodes = new Node[itemList.childCount];
            for (int i = 0, imax = nodes.Length; i < imax; ++i)
            {
                Node node = new Node();
                Transform child = itemList.GetChild(i);
                node.nameText = child.Find("Name").GetComponent<TextMeshProUGUI>();
                node.numText = child.Find("Num").GetComponent<TextMeshProUGUI>();
                node.button = child.GetComponent<Button>();
                nodes[i] = node;
            }
        }

        private void Update()
        {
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
            return MapObjectController.Decide.None;
        }

        public void OpenWindow()
        {
            // Registers this window's object with the instance when one exists.
            if (AppC.instance != null)
            {
                AppC.instance.callbackTargetObject = gameObject;
            }
            gameObject.SetActive(true);
            CommonObjects.pageSelecter.gameObject.SetActive(true);
            // Pages cover the rows of the charges table, using the same ceiling division as other
            // list windows, with at least one page.
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.chargesTable.Count + nodes.Length - 1) / nodes.Length, 1));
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
            int pageMax = CommonObjects.pageSelecter.pageMax;
            CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.chargesTable.Count + nodes.Length - 1) / nodes.Length, 1));
            if (pageMax != CommonObjects.pageSelecter.pageMax)
            {
                page = CommonObjects.pageSelecter.page;
            }
            for (int i = 0, imax = nodes.Length; i < imax; ++i)
            {
                Node node = nodes[i];
                int num = i + page * nodes.Length;
                if (num < CommonObjects.chargesTable.Count)
                {
                    node.chargesParam = CommonObjects.chargesTable[num];
                    node.objParam = CommonObjects.mapObjectTable[node.chargesParam.itemID];
                    node.itemParam = CommonObjects.itemTable[node.chargesParam.itemID];
                    // The bought count is cached per row at redraw; Download checks this cached
                    // value, and StartDownload reads the store again before granting.
                    node.buyNum = GetBuyNum(node.chargesParam.groupID);
                    node.nameText.SetText(node.objParam.Name);
                    node.numText.SetText($"<mspace=1.3em>{node.buyNum}</mspace>");
                }
                else
                {
                    node.nameText.SetText("----");
                    node.numText.SetText("<mspace=1.3em>--</mspace>");
                    node.objParam = null;
                    node.itemParam = null;
                    node.chargesParam = null;
                    node.buyNum = 0;
                }
                node.button.interactable = true;
            }
        }

        private int GetBuyNum(string groupID)
        {
            // Gives 0 when there is no item store, which Download treats as nothing bought.
            return AppC.ItemStore != null ? AppC.ItemStore.GetItemCount(groupID) : 0;
        }

        private void AddBuyNum(string groupID, int num)
        {
            if (AppC.ItemStore != null)
            {
                AppC.ItemStore.AddItemCount(groupID, num);
            }
        }
        
        private void SelectItem(int index)
        {
            int num = index + page * nodes.Length;
            if (num < CommonObjects.chargesTable.Count)
            {
                var node = nodes[index];
                detailText.SetText(Utility.ReplaceTagText(node.objParam.detail));
                Utility.UpdateScrollText(detailText);
                detailScroll.verticalNormalizedPosition = 1f;
            }
            else
            {
                detailText.SetText(string.Empty);
            }
            // Re-enables the old row before disabling the new one, so the selected row stays
            // disabled as a marker.
            nodes[selectedIndex].button.interactable = true;
            nodes[index].button.interactable = false;
            selectedIndex = index;
        }

        public void OnClickItem(int index)
        {
            // The old selection is kept so that a second click on the same row can be told apart
            // and start the download.
            int selectedIndex = this.selectedIndex;
            SelectItem(index);
            if(selectedIndex == index)
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                Download();
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            }
        }

        private void Download()
        {
            int num = selectedIndex + page * nodes.Length;
            if (num < CommonObjects.chargesTable.Count)
            {
                var node = nodes[selectedIndex];
                // Stops with a not-purchased message when the cached count is 0 or less.
                if (node.buyNum <= 0)
                {
                    CommonObjects.messageWindow.PushSystem("購入していません。購入画面を開き購入してください。");
                    return;
                }
                // Room is checked up front; rare items use the valuables bag and its own full
                // message, other items the normal bag.
                int putInNum = ItemBag.AutoPutInNum(new MapObjectState() { id = node.itemParam.id }, node.itemParam);
                if(putInNum <= 0)
                {
                    if (node.itemParam[ItemTable.Flag.Rare])
                    {
                        CommonObjects.messageWindow.PushPlayer("貴重品袋に空きがありません");
                    }
                    else
                    {
                        CommonObjects.messageWindow.PushPlayer("かばんに空きがありません");
                    }
                    return;
                }
                // The picker is capped by both limits: 5 bought with room for 3 allows at most 3.
                int maxNum = Mathf.Min(node.buyNum, putInNum);
                CommonObjects.numberSelecter.OpenWindow(node.objParam.Name + "をダウンロードする個数" + "\n\n " + ParamTable.DownloadMessage, 1, 1, maxNum);
                flow.Clear();
                flow.PushBack(JobDownload);
            }

        }

        public void OnClickBuy()
        {
            if(flow.Running())
            {
                return;
            }
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            CommonObjects.choicesSelecter.OpenWindow(ParamTable.ChargesMessage, ChoicesSelecter.yesNo);
            flow.Clear();
            flow.PushBack(JobOpenStore);
        }

        private bool JobOpenStore()
        {
            switch (CommonObjects.choicesSelecter.UpdateWindow())
            {
                // 0 is the first choice ("はい") and 1 the second; -1, meaning nothing picked yet,
                // falls through to default and keeps the job waiting.
                case 0:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                        if (AppC.ItemStore != null)
                        {
                            AppC.ItemStore.OpenItemStoreView();
                        }
                        else
                        {
                            CommonObjects.messageWindow.PushSystem("アイテムストアが開けません。アプリを再起動してください");
                        }
                        return false;
                    }
                case 1:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                        return false;
                    }
                default:
                    {
                        return true;
                    }
            }
        }

        /// <summary>
        /// Redraws so bought counts changed in the store view show up in the rows.
        /// </summary>
        public void ClosedItemstoreView()
        {
            CommonObjects.messageWindow.PushSystem("ダウンロードボタンを押して購入したアイテムをダウンロードしてください");
            UpdateList();
            SelectItem(selectedIndex);
        }

        public void OnClickDownload()
        {
            if (flow.Running())
            {
                return;
            }
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            Download();
        }

        private bool JobDownload()
        {
            switch (CommonObjects.numberSelecter.UpdateWindow())
            {
                case NumberSelecter.Type.OK:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                        CommonObjects.effectDisplay.RaycastTarget = false;
                        var node = nodes[selectedIndex];
                        // The picker job is swapped for JobWait and true is returned, keeping the
                        // flow busy until FinishDownload pops the job when the coroutine ends.
                        flow.Clear();
                        flow.PushBack(Utility.JobWait);
                        GameManager.CallStartCoroutine(StartDownload(node, CommonObjects.numberSelecter.number));
                        return true;
                    }
                case NumberSelecter.Type.Cancel:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
                        return false;
                    }
                default:
                    {
                        return true;
                    }
            }
        }

        private void FinishDownload()
        {
            UpdateList();
            SelectItem(selectedIndex);
            // Popping JobWait releases the flow, so the buttons and page tracking respond again.
            flow.PopFront();
            CommonObjects.effectDisplay.RaycastTarget = false;
        }

        private IEnumerator StartDownload(Node node, int downloadNum)
        {
            // The store count is read again because it can differ from the count cached when the
            // picker opened.
            int buyNum = GetBuyNum(node.chargesParam.groupID);
            if (buyNum < downloadNum)
            {
                CommonObjects.messageWindow.PushSystem("ダウンロードに失敗しました");
                FinishDownload();
                yield break;
            }
            // Items are granted before saving so the saved slot already contains them; on failure
            // nothing is saved and the count is untouched.
            if (ItemBag.AutoPush(new MapObjectState() { id = node.itemParam.id }, downloadNum, node.itemParam) == null)
            {
                if (node.itemParam[ItemTable.Flag.Rare])
                {
                    CommonObjects.messageWindow.PushPlayer("貴重品袋に空きがありません");
                }
                else
                {
                    CommonObjects.messageWindow.PushPlayer("かばんに空きがありません");
                }
                FinishDownload();
                yield break;
            }
            CommonObjects.Records.ChargesDownloadNum += downloadNum;
            // These fields are set in save data before Serialize, so the saved slot carries them
            // together with the new items.
            CommonObjects.saveManager.saveData.mapEntryID = 0;
            CommonObjects.saveManager.saveData.startCamp = true;
            CommonObjects.saveManager.Serialize(CommonObjects.saveManager.saveData.mapID);
            yield return CommonObjects.saveManager.Save(CommonObjects.saveManager.commonData.currentSlot);
            // The store count is lowered only after the slot save succeeds; if it fails, the bag
            // and the download record are rolled back to match the unchanged store count.
            if (CommonObjects.saveManager.error == SaveManager.Error.None)
            {
                AddBuyNum(node.chargesParam.groupID, -downloadNum);
                var mapObjectParam = CommonObjects.mapObjectTable[node.itemParam.id];
                if(node.itemParam[ItemTable.Flag.Rare])
                {
                    CommonObjects.messageWindow.PushPlayer(mapObjectParam.Name + "を" + downloadNum + "個貴重品袋に入れた");
                }
                else
                {
                    CommonObjects.messageWindow.PushPlayer(mapObjectParam.Name + "を" + downloadNum + "個かばんに入れた");
                }
                CommonObjects.messageWindow.PushSystem("No." + CommonObjects.saveManager.commonData.currentSlot + "にセーブをしました");
                // Common data is saved second; a failure here is only reported, while the slot
                // save and the store deduction stay in place.
                yield return CommonObjects.saveManager.SaveCommon();
                if (CommonObjects.saveManager.error != SaveManager.Error.None)
                {
                    CommonObjects.messageWindow.PushSystem("共通データのセーブに失敗しました");
                }
            }
            else
            {
                ItemBag.AutoPop(new MapObjectState() { id = node.itemParam.id }, downloadNum, node.itemParam);
                CommonObjects.Records.ChargesDownloadNum -= downloadNum;
                CommonObjects.messageWindow.PushSystem("No." + CommonObjects.saveManager.commonData.currentSlot + "のセーブに失敗しました");
            }
            FinishDownload();
        }

        private class Node
        {
            public TextMeshProUGUI nameText { get; set; }
            public TextMeshProUGUI numText { get; set; }
            public Button button { get; set; }
            public MapObjectTable.Param objParam { get; set; }
            public ItemTable.Param itemParam { get; set; }
            public ChargesTable.Param chargesParam;
            public int buyNum { get; set; }
        }

    }
}
