/*
 * Holds the title-screen helpers other test classes build on, plus tests of the title itself.
 * Title reloads the scene and waits until it accepts input. Tap hits root 3D objects through the
 * camera, OpenSlots resets the slot window to its first page, and NewGame chains these with the
 * character form to enter a map. The tests check the HUD, ambient sound and camera on load, the
 * time buttons' colours, the form's refusals, a new game standing on MapIn1, and the privacy
 * policy window.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RogueLive.Tests
{
	// タイトル
	public class TitleTests
	{
		/// <summary>
		/// The fade panel's raycastTarget serves as the sign that a fade is still blocking input.
		/// </summary>
		static Image Fade => CommonObjects.effectDisplay.transform.Find("Fade").GetComponent<Image>();

		// タイトルを読み直し、フェードインが終わって入力を受けるまで進める
		internal static void Title(params string[] folders)
		{
			Game.LoadScene("title", "Title", folders);
			// All three must hold before the title takes taps: the trial object gone, the fade no
			// longer catching rays, and the message window idle.
			Game.Until(() => GameObject.Find("Trial") == null && !Fade.raycastTarget && !CommonObjects.messageWindow.operating);
		}

		// 3D のボタンをカメラ越しにタップ
		internal static void Tap(string name) =>
			Game.Tap(Host.Objects.First(o => o.name == name && o.transform.parent == null).transform.position);

		// 3D のボタンでスロットのウィンドウを開き、先頭のページにする
		internal static void OpenSlots(string button)
		{
			Tap(button);
			// Pressing Top makes Row numbers refer to the rows of the first page.
			Game.Press("TitleCanvas/SaveWindow/PageSelecter/Top");
		}

		internal static T Find<T>(string path) => GameObject.Find("TitleCanvas/" + path).GetComponent<T>();

		// HUD を隠し、環境音を鳴らし、カメラを置いてフェードイン
		[Fact]
		public void TitleHidesHudAndFadesIn()
		{
			Title();
			Assert.False(CommonObjects.statusWindow.gameObject.activeSelf);
			Assert.False(CommonObjects.bagWindow.gameObject.activeSelf);
			Assert.False(CommonObjects.shortcut.gameObject.activeSelf);
			Assert.Null(GameObject.Find("Trial"));
			var se = GameObject.Find("Wind").GetComponent<AudioSource>();
			Assert.True(se.isPlaying);
			// Settings store volume as 0 to 100, so the source volume is that value divided by
			// 100.
			Assert.Equal(CommonObjects.saveManager.commonData.settings.seVolume / 100f, se.volume);
			Assert.Equal(0f, Fade.color.a);
			var cam = CommonObjects.cameraController.mainCamera.transform;
			// The camera must sit 8 units from (4, 1, 7) and pitch down 40 degrees, both to three
			// decimal places.
			Assert.Equal(8f, Vector3.Distance(cam.position, new Vector3(4, 1, 7)), 3);
			Assert.Equal(40f, cam.eulerAngles.x, 3);
		}

		// AdvanceTime / ReturnTime で時刻がずれ、空と光の色がその時刻のものになる
		[Fact]
		public void TimeButtonsShiftTheHourOfSkyAndLight()
		{
			Title();
			var cam = CommonObjects.cameraController.mainCamera;
			var light = GameObject.Find("Light").GetComponent<Light>();
			var dusk = new Color(0.71f, 0.15f, 0.18f);
			// 17 時台は 18 時と同じ夕焼け、19 時台は 20 時と同じ夜
			for (int i = (17 - DateTime.Now.Hour + 24) % 24; i > 0; i--) Tap("AdvanceTime");
			Game.Step();
			Assert.Equal(dusk, cam.backgroundColor);
			Assert.Equal(dusk, light.color);
			// Two more hours reach 19, which shows night black.
			Tap("AdvanceTime");
			Tap("AdvanceTime");
			Game.Step();
			Assert.Equal(new Color(0, 0, 0), cam.backgroundColor);
			Assert.Equal(new Color(0, 0, 0), light.color);
			// Two steps back return to 17 and the dusk colour.
			Tap("ReturnTime");
			Tap("ReturnTime");
			Game.Step();
			Assert.Equal(dusk, cam.backgroundColor);
		}

		// タイトルで NewGame をタップし、スロットを選び、キャラクターを決めて Map0001 に入る
		internal static void NewGame(int row, string name, string toggle, string level, params string[] folders)
		{
			Title(folders);
			OpenSlots("NewGame");
			Game.Press("TitleCanvas/SaveWindow/Slots/Row" + row);
			Game.Press("TitleCanvas/SaveWindow/Decide");
			// One step lets the character form open before its fields are set.
			Game.Step();
			Find<TMP_InputField>("CharacterSetting/Name").text = name;
			Find<Toggle>("CharacterSetting/Sex/" + toggle).isOn = true;
			// The difficulty button both picks the level and submits the form.
			Game.Press("TitleCanvas/CharacterSetting/" + level);
			Game.Until(Game.Idle);
		}

		// 起動からタイトル、新しいゲーム、スロット、名前を経て Map0001 にプレイヤーが立つ
		[Fact]
		public void NewGameReachesMap0001WithThePlayer()
		{
			// The markup in the name must be stripped from simpleName.
			NewGame(1, "<b>アル</b>", "Female", "Hard");
			var save = CommonObjects.saveManager;
			Assert.Equal(1, save.commonData.currentSlot);
			Assert.Equal("アル", save.saveData.player.simpleName);
			Assert.Equal("ななし", save.saveData.player.nickname);
			Assert.False(save.saveData.player.male);
			// Hard gives challenge level 1.
			Assert.Equal(1, save.saveData.challengeLevel);
			Assert.Equal(1, save.saveData.mapID);
			// 女性のプレイヤーが MapIn 1 の上に立つ
			Assert.StartsWith("PlayerFemale", GameManager.Player.gameObject.name);
			Assert.Equal(GameObject.Find("MapIn1").transform.position, GameManager.Player.gameObject.transform.position);
			// A new game alone writes no save file for its slot.
			Assert.False(File.Exists(Path.Combine(Game.DataPath, "save001.dat")));
		}

		// 空の名前、空のニックネーム、性別なしは断られる
		[Fact]
		public void CharacterSettingRefusesEmptyNameNicknameOrNoSex()
		{
			Title();
			Tap("NewGame");
			Assert.Equal("上書きするスロットを選択してください", Find<TextMeshProUGUI>("SaveWindow/Head").text);
			// Deciding without pressing a row still opens the character form.
			Game.Press("TitleCanvas/SaveWindow/Decide");
			Game.Step();
			var name = Find<TMP_InputField>("CharacterSetting/Name");
			var nickname = Find<TMP_InputField>("CharacterSetting/Nickname");
			// The form starts with ParamTable.NameInit as the name.
			Assert.Equal("ななし", name.text);
			name.text = "";
			// The checks run name, then nickname, then sex, so each fix exposes the next refusal.
			Game.Press("TitleCanvas/CharacterSetting/Normal");
			Assert.Contains("不正な名前です", Game.Lines().Last());
			name.text = "アル";
			nickname.text = "";
			Game.Press("TitleCanvas/CharacterSetting/Normal");
			Assert.Contains("不正なニックネームです", Game.Lines().Last());
			nickname.text = "旅人";
			Game.Press("TitleCanvas/CharacterSetting/Normal");
			Assert.Contains("性別を選んでください", Game.Lines().Last());
			Assert.True(GameObject.Find("TitleCanvas/CharacterSetting").activeSelf);
			Game.Press("TitleCanvas/CharacterSetting/Back");
			Assert.Null(GameObject.Find("TitleCanvas/CharacterSetting"));
		}

		// プライバシーポリシーを events/PrivacyPolicy から出して閉じる
		[Fact]
		public void PrivacyPolicyShowsTextAndCloses()
		{
			Title();
			Tap("PrivacyPolicy");
			var text = Find<TextMeshProUGUI>("PrivacyPolicyWindow/Text");
			// The text may be empty at first, so the test waits for it and for the fade to release
			// input.
			Game.Until(() => text.text.Length > 0 && !Fade.raycastTarget);
			string file = Path.Combine(AppContext.BaseDirectory, "assets", "AssetBundles", "events", "PrivacyPolicy.txt");
			Assert.Equal(File.ReadAllText(file), text.text);
			// The camera controller is off while the window is open and back on once it closes.
			Assert.False(CommonObjects.cameraController.enable);
			Game.Press("TitleCanvas/PrivacyPolicyWindow/Close");
			Assert.Null(GameObject.Find("TitleCanvas/PrivacyPolicyWindow"));
			Assert.True(CommonObjects.cameraController.enable);
		}
	}
}
