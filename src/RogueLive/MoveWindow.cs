/*
 * Lists the saved camps as pages of clickable rows and moves the player to the chosen one after
 * payment and a confirmation. OpenWindow jumps to the page and row of the current camp, and Update
 * follows the shared page selector. Clicking the selected row again, or the move button, checks
 * money and opens a yes/no prompt whose handler JobChoice is queued on the JobFlow. Confirming
 * starts StartMove, which deducts the cost, fades out, counts the move and yields to
 * Utility.MoveCamp.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RogueLive {
	/// <summary>
	/// 移動ウィンドウの管理クラス
	/// </summary>
	public class MoveWindow : MonoBehaviour, IMenuWindow {
		/// <summary>
		/// Holds one row's widgets plus the camp and map table entries it shows; both params are
		/// null on an empty row.
		/// </summary>
		class Node {
			public TextMeshProUGUI name { get; set; }
			public TextMeshProUGUI cost { get; set; }
			public Button button { get; set; }
			public CampTable.Param campParam { get; set; }
			public MapTable.Param mapParam { get; set; }
		}
		[SerializeField]
		Transform campList;
		[SerializeField]
		ScrollRect detailScroll;
		[SerializeField]
		TextMeshProUGUI detailText;
		[SerializeField]
		TextMeshProUGUI moneyText;
		//処理状態
		Carving.JobFlow flow;
		//ノード
		Node[] nodes;
		//表示中のページ
		int page;
		//選択中のキャンプ番号
		int selectedIndex;
		// 実行動作
		MapObjectController.Decide action = MapObjectController.Decide.None;

		/// <summary>
		/// 初期設定
		/// </summary>
		public void InitWindow() {
			flow = new Carving.JobFlow(2);
			// One node is made per child of campList, found by the child names Name and Cost; the
			// child count sets how many camps fit on a page.
			nodes = new Node[campList.childCount];
			for (int i = 0, max = nodes.Length; i < max; ++i) {
				Node node = new Node();
				Transform child = campList.GetChild(i);
				node.name = child.Find("Name").GetComponent<TextMeshProUGUI>();
				node.cost = child.Find("Cost").GetComponent<TextMeshProUGUI>();
				node.button = child.GetComponent<Button>();
				nodes[i] = node;
			}
		}

		/// <summary>
		/// 更新処理
		/// </summary>
		void Update() {
			if (!flow.Update()) {
				// When the page changes, the rows are rebuilt and the same row index is reselected
				// on the new page.
				if (page != CommonObjects.pageSelecter.page) {
					page = CommonObjects.pageSelecter.page;
					UpdateList();
					SelectCamp(selectedIndex);
				}
			}
		}

		/// <summary>
		/// ボタン処理
		/// </summary>
		/// <returns></returns>
		public MapObjectController.Decide UpdateWindow() {
			// The pending action is read and then cleared, so each result is reported only once.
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
			// The page count is the ceiling of camps divided by rows, and at least 1. For example,
			// 7 camps on 5 rows gives (7+4)/5 = 2 pages, and 0 camps still gives 1.
			CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.saveManager.saveData.camps.Count + nodes.Length - 1) / nodes.Length, 1));
			// Finds the current camp's position in the saved list; for example, index 12 with 5
			// rows gives page 2, row 2.
			int index = CommonObjects.saveManager.saveData.camps.FindIndex(x => x == CommonObjects.mapBackupData.campID);
			page = index / nodes.Length;
			selectedIndex = index % nodes.Length;
			CommonObjects.pageSelecter.SetPage(page);
			UpdateList();
			SelectCamp(selectedIndex);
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
			// The page count is recomputed here too; if it changed, SetPageMax may have clamped
			// the page, so the local page is resynced from the selector.
			int max = CommonObjects.pageSelecter.pageMax;
			CommonObjects.pageSelecter.SetPageMax(Mathf.Max((CommonObjects.saveManager.saveData.camps.Count + nodes.Length - 1) / nodes.Length, 1));
			if (max != CommonObjects.pageSelecter.pageMax) {
				page = CommonObjects.pageSelecter.page;
			}
			moneyText.SetText($"{CommonObjects.saveManager.saveData.player.Money,9}CB");
			for (int i = 0, imax = nodes.Length; i < imax; ++i) {
				var node = nodes[i];
				// Row i on page p shows camp i + p × rows; rows past the end show dashes and have
				// null params.
				int num = i + page * nodes.Length;
				if (num < CommonObjects.saveManager.saveData.camps.Count) {
					node.campParam = CommonObjects.campTable[CommonObjects.saveManager.saveData.camps[num]];
					node.mapParam = CommonObjects.mapTable[node.campParam.mapID];
					node.name.SetText(node.campParam.name.ReplaceTagText());
					node.cost.SetText($"<mspace=1.3em>{node.campParam.cost,5}</mspace>");
				} else {
					node.campParam = null;
					node.mapParam = null;
					node.name.SetText($"----");
					node.cost.SetText($"<mspace=1.3em>-----</mspace>");
				}
				// Every row is re-enabled here; the SelectCamp call that follows disables the
				// selected one.
				node.button.interactable = true;
			}
		}

		/// <summary>
		/// キャンプを選択する
		/// </summary>
		/// <param name="index"></param>
		void SelectCamp(int index) {
			int num = index + page * nodes.Length;
			if (num < CommonObjects.saveManager.saveData.camps.Count) {
				var node = nodes[index];
				// The detail shows the map name, then the map and camp details with their tags
				// replaced, scrolled to the top.
				detailText.SetText(node.mapParam.name + "\n" + (node.mapParam.detail + "\n" +  node.campParam.detail).ReplaceTagText());
				Utility.UpdateScrollText(detailText);
				detailScroll.verticalNormalizedPosition = 1.0f;
			} else {
				detailText.SetText(string.Empty);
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
		public void OnClickCamp(int index) {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			var now = selectedIndex;
			SelectCamp(index);
			// The first click only selects a row; a click on the row that is already selected goes
			// on to Move.
			if (now == index) {
				Move();
			}
		}
		
		/// <summary>
		/// 場所を変える
		/// </summary>
		void Move() {
			int num = selectedIndex + page * nodes.Length;
			if (num < CommonObjects.saveManager.saveData.camps.Count) {
				var node = nodes[selectedIndex];
				// A cost equal to the player's money is allowed. A cost of 0 leaves the payment
				// line out of the prompt.
				if (node.campParam.cost <= CommonObjects.saveManager.saveData.player.Money) {
					var message = (node.campParam.cost > 0 ? node.campParam.cost + "CB支払って\n" : string.Empty) + node.campParam.name + "に移動しますか？";
					CommonObjects.choicesSelecter.OpenWindow(message, ChoicesSelecter.yesNo);
					// Pending jobs are cleared so that JobChoice is the only job handling the
					// prompt's answer.
					flow.Clear();
					flow.PushBack(JobChoice);
				} else {
					CommonObjects.messageWindow.PushPlayer("お金が足りない");
				}
			}
		}

		/// <summary>
		/// 選択
		/// </summary>
		public void OnClickMove() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			Move();
		}

		/// <summary>
		/// Yes/Noウィンドウの処理
		/// </summary>
		/// <returns></returns>
		bool JobChoice() {
			switch (CommonObjects.choicesSelecter.UpdateWindow()) {
			// Choice 0 confirms: JobWait replaces this job and the move coroutine starts. Choice 1
			// declines with just a click. Any other value means no answer yet.
			case 0:
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
				flow.Clear();
				flow.PushBack(Utility.JobWait);
				CommonObjects.effectDisplay.RaycastTarget = true;
				GameManager.CallStartCoroutine(StartMove());
				return true;
			case 1:
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
				return false;
			default:
				return true;
			}
		}

		IEnumerator StartMove() {
			GameManager.FlushMessage();
			var node = nodes[selectedIndex];
			// Money is taken before the fade, using the node that is still selected. After the
			// fade, the move is counted, the JobWait queued in JobChoice is popped, and MoveCamp's
			// routine is yielded to.
			CommonObjects.saveManager.saveData.player.Money -= node.campParam.cost;
			CommonObjects.effectDisplay.FadeOut(0);
			while (CommonObjects.effectDisplay.FadeRunning()) {
				yield return null;
			}
			CommonObjects.Records.MoveCamp++;
			CommonObjects.effectDisplay.RaycastTarget = true;
			flow.PopFront();
			yield return Utility.MoveCamp(node.campParam.id);
		}
	}
}
