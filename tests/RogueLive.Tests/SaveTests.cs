/*
 * Exercises saving and loading through SaveManager with real files under Game.DataPath. The
 * helpers read SaveManager's private key fields by reflection, so a case can decrypt a file to
 * inspect its JSON, or change it and encrypt it again. PlayAndAutosave deletes slot 0 and
 * common.dat before moving to the camp, so the files checked afterwards come from that autosave
 * alone. Cases that create other slots or common data delete them at the end.
 */
using System.IO;
using System.Reflection;
using System.Text;
using RogueLive.Save;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RogueLive.Tests
{
	// セーブとロード
	public class SaveTests
	{
		static SaveManager Save => CommonObjects.saveManager;
		static string File(string name) => Path.Combine(Game.DataPath, name);

		// ゲームの鍵で復号する (ファイルの中身を見る, 鍵を知っている者の改ざん)
		static string Key(string f) => (string)typeof(SaveManager).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		static string Decrypt(string name) =>
			Encoding.UTF8.GetString(Carving.Utility.Decryption(System.IO.File.ReadAllBytes(File(name)), Key("passward"), Key("salt")));
		static void Alter(string name, string from, string to)
		{
			var json = Decrypt(name);
			Assert.Contains(from, json);
			// Encrypting again with the game's own key means decryption succeeds, and only the
			// content check can reject the change.
			System.IO.File.WriteAllBytes(File(name), Carving.Utility.Encryption(Encoding.UTF8.GetBytes(json.Replace(from, to)), Key("passward"), Key("salt")));
		}

		// マップで持ち物とお金を持ち, キャンプへの移動 (死亡, 救助, ファストトラベルと同じ Utility.MoveCamp) でゲームにセーブさせる
		static void PlayAndAutosave(int keys = 1)
		{
			Game.EnterMap();
			Save.saveData.player.Money = 321;
			ItemBag.AutoPush(new MapObjectState { id = 101 }, 3, null);
			// AutoPush returns the stored node; setting its num lets a case store several keys in
			// one stack.
			ItemBag.AutoPush(new MapObjectState { id = 112 }, 1, null).num = keys;
			System.IO.File.Delete(File("save000.dat"));
			System.IO.File.Delete(File("common.dat"));
			Game.Run(Utility.MoveCamp(ParamTable.CampInit));
			Game.Until(Game.Idle);
		}

		[Fact]
		public void AutosaveWritesEncryptedSlotAndCommonFiles()
		{
			PlayAndAutosave();
			Assert.Contains("<color=#ffff00>No.0にセーブをしました</color>", Game.Lines());
			var raw = Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(File("save000.dat")));
			// Not even the header text can be read from the raw file.
			Assert.DoesNotContain("RogueLive", raw);
			var json = Decrypt("save000.dat");
			// The JSON is framed by head and version at the start and foot at the end.
			Assert.StartsWith("{\"head\":\"RogueLive\",\"version\":\"1.0.0\"", json);
			Assert.EndsWith("\"foot\":\"Carving\"}", json);
			Assert.Contains("\"money\":321", json);
			Assert.Contains("\"id\":101", json);
			var common = Decrypt("common.dat");
			// common.dat holds the slot list with the player's name and the current slot.
			Assert.Contains("\"slot\":0,\"name\":\"テスト\"", common);
			Assert.Contains("\"currentSlot\":0", common);
		}

		// 読み込むと同じ状態に戻る
		[Fact]
		public void LoadingASlotGivesTheSameStateBack()
		{
			PlayAndAutosave();
			var saved = Decrypt("save000.dat");
			// Going back to the title and resetting both managers makes the load rebuild all state
			// from the file.
			TitleTests.Title();     // タイトルに戻って読む
			Save.Reset();
			CommonObjects.Reset();
			Game.Run(Save.Load(0));
			Assert.Equal(SaveManager.Error.None, Save.error);
			// The loaded save data serialises back to exactly the JSON that was written.
			Assert.Equal(saved, JsonUtility.ToJson(Save.saveData));
			Assert.Equal(321, Save.saveData.player.Money);
			Assert.Equal("テスト", Save.saveData.player.simpleName);
			Assert.Equal(3, CommonObjects.itemBag.CountNum(new MapObjectState { id = 101 }, null));
			Assert.Equal(1, CommonObjects.rareBag.CountNum(new MapObjectState { id = 112 }, null));
		}

		// セーブのあとで書き換えたファイルは CheckProof で拒まれる
		[Fact]
		public void AlteredSaveIsRefusedByCheckProof()
		{
			Game.Start();
			Save.Reset();
			Game.Run(Save.Save(41));
			Assert.Equal(SaveManager.Error.None, Save.error);
			// Changing the head makes the load fail as Illegal.
			Alter("save041.dat", "\"head\":\"RogueLive\"", "\"head\":\"Other\"");
			Game.Run(Save.Load(41));
			Assert.Equal(SaveManager.Error.Illegal, Save.error);
			Alter("save041.dat", "\"head\":\"Other\"", "\"head\":\"RogueLive\"");
			// With the head restored, changing dummy1 alone is also refused.
			Alter("save041.dat", "\"dummy1\":0", "\"dummy1\":-1");
			Game.Run(Save.Load(41));
			Assert.Equal(SaveManager.Error.Illegal, Save.error);
			// 暗号のままの書き換えは復号で拒まれる
			var bytes = System.IO.File.ReadAllBytes(File("save041.dat"));
			// Changing the last byte of the encrypted file makes decryption fail, and the load
			// reports Illegal.
			bytes[bytes.Length - 1] ^= 0x5A;
			System.IO.File.WriteAllBytes(File("save041.dat"), bytes);
			Game.Run(Save.Load(41));
			Assert.Equal(SaveManager.Error.Illegal, Save.error);
			// A slot that was never saved reports NoFile.
			Game.Run(Save.Load(42));
			Assert.Equal(SaveManager.Error.NoFile, Save.error);
			Save.Delete(41);
		}

		// 古いデータの版でカギが 3 つ重なっていたセーブを LoadScript が 1 つに直す
		[Fact]
		public void LoadScriptMendsTheSaveOnLoad()
		{
			PlayAndAutosave(3);
			TitleTests.Title();
			Game.Run(Save.Load(0));
			Assert.Equal(SaveManager.Error.None, Save.error);
			// Loading leaves only one of the three stacked keys, while the other items keep their
			// count.
			Assert.Equal(1, CommonObjects.rareBag.CountNum(new MapObjectState { id = 112 }, null));
			Assert.Equal(3, CommonObjects.itemBag.CountNum(new MapObjectState { id = 101 }, null));
		}

		// スロットの一覧と設定は起動しなおしても残り, 設定は読み込みで反映される
		[Fact]
		public void CommonDataIsKeptAcrossARestart()
		{
			Game.Start();
			var common = Save.commonData;
			Save.Reset();
			Save.saveData.player.simpleName = "ゆうしゃ";
			common.currentSlot = 7;
			// Serialize copies the save's name into the common slot list under slot 7.
			common.Serialize(Save.saveData);
			common.settings.bgmVolume = 20;
			common.settings.messageAlpha = 40;
			Game.Run(Save.SaveCommon());
			Assert.Equal(SaveManager.Error.None, Save.error);
			Assert.True(System.IO.File.Exists(File("common.dat")));
			// The name is not readable in the raw common file.
			Assert.DoesNotContain("ゆうしゃ", Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(File("common.dat"))));

			// 起動しなおす
			Game.Boot();
			Game.Until(() => Game.Log().Contains("Please re-install"));
			common = Save.commonData;
			Assert.Equal(7, common.currentSlot);
			Assert.Equal("ゆうしゃ", common.GetInfo(7).name);
			// The volume and message-window alpha settings are percentages: 20 becomes 0.2 and 40
			// becomes 0.4.
			Assert.Equal(0.2f, CommonObjects.soundManager.transform.Find("BGM").GetComponent<AudioSource>().volume);
			Assert.Equal(0.4f, CommonObjects.messageWindow.GetComponent<Image>().color.a);
			Save.DeleteCommon();
		}

		[Fact]
		public void BrokenCommonFileRebuildsTheSlotListFromSaveFiles()
		{
			Directory.CreateDirectory(Game.DataPath);
			// A 3-byte common.dat cannot be read, and a 16-byte file that is not a real save
			// stands in slot 5.
			System.IO.File.WriteAllBytes(File("common.dat"), new byte[] { 1, 2, 3 });
			System.IO.File.WriteAllBytes(File("save005.dat"), new byte[16]);
			Game.Boot();
			Game.Until(() => Game.Log().Contains("Please re-install"));
			Assert.Contains("<color=#ffff00>セーブリストの読み込みに失敗しました</color>", Game.Lines());
			var info = Save.commonData.GetInfo(5);
			// The rebuilt entry for a save that cannot be read gets a fixed placeholder name and
			// the initial map ID.
			Assert.Equal("不明データ", info.name);
			Assert.Equal(ParamTable.MapInit, info.mapID);
			Save.Delete(5);
			Save.DeleteCommon();
		}
	}
}
