/*
 * Exercises the shared UI parts and the sound manager held by CommonObjects, each test starting
 * the game and driving one part directly. Covered are the message log's colours, long-press
 * enlarging and line reuse; the number and choices selectors, whose UpdateWindow gives each answer
 * once; the page selector's wrapping and jumps; volumes taken from settings; and fade timing.
 * Several tests put shared objects back at the end, resetting settings, page max and the raycast
 * target, because later tests reuse the same objects.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace RogueLive.Tests
{
	// CommonObjects の小さな UI と音
	public class UiPartTests
	{

		[Fact]
		public void MessageLogShowsColoursAndEnlargesOnLongPress()
		{
			Game.Start();
			var window = CommonObjects.messageWindow;
			window.Push("ふつう");
			window.PushPlayer("わたし");
			window.PushSystem("システム");
			window.PushSerif("むらびと", "こんにちは");
			// Each push kind wraps the text in its own colour, and speech is shown as the speaker
			// followed by the line in brackets.
			Assert.Equal(new[] { "ふつう", "<color=#ccffcc>わたし</color>", "<color=#ffff00>システム</color>",
				"<color=#ddddff>むらびと「こんにちは」</color>" }, Game.Lines().TakeLast(4));

			// 長押しで広げ, もう一度タップで戻す
			var trigger = window.GetComponent<EventTrigger>();
			var rect = window.GetComponent<RectTransform>();
			// The press is sent straight to the trigger; large turns on only after it has been
			// held, so the wait allows up to 30 frames.
			trigger.OnPointerDown(null);
			Game.Until(() => window.large, 30);
			Assert.Equal(new Vector2(0.5f, 1), rect.anchorMax);
			// Releasing after the enlarge keeps it large; a quick press and release afterwards
			// shrinks it back.
			trigger.OnPointerUp(null);
			Game.Step();
			Assert.True(window.large);
			trigger.OnPointerDown(null);
			trigger.OnPointerUp(null);
			Assert.False(window.large);
			Assert.Equal(new Vector2(0.5f, 0), rect.anchorMax);
			Assert.True(window.operating);      // 戻した直後 0.2 秒は操作中
			// Eight steps carry the window past its 0.2-second busy time.
			Game.Step(8);
			Assert.False(window.operating);

			// 128 行を使い回す: 古い行から消える
			for (int i = 0; i < 130; i++) window.Push("行" + i);
			var lines = Game.Lines();
			// 130 pushes exceed the 128 lines, so the oldest lines, ふつう included, are gone and the
			// newest is last.
			Assert.True(lines.Count <= 128);
			Assert.Equal("行129", lines.Last());
			Assert.DoesNotContain("ふつう", lines);
		}

		[Fact]
		public void NumberSelecterClampsAndAnswersOnce()
		{
			Game.Start();
			var selecter = CommonObjects.numberSelecter;
			// Opens at 2 with range 1 to 5; the [name:101] tag is replaced by item 101's name.
			selecter.OpenWindow("[name:101]をいくつ？", 2, 1, 5);
			Assert.True(selecter.operating);
			Assert.Equal("パンをいくつ？", Game.Text(selecter, "Title"));
			// Step+10 from 2 clamps to the maximum 5, shown as 5/5.
			Game.Press(selecter.transform.Find("Step+10"));
			Assert.Equal(5, selecter.number);
			Assert.Equal("<mspace=1.3em>  5/  5</mspace>", Game.Text(selecter, "Number"));
			// UpdateWindow reports a change once: ChangeNumber after the press, then None on the
			// next call.
			Assert.Equal(NumberSelecter.Type.ChangeNumber, selecter.UpdateWindow());
			Assert.Equal(NumberSelecter.Type.None, selecter.UpdateWindow());
			Game.Press(selecter.transform.Find("Step-10"));
			Game.Press(selecter.transform.Find("Step+1"));
			// Step-10 from 5 clamps to the minimum 1, and Step+1 gives 2.
			Assert.Equal(2, selecter.number);
			Game.Press(selecter.transform.Find("Decide"));
			// Decide yields OK and closes the window.
			Assert.Equal(NumberSelecter.Type.OK, selecter.UpdateWindow());
			Assert.False(selecter.operating);
			selecter.OpenWindow("", 1, 1, 3);
			Game.Press(selecter.transform.Find("Cancel"));
			Assert.Equal(NumberSelecter.Type.Cancel, selecter.UpdateWindow());
		}

		[Fact]
		public void ChoicesSelecterYesNo()
		{
			Game.Start();
			var selecter = CommonObjects.choicesSelecter;
			selecter.OpenWindow("[map:1]へ？", ChoicesSelecter.yesNo);
			var rows = selecter.transform.Find("Choices");
			// The [map:1] tag becomes map 1's name.
			Assert.Equal("はじまりのむらへ？", Game.Text(selecter, "Title"));
			Assert.Equal("いいえ", rows.GetChild(1).GetChild(0).GetComponent<TMP_Text>().text);
			// A yes/no list fills two rows, so the third row stays hidden.
			Assert.False(rows.GetChild(2).gameObject.activeSelf);
			// -1 means no answer yet; after pressing row 1 it is returned once, then -1 again.
			Assert.Equal(-1, selecter.UpdateWindow());
			Game.Press(rows.GetChild(1));
			Assert.False(selecter.operating);
			Assert.Equal(1, selecter.UpdateWindow());
			Assert.Equal(-1, selecter.UpdateWindow());
		}

		[Fact]
		public void PageSelecterWrapsAndJumps()
		{
			Game.Start();
			var pager = CommonObjects.pageSelecter;
			pager.gameObject.SetActive(true);
			pager.SetPageMax(15);
			// With 15 pages numbered 0 to 14, asking for 20 clamps to 14.
			pager.SetPage(20);
			Assert.Equal(14, pager.page);
			// Right from the last page wraps to 0, and the display counts from 1, giving 1/15.
			Game.Press(pager.transform.Find("Right"));
			Assert.Equal(0, pager.page);
			Assert.Equal("<mspace=1.3em>  1/ 15</mspace>", Game.Text(pager, "Number"));
			Game.Press(pager.transform.Find("Left"));
			Assert.Equal(14, pager.page);
			// FastLeft moves ten pages, 14 to 4, and from 4 stops at 0 rather than wrapping; two
			// FastRights go 0 to 10 and then stop at 14.
			Game.Press(pager.transform.Find("FastLeft"));
			Assert.Equal(4, pager.page);
			Game.Press(pager.transform.Find("FastLeft"));
			Assert.Equal(0, pager.page);
			Game.Press(pager.transform.Find("FastRight"));
			Game.Press(pager.transform.Find("FastRight"));
			Assert.Equal(14, pager.page);
			Game.Press(pager.transform.Find("Top"));
			Assert.Equal(0, pager.page);
			// The page max and visibility are put back for later tests.
			pager.SetPageMax(1);
			pager.gameObject.SetActive(false);
		}

		[Fact]
		public void SoundPlaysThroughSourcesWithSettingsVolumes()
		{
			Game.Start();
			var sound = CommonObjects.soundManager;
			var bgm = sound.transform.Find("BGM").GetComponent<AudioSource>();
			var se = sound.transform.Find("SE0").GetComponent<AudioSource>();
			var settings = CommonObjects.saveManager.commonData.settings;
			Assert.Equal(settings.bgmVolume / 100f, bgm.volume);
			settings.bgmVolume = 30;
			settings.seVolume = 80;
			// Deserialize is what applies the changed settings to the audio sources.
			CommonObjects.saveManager.commonData.Deserialize();
			Assert.Equal(0.3f, bgm.volume);
			// The first source found is passed over; all the others must carry the SE volume 0.8.
			Assert.All(sound.GetComponentsInChildren<AudioSource>().Skip(1), s => Assert.Equal(0.8f, s.volume));
			// Resetting and reapplying the settings keeps the changed volumes from reaching later
			// tests.
			settings.Reset();
			CommonObjects.saveManager.commonData.Deserialize();

			// PlayBGMAsync is a coroutine, so it runs under StartCoroutine and needs steps to load
			// the clip.
			sound.StartCoroutine(sound.PlayBGMAsync("Field"));
			Game.Step(3);
			Assert.Equal("Field", bgm.clip.name);
			Assert.True(bgm.isPlaying);
			sound.StopBGM();
			Assert.False(bgm.isPlaying);
			sound.PlaySE(SoundManager.SE.Click);
			// Each SE value picks its own clip, which the check reads off the SE0 source.
			Assert.Equal("yf_cursor35", se.clip.name);
			sound.PlaySE(SoundManager.SE.Fire, 0.5f);
			Assert.Equal("yf_fireball04", se.clip.name);
		}

		[Fact]
		public void FadeOutAndInTakeTheFadeTime()
		{
			Game.Start();
			var effect = CommonObjects.effectDisplay;
			var panel = effect.transform.Find("Fade").GetComponent<Image>();
			// A 0.2-second fade out must finish within 10 frames and leave the panel fully opaque.
			effect.FadeOut(0.2f);
			Assert.True(effect.FadeRunning());
			Game.Until(() => !effect.FadeRunning(), 10);
			Assert.Equal(1f, panel.color.a);
			effect.FadeIn();
			// After 10 steps the default fade in is still running with the panel partly
			// transparent.
			Game.Step(10);
			Assert.True(effect.FadeRunning());
			Assert.InRange(panel.color.a, 0.01f, 0.99f);
			Game.Until(() => !effect.FadeRunning(), 10);
			Assert.Equal(0f, panel.color.a, 3);
			effect.RaycastTarget = true;
			Assert.True(panel.raycastTarget);
			// Clearing the raycast target stops the panel from blocking input in later tests.
			effect.RaycastTarget = false;
		}
	}
}
