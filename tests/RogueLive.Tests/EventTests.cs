/*
 * Plays map events end to end on three scenes: Basic, Monsters and Script. Each test enters a map,
 * taps tiles or objects, and waits with Game.Until(Game.Idle) or a fixed number of frames. It then
 * reads the message log, object flags and save data. The helpers share one coordinate rule: At(x,
 * z) aims at something standing on a tile and Floor(x, z) at the floor, so a tap either targets an
 * object or walks. Save data kept under an event ID (1001, 2001, 100, 200) carries results across
 * taps, and some tests re-enter a map to see that state applied again.
 */
using System.IO;
using System.Linq;
using RogueLive.Events;
using UnityEngine;
using Xunit;

namespace RogueLive.Tests
{
	// マップのイベント: シーンの EventInfo/EventParam から EventManager, イベントのクラス, Lua まで
	public class EventTests
	{
		const string Basic = "Events/Basic", Monsters = "Events/Monsters", Script = "Events/Script";

		// マスの上に立つものの中心と床の上面
		static Vector3 At(int x, int z) => new Vector3(x, 1.25f, z);
		static Vector3 Floor(int x, int z) => new Vector3(x, 1f, z);
		/// <summary>
		/// Items are searched before characters, and the first name that starts with the prefix
		/// wins; "Door" does not match "LockDoor".
		/// </summary>
		static MapObject Obj(string name) => GameManager.Map.items.Cast<MapObject>().Concat(GameManager.Map.characters).First(x => x.gameObject.name.StartsWith(name));
		static string Last => Game.Lines().Last();
		// マップ 1 に入ってからの行
		static System.Collections.Generic.IEnumerable<string> Since()
		{
			var lines = Game.Lines();
			// If the title line is missing, LastIndexOf returns -1 and Skip(-1) keeps every line.
			return lines.Skip(lines.LastIndexOf("キャンプのある小さな村"));
		}

		static void Walk(int x, int z)
		{
			Game.Tap(Floor(x, z));
			// Waiting for idle after each walk lets the next assertion see the events fired on
			// arrival.
			Game.Until(Game.Idle);
		}

		// シーンのイベントがマップイン, フェードイン, 侵入, 旋回, 退出で起動する
		[Fact]
		public void EventsFireByTheirActivateFlags()
		{
			Game.EnterMap(1, 1, Basic);
			var lines = Game.Lines();
			// The last two lines from the final "マップイン" show the map-in event runs before the
			// fade-in event.
			Assert.Equal(new[] { "マップイン", "フェードイン" }, lines.Skip(lines.LastIndexOf("マップイン")));
			Walk(2, 3);
			Assert.Equal("はいった", Last);
			// The compass shortcut turns the player in place, which fires the turn event without a
			// move.
			Game.PressTrigger(CommonObjects.shortcut.transform.Find("Compass"));
			Game.Until(Game.Idle);
			Assert.Equal("むいた", Last);
			Walk(2, 2);
			Assert.Equal("でた", Last);
		}

		[Fact]
		public void SignShowsItsLinesOneTapAtATime()
		{
			Game.EnterMap(1, 1, Basic);
			Game.Tap(At(1, 3));
			// A fixed number of frames is used instead of Until(Idle), because the sign then waits
			// for a touch.
			Game.Step(5);
			Assert.Equal("かんばんだ", Last);
			Assert.True(GameManager.WaitTouch);
			// A screen tap moves the sign on to its second line.
			Game.TapScreen(new Vector2(540, 1500));
			Assert.Equal("よろしく", Last);
			// Reading the sign left the player on (2,2,2).
			Assert.Equal(new MapPosition(2, 2, 2), GameManager.Player.pos);
		}

		[Fact]
		public void DoorsOpenPlainWithTheKeyOrByPicking()
		{
			Game.EnterMap(1, 2, Basic);
			var door = Obj("Door");
			Game.Tap(At(6, 2));
			Game.Until(Game.Idle);
			// An open door hides its Wall child and has no map node range, so it no longer blocks
			// its tile.
			Assert.True(door.info.state[MapObjectState.Flag.DoorOpen]);
			Assert.False(door.gameObject.transform.Find("Wall").gameObject.activeSelf);
			Assert.Null(GameManager.Map.GetMapNodeRange(door.pos));

			Game.Tap(At(6, 3));
			Game.Until(Game.Idle);
			Assert.Equal("扉にはカギがかかっている", Last);
			// Putting item 112 in the bag makes the next tap open the locked door with the key
			// message.
			ItemBag.AutoPush(new MapObjectState { id = 112 }, 1, CommonObjects.itemTable[112]);
			Game.Tap(At(6, 3));
			Game.Until(Game.Idle);
			Assert.Equal("カギで扉を開けた", Last);

			Game.Tap(At(6, 4));
			Game.Until(Game.Idle);
			Assert.Equal("扉にはカギ(Lv2)がかかっている", Last);
			// Skill 4 is set and the skill effects are rebuilt before the third tap, so the Lv2
			// lock opens by picking.
			CommonObjects.skillBag.Push(new SkillState { id = 4, set = true }, null);
			GameManager.Player.ResetSkillEffect();
			Game.Tap(At(6, 4));
			Game.Until(Game.Idle);
			Assert.Equal("扉をピッキングでこじ開けた", Last);
			Assert.True(Obj("LockDoor").info.state[MapObjectState.Flag.DoorOpen]);
		}

		[Fact]
		public void TreasureBoxGivesItsItemsThenIsEmpty()
		{
			Game.EnterMap(1, 3, Basic);
			Game.Tap(At(1, 6));
			Game.Step(5);
			Assert.Equal("宝箱を開けた", Last);
			// After the box message, one Advance shows both item lines, bread and herb.
			Game.Advance();
			Assert.Equal(new[] { "<color=#ccffcc>パンを1個かばんに入れた</color>", "<color=#ccffcc>やくそうを1個かばんに入れた</color>" }, Game.Lines().TakeLast(2));
			Assert.Equal(1, ItemBag.AutoCountNum(new MapObjectState { id = 102 }, null));
			// Slot 0 of event 1001 turns to 1 once the box is opened, which is why the next tap
			// finds it empty.
			Assert.Equal(1f, CommonObjects.saveManager.saveData.GetEventDataNoAdd(1001)[0]);

			Game.Tap(At(1, 6));
			Game.Until(Game.Idle);
			Assert.Equal("宝箱は空だ", Last);
		}

		[Fact]
		public void CampOpensTheCampMenuUntilDeparture()
		{
			Game.EnterMap(1, 4, Basic);
			// Life is dropped to 1 so the camp's heal to full can be seen.
			GameManager.Player.Life = 1;
			Game.Tap(At(5, 6));
			Game.Until(() => CommonObjects.menuWindow.operating);
			Assert.Equal("<align=\"center\">～むらのキャンプ～</align>", Last);
			Assert.Equal(1, CommonObjects.saveManager.saveData.campID);
			Assert.Contains(1, CommonObjects.saveManager.saveData.camps);
			Assert.Equal(GameManager.Player.status.life.Max, GameManager.Player.Life);
			Assert.True(CommonObjects.menuWindow.transform.Find("CampSelecter").gameObject.activeSelf);
			// While the camp menu is open, the bag button reads "出発する", and pressing it leaves.
			Assert.Equal("出発する", CommonObjects.bagWindow.GetComponentInChildren<TMPro.TMP_Text>().text);

			Game.PressTrigger(CommonObjects.bagWindow);
			Game.Until(Game.Idle);
			Assert.False(CommonObjects.menuWindow.operating);
		}

		[Fact]
		public void LeavingTheMapSavesAndEntersTheNextMapAtItsEntry()
		{
			Game.EnterMap(1, 5, Basic);
			var file = Path.Combine(Game.DataPath, "save000.dat");
			// The save file is deleted first, so File.Exists proves this exit wrote it.
			File.Delete(file);
			Game.Tap(Floor(7, 1));
			Game.Until(() => Game.Idle() && CommonObjects.saveManager.saveData.mapID == 2);
			var lines = Game.Lines();
			// The line just before the save notice is the map-out event, so map-out runs before
			// saving.
			Assert.Equal("マップアウト", lines[lines.LastIndexOf("<color=#ffff00>No.0にセーブをしました</color>") - 1]);   // セーブの前にマップアウトのイベント
			Assert.True(File.Exists(file));
			// (4,2,4) is where the player arrives on map 2.
			Assert.Equal(new MapPosition(4, 2, 4), GameManager.Player.pos);
			Assert.Equal("<align=\"center\">～ちかどう～</align>", Game.Lines()[^2]);
		}

		[Fact]
		public void LureThrownAtTheFishingSpotLandsAFish()
		{
			Game.EnterMap(1, 6, Basic);
			// A long tap lifts object 114, which is then thrown by the tap at (4,1).
			Game.LongTap(At(3, 2));
			Game.Until(Game.Idle);
			Assert.Equal(114, GameManager.Player.liftUpObject.ID);
			Game.Tap(At(4, 1));
			// The wait needs both the idle game and the catch message before it ends.
			Game.Until(() => Game.Idle() && Last.Contains("釣り上げた"));
			Assert.Equal("<color=#ccffcc>さかなを釣り上げた</color>", Last);
			// The catch appears as item 113 on tile (4,2,1).
			Assert.Contains(GameManager.Map.items, x => x.ID == 113 && x.pos.Equals(new MapPosition(4, 2, 1)));
		}

		[Fact]
		public void LightSwitchTurnsTheLampOnAndOff()
		{
			Game.EnterMap(1, 3, Basic);
			var light = Obj("Lamp").gameObject.GetComponentInChildren<Light>();
			Assert.False(light.enabled);
			Game.Tap(At(3, 6));
			Game.Until(Game.Idle);
			Assert.True(light.enabled);
			Game.Tap(At(3, 6));
			Game.Until(Game.Idle);
			Assert.False(light.enabled);
		}

		// 出口の床へ歩き, 次のマップに入るまで待つ
		static void Reenter(int x, int z)
		{
			// The game is already idle before the tap, so the wait also needs the map-move record
			// to grow.
			int moved = CommonObjects.Records.MoveMap;
			Game.Tap(Floor(x, z));
			Game.Until(() => CommonObjects.Records.MoveMap > moved && Game.Idle());
		}

		// 死亡で記録し, 続くメッセージへつなぐ
		[Fact]
		public void KilledMonsterStaysAwayUntilItsRespawnStepsPass()
		{
			Game.EnterMap(1, 2, Monsters);
			var slime = Obj("Slime");
			// The loop makes at most 20 attacks and stops as soon as the slime's life reaches 0.
			for (int i = 0; i < 20 && slime.Life > 0; i++)
			{
				// The tap is aimed slightly above the slime's position so it hits the slime.
				Game.Tap(slime.gameObject.transform.position + Vector3.up * 0.25f);
				Game.Until(Game.Idle);
			}
			Assert.Contains("スライムのたましいがぬけた", Since());
			// Slot 0 of event 2001 marks the kill, and slot 1 holds the step it happened on.
			var data = CommonObjects.saveManager.saveData.GetEventDataNoAdd(2001);
			Assert.Equal(1f, data[0]);

			// 5 歩たたないうちに戻るといない
			Reenter(5, 3);
			// Fewer than 5 steps have passed since the kill, so the slime (ID 11) does not come
			// back.
			Assert.True(CommonObjects.Step - data[1] < 5);
			Assert.DoesNotContain(GameManager.Map.characters, x => x.ID == 11 && !x.Destroyed);

			// 5 歩たってから戻るといる
			Walk(5, 7);
			Reenter(5, 3);
			Assert.Contains(GameManager.Map.characters, x => x.ID == 11 && !x.Destroyed);
		}

		[Fact]
		public void TriggerTilesDestroyDropAndWake()
		{
			Game.EnterMap(1, 1, Monsters);
			// Two items have label 6 at first, and stepping on (3,2) destroys both.
			Assert.Equal(2, GameManager.Map.items.Count(x => x.info.label == 6));
			Walk(3, 2);
			Assert.Equal(0, GameManager.Map.items.Count(x => x.info.label == 6 && !x.Destroyed));

			Walk(2, 2);
			// The count before stepping on (1,2) is compared with the count of items 108 or 101
			// after it: one more.
			int items = GameManager.Map.items.Count(x => !x.Destroyed);
			Walk(1, 2);
			Assert.Equal(items + 1, GameManager.Map.items.Count(x => !x.Destroyed && (x.ID == 108 || x.ID == 101)));

			var goblin = (CharacterObject)Obj("Goblin");
			// Matches any Sleep effect, so the check covers whatever sleep the goblin started
			// with.
			System.Predicate<Effects.Param> sleep = x => x.type == Effects.Type.Sleep;
			Assert.True(goblin.buffs.CheckEffect(sleep));
			Walk(2, 3);
			Assert.Contains("ゴブリンは目を覚ました", Since());
			Assert.False(goblin.buffs.CheckEffect(sleep));
			// 起動した (プレイヤーに気づいた) 魔物はステップの終わりのイベントを起こす
			Assert.True(goblin.Activated);
			Assert.Contains("ゴブリンがうなった", Since());
		}

		/// <summary>
		/// Index 0 is the first choice and 1 the second.
		/// </summary>
		static void Choose(int i) => Game.Press(CommonObjects.choicesSelecter.transform.Find("Choices/Choice" + i));

		[Fact]
		public void ScriptSpawnsAVisitorLooksAtItWaitsAndTalksWithChoices()
		{
			Game.EnterMap(1, 1, Script);
			var cam = CommonObjects.cameraController.mainCamera.transform;
			var start = cam.position;
			int there = 0; // カメラが客のほうを見ていたフレーム数
			Game.Tap(Floor(2, 3));
			// Every frame where the camera sits more than 3.5 to the right of its start counts as
			// looking at the visitor.
			Game.Until(() => { if ((cam.position - start).x > 3.5f) there++; return Game.Idle() && GameManager.Player.pos.z == 3; });
			// Single also checks that exactly one character has label 7.
			var visitor = GameManager.Map.characters.Single(x => x.info.label == 7);
			Assert.Equal(new MapPosition(6, 2, 6), visitor.pos);
			Assert.Equal("だれかがやってきた", Last);
			// 0.5 / deltaTime is half a second of frames; at a deltaTime of 1/60 that is 30.
			Assert.True(there >= 0.5f / Time.deltaTime, "the camera stayed " + there + " frames");
			// By the end, the camera is back within 0.5 of its start.
			Assert.True((cam.position - start).x < 0.5f);

			Game.Tap(At(3, 3));
			Game.Step(5);
			Assert.Equal("<color=#ddddff>むらびと「ちかどうで金貨をなくしてしまったんだ。」</color>", Last);
			Game.Advance(() => CommonObjects.choicesSelecter.operating);
			Assert.Equal("いいえ", CommonObjects.choicesSelecter.transform.Find("Choices/Choice1/Label").GetComponent<TMPro.TMP_Text>().text);
			Choose(1);
			Game.Step(2);
			Assert.Equal("<color=#ddddff>むらびと「そうか……。」</color>", Last);
			Game.Advance();
			Assert.Null(CommonObjects.saveManager.saveData.GetEventDataNoAdd(100));
		}

		[Fact]
		public void QuestStartsProgressesAndCompletesWithItsRewards()
		{
			Game.EnterMap(1, 1, Script);
			var player = CommonObjects.saveManager.saveData.player;
			int money = player.Money;
			void Talk()
			{
				Game.Tap(At(3, 3));
				Game.Step(5);
			}
			Talk();
			Game.Advance(() => CommonObjects.choicesSelecter.operating);
			Choose(0);
			Game.Step(2);
			Assert.Equal("<color=#ccffcc>クエストNo.1「きんかをとどける」が開始</color>", Last);
			Game.Advance();
			Assert.NotNull(CommonObjects.saveManager.saveData.GetEventDataNoAdd(100));

			Talk();
			Assert.Equal("<color=#ddddff>むらびと「金貨はちかどうのどこかにあるはずなんだ。」</color>", Last);
			Game.Advance();

			// 金貨を見つけて戻る (完了の歩数は 0 でないこと)
			Walk(2, 1);
			ItemBag.AutoPush(new MapObjectState { id = 109 }, 1, CommonObjects.itemTable[109]);
			Walk(2, 2);
			Talk();
			Game.Advance();
			var lines = Game.Lines();
			// Only the lines from this turn-in onward are kept, so earlier talks cannot match.
			lines = lines.Skip(lines.LastIndexOf("<color=#ccffcc>きんかを1個取り出した</color>")).ToList();
			Assert.Equal(new[] {
				"<color=#ccffcc>きんかを1個取り出した</color>",
				"<color=#ddddff>むらびと「それはわたしの金貨だ！ありがとう。」</color>",
				"<color=#ccffcc>クエストNo.1「きんかをとどける」が完了しました</color>",
				"<color=#ccffcc>やくそうを3個かばんに入れた</color>" }, lines.Take(4));
			// The skill and experience lines have no fixed place, so they are searched in the
			// joined text.
			Assert.Contains("スキル:たいりょくを習得した", string.Join("\n", lines));
			Assert.Contains("経験値20を取得", string.Join("\n", lines));
			Assert.Equal("<color=#ccffcc>50CB手に入れた</color>", Last);
			Assert.Equal(money + 50, player.Money);
			Assert.Equal(3, ItemBag.AutoCountNum(new MapObjectState { id = 102 }, null));
			Assert.True(CommonObjects.saveManager.saveData.GetEventDataNoAdd(100).Completed);

			Talk();
			Assert.Equal("<color=#ddddff>むらびと「金貨をありがとう。」</color>", Last);
		}

		[Fact]
		public void MaxedFavouriteThrownOnTheAltarIsExchanged()
		{
			Game.EnterMap(1, 2, Script);
			var club = Obj("Club");
			// The first long tap lifts the club at (5,2); the second throws it onto the floor at
			// (6,3).
			Game.LongTap(At(5, 2));
			Game.Until(Game.Idle);
			Game.LongTap(Floor(6, 3));
			Game.Until(() => Game.Idle() && Last == "やくそうを手に入れた");
			Assert.Contains("愛用品を納めた 武器:10/10", Game.Lines());
			Assert.True(club.Destroyed);
			Assert.Contains(GameManager.Map.items, x => x.ID == 102 && x.pos.Equals(new MapPosition(6, 2, 3)));
			// Slot 0 of event 200 holds 10, the count shown in "武器:10/10".
			Assert.Equal(10f, CommonObjects.saveManager.saveData.GetEventDataNoAdd(200)[0]);
		}

		[Fact]
		public void ShopOpensFromTheScriptAndClosesWithTheBagButton()
		{
			Game.EnterMap(1, 1, Script);
			Game.Tap(At(1, 3));
			Game.Step(5);
			Assert.Equal("いらっしゃい！", Last);
			Game.Advance(() => CommonObjects.menuWindow.operating);
			Assert.True(CommonObjects.menuWindow.transform.Find("ShopSelecter").gameObject.activeSelf);
			Assert.Equal("店を出る", CommonObjects.bagWindow.GetComponentInChildren<TMPro.TMP_Text>().text);
			// Ten frames with no input leave the shop menu open.
			Game.Step(10);
			Assert.True(CommonObjects.menuWindow.operating);

			Game.PressTrigger(CommonObjects.bagWindow);
			// Two frames after closing, the farewell line is shown; Advance then clears it.
			Game.Step(2);
			Assert.False(CommonObjects.menuWindow.operating);
			Assert.Equal("またどうぞ。", Last);
			Game.Advance();
		}
	}
}
