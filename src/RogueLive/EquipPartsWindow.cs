/*
 * Lets the player pick an item from the bag to equip into one slot. The items appear as pages of
 * fixed buttons, next to a stat comparison and detail text. OpenWindow(parts) keeps only the bag
 * items whose equip table entry allows that slot, sorts them by the saved sort mode and shows the
 * window together with the shared page selecter. Update redraws the buttons when the page
 * selecter's page changes. A click on the already selected button equips that item: the old item
 * goes back to the bag, the slot is set, and the coroutine Equip hands control back to
 * EquipWindow.
 */
using Carving;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RogueLive {
	public class EquipPartsWindow : MonoBehaviour, IMenuWindow {
		// ------------------------------------------------------------ セレクト用ノード
		private class Node {
			public TextMeshProUGUI name { get; set; }
			public Button button { get; set; }
			public ItemBag.Node bag { get; set; }
		}
		// ------------------------------------------------------------ ソート用
		private enum Sort {
			/// <summary>
			/// Values are kept as an int in the save data and cycled by OnClickSort, so the order
			/// here decides which mode follows which.
			/// </summary>
			Level,
			Name,
		}

		[SerializeField]
		private Transform itemList = null;
		[SerializeField]
		private Transform paramList = null;
		[SerializeField]
		private ScrollRect detailScroll = null;
		[SerializeField]
		private TextMeshProUGUI detailText = null;
		[SerializeField]
		private TextMeshProUGUI partsText = null;
		[SerializeField]
		private EquipWindow equipWindow = null;

		/// <summary>
		/// Update reacts to page changes only when flow.Update() returns false. During an equip it
		/// holds Utility.JobWait until Equip pops it.
		/// </summary>
		private JobFlow		flow = default;
		private Node[]		nodes = default;
		/// <summary>
		/// Button index within the current page, not an index into partsList; it is kept across
		/// page changes and openings.
		/// </summary>
		private int			selectedIndex = 0;
		/// <summary>
		/// Last page read from the shared page selecter; Update compares against it to detect a
		/// page change.
		/// </summary>
		private int			page = 0;
		private TextMeshProUGUI[]		paramNumber = default;
		private List<ItemBag.Node>		partsList = default;
		/// <summary>
		/// Slot being edited, set by OpenWindow(parts); it stays Max until the first opening.
		/// </summary>
		private Status.EquipParts		nowParts = Status.EquipParts.Max;

		/// <summary>
		/// Must run before the other members, since it builds nodes, paramNumber and partsList.
		/// Each itemList child needs a Button and a child named Name. paramList needs at least as
		/// many children as Status.ExtendParameters has values, each with Name and Num children.
		/// </summary>
		public void InitWindow() {
			// フロー初期化
			flow = new JobFlow(1);

			// 装備セレクト用ノードを作成
			nodes = new Node[itemList.childCount];
			for (int i = 0, length = nodes.Length; i < length; i++) {
				Node node = new Node();
				Transform child = itemList.GetChild(i);
				node.name = child.Find("Name").GetComponent<TextMeshProUGUI>();
				node.button = child.GetComponent<Button>();
				nodes[i] = node;
			}

			// パラメータリストを作成
			System.Array array = System.Enum.GetValues(typeof(Status.ExtendParameters));
			paramNumber = new TextMeshProUGUI[array.Length];
			for (int i = 0, length = paramNumber.Length; i < length; i++) {
				Transform trans = paramList.GetChild(i).Find("Name");
				trans.GetComponent<TextMeshProUGUI>().SetText(Status.GetParamName((Status.ExtendParameters)i) + ":");

				trans = paramList.GetChild(i).Find("Num");
				paramNumber[i] = trans.GetComponent<TextMeshProUGUI>();
				paramNumber[i].SetText(string.Empty);
			}

			// パーツリスト初期化
			partsList = new List<ItemBag.Node>(CommonObjects.itemBag.Count);
		}
		private void Update() {
			// The refresh ends with SelectItem because UpdateList makes every button interactable
			// again, which would otherwise drop the selection mark.
			if (!flow.Update() && page != CommonObjects.pageSelecter.page) {
				page = CommonObjects.pageSelecter.page;

				UpdateList();
				SelectItem(selectedIndex);
			}
		}
		public MapObjectController.Decide UpdateWindow() {
			return MapObjectController.Decide.None;
		}

		/// <summary>
		/// Rebuilds the candidate list from scratch on each call; bag items without an equip table
		/// entry are skipped.
		/// </summary>
		public void OpenWindow(Status.EquipParts parts) {
			// パーツリストを作成
			nowParts = parts;
			partsList.Clear();
			for (int i = 0, length = CommonObjects.itemBag.Count; i < length; i++) {
				ItemBag.Node node = CommonObjects.itemBag[i];
				EquipTable.Param param	= CommonObjects.equipTable[node.state.id];
				if (param != null && param[parts]) {
					partsList.Add(node);
				}
			}

			// ソート開始
			SortEquips();

			// ウィンドウを開く
			partsText.SetText(Status.GetEquipPartsName(parts) + "を選んでください");
			OpenWindow();
		}
		/// <summary>
		/// Shows the list built by OpenWindow(parts) and sets the page selecter back to page 0.
		/// </summary>
		public void OpenWindow() {
			// ウィンドウを開く
			gameObject.SetActive(true);
			// The page count set next is the ceiling of partsList.Count over the button count, at
			// least 1. For example, 13 items on 6 buttons give (13 + 5) / 6 = 3 pages, and an
			// empty list still gives 1.
			CommonObjects.pageSelecter.gameObject.SetActive(true);

			// リストを更新
			CommonObjects.pageSelecter.SetPageMax(Mathf.Max((partsList.Count + nodes.Length - 1) / nodes.Length, 1));
			CommonObjects.pageSelecter.SetPage(0);

			// リストを更新
			UpdateList();

			// 選択中のアイテムにフォーカス
			SelectItem(selectedIndex);
		}
		/// <summary>
		/// Empties partsList, so OpenWindow(parts) has to run again before the list means anything.
		/// </summary>
		public void CloseWindow() {
			// リストをクリア
			partsList.Clear();

			// ウィンドウを閉じる
			gameObject.SetActive(false);
			CommonObjects.pageSelecter.gameObject.SetActive(false);
		}

		/// <summary>
		/// Button i shows partsList[i + page * nodes.Length]: with 6 buttons, page 2 shows entries
		/// 12 to 17. Rows past the end show ---- and get a null bag.
		/// </summary>
		private void UpdateList() {
			// 装備ボタンを更新
			for (int i = 0, length = nodes.Length; i < length; i++) {
				Node node = nodes[i];
				int index = i + page * nodes.Length;
				if (index < partsList.Count) {
					node.bag = partsList[index];
					node.name.SetText(CommonObjects.mapObjectTable[node.bag.state.id].Name);
				}
				else {
					node.bag = null;
					node.name.SetText("----");
				}
				node.button.interactable = true;
			}
		}
		/// <summary>
		/// Each parameter row reads as slot-now&gt;candidate, using equip table bonuses, and an
		/// empty slot counts as 0. The previous button is re-enabled before the new one is
		/// disabled, so choosing the same index leaves it disabled.
		/// </summary>
		private void SelectItem(int index) {
			// 装備のパラメータを表示
			ItemBag.Node node = nodes[index].bag;
			if (node != null) {
				EquipTable.Param param = CommonObjects.equipTable[node.state.id];
				MapObjectState equip = GameManager.Player.equipItems[nowParts];
				EquipTable.Param equipParam = equip.id > 0 ? CommonObjects.equipTable[equip.id] : null;
				for (int i = 0, length = Status.ExtendParametersList.Length; i < length; i++) {
					Status.ExtendParameters extendParam = Status.ExtendParametersList[i];
					short num = param[extendParam];
					int equipNum = equipParam?[extendParam] ?? 0;
					// Positive values get a +, zero gets a space, and negatives keep their own
					// minus. So 3 becomes +3, and the width-4 field right-aligns it to "  +3".
					string numString = (num > 0 ? "+" : (num == 0 ? " " : string.Empty)) + num;
					string equipNumString = (equipNum > 0 ? "+" : (equipNum == 0 ? " " : string.Empty)) + equipNum;
					paramNumber[i].SetText(string.Format("<mspace=1.5em>{0,4}>{1,4}</mspace>", equipNumString, numString));
				}

				// 愛用度を取得
				ItemTable.Param ip = CommonObjects.itemTable[param.id];
				// The 愛用度 line appears only for items flagged Equip with stack 0, showing the
				// node's power truncated to int out of ParamTable.PowerMax.
				string power = ip[ItemTable.Flag.Equip] && ip.stack == 0 ? $"愛用度:{(int)node.state.power}/{ParamTable.PowerMax}\n" : string.Empty;

				// 装備詳細を表示
				detailText.SetText("装備可能レベル:" + param.equipLevel + "\n" + power + Utility.ReplaceTagText(CommonObjects.mapObjectTable[node.state.id].detail));
				Utility.UpdateScrollText(detailText);
				// Scrolls the detail text back to the top for the newly selected item.
				detailScroll.verticalNormalizedPosition = 1.0f;
			}
			else {
				MapObjectState equip = GameManager.Player.equipItems[nowParts];
				EquipTable.Param equipParam = equip.id > 0 ? CommonObjects.equipTable[equip.id] : null;
				for (int i = 0, length = Status.ExtendParametersList.Length; i < length; i++) {
					Status.ExtendParameters extendParam = Status.ExtendParametersList[i];
					int equipNum = equipParam?[extendParam] ?? 0;
					string equipNumString = (equipNum > 0 ? "+" : (equipNum == 0 ? " " : string.Empty)) + equipNum;
					// With no item on this row, the candidate side is a plain 0 with no sign
					// padding.
					paramNumber[i].SetText(string.Format("<mspace=1.5em>{0,4}>{1,4}</mspace>", equipNumString, 0));
				}
				detailText.SetText(string.Empty);
			}
			nodes[selectedIndex].button.interactable = true;
			nodes[index].button.interactable = false;
			selectedIndex = index;
		}
		/// <summary>
		/// A first click only selects the row; a second click on the same row equips it, and
		/// OnClickEquip plays its own sounds.
		/// </summary>
		public void OnClickItem(int index) {
			int prevIndex = selectedIndex;
			SelectItem(index);

			// 選択済みであった場合装備
			if (prevIndex == index) {
				OnClickEquip();
			}
			// 選択したのみの場合は音
			else {
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			}
		}
		/// <summary>
		/// The checks run in order, and the first one that fails plays a click and posts a message:
		/// level too low, the same item id already in the other accessory slot, or no bag room for
		/// the item being taken off. An empty row does nothing.
		/// </summary>
		public void OnClickEquip() {
			// 着けられるレベルか判定
			PlayerObject player = GameManager.Player;
			ItemBag.Node node = nodes[selectedIndex].bag;
			if (node != null) {
				// かばんに空きがあるかを判定
				MapObjectState equip = player.equipItems[nowParts];
				if (player.Level < CommonObjects.equipTable[node.state.id].equipLevel)
				{
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					CommonObjects.messageWindow.PushPlayer("装備するにはレベルが足りない");
				}
                else if (nowParts == Status.EquipParts.Accessory1 && node.state.id == player.equipItems[Status.EquipParts.Accessory2].id)
                {
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					CommonObjects.messageWindow.PushPlayer("同じアクセサリーは装備できない");
                }
                else if (nowParts == Status.EquipParts.Accessory2 && node.state.id == player.equipItems[Status.EquipParts.Accessory1].id) {
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					CommonObjects.messageWindow.PushPlayer("同じアクセサリーは装備できない");
				}
				else if (equip.Valid() && CommonObjects.itemBag.Push(equip, 1, null) == null) {
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					CommonObjects.messageWindow.PushPlayer("かばんがぱんぱんだ");
				}
				else {
					// Accessories take the armor branch, so every slot except Weapon clears armor
					// buffs.
					if (nowParts == Status.EquipParts.Weapon) {
						// 武器なら武器のバフをクリア
						player.buffs.ClearWeapon();
					}
					else {
						// 防具なら防具のバフをクリア
						player.buffs.ClearArmor();
					}

					// The slot is overwritten only after the old item has gone into the bag; then
					// one of the new item is removed from the bag.
					player.equipItems[nowParts] = node.state;
					CommonObjects.itemBag.Pop(node, 1);

					// 記録
					switch (nowParts)
					{
						case Status.EquipParts.Weapon:
							++CommonObjects.Records.ChangeWeaponNum;
							break;
						case Status.EquipParts.Head:
							++CommonObjects.Records.ChangeHeadNum;
							break;
						case Status.EquipParts.Body:
							++CommonObjects.Records.ChangeBodyNum;
							break;
                        case Status.EquipParts.Accessory1:
                        case Status.EquipParts.Accessory2:
							++CommonObjects.Records.ChangeAccessoryNum;
							break;
					}

					// 音を再生
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);

					// 装備
					flow.Clear();
					// RaycastTarget stays true until Equip sets it back to false together with
					// popping this wait job.
					flow.PushBack(Utility.JobWait);
					CommonObjects.effectDisplay.RaycastTarget = true;
					StartCoroutine(Equip());
				}
			}
		}
		/// <summary>
		/// For a weapon, waits on GameManager.Player.EquipWeapon first. Then it closes this window,
		/// reopens EquipWindow and undoes the flow job and raycast setting made by OnClickEquip.
		/// </summary>
		private IEnumerator Equip() {
			if (nowParts == Status.EquipParts.Weapon) {
				yield return GameManager.Player.EquipWeapon();
			}
			CloseWindow();
			equipWindow.OpenWindow();
			flow.PopFront();
			CommonObjects.effectDisplay.RaycastTarget = false;
		}
		public void OnClickBack() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			CloseWindow();
			equipWindow.OpenWindow();
		}

		// 名前でソート
		private static int CompareName(ItemBag.Node a, ItemBag.Node b) {
			// Orders by map object table name using string.Compare.
			MapObjectTable.Param aParam = CommonObjects.mapObjectTable[a.state.id];
			MapObjectTable.Param bParam = CommonObjects.mapObjectTable[b.state.id];
			return string.Compare(aParam.Name, bParam.Name);
		}
		// 装備可能レベルでソート
		private static int CompareLevel(ItemBag.Node a, ItemBag.Node b) {
			// Returns b minus a, so higher map object levels come first. For example, levels 5 and
			// 2 give 2 - 5 = -3, which places the level 5 item ahead.
			MapObjectTable.Param aParam = CommonObjects.mapObjectTable[a.state.id];
			MapObjectTable.Param bParam = CommonObjects.mapObjectTable[b.state.id];
			return bParam.level - aParam.level;
		}

		// 種別を変更
		public void OnClickSort() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			// Advances the saved mode and wraps around: with two Sort values, 0 goes to 1 and 1
			// goes back to 0. The saved value also applies to later openings.
			CommonObjects.saveManager.saveData.equipSort =
				(CommonObjects.saveManager.saveData.equipSort + 1) % System.Enum.GetValues(typeof(Sort)).Length;
			SortEquips();

			// リストを更新
			UpdateList();
			// selectedIndex is kept, so the same row position stays selected even though its item
			// may now differ.
			SelectItem(selectedIndex);
		}
		// 装備をソート
		private void SortEquips() {
			// A saved value that matches neither case leaves partsList in bag order.
			switch ((Sort)CommonObjects.saveManager.saveData.equipSort) {
				case Sort.Name:
					// 名前順に
					partsList.Sort(CompareName);
					break;
				case Sort.Level:
					// レベル順に
					partsList.Sort(CompareLevel);
					break;
			}
		}
	}
}
