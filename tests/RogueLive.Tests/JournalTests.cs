/*
 * Exercises the journal tab of the bag menu. Each test calls Open, which enters a map and can
 * change save data first. Open then opens the menu and presses one of the entries Main0 to Main8,
 * and the test reads the TMP texts under JournalWindow. xUnit disposes the class after every test,
 * and Dispose leaves the menu on the Item tab and closed, because the menu and the journal keep
 * their last state from one test to the next.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RogueLive.Tests
{
	// かばんのメニューのジャーナル
	public class JournalTests : System.IDisposable
	{
		static Transform Journal(string path) => CommonObjects.menuWindow.transform.Find("JournalWindow/" + path);
		static string Text(string path) => Journal(path).GetComponent<TMP_Text>().text;
		static void Choose(int i) => Game.Press(CommonObjects.choicesSelecter.transform.Find("Choices/Choice" + i));

		// マップに入り、かばんのボタンでメニューを開いてジャーナルのタブから項目を選ぶ
		static void Open(int contents, System.Action before = null)
		{
			Game.EnterMap();
			// before runs after the map is entered but before the menu opens, so the journal shows
			// the changed data.
			before?.Invoke();
			Game.PressTrigger(CommonObjects.bagWindow);
			Game.Until(() => CommonObjects.menuWindow.operating);
			Game.Press(CommonObjects.menuWindow.transform.Find("MenuSelecter/Journal"));
			// 日記は前に開いたページを覚えているので、戻るで項目の一覧まで戻る
			for (int i = 0; i < 2 && Journal("Back").gameObject.activeSelf; i++) Game.Press(Journal("Back"));
			Game.Press(Journal("Contents/Main" + contents));
		}

		// メニューは最後のタブを覚えているので、ほかのテストのためにアイテムのタブに戻して閉じる
		public void Dispose()
		{
			// Some tests end on the title screen, so a map is entered again before the menu is
			// touched.
			if (!GameManager.Initialized) Game.EnterMap();
			// Some tests end with the menu open and some with it closed, so open it only when
			// needed.
			if (!CommonObjects.menuWindow.operating)
			{
				Game.PressTrigger(CommonObjects.bagWindow);
				Game.Until(() => CommonObjects.menuWindow.operating);
			}
			Game.Press(CommonObjects.menuWindow.transform.Find("MenuSelecter/Item"));
			// The bag button now closes the menu.
			Game.PressTrigger(CommonObjects.bagWindow);
			Game.Until(Game.Idle);
		}

		[Fact]
		public void StatusSheetShowsPlayer()
		{
			Open(0);
			var text = Text("Contents/Text");
			Assert.Equal("ステータス", Text("Head"));
			Assert.Contains("難易度:ふつう", text);
			Assert.Contains("フルネーム:テスト", text);
			Assert.Contains("レベル:  1/  5", text);
			Assert.Contains("レベルアップ経験値:10", text);
			Assert.Contains("ライフ:300/300", text);
			Assert.True(Journal("Back").gameObject.activeSelf);
			// 最高レベルの一つ前なら次のレベルの経験値, 最高レベルなら 0
			foreach (var (level, exp) in new[] { (4, 100), (5, 0) })
			{
				// The open menu is closed first; Open then enters the map again and sets the level
				// in before.
				Game.PressTrigger(CommonObjects.bagWindow);
				Open(0, () => CommonObjects.saveManager.saveData.player.Level = level);
				Assert.Contains("レベルアップ経験値:" + exp, Text("Contents/Text"));
			}
		}

		[Fact]
		public void QuestLogOpensDetailFromScript()
		{
			// GetEventData is called only for its effect on the save; its result is discarded.
			Open(1, () => CommonObjects.saveManager.saveData.GetEventData(100, out _));   // クエスト100が始まっている
			Assert.Equal("No.  1", Text("Contents/Quests/Row0/ID"));
			Assert.Equal("きんかをとどける", Text("Contents/Quests/Row0/Name"));
			// Rows with no quest show "----".
			Assert.Equal("----", Text("Contents/Quests/Row1/Name"));
			Game.Press(Journal("Contents/Quests/Row0"));
			// The detail text fills in after the press, so wait until it is not empty.
			Game.Until(() => Text("Contents/Text").Length > 0);
			Assert.StartsWith("No.1 きんかをとどける", Text("Head"));
			Assert.Contains("終了ステップ:--", Text("Contents/Text"));
			Assert.Contains("依頼人:むらびと\nマップ:はじまりのむら", Text("Contents/Text"));
			Assert.Contains("金貨を見つけて", Text("Contents/Text"));   // events/Quest100 の text()
		}

		[Fact]
		public void RecordsCountBagOpening()
		{
			Open(2);
			Assert.Equal("記録", Text("Head"));
			// The single bag press in Open gives the count of 1.
			Assert.Contains("かばんを開いた回数:1", Text("Contents/Text"));
			Assert.Contains("プレイ時間:", Text("Contents/Text"));
		}

		[Fact]
		public void GuideAndHelpLoadTexts()
		{
			Open(3);
			// The guide text is loaded after the press, so wait for it.
			Game.Until(() => Text("Contents/Text").Length > 0);
			Assert.Equal("操作説明", Text("Head"));
			Assert.Contains("行きたい場所をクリック", Text("Contents/Text"));   // [tap] はマウスの言葉に
			Game.Press(Journal("Back"));
			Assert.Equal("日記", Text("Head"));
			Game.Press(Journal("Contents/Main4"));
			Game.Until(() => Text("Contents/Text").Length > 0);
			Assert.Equal("ゲーム説明", Text("Head"));
			Assert.Contains("ゲームの遊び方", Text("Contents/Text"));
		}

		[Fact]
		public void OptionsAreKeptInCommonDataAndApplied()
		{
			Open(5);
			var set = CommonObjects.saveManager.commonData.settings;
			var panel = Journal("Contents/Settings");
			// Each slider goes to 10 below its maximum: maxima of 100, 200 and 40 give the 90, 190
			// and 30 checked below.
			foreach (var s in panel.GetComponentsInChildren<Slider>()) s.value = s.maxValue - 10;
			// Only toggles directly under the panel are switched; the nested Shadows toggles are
			// set on their own next.
			foreach (var t in panel.GetComponentsInChildren<Toggle>().Where(t => t.transform.parent == panel)) t.isOn = true;
			panel.Find("Shadows/Hard").GetComponent<Toggle>().isOn = true;
			Assert.Equal(new[] { 90, 90, 190, 90, 90, 30, 90 },
				new[] { set.bgmVolume, set.seVolume, set.touchSensitivity, set.messageAlpha, set.farClip, set.drawDistance, set.cameraSpeed });
			Assert.True(set.cameraHorizontalReverse && set.cameraVerticalReverse && set.playerDamageFilter && set.enemyDamageFilter
				&& set.fellowDamageFilter && set.itemDamageFilter && set.liftFilter && set.throwFilter && set.hintFilter);
			// The Hard toggle gives shadowType 1.
			Assert.Equal(1, set.shadowType);
			// その場で効く
			Assert.Equal(0.9f, CommonObjects.soundManager.GetComponentInChildren<AudioSource>().volume, 3);
			Assert.Equal(0.9f, CommonObjects.messageWindow.GetComponent<Image>().color.a, 3);
			Assert.Equal(90f, CommonObjects.cameraController.mainCamera.farClipPlane);
			Assert.Equal(LightShadows.Hard, GameObject.FindGameObjectsWithTag("Shadow")[0].GetComponent<Light>().shadows);
			Assert.Equal("190", Text("Contents/Settings/TouchSensitivity/Value"));
			// 初期設定に戻す
			Game.Press(panel.Find("Reset"));
			Assert.Equal(ParamTable.BgmVolumeDefault, set.bgmVolume);
			Assert.False(set.hintFilter);
			Assert.Equal(ParamTable.BgmVolumeDefault, (int)panel.Find("BgmVolume/Slider").GetComponent<Slider>().value);
		}

		[Fact]
		public void BackToTitleAfterYes()
		{
			Open(6);
			Choose(1);   // いいえ: マップのまま
			Game.Step(5);
			Assert.True(GameManager.Initialized);
			// Pressing Main6 again brings back the question, this time answered yes.
			Game.Press(Journal("Contents/Main6"));
			Choose(0);
			// The wait ends when any host object carries a TitleManager.
			Game.Until(() => Host.Objects.Any(o => o.GetComponent<Title.TitleManager>() != null));
			Assert.Contains("タイトル画面に戻ります", Game.Log());
			Assert.False(GameManager.Initialized);
		}

		[Fact]
		public void TitleStartsAfterSkillSetChangedAtCamp()
		{
			Open(6, () =>
			{
				// キャンプでスキルをセットして出発してから
				CommonObjects.skillBag.Push(new SkillState { id = 3 }, CommonObjects.skillTable[3]);
				CampTests.OpenCamp("SkillSet");
				CampTests.Select("SkillSetWindow/List", 0);
				Game.Press(CommonObjects.menuWindow.transform.Find("SkillSetWindow/Set"));
				CampTests.LeaveCamp();
			});
			Assert.True(CommonObjects.skillBag.GetState(3).set);
			Choose(0);
			Game.Until(() => Host.Objects.Any(o => o.GetComponent<Title.TitleManager>() != null));
			Game.Until(() => GameObject.Find("Trial") == null);   // TitleManager.JobInit が最後まで済む
		}

		[Fact]
		public void WebSiteAndReviewLinksOpenParamTableUrls()
		{
			// The URL list is cleared before the menu opens, so it holds only the links this test
			// opens.
			Open(7, Host.OpenedURLs.Clear);
			Assert.Equal("公式サイトへ移動します", CommonObjects.choicesSelecter.transform.Find("Title").GetComponent<TMP_Text>().text);
			Choose(0);
			Assert.Equal("Google Playでレビューする", Text("Contents/Main8/Label"));
			Game.Press(Journal("Contents/Main8"));
			// The declined press adds nothing, so the list ends with exactly two URLs.
			Choose(1);   // いいえ: 開かない
			Game.Press(Journal("Contents/Main8"));
			Choose(0);
			Assert.Equal(new[] { ParamTable.WebSiteURL, ParamTable.GooglePlayURL }, Host.OpenedURLs);
		}
	}
}
