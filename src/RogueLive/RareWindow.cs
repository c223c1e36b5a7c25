/*
 * Shows the rare-item bag as pages of rows with an icon, a name and a count, and lets the player
 * use or re-sort its items. Rows are bound once in InitWindow. UpdateList fills them from
 * CommonObjects.rareBag for the current page, and SelectItem shows the detail and greys the use
 * label for items without the Use flag. Update follows the shared page selector. A successful use
 * sets action to UseItem, which the caller reads once through UpdateWindow.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RogueLive {
	/// <summary>
	/// 珍しいウィンドウの管理クラス
	/// </summary>
	public class RareWindow : MonoBehaviour, IMenuWindow {
		/// <summary>
		/// Holds one row's widgets plus its map object entry, item entry and bag slot; all three
		/// are null on an empty row.
		/// </summary>
		class Node {
			public Image icon { get; set; }
			public TextMeshProUGUI name { get; set; }
			public TextMeshProUGUI bagNum { get; set; }
			public Button button { get; set; }
			public MapObjectTable.Param objParam { get; set; }
			public ItemTable.Param itemParam { get; set; }
			public ItemBag.Node bag { get; set; }
		}
		/// <summary>
		/// The sort button steps through these values in declaration order.
		/// </summary>
		enum Sort {
			Food,
			Drug,
			Tool,
			Equip,
			Material,
		}
		[SerializeField]
		Transform itemList;
		[SerializeField]
		ScrollRect detailScroll;
		[SerializeField]
		TextMeshProUGUI detailText;
		[SerializeField]
		TextMeshProUGUI useText;
		Node[] nodes;
		//表示中のページ
		int page;
		//選択中のアイテム番号
		int selectedIndex;
		// 実行動作
		MapObjectController.Decide action = MapObjectController.Decide.None;
		//ソート方法
		Sort sort;

		/// <summary>
		/// 初期設定
		/// </summary>
		public void InitWindow() {
			// Rows are bound by the child names Icon, Name and Stack.
			nodes = new Node[itemList.childCount];
			for (int i = 0, max = nodes.Length; i < max; ++i) {
				Node node = new Node();
				Transform child = itemList.GetChild(i);
				node.icon = child.Find("Icon").GetComponent<Image>();
				node.name = child.Find("Name").GetComponent<TextMeshProUGUI>();
				node.bagNum = child.Find("Stack").GetComponent<TextMeshProUGUI>();
				node.button = child.GetComponent<Button>();
				nodes[i] = node;
			}
		}

		/// <summary>
		/// 更新処理
		/// </summary>
		void Update() {
			// Unlike MoveWindow, no job gate applies: any page change rebuilds the rows and
			// reapplies the row index.
			if (page != CommonObjects.pageSelecter.page) {
				page = CommonObjects.pageSelecter.page;
				UpdateList();
				SelectItem(selectedIndex);
			}
		}

		/// <summary>
		/// ボタン処理
		/// </summary>
		/// <returns></returns>
		public MapObjectController.Decide UpdateWindow() {
			MapObjectController.Decide now = action;
			action = MapObjectController.Decide.None;
			return now;
		}

		/// <summary>
		/// ウィンドウを開く
		/// </summary>
		public void OpenWindow() {
			gameObject.SetActive(true);
			CommonObjects.pageSelecter.gameObject.SetActive(true);
			CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.rareBag.Count + nodes.Length - 1) / nodes.Length, 1));
			// Reopens on the page and row last shown; SetPage clamps if the bag has shrunk, and
			// Update picks up any resulting difference on the next frame.
			CommonObjects.pageSelecter.SetPage(page);
			UpdateList();
			SelectItem(selectedIndex);
		}

		/// <summary>
		/// ウィンドウを閉じる
		/// </summary>
		public void CloseWindow() {
			gameObject.SetActive(false);
		}

		/// <summary>
		/// リストを更新する
		/// </summary>
		void UpdateList() {
			int max = CommonObjects.pageSelecter.pageMax;
			CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.rareBag.Count + nodes.Length - 1) / nodes.Length, 1));
			if (max != CommonObjects.pageSelecter.pageMax) {
				page = CommonObjects.pageSelecter.page;
			}
			for (int i = 0, imax = nodes.Length; i < imax; ++i) {
				var node = nodes[i];
				int num = i + page * nodes.Length;
				if (num < CommonObjects.rareBag.Count) {
					node.bag = CommonObjects.rareBag[num];
					// One bag id indexes both the map object table (name and detail) and the item
					// table (stack, flags and icon).
					node.objParam = CommonObjects.mapObjectTable[node.bag.state.id];
					node.itemParam = CommonObjects.itemTable[node.bag.state.id];
					node.name.SetText(node.objParam.Name);
					// A stack of 0 shows the limit as dashes, for example "  3/---"; otherwise it
					// shows as "  3/ 10".
					if (node.itemParam.stack == 0) {
						node.bagNum.SetText($"<mspace=1.3em>{node.bag.num,3}/---</mspace>");
					} else {
						node.bagNum.SetText($"<mspace=1.3em>{node.bag.num,3}/{node.itemParam.stack,3}</mspace>");
					}
					node.icon.gameObject.SetActive(true);
					node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.itemParam);
				} else {
					node.name.SetText($"----");
					node.bagNum.SetText($"<mspace=1.3em>---/---</mspace>");
					node.objParam = null;
					node.itemParam = null;
					node.bag = null;
					node.icon.gameObject.SetActive(false);
				}
				node.button.interactable = true;
			}
		}

		/// <summary>
		/// アイテムを選択する
		/// </summary>
		/// <param name="index"></param>
		void SelectItem(int index) {
			int num = index + page * nodes.Length;
			if (num < CommonObjects.rareBag.Count) {
				var node = nodes[index];
				detailText.SetText(node.objParam.detail.ReplaceTagText());
				Utility.UpdateScrollText(detailText);
				detailScroll.verticalNormalizedPosition = 1.0f;

				// The use label is white only for items with the Use flag; empty rows are always
				// grey.
				useText.color = node.itemParam[ItemTable.Flag.Use] ? Color.white : Color.gray;
			} else {
				detailText.SetText(string.Empty);
				useText.color = Color.gray;
			}
			// The old row is re-enabled before the new one is disabled, which keeps a single row
			// marked as selected.
			nodes[selectedIndex].button.interactable = true;
			nodes[index].button.interactable = false;
			selectedIndex = index;
		}

		/// <summary>
		/// クリック
		/// </summary>
		/// <param name="index"></param>
		public void OnClickItem(int index) {
			var now = selectedIndex;
			SelectItem(index);
			// A second click on the selected row tries to use it; the click sound is skipped when
			// the use set an action.
			if (now == index) {
				Use();
				if (action == MapObjectController.Decide.None) {
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
				}
			} else {
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			}
		}

		/// <summary>
		/// アイテムを使う
		/// </summary>
		void Use() {
			int num = selectedIndex + page * nodes.Length;
			if (num < CommonObjects.rareBag.Count) {
				var node = nodes[selectedIndex];
				// The checks run left to right and short-circuit, so UseItem is reached only when
				// the Use flag and CheckUseItem both pass.
				if (node.itemParam[ItemTable.Flag.Use] && GameManager.Player.CheckUseItem(node.bag, node.itemParam) && GameManager.Player.UseItem()) {
					action = MapObjectController.Decide.UseItem;
					return;
				}
				// The failure message tells holding a lifted object apart from any other reason.
				if (GameManager.Player.liftUpObject != null) {
					CommonObjects.messageWindow.PushPlayer($"もちあげている時は使えない");
				} else {
					CommonObjects.messageWindow.PushPlayer($"{node.objParam.Name}を使えなかった");
				}
			}
			// An empty row or any failed check leaves action at None.
			action = MapObjectController.Decide.None;
		}

		/// <summary>
		/// 使用
		/// </summary>
		public void OnClickUse() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			Use();
		}

		/// <summary>
		/// ソート
		/// </summary>
		public void OnClickSort() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			// Steps to the next mode and wraps from Material back to Food; since sort starts at
			// Food, the first click sorts by Drug.
			sort = (Sort)(((int)sort + 1) % Enum.GetValues(typeof(Sort)).Length);
			switch (sort) {
			case Sort.Food:
				CommonObjects.rareBag.Sort(ItemBag.CompareFood);
				break;
			case Sort.Drug:
				CommonObjects.rareBag.Sort(ItemBag.CompareDrug);
				break;
			case Sort.Equip:
				CommonObjects.rareBag.Sort(ItemBag.CompareEquip);
				break;
			case Sort.Tool:
				CommonObjects.rareBag.Sort(ItemBag.CompareTool);
				break;
			case Sort.Material:
				CommonObjects.rareBag.Sort(ItemBag.CompareMaterial);
				break;
			}
			// The rows are rebuilt and the same row index is reselected, which now shows whichever
			// item was sorted into that slot.
			UpdateList();
			SelectItem(selectedIndex);
		}
	}
}
