/*
 * Shows the player's equipment as one button per slot, where button i stands for slot
 * (Status.EquipParts)i. Beside the buttons it shows the player's extended stats and the detail of
 * the selected item. Clicking a selected slot again, or OnClickChange, hides this window and
 * passes the slot to EquipPartsWindow, which returns here through OpenWindow. OnClickRemove moves
 * the slot's item into the bag and clears the matching buffs.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RogueLive {
	public class EquipWindow : MonoBehaviour, IMenuWindow {
		// ------------------------------------------------------------ セレクト用ノード
		private class Node {
			public TextMeshProUGUI name { get; set; }
			public Button button { get; set; }
			/// <summary>
			/// Both table entries are null for an empty slot; SelectItem and OnClickRemove test
			/// this to tell empty slots apart.
			/// </summary>
			public MapObjectTable.Param mapObjectParam { get; set; }
			public EquipTable.Param equipParam { get; set; }
		}

		[SerializeField]
		private Transform equipList = null;
		[SerializeField]
		private Transform paramList = null;
		[SerializeField]
		private ScrollRect detailScroll = null;
		[SerializeField]
		private TextMeshProUGUI detailText = null;
		[SerializeField]
		private EquipPartsWindow partsWindow = null;

		private Node[]		nodes = default;
		/// <summary>
		/// Index of the selected slot button, kept across openings and handed to the parts window
		/// as the slot.
		/// </summary>
		private int			selectedIndex = 0;
		private TextMeshProUGUI[]		paramNumber = default;

		/// <summary>
		/// Also initializes the parts window, so only this window's InitWindow needs calling. The
		/// order of the equipList children must match Status.EquipParts, and each child needs a
		/// Button and a Name child.
		/// </summary>
		public void InitWindow() {
			// 装備セレクト用ノードを作成
			nodes = new Node[equipList.childCount];
			for (int i = 0, length = nodes.Length; i < length; i++) {
				Node node = new Node();
				Transform child = equipList.GetChild(i);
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

			// 子ウィンドウ
			partsWindow.InitWindow();
		}
		public MapObjectController.Decide UpdateWindow() {
			return MapObjectController.Decide.None;
		}

		public void OpenWindow() {
			// ウィンドウを開く
			gameObject.SetActive(true);

			// リストを更新
			UpdateList();

			// 選択中のアイテムにフォーカス
			SelectItem(selectedIndex);
		}
		/// <summary>
		/// Also closes the parts window, which empties its candidate list.
		/// </summary>
		public void CloseWindow() {
			// ウィンドウを閉じる
			gameObject.SetActive(false);

			// 装備リストを閉じる
			partsWindow.CloseWindow();
		}

		private void UpdateList() {
			// 装備ボタンを更新
			for (int i = 0, length = nodes.Length; i < length; i++) {
				Node node = nodes[i];
				// A slot counts as filled only when its state id is above 0.
				MapObjectState state = GameManager.Player.equipItems[(Status.EquipParts)i];
				if (state.id > 0) {
					node.mapObjectParam = CommonObjects.mapObjectTable[state.id];
					node.equipParam = CommonObjects.equipTable[state.id];
					node.name.SetText(node.mapObjectParam.Name);
				}
				else {
					node.mapObjectParam = null;
					node.equipParam = null;
					node.name.SetText("----");
				}
				node.button.interactable = true;
			}
		}
		/// <summary>
		/// Runs StatusAjustment on the player before reading player.status for the totals.
		/// </summary>
		private void SelectItem(int index) {
			GameManager.Player.StatusAjustment();

			// 装備のパラメータを表示
			MapObjectTable.Param param = nodes[index].mapObjectParam;
			if (param != null) {
				EquipTable.Param equipParam = nodes[index].equipParam;
				for (int i = 0, length = Status.ExtendParametersList.Length; i < length; i++) {
					Status.ExtendParameters extendParam = Status.ExtendParametersList[i];
					short num = equipParam[extendParam];
					short playerNum = GameManager.Player.status[extendParam];
					string playerNumString = string.Format("{0,3}", playerNum);
					string numString = (num > 0 ? "+" : (num == 0 ? " " : string.Empty)) + num;
					// Each row reads total(bonus). For example, a total of 15 with a +3 item gives
					// " 15(  +3)".
					paramNumber[i].SetText(string.Format("<mspace=1.5em>{0,3}({1,4})</mspace>", playerNumString, numString));
				}

				// 愛用度を取得
				ItemTable.Param ip = CommonObjects.itemTable[param.id];
				MapObjectState item = GameManager.Player.equipItems[(Status.EquipParts)index];
				string power = ip[ItemTable.Flag.Equip] && ip.stack == 0 ? $"愛用度:{(int)item.power}/{ParamTable.PowerMax}\n" : string.Empty;

				// 装備詳細を表示
				detailText.SetText("装備可能レベル:" + equipParam.equipLevel + "\n" + power + Utility.ReplaceTagText(param.detail));
				Utility.UpdateScrollText(detailText);
				detailScroll.verticalNormalizedPosition = 1.0f;
			}
			else {
				for (int i = 0, length = Status.ExtendParametersList.Length; i < length; i++) {
					Status.ExtendParameters extendParam = Status.ExtendParametersList[i];
					short num = GameManager.Player.status[extendParam];
					string numString = string.Format("{0,3}", num);
					// An empty slot shows only the player's totals.
					paramNumber[i].SetText(string.Format("<mspace=1.5em>{0,3}", numString));
				}
				detailText.SetText(string.Empty);
			}
			nodes[selectedIndex].button.interactable = true;
			nodes[index].button.interactable = false;
			selectedIndex = index;
		}
		/// <summary>
		/// The sound plays before selecting, so a second click both sounds and opens the parts
		/// window.
		/// </summary>
		public void OnClickItem(int index) {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			int prevIndex = selectedIndex;
			SelectItem(index);

			// 選択済みであった場合着ける
			if (prevIndex == index) {
				Change();
			}
		}
		/// <summary>
		/// selectedIndex doubles as the slot, and this window is closed before the parts window
		/// opens.
		/// </summary>
		private void Change() {
			// 装備を変更するウィンドウを開く
			CloseWindow();
			partsWindow.OpenWindow((Status.EquipParts)selectedIndex);
		}
		public void OnClickChange() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			Change();
		}
		/// <summary>
		/// Removing a weapon also calls RemoveWeapon before clearing weapon buffs; any other slot
		/// clears armor buffs. Without bag room nothing changes.
		/// </summary>
		public void OnClickRemove() {
			// はずせる装備か
			MapObjectTable.Param param = nodes[selectedIndex].mapObjectParam;
			if (param != null) {
				Status.EquipParts equipParts = (Status.EquipParts)selectedIndex;
				// Push returns null when the bag has no room. On success the item is already in
				// the bag before the slot is cleared.
				MapObjectState equips = GameManager.Player.equipItems[equipParts];
				// かばんに空きがあるかを判定
				if (CommonObjects.itemBag.Push(equips, 1, null) != null) {
					// 音を再生
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);

					// 装備をはずす
					GameManager.Player.equipItems.Clear(equipParts);

					// 武器だった場合はステータスアップもクリア
					if (equipParts == Status.EquipParts.Weapon) {
						GameManager.Player.RemoveWeapon();
						GameManager.Player.buffs.ClearWeapon();
					}
					else {
						GameManager.Player.buffs.ClearArmor();
					}

					// リストを更新
					UpdateList();
					SelectItem(selectedIndex);
				}
				else {
					CommonObjects.messageWindow.PushPlayer("かばんがぱんぱんだ");
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
				}
			}
			else {
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			}
		}
	}
}
