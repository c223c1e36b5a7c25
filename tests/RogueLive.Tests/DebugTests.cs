/*
 * Drives the debug tools through the running game and checks the shared CommonObjects state they
 * change. The first test opens the bag menu, shows the hidden Debug tab only long enough to press
 * it, and then works the window's toggles and value fields in turn. It ends with a warp to map 2
 * that saves on the way. The second test runs DebugInit.InitDebug on a freshly reset save and
 * checks every value it fills in. Each test undoes its own global change at the end: the first
 * restores the frame rate, the second resets the save.
 */
using RogueLive.Save;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RogueLive.Tests
{
	// デバッグ
	public class DebugTests
	{
		// タブのボタンは隠れているので, デバッグ版のように出して押し, また隠す
		[Fact]
		public void DebugWindowTogglesSetsValuesAddsAnItemAndWarps()
		{
			Game.EnterMap();
			Game.PressTrigger(CommonObjects.bagWindow);
			// The tab lookup and the press below need the menu to be open, so wait for it first.
			Game.Until(() => CommonObjects.menuWindow.operating);
			var tab = CommonObjects.menuWindow.transform.Find("MenuSelecter/Debug").gameObject;
			// The tab is shown only for the press and hidden straight after, so the menu's tabs
			// are left as they were.
			tab.SetActive(true);
			Game.Press(tab.transform);
			tab.SetActive(false);
			var window = CommonObjects.menuWindow.GetComponentInChildren<DebugWindow>();
			// These helpers look children up by name on every call, so each click and read sees
			// the window's current objects.
			TMP_InputField Input(string name) => window.transform.Find(name).GetComponent<TMP_InputField>();
			void Click(string name) => Game.Press(window.transform.Find(name));
			Assert.True(window.gameObject.activeSelf);
			Assert.Equal("1", Input("MapInput").text);

			// NoAction and DebugInfo are clicked here and again below, so both end up off, while
			// ChangeFPS stays on until the frame rate is restored at the end.
			Click("NoAction");
			Click("DebugInfo");
			Click("ChangeFPS");
			Assert.True(DebugWindow.NoAction);
			Assert.True(CommonObjects.debugInfo.gameObject.activeSelf);
			Assert.Equal(30, Application.targetFrameRate);
			Click("NoAction");
			Click("DebugInfo");
			Assert.False(DebugWindow.NoAction);

			// The step count is taken before the rejected "-5", so the assertion can show it did
			// not change.
			int step = CommonObjects.Step;
			Input("MoneyInput").text = "1234";
			Click("Money");
			Input("StepInput").text = "-5";     // 負の歩数は受けない
			Click("Step");
			Assert.Equal(1234, CommonObjects.saveManager.saveData.player.Money);
			Assert.Equal(step, CommonObjects.Step);

			Input("ItemInput").text = "101";
			Click("Item10");
			// Adding ten of item 101 goes through the player, so wait until the player is no
			// longer running before counting.
			Game.Until(() => !GameManager.Player.Running());
			Assert.Equal(10, CommonObjects.itemBag.CountNum(new MapObjectState { id = 101 }, null));

			// ワープ: フェードの間は入力を止め, セーブして次のマップへ
			var fade = CommonObjects.effectDisplay.transform.Find("Fade").GetComponent<Image>();
			Input("MapInput").text = "2";
			Click("Map");
			Assert.True(fade.raycastTarget);
			// The wait ends only once the game is idle and the save already names map 2.
			Game.Until(() => Game.Idle() && CommonObjects.saveManager.saveData.mapID == 2);
			Assert.False(fade.raycastTarget);
			// [^2] is the second-to-last log line, the new map's title.
			Assert.Equal("<align=\"center\">～ちかどう～</align>", Game.Lines()[^2]);
			// Slot 0 in the common data now records map 2, which shows the warp saved into that
			// slot.
			Assert.Equal(2, CommonObjects.saveManager.commonData.GetInfo(0).mapID);
			// -1 puts back the platform's default frame rate, so later tests do not run at 30.
			Application.targetFrameRate = -1;
		}

		// DebugInit.InitDebug はどこからも呼ばれていないので, それ自身の呼び出しで試す
		[Fact]
		public void DebugInitScriptSetsUpTheSave()
		{
			Game.Start();
			// Both resets run before InitDebug, so the counts below (3, 5, 2 skills) come only
			// from the script.
			CommonObjects.saveManager.Reset();
			CommonObjects.Reset();
			// Runs the returned sequence to its end before anything is read.
			Game.Run(DebugInit.InitDebug());
			var save = CommonObjects.saveManager.saveData;
			Assert.Equal("デバッグ", save.player.name);
			Assert.True(save.player.male);
			Assert.Equal(2, save.player.Level);
			Assert.Equal(500, save.player.Money);
			Assert.Equal(300f, save.player.life);
			Assert.Equal(3, CommonObjects.itemBag.CountNum(new MapObjectState { id = 101 }, null));
			Assert.Equal(5, CommonObjects.itemBox.CountNum(new MapObjectState { id = 108 }, null));
			Assert.Equal(2, CommonObjects.skillBag.Count);
			Assert.Equal(new[] { 1, 2 }, save.camps);
			Assert.Equal(1, save.campID);
			Assert.NotNull(save.GetEventDataNoAdd(100));
			// Reset again so no later test inherits the debug save.
			CommonObjects.saveManager.Reset();
			CommonObjects.Reset();
		}
	}
}
