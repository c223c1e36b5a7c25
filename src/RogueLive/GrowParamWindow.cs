/*
 * Lets the player spend a growth item from the rare bag to raise one basic parameter by 1.
 * OpenWindow(itemNode) turns the item's GrowParam effects into a bit mask of the parameters it may
 * raise, and button i stands for (Status.BasicParameters)i. Selecting a button previews the change
 * to the extended stats. A second click, or OnClickGrowth, asks yes or no, and JobChoice reads the
 * answer; the flow runs JobChoice from Update every frame until it returns false.
 */
using Carving;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RogueLive {
	public class GrowParamWindow : MonoBehaviour, IMenuWindow {
		// ------------------------------------------------------------ セレクト用ノード
		private class Node {
			public TextMeshProUGUI name { get; set; }
			public TextMeshProUGUI param { get; set; }
			public Button button { get; set; }
		}

		[SerializeField]
		private Transform paramList = null;
		[SerializeField]
		private Transform growthList = null;
		[SerializeField]
		private GrowthWindow growthWindow = null;

		/// <summary>
		/// Holds JobChoice while the yes/no question is open.
		/// </summary>
		private JobFlow		flow = default;
		private Node[]		nodes = default;
		private int			selectedIndex = 0;
		private TextMeshProUGUI[]		paramNumber = default;
		/// <summary>
		/// Rare bag entry that will be spent; CloseWindow clears it.
		/// </summary>
		private ItemBag.Node		itemNode = default;
		/// <summary>
		/// Bit i set means basic parameter i can be raised with this item.
		/// </summary>
		private int					targetStatus = default;

		/// <summary>
		/// Each growthList child needs a Button plus Name and Param children.
		/// </summary>
		public void InitWindow() {
			// フロー初期化
			flow = new JobFlow(1);

			// 能力値成長セレクト用ノードを作成
			nodes = new Node[growthList.childCount];
			for (int i = 0, length = nodes.Length; i < length; i++) {
				Node node = new Node();
				Transform child = growthList.GetChild(i);
				node.name = child.Find("Name").GetComponent<TextMeshProUGUI>();
				node.param = child.Find("Param").GetComponent<TextMeshProUGUI>();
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
		}
		private void Update() {
			flow.Update();
		}
		public MapObjectController.Decide UpdateWindow() {
			return MapObjectController.Decide.None;
		}

		public void OpenWindow(ItemBag.Node itemNode) {
			// 成長素材を開く
			this.itemNode = itemNode;

			// どのパラメータが上がるかを判定
			targetStatus = 0;
			ItemTable.Param item = CommonObjects.itemTable[itemNode.state.id];
			for (int i = 0; i < ItemTable.effectMax; i++) {
				Effects.Param effectParam = item.GetEffect(i);
				if (effectParam.type == Effects.Type.GrowParam) {
					for (int j = 0; j < Effects.Param.paramMax; j++) {
						// A positive value v marks parameter v - 1, so values 2 and 4 set bits 1
						// and 3, giving a mask of 10. A negative value marks every basic parameter
						// and skips that effect's remaining values. A 0 is ignored.
						int value = (int)effectParam[j];
						if (value != 0) {
							if (value < 0) {
								// 全パラメータにチェック
								for (int k = 0, max = System.Enum.GetValues(typeof(Status.BasicParameters)).Length; k < max; k++) {
									targetStatus |= 1 << k;
								}
								break;
							}
							targetStatus |= 1 << (value - 1);
						}
					}
				}
			}

			// ウィンドウを開く
			gameObject.SetActive(true);

			// リストを更新
			UpdateList();

			// 選択中のアイテムにフォーカス
			SelectParam(selectedIndex);
		}
		public void OpenWindow() {

		}
		public void CloseWindow() {
			itemNode = null;

			// ウィンドウを閉じる
			gameObject.SetActive(false);
		}

		/// <summary>
		/// Rows outside the mask show dashes but stay clickable; Growth ignores them.
		/// </summary>
		private void UpdateList() {
			// 成長ボタンを更新
			for (int i = 0, length = nodes.Length; i < length; i++) {
				Node node = nodes[i];
				if ((targetStatus & (1 << i)) != 0) {
					node.name.SetText(Status.GetParamName((Status.BasicParameters)i));
					node.param.SetText(string.Format("<mspace=1.3em>{0,2}</mspace>", GameManager.Player.status[(Status.BasicParameters)i]));
				}
				else {
					node.name.SetText("---");
					node.param.SetText("<mspace=1.3em>--</mspace>");
				}
				node.button.interactable = true;
			}
		}
		/// <summary>
		/// Builds two copies of the extended status from the player's status and raises the chosen
		/// basic parameter by 1 in one of them, capped at ParamTable.BasicParameterMax. Both copies
		/// are then recomputed with equipment and buffs, so their difference shows what the raise
		/// would change.
		/// </summary>
		private void SelectParam(int index) {
			PlayerObject player = GameManager.Player;
			player.StatusAjustment();
			Status.ExtendStatus nextStatus = new Status.ExtendStatus(player, player.status);
			Status.ExtendStatus currStatus = new Status.ExtendStatus(player, player.status);
			nextStatus[(Status.BasicParameters)index] = (short)Mathf.Min(nextStatus[(Status.BasicParameters)index] + 1, ParamTable.BasicParameterMax);
			nextStatus.UpdateStatus(player, player.equipItems, player.buffs);
			currStatus.UpdateStatus(player, player.equipItems, player.buffs);

			// パラメータを表示
			for (int i = 0, length = Status.ExtendParametersList.Length; i < length; i++) {
				Status.ExtendParameters extendParam = Status.ExtendParametersList[i];
				short num = currStatus[extendParam];
				string numString = string.Format("{0,3}", num);
				// The difference column appears only when the selected parameter can be raised
				// with this item.
				if ((targetStatus & (1 << index)) != 0) {
					short nextNum = nextStatus[extendParam];
					// Shown as a change. For example, current 12 and next 14 give +2, and no
					// change gives a space before 0.
					string nextNumString = (num < nextNum ? "+" : (nextNum - num == 0 ? " " : string.Empty)) + (nextNum - num);
					paramNumber[i].SetText(string.Format("<mspace=1.3em>{0,3}", numString) + string.Format("({0,4})</mspace>", nextNumString));
				}
				else {
					paramNumber[i].SetText(string.Format("<mspace=1.3em>{0,3}</mspace>", numString));
				}
			}

			// 能力値の表示を更新
			for (int i = 0, length = nodes.Length; i < length; i++) {
				Node node = nodes[i];
				if ((targetStatus & (1 << i)) != 0) {
					if (i == index) {
						// The selected row reads current+1/max. The other rows start with two
						// spaces so the numbers stay in the same columns.
						node.param.SetText(string.Format("<mspace=1.3em>{0,2}+1/{1,2}</mspace>", player.status[(Status.BasicParameters)i], ParamTable.BasicParameterMax));
					}
					else {
						node.param.SetText(string.Format("<mspace=1.3em>  {0,2}/{1,2}</mspace>", player.status[(Status.BasicParameters)i], ParamTable.BasicParameterMax));
					}
				}
				else {
					node.param.SetText("<mspace=1.3em>--</mspace>");
				}
			}
			nodes[selectedIndex].button.interactable = true;
			nodes[index].button.interactable = false;
			selectedIndex = index;
		}
		public void OnClickParam(int index) {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			int prevIndex = selectedIndex;
			SelectParam(index);

			// 選択済みであった場合成長
			if (prevIndex == index) {
				Growth();
			}
		}
		/// <summary>
		/// Does nothing for a parameter outside the mask; at the cap it posts a message instead of
		/// asking.
		/// </summary>
		private void Growth() {
			// 成長対象なら
			if ((targetStatus & (1 << selectedIndex)) != 0) {
				// まだ成長可能なら
				if (ParamTable.BasicParameterMax > GameManager.Player.status[(Status.BasicParameters)selectedIndex]) {
					CommonObjects.choicesSelecter.OpenWindow(Status.GetParamName((Status.BasicParameters)selectedIndex) + "をアップしますか？", ChoicesSelecter.yesNo);
					// Clearing first leaves JobChoice as the only job in the flow.
					flow.Clear();
					flow.PushBack(JobChoice);
				}
				else {
					CommonObjects.messageWindow.PushPlayer("これ以上アップできない");
				}
			}
		}
		public void OnClickGrowth() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			Growth();
		}
		public void OnClickBack() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			CloseWindow();
			growthWindow.OpenWindow();
		}

		// 成長するか
		private bool JobChoice() {
			// Any result other than 0 or 1 means the question is still open, so returning true
			// keeps the job running.
			switch (CommonObjects.choicesSelecter.UpdateWindow()) {
				// 成長する
				case 0:
					// Yes spends one of the item, raises the parameter, runs StatusAjustment and
					// returns to the growth window; returning false ends the job.
					CommonObjects.rareBag.Pop(itemNode, 1);

					// 成功
					PlayerObject player = GameManager.Player;
					CommonObjects.messageWindow.PushPlayer(Status.GetParamName((Status.BasicParameters)selectedIndex) + "が1アップした");
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
					player.status[(Status.BasicParameters)selectedIndex]++;
					player.StatusAjustment();

					// リストを抜ける
					CloseWindow();
					growthWindow.OpenWindow();
					return false;
				// 成長しない
				case 1:
					// No ends the job but leaves this window open with the same selection.
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					return false;
			}
			// 選択中
			return true;
		}
	}
}
