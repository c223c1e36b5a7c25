/*
 * Shows a paged list of a shop's goods with the player's money, stock counts and item details, and
 * buys a chosen number of the selected item. OpenWindow loads the shop's list, and rows map to
 * list entries by page and row like a paged array. Clicking an already-selected row or the buy
 * button opens a number selecter. JobBuy, queued in flow, then puts the items in the bag and takes
 * the money. UpdateWindow never reports a decision, so a purchase ends inside this window.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Carving;

namespace RogueLive
{
	public class ShopBuyWindow : MonoBehaviour, IMenuWindow
	{
		[SerializeField]
		Transform			itemList = null;
		[SerializeField]
		ScrollRect			detailScroll = null;
		[SerializeField]
		TextMeshProUGUI		detailText = null;
		[SerializeField]
		TextMeshProUGUI		moneyText = null;

		/// <summary>
		/// Holds JobBuy while the number selecter is open; page tracking in Update runs only when
		/// flow.Update() returns false.
		/// </summary>
		JobFlow				flow;

		Node[]				nodes;
		int					page;
		int					selectedIndex;

		/// <summary>
		/// Goods of the open shop; null once closed, and UpdateList and SelectItem read it without
		/// a null check.
		/// </summary>
		List<ShopTable.Param>	items;

		public void InitWindow()
		{
			flow = new JobFlow(1);

			// Each child of itemList needs children named Icon, Name and Price and a Button on
			// itself.
			nodes = new Node[itemList.childCount];
			for (int i = 0, imax = nodes.Length; i < imax; i++)
			{
				Node node = new Node();
				Transform child = itemList.GetChild(i);
				node.icon = child.Find("Icon").GetComponent<Image>();
				node.name = child.Find("Name").GetComponent<TextMeshProUGUI>();
				node.price = child.Find("Price").GetComponent<TextMeshProUGUI>();
				node.button = child.GetComponent<Button>();
				nodes[i] = node;
			}
		}

		void Update()
		{
			if (!flow.Update() && page != CommonObjects.pageSelecter.page)
			{
				page = CommonObjects.pageSelecter.page;
				UpdateList();
				SelectItem(selectedIndex);
			}
		}

		/// <summary>
		/// Always None; buying finishes inside this window.
		/// </summary>
		public MapObjectController.Decide UpdateWindow()
		{
			return MapObjectController.Decide.None;
		}

		/// <summary>
		/// Does nothing; the shop is opened through OpenWindow(int), which needs the shop ID.
		/// </summary>
		public void OpenWindow()
		{
		}

		public void OpenWindow(int shopID)
		{
			items = CommonObjects.shopTable[shopID];
			gameObject.SetActive(true);
			CommonObjects.pageSelecter.gameObject.SetActive(true);
			CommonObjects.pageSelecter.SetPageMax(Mathf.Max((items.Count + nodes.Length - 1) / nodes.Length, 1));
			// page is kept from the last time the window was open; UpdateList takes the selecter's
			// page if the page count changed.
			CommonObjects.pageSelecter.SetPage(page);
			UpdateList();
			SelectItem(selectedIndex);
		}

		public void CloseWindow()
		{
			items = null;
			gameObject.SetActive(false);
		}

		void UpdateList()
		{
			// Money is shown right-aligned in 9 monospaced places with the CB unit.
			moneyText.SetText(
				string.Format(
					"<mspace=1.3em>{0,9}</mspace>CB",
					CommonObjects.saveManager.saveData.player.Money));
			int pageNumAll = CommonObjects.pageSelecter.pageMax;
			CommonObjects.pageSelecter.SetPageMax(Mathf.Max((items.Count + nodes.Length - 1) / nodes.Length, 1));
			if (pageNumAll != CommonObjects.pageSelecter.pageMax)
			{
				page = CommonObjects.pageSelecter.page;
			}
			for (int i = 0, imax = nodes.Length; i < imax; i++)
			{
				Node node = nodes[i];
				int slotAll = i + page * nodes.Length;
				// Rows past the end of the list are shown as placeholder rows with no icon.
				if (slotAll < items.Count)
				{
					node.shopParam = items[slotAll];
					// A shop entry's id is the key into the map object, item and equipment tables
					// alike.
					node.objParam = CommonObjects.mapObjectTable[node.shopParam.id];
					node.itemParam = CommonObjects.itemTable[node.shopParam.id];
					node.name.SetText(node.objParam.Name);
					node.price.SetText(string.Format("<mspace=1.3em>{0,9}</mspace>", node.itemParam.buyPrice));
					node.icon.gameObject.SetActive(true);
					node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.itemParam);
				}
				else
				{
					node.name.SetText("----");
					node.price.SetText("<mspace=1.3em>----</mspace>");
					node.objParam = null;
					node.itemParam = null;
					node.shopParam = null;
					node.icon.gameObject.SetActive(false);
				}
				node.button.interactable = true;
			}
		}

		void SelectItem(int index)
		{
			int slotAll = index + page * nodes.Length;
			if (slotAll < items.Count)
			{
				Node node = nodes[index];
				StringBuilder sb = new StringBuilder(512);
				sb.Append(
					string.Format(
						"かばん:<mspace=1.3em>{0,2}/{1}</mspace> 箱:<mspace=1.3em>{2,3}</mspace>\n{3}",
						CommonObjects.itemBag.CountNum(
							new MapObjectState { id = node.objParam.id },
							node.itemParam),
						node.itemParam.stack == 0 ? "--" : string.Format("{0,2}", node.itemParam.stack),
						CommonObjects.itemBox.CountNum(
							new MapObjectState { id = node.objParam.id },
							node.itemParam),
						Utility.ReplaceTagText(node.objParam.detail)));
				// Equipment stats are appended only for items found in the equipment table.
				var equipParam = CommonObjects.equipTable[node.objParam.id];
				if (equipParam != null)
				{
					Utility.GetEquipInfo(equipParam, sb);
				}
				detailText.SetText(sb);
				Utility.UpdateScrollText(detailText);
				detailScroll.verticalNormalizedPosition = 1.0f;
			}
			else
			{
				detailText.SetText(string.Empty);
			}
			nodes[selectedIndex].button.interactable = true;
			nodes[index].button.interactable = false;
			selectedIndex = index;
		}

		public void OnClickItem(int index)
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			int prev = selectedIndex;
			SelectItem(index);
			// A second click on the selected row buys it; prev is saved because SelectItem changes
			// selectedIndex.
			if (prev == index)
			{
				Buy();
			}
		}

		void Buy()
		{
			int slotAll = selectedIndex + page * nodes.Length;
			if (slotAll < items.Count)
			{
				Node node = nodes[selectedIndex];
				// The affordable count is Money / buyPrice: 1000 money at price 300 gives 3. If
				// the bag takes only 2, the selecter offers 1 to 2.
				int maxBuyNum = CommonObjects.saveManager.saveData.player.Money / node.itemParam.buyPrice;
				int maxPutinNum = ItemBag.AutoPutInNum(new MapObjectState { id = node.itemParam.id }, node.itemParam);
				if (maxBuyNum <= 0)
				{
					CommonObjects.messageWindow.PushPlayer("お金が足りない");
					return;
				}
				if (maxPutinNum <= 0)
				{
					CommonObjects.messageWindow.PushPlayer("かばんに空きがない");
					return;
				}
				CommonObjects.numberSelecter.OpenWindow(
					string.Format(
						node.objParam.Name + "を買う個数\n<mspace=1.3em>{0,9}/{1}</mspace>CB",
						node.itemParam.buyPrice,
						CommonObjects.saveManager.saveData.player.Money),
					1,
					1,
					Mathf.Min(maxBuyNum, maxPutinNum));
				flow.Clear();
				flow.PushBack(JobBuy);
			}
		}

		public void OnClickBuy()
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			Buy();
		}

		bool JobBuy()
		{
			Node node = nodes[selectedIndex];
			switch (CommonObjects.numberSelecter.UpdateWindow())
			{
				case NumberSelecter.Type.OK:
					// A null result means the items did not fit; money and records change only
					// when AutoPush succeeds.
					var putResult = ItemBag.AutoPush(
						new MapObjectState { id = node.objParam.id },
						CommonObjects.numberSelecter.number,
						null);
					if (putResult != null)
					{
						CommonObjects.saveManager.saveData.player.Money -= node.itemParam.buyPrice * CommonObjects.numberSelecter.number;
						CommonObjects.Records.BuyNum += CommonObjects.numberSelecter.number;
						CommonObjects.Records.BuyMoney += node.itemParam.buyPrice * CommonObjects.numberSelecter.number;
						CommonObjects.messageWindow.PushPlayer(node.objParam.Name + "を" + CommonObjects.numberSelecter.number + "個買った");
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
						UpdateList();
						SelectItem(selectedIndex);
					}
					else
					{
						CommonObjects.messageWindow.PushPlayer(node.objParam.Name + "を買えなかった");
					}
					return false;
				case NumberSelecter.Type.ChangeNumber:
					// While the number changes, the title shows the total cost: 3 at price 300
					// shows 900 against current money.
					CommonObjects.numberSelecter.SetTitleText(
						string.Format(
						node.objParam.Name + "を買う個数\n<mspace=1.3em>{0,9}/{1}</mspace>CB",
							CommonObjects.numberSelecter.number * node.itemParam.buyPrice,
							CommonObjects.saveManager.saveData.player.Money));
					return true;
				case NumberSelecter.Type.Cancel:
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					return false;
				default:
					return true;
			}
		}


		class Node
		{
			public Image icon { get; set; }
			public TextMeshProUGUI name { get; set; }
			public TextMeshProUGUI price { get; set; }
			public Button button { get; set; }

			public MapObjectTable.Param objParam { get; set; }
			public ItemTable.Param itemParam { get; set; }
			public ShopTable.Param shopParam { get; set; }
		}
	}
}
