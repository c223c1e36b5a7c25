/*
 * Drives the title screen's save slots through the same SaveWindow buttons a player would press.
 * Each test first builds a save: it starts a new game in the Slots folder, lets the game save
 * itself on the move to camp, then returns to the title. It then exercises Continue, LoadGame,
 * clean-up or delete. All helpers share the static save manager, so results are read from
 * Save.saveData and Save.commonData once the game settles, and files are checked directly on disk.
 */
using System.IO;
using System.Linq;
using RogueLive.Save;
using TMPro;
using UnityEngine;
using Xunit;

namespace RogueLive.Tests
{
	// セーブスロット: つづきから、選んだスロットのロード、削除と片付け。
	// マップは Scenes/Slots/Map0001.json。スロット 1 にはどのテストもセーブしない
	public class SlotTests
	{
		static SaveManager Save => CommonObjects.saveManager;
		/// <summary>
		/// The d3 format pads the slot to three digits, so slot 2 becomes save002.dat, the file the
		/// tests truncate or expect to vanish.
		/// </summary>
		static string SaveFile(int slot) => Path.Combine(Game.DataPath, $"save{slot:d3}.dat");
		// 最後のメッセージか
		static bool SaidLast(string text) => Game.Lines().Last().Contains(text);
		static string Text(string path) => TitleTests.Find<TextMeshProUGUI>("SaveWindow/" + path).text;
		static void Press(string path) => Game.Press("TitleCanvas/SaveWindow/" + path);

		// 新しいゲームでマップに入り、キャンプへの移動 (Utility.MoveCamp) でゲーム自身にセーブさせて、タイトルに戻る
		static void NewGameAndSave(int row, string name)
		{
			TitleTests.NewGame(row, name, "Male", "Normal", "Slots");
			Game.Run(Utility.MoveCamp(ParamTable.CampInit));
			// The error and slot info are checked right after the camp move, so a failed save
			// stops the test here rather than in a later load.
			Assert.Equal(SaveManager.Error.None, Save.error);
			Assert.Equal(name, Save.commonData.GetInfo(row).name);
			Game.Until(Game.Idle);
			TitleTests.Title("Slots");
		}

		// Continue で今のスロットのセーブを読み、そのマップのキャンプに入る
		[Fact]
		public void ContinueLoadsTheCurrentSlotAndEntersItsMap()
		{
			NewGameAndSave(0, "つづき");
			// Keeping the object held before Continue lets the NotSame check prove a fresh load
			// replaced it.
			var before = Save.saveData;
			TitleTests.Tap("Continue");
			Game.Until(Game.Idle);
			// The load message need not be the last line once the map is entered, so the last six
			// lines are searched.
			Assert.Contains(Game.Lines().TakeLast(6), l => l.Contains("No.0のセーブデータを読み込みました"));
			Assert.NotSame(before, Save.saveData);
			Assert.Equal("つづき", Save.saveData.player.name);
			Assert.True(Save.saveData.startCamp);
			Assert.NotNull(GameManager.Player);
		}

		// 今のスロットのファイルがなければ「読み込みに失敗しました」、壊れていれば「不正なデータです」、タイトルに残る
		[Fact]
		public void ContinueRefusesAMissingOrTamperedFile()
		{
			// Slot 1 gets a new game but no camp move, so its file is absent and Continue must
			// report a read failure.
			TitleTests.NewGame(1, "なし", "Male", "Normal", "Slots");
			TitleTests.Title("Slots");
			TitleTests.Tap("Continue");
			Game.Until(() => SaidLast("読み込みに失敗しました"));

			NewGameAndSave(0, "こわす");
			var bytes = File.ReadAllBytes(SaveFile(0));
			// Dropping the last byte leaves the file present but altered, which must give the
			// invalid-data message rather than the read-failure one.
			File.WriteAllBytes(SaveFile(0), bytes.Take(bytes.Length - 1).ToArray());
			TitleTests.Tap("Continue");
			Game.Until(() => SaidLast("不正なデータです"));
			// Thirty more frames give any late scene change time to happen before checking that
			// the game never initialised and the title is still up.
			Game.Step(30);
			Assert.False(GameManager.Initialized);
			Assert.NotNull(GameObject.Find("TitleManager"));
		}

		// LoadGame で選んだスロットを読む (空のスロットでは決定できない)
		[Fact]
		public void LoadGameLoadsTheChosenSlot()
		{
			NewGameAndSave(2, "ロード");
			// Starting another game in slot 0 makes slot 0 current, so currentSlot being 2 later
			// shows LoadGame switched to the chosen slot.
			TitleTests.NewGame(0, "べつ", "Female", "Normal", "Slots");
			TitleTests.Title("Slots");
			TitleTests.OpenSlots("LoadGame");
			Assert.Equal("読み込むセーブを選択してください", Text("Head"));
			// Row1 holds no save, so Decide must leave the window open; two frames give it time to
			// close if it wrongly accepted.
			Press("Slots/Row1");
			Press("Decide");
			Game.Step(2);
			Assert.NotNull(GameObject.Find("TitleCanvas/SaveWindow"));
			Press("Slots/Row2");
			Assert.Equal("Lv 1 ロード", Text("Slots/Row2/Name"));
			Assert.Contains("ふつう\nはじまりのむら", Text("Detail/Text"));
			Press("Decide");
			Game.Until(Game.Idle);
			Assert.Equal(2, Save.commonData.currentSlot);
			Assert.Equal("ロード", Save.saveData.player.name);
			Assert.True(Save.saveData.player.male);
		}

		// SaveWindow でスロットを片付け (置いた物のうち Rare でない物を消してセーブし直す)、削除する (いいえなら消さない)
		[Fact]
		public void SaveWindowCleansUpAndDeletesASlot()
		{
			NewGameAndSave(2, "けす");
			TitleTests.OpenSlots("LoadGame");
			Press("Slots/Row2");
			Press("CleanUp");
			Assert.Equal("No.2のセーブデータのマップ上に設置したオブジェクトを全て削除します", Text("ChoicesSelecter/Title"));
			Press("ChoicesSelecter/Choices/Yes");
			Game.Until(() => SaidLast("No.2にセーブをしました"));
			Game.Run(Save.Load(2));
			// Distinct collapses copies, so the check passes when every placed object left on
			// every map has state id 112, however many there are.
			Assert.Equal(new[] { 112 }, Save.saveData.maps.SelectMany(m => m.objs).Select(o => o.state.id).Distinct());

			Press("Delete");
			Assert.Equal("No.2のセーブデータを削除しますか？", Text("ChoicesSelecter/Title"));
			Press("ChoicesSelecter/Choices/No");
			Assert.True(File.Exists(SaveFile(2)));
			Press("Delete");
			Press("ChoicesSelecter/Choices/Yes");
			// Waiting for the row to show ---- as well as the message makes the checks below run
			// only after the list has redrawn.
			Game.Until(() => SaidLast("削除しました") && Text("Slots/Row2/Name") == "----");
			Assert.False(File.Exists(SaveFile(2)));
			// A null info shows the slot entry was removed from the common data, not just the
			// file.
			Assert.Null(Save.commonData.GetInfo(2));
		}
	}
}
