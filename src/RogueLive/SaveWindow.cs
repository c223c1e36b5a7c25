/*
 * Shows a paged list of save slots and lets the player pick one to save over or load, delete a
 * save, or strip placed map objects from a save. OpenWindow sets the mode and jumps to the page
 * holding the current slot. Button handlers set a pending Decide that the owner reads once through
 * UpdateWindow, with the chosen absolute slot in slot. Delete and clean-up ask for confirmation
 * through jobs run by flow, then a coroutine does the saving while a wait job holds flow busy.
 */
using System;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Carving;
using RogueLive.Save;

namespace RogueLive
{
	public class SaveWindow : MonoBehaviour
	{
		public enum Type
		{
			Save,
			Load,
		}
		public enum Decide
		{
			None,
			OK,
			Back,
		}

		/// <summary>
		/// Absolute slot number (page * rows + row) set by OnClickDecide; read it after
		/// UpdateWindow returns OK.
		/// </summary>
		public int slot { get; private set; }

		[SerializeField]
		Transform					slotList = null;
		[SerializeField]
		ScrollRect					detailScroll = null;
		[SerializeField]
		TextMeshProUGUI				detailText = null;
		[SerializeField]
		TextMeshProUGUI				decideText = null;
		[SerializeField]
		TextMeshProUGUI				headText = null;
		[SerializeField]
		PageSelecter				pageSelecter = null;
		[SerializeField]
		ChoicesSelecter				choicesSelecter = null;

		/// <summary>
		/// Runs the delete or clean-up confirmation job, then a wait job that the finishing
		/// coroutine pops; Update tracks page changes only when flow.Update() returns false.
		/// </summary>
		JobFlow						flow;

		/// <summary>
		/// One entry per child of slotList, so the array length is the number of rows per page and
		/// the divisor in every page/slot conversion.
		/// </summary>
		Node[]						nodes;
		int							page;
		int							selectedIndex;

		/// <summary>
		/// Pending decision written by the button handlers and cleared by UpdateWindow.
		/// </summary>
		Decide						action;

		Type						type;

		void Awake()
		{
			InitWindow();
		}

		public void InitWindow()
		{
			flow = new JobFlow(2);

			// Each child of slotList needs children named Slot, Name and Time with text components
			// and a Button on itself; a missing child makes Find return null and this loop throw.
			nodes = new Node[slotList.childCount];
			for (int i = 0, imax = nodes.Length; i < imax; i++)
			{
				Node node = new Node();
				Transform child = slotList.GetChild(i);
				node.slot = child.Find("Slot").GetComponent<TextMeshProUGUI>();
				node.name = child.Find("Name").GetComponent<TextMeshProUGUI>();
				node.time = child.Find("Time").GetComponent<TextMeshProUGUI>();
				node.button = child.GetComponent<Button>();
				nodes[i] = node;
			}
		}

		void Update()
		{
			// Page changes made on the page selecter show up here; the list is rebuilt and the
			// same row index is reselected on the new page.
			if (!flow.Update() && page != pageSelecter.page)
			{
				page = pageSelecter.page;
				UpdateList();
				SelectSlot(selectedIndex);
			}
		}

		public Decide UpdateWindow()
		{
			// Read-and-clear, so a caller polling every frame sees OK or Back only once.
			Decide a = action;
			action = Decide.None;
			return a;
		}

		public void OpenWindow(Type type)
		{
			this.type = type;
			if (type == Type.Load)
			{
				decideText.SetText("読み込み");
				headText.SetText("読み込むセーブを選択してください");
			}
			else
			{
				decideText.SetText("上書き");
				headText.SetText("上書きするスロットを選択してください");
			}

			gameObject.SetActive(true);
			pageSelecter.gameObject.SetActive(true);
			// Rounds up to whole pages, with at least one: with 25 slots and 10 rows, (25 + 9) /
			// 10 = 3 pages; with 0 slots, 1 page.
			pageSelecter.SetPageMax(Mathf.Max((CommonData.slotMax + nodes.Length - 1) / nodes.Length, 1));
			int slotAll = CommonObjects.saveManager.commonData.currentSlot;
			// With 10 rows and current slot 13, this opens page 1 with row 3 selected.
			page = slotAll / nodes.Length;
			selectedIndex = slotAll % nodes.Length;
			pageSelecter.SetPage(page);
			UpdateList();
			SelectSlot(selectedIndex);
		}

		public void CloseWindow()
		{
			gameObject.SetActive(false);
		}

		void UpdateList()
		{
			int pageNumAll = pageSelecter.pageMax;
			pageSelecter.SetPageMax(Mathf.Max((CommonData.slotMax + nodes.Length - 1) / nodes.Length, 1));
			// If the page count changed, the selecter may have moved its page, so the list follows
			// the selecter's page.
			if (pageNumAll != pageSelecter.pageMax)
			{
				page = pageSelecter.page;
			}
			for (int i = 0, imax = nodes.Length; i < imax; i++)
			{
				Node node = nodes[i];
				// Row 3 on page 1 with 10 rows is slot 13.
				int slotAll = i + page * nodes.Length;
				node.info = CommonObjects.saveManager.commonData.GetInfo(slotAll);
				if (node.info != null)
				{
					node.slot.SetText(string.Format("No.{0,2}", slotAll));
					node.name.SetText(string.Format("Lv{0,2} {1}", node.info.level, node.info.name));
					node.time.SetText(Carving.Utility.TimeString((int)node.info.playTime));
				}
				else
				{
					node.slot.SetText(string.Format("No.{0,2}", slotAll));
					node.name.SetText("----");
					node.time.SetText("---:--:--");
					detailText.SetText(string.Empty);
					node.info = null;
				}
				node.button.interactable = true;
			}
		}

		void SelectSlot(int index)
		{
			// index is a row on the current page, 0 to nodes.Length - 1, not an absolute slot.
			Node node = nodes[index];
			if (node.info != null)
			{
				MapTable.Param mapParam = CommonObjects.mapTable[node.info.mapID];
				// saveTime holds the DateTime.ToBinary form, so FromBinary restores it.
				DateTime saveTime = DateTime.FromBinary(node.info.saveTime);
				string str = string.Format(
					"{0}/{1}/{2} {3}:{4}:{5} {6}\n{7}\n{8}",
					saveTime.Year,
					saveTime.Month,
					saveTime.Day,
					saveTime.Hour,
					saveTime.Minute,
					saveTime.Second,
					CommonObjects.challengeTable[node.info.challengeLevel].name,
					mapParam.name,
					Utility.ReplaceTagText(mapParam.detail));
				detailText.SetText(str);
				Utility.UpdateScrollText(detailText);
				detailScroll.verticalNormalizedPosition = 1.0f;
			}
			else
			{
				detailText.SetText(string.Empty);
			}
			// Re-enabling the old row before disabling the new one keeps the new row disabled when
			// both are the same; the disabled button marks the selection.
			nodes[selectedIndex].button.interactable = true;
			nodes[index].button.interactable = false;
			selectedIndex = index;
		}

		public void OnClickSlot(int index)
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			SelectSlot(index);
		}

		public void OnClickDecide()
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			action = Decide.None;
			int saveSlot = selectedIndex + page * nodes.Length;
			// Saving may target an empty slot, but loading needs a slot that has info.
			if (type == Type.Save)
			{
				slot = saveSlot;
				action = Decide.OK;
			}
			else
			{
				Node node = nodes[selectedIndex];
				if (node.info != null)
				{
					slot = saveSlot;
					action = Decide.OK;
				}
			}
		}

		public void OnClickDelete()
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			int saveSlot = selectedIndex + page * nodes.Length;
			Node node = nodes[selectedIndex];
			if (node.info != null)
			{
				choicesSelecter.OpenWindow(
					"No." + saveSlot + "のセーブデータを削除しますか？",
					ChoicesSelecter.yesNo);
				// Clearing first makes the confirmation the only queued job.
				flow.Clear();
				flow.PushBack(JobDelete);
			}
		}

		public void OnClickBack()
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			action = Decide.Back;
		}

		bool JobDelete()
		{
			// Choice 0 deletes, choice 1 cancels, and any other result means no choice yet.
			switch (choicesSelecter.UpdateWindow())
			{
				case 0:
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
					int saveSlot = selectedIndex + page * nodes.Length;
					if (CommonObjects.saveManager.Delete(saveSlot))
					{
						CommonObjects.messageWindow.PushSystem("削除しました");
						// The slot's entry in common data is dropped only after the save file was
						// deleted, then a wait job holds flow until SaveCommon finishes.
						CommonObjects.saveManager.commonData.DeleteSlot(saveSlot);
						flow.Clear();
						flow.PushBack(Utility.JobWait);
						StartCoroutine(SaveCommon());
						return true;
					}
					else
					{
						CommonObjects.messageWindow.PushSystem("削除に失敗しました");
						return false;
					}
				case 1:
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					return false;
				default:
					return true;
			}
		}

		IEnumerator SaveCommon()
		{
			// The list is refreshed whether or not the common save failed; PopFront then removes
			// the wait job so Update resumes page tracking.
			yield return CommonObjects.saveManager.SaveCommon();
			if (CommonObjects.saveManager.error != SaveManager.Error.None)
			{
				CommonObjects.messageWindow.PushSystem("セーブに失敗しました");
			}
			UpdateList();
			SelectSlot(selectedIndex);
			flow.PopFront();
		}

		public void OnClickCleanUp()
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			int saveSlot = selectedIndex + page * nodes.Length;
			Node node = nodes[selectedIndex];
			if (node.info != null)
			{
				choicesSelecter.OpenWindow(
					"No." + saveSlot + "のセーブデータのマップ上に設置したオブジェクトを全て削除します",
					ChoicesSelecter.yesNo);
				flow.Clear();
				flow.PushBack(JobCleanUp);
			}
		}

		public bool JobCleanUp()
		{
			switch (choicesSelecter.UpdateWindow())
			{
				case 0:
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
					int saveSlot = selectedIndex + page * nodes.Length;
					flow.Clear();
					flow.PushBack(Utility.JobWait);
					StartCoroutine(CleanUp(saveSlot));
					return true;
				case 1:
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					return false;
				default:
					return true;
			}
		}

		IEnumerator CleanUp(int slot)
		{
			// Loads the slot into saveData, removes placed objects, saves the slot, then saves
			// common data; each step runs only if the one before reported no error, and the
			// message says which step failed.
			yield return CommonObjects.saveManager.Load(slot);
			if (CommonObjects.saveManager.error != SaveManager.Error.None)
			{
				CommonObjects.messageWindow.PushSystem("読み込みに失敗しました");
			}
			else
			{
				CommonObjects.saveManager.saveData.CleanMaps();
				yield return CommonObjects.saveManager.Save(slot);
				if (CommonObjects.saveManager.error == SaveManager.Error.None)
				{
					yield return CommonObjects.saveManager.SaveCommon();
					if (CommonObjects.saveManager.error == SaveManager.Error.None)
					{
						CommonObjects.messageWindow.PushSystem("No." + slot + "にセーブをしました");
					}
					else
					{
						CommonObjects.messageWindow.PushSystem("共通データのセーブに失敗しました");
					}
				}
				else
				{
					CommonObjects.messageWindow.PushSystem("No." + slot + "のセーブに失敗しました");
				}
			}
			flow.PopFront();
		}

		/// <summary>
		/// One row's widgets plus the save info for its slot; null info marks an empty slot.
		/// </summary>
		class Node
		{
			public TextMeshProUGUI slot { get; set; }
			public TextMeshProUGUI name { get; set; }
			public TextMeshProUGUI time { get; set; }
			public Button button { get; set; }
			public CommonData.SaveInfo info { get; set; }
		}
	}
}
