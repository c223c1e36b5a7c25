/*
 * Drives the map game loop end to end through the test host: entering map 1 from its scene data,
 * tapping and long-tapping tiles, camera input, shortcuts, the world step, combat, rewards,
 * taming, summoning and death. Helpers at the top turn a tile coordinate into a world-space tap
 * and run an input, then step frames until Game.Idle. Settle also advances messages that wait for
 * a touch. Cases that depend on enemy moves or hits seed Random first. Most assertions compare a
 * counter or value read before the action with the one read after it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace RogueLive.Tests
{
	// マップに入ってからの基本のゲームループ。シーンは Scenes/Map0001.json (村・一本道・野原)
	public class MapTests
	{
		static PlayerObject Player => GameManager.Player;
		/// <summary>
		/// Characters are looked up by ID on every access, so once the goblin is defeated this
		/// property returns null.
		/// </summary>
		static CharacterObject Goblin => Game.Chara(10);
		static CharacterObject Slime => Game.Chara(11);
		// マス (地面の上面) をタップする。そこに立つものへのタップも同じ
		static void TapTile(int x, int z) => Game.Tap(new Vector3(x, 1, z));
		static void TapTile(MapObject obj) => Game.Tap(obj.pos.ToWorldPosition());
		/// <summary>
		/// Act waits only for idle; unlike Settle it does not advance messages that wait for a
		/// touch.
		/// </summary>
		static void Act(System.Action input) { input(); Game.Until(Game.Idle); }
		// 入力待ちまで進める (タップ待ちのメッセージはタップで送る)
		static void Settle() => Game.Until(() => { if (GameManager.WaitTouch) Game.Advance(); return Game.Idle(); });

		// ショートカット 0 にアイテムかスキルを置く
		static EventTrigger Shortcut(Save.Shortcut.Type type, int id)
		{
			// Slot 0 of the save data is overwritten and then rebuilt by SetShortcut, so the UI
			// slot found by the child name Slot0 shows the new item or skill.
			CommonObjects.saveManager.saveData.shortcut[0] = new Save.Shortcut { type = type, id = id };
			CommonObjects.shortcut.SetShortcut(0);
			return CommonObjects.shortcut.transform.Find("Slot0").GetComponent<EventTrigger>();
		}
		// 長押しでかばんから取り出す
		static void TakeOutByShortcut(int id)
		{
			var slot = Shortcut(Save.Shortcut.Type.Item, id);
			// Holding for 15 frames between pointer down and up makes this a long press, which
			// takes the item out instead of using it.
			slot.OnPointerDown(new PointerEventData());
			Game.Step(15);
			slot.OnPointerUp(new PointerEventData());
			Game.Until(Game.Idle);
		}
		// タップで使う
		static void UseByShortcut(Save.Shortcut.Type type, int id)
		{
			// Using an item or skill can open messages that wait for a touch, so Settle is used
			// instead of plain idle.
			Game.PressTrigger(Shortcut(type, id));
			Settle();
		}

		[Fact]
		public void EnterMapBuildsTheMapAndRestoresSavedObjects()
		{
			Game.EnterMap();
			var map = GameManager.Map;
			Assert.Equal(new MapPosition(3, 2, 1), Player.pos);                           // MapIn 1 の上
			Assert.Equal("PlayerMale", Player.gameObject.name.Replace("(Clone)", ""));
			Assert.Null(GameObject.Find("Player"));                                      // 目印は消える
			Assert.Equal(MapNode.Type.Ground, map.GetMapNodeRange(new MapPosition(2, 3, 3)).type);   // 壁の2段目
			Assert.Equal(MapNode.Type.NotPassItem, map.GetMapNodeRange(new MapPosition(1, 2, 1)).type);
			Assert.IsType<NPCObject>(Game.Chara(20));
			Assert.IsType<EnemyObject>(Goblin);
			Assert.Contains(map.items, i => i is PassItemObject && i.ID == 101);
			Assert.EndsWith("<align=\"center\">～はじまりのむら～</align>\nキャンプのある小さな村", Game.Log());
			// The ambient sound's volume is the SE volume setting taken as a percentage.
			Assert.Equal(CommonObjects.saveManager.commonData.settings.seVolume / 100f, GameObject.Find("Wind").GetComponent<AudioSource>().volume);

			// 保存されていたオブジェクト (やくそう) はマップに入り直すと戻る
			var save = CommonObjects.saveManager.saveData;
			// Adds saved state for map 1 holding one object flagged Save, then reloads the level
			// directly with entry 1 so the object has to come back from that record.
			save.maps.Add(new Save.MapData { id = 1, objs = { new Save.MapObjectData { state = new MapObjectState { id = 102, flag = MapObjectState.Flag.Save }, pos = new MapPosition(4, 2, 5), dir = MapDirection.Type.North } } });
			CommonObjects.mapBackupData.mapEntryID = 1;
			AssetCache.LoadLevelAsync("map", "Map0001", false);
			// The level load is asynchronous, so frames are stepped before waiting for idle.
			Game.Step();
			Game.Until(Game.Idle);
			Assert.Contains(GameManager.Map.items, i => i.ID == 102 && i.pos == new MapPosition(4, 2, 5));
		}

		[Fact]
		public void EveryOtherMapEntryTriesAnAdvert()
		{
			var shown = new List<bool>();
			for (int i = 0; i < 2; i++)
			{
				Game.EnterMap();
				var lines = Game.Lines();
				// The advert notice, if any, sits two lines before the last map-name line, with
				// the load-failure line just after it; in the test host the advert never loads.
				int name = lines.LastIndexOf("<align=\"center\">～はじまりのむら～</align>");
				shown.Add(lines[name - 2] == "<color=#ffff00>広告が表示されます</color>");
				if (shown[i]) Assert.Equal("<color=#ffff00>広告の読み込みに失敗しました</color>", lines[name - 1]);
			}
			// Exactly one of the two entries showed the advert.
			Assert.Equal(1, shown.Count(x => x));   // AdMobFrequency 0.5
		}

		[Fact]
		public void TapWalksAroundTheWall()
		{
			Game.EnterMap();
			// WalkNum counts one per tapped walk, not per step: six steps still add only 1.
			int walk = CommonObjects.Records.WalkNum;
			var steps = new List<MapPosition>();
			TapTile(1, 3);                                                  // 壁の向こう
			// Records each new position as the player walks, so the whole path can be checked.
			Game.Until(() => { if (steps.LastOrDefault() != Player.pos) steps.Add(Player.pos); return Game.Idle(); });
			Assert.Equal(new MapPosition(1, 2, 3), Player.pos);
			Assert.Equal(6, steps.Count);                                   // 壁の北をまわる (まっすぐなら2歩)
			Assert.DoesNotContain(steps, p => p.x == 2 && p.z >= 2 && p.z <= 4);
			Assert.Equal(walk + 1, CommonObjects.Records.WalkNum);
		}

		[Fact]
		public void SecondTapStopsTheWalkAndUnreachableTapMovesNothing()
		{
			Game.EnterMap();
			TapTile(4, 5);
			// Three frames let the first step start; pos already holds that step's destination.
			Game.Step(3);
			var stepping = Player.pos;                                      // 歩いている1歩の行き先
			// A second tap during a walk stops it once the current step ends.
			TapTile(4, 5);
			Game.Until(Game.Idle);
			Assert.Equal(stepping, Player.pos);
			Assert.Equal(1, Player.pos.GetDistance(new MapPosition(3, 2, 1)));
			var before = Player.pos;
			int walk = CommonObjects.Records.WalkNum;
			// An unreachable tap neither moves the player nor counts a walk; the 30 extra frames
			// would catch any delayed movement.
			Act(() => TapTile(7, 1));                                       // 離れ小島
			Game.Step(30);
			Assert.Equal(before, Player.pos);
			Assert.Equal(walk, CommonObjects.Records.WalkNum);
		}

		[Fact]
		public void DragTurnsTheCameraAndWheelZoomsWithinLimits()
		{
			Game.EnterMap();
			var cc = CommonObjects.cameraController;
			var yaw = cc.cameraRotate.y;
			var from = new Vector2(540, 960);
			Host.SetMousePosition(from);
			Host.PressMouse(0);
			Game.Step();
			// Drags 200 pixels right in 20-pixel frames, which turns the camera yaw up.
			for (int i = 1; i <= 10; i++) { Host.SetMousePosition(from + new Vector2(20 * i, 0)); Game.Step(); }
			Host.ReleaseMouse(0);
			Game.Step();
			Assert.True(cc.cameraRotate.y > yaw);
			Assert.Equal(new MapPosition(3, 2, 1), Player.pos);             // ドラッグでは歩かない
			Host.SetMousePosition(from);
			// The zoom distance is private, so reflection reads it.
			var distance = typeof(CameraController).GetField("cameraDistance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			// Each loop scrolls more than enough ticks to reach the limit, so the result shows the
			// 2 to 9 clamp whatever the step size.
			for (int i = 0; i < 20; i++) { Host.Scroll(1); Game.Step(); }
			Assert.Equal(2f, distance.GetValue(cc));
			for (int i = 0; i < 40; i++) { Host.Scroll(-1); Game.Step(); }
			Assert.Equal(9f, distance.GetValue(cc));
		}

		[Fact]
		public void CompassTurnsInPlace()
		{
			Game.EnterMap();
			Assert.Equal(MapDirection.Type.North, Player.dir);
			// The compass turns the player one step clockwise without moving.
			Act(() => Game.PressTrigger(CommonObjects.shortcut.transform.Find("Compass")));
			Assert.Equal(MapDirection.Type.Northeast, Player.dir);
			Assert.Equal(new MapPosition(3, 2, 1), Player.pos);
		}

		[Fact]
		public void LiftDropPutInBagTakeOutAndThrowAtTarget()
		{
			Game.EnterMap();
			var records = CommonObjects.Records;
			int lift = records.LiftItem, thrown = records.ThrowItem;
			Act(() => Game.LongTap(new Vector3(4, 1, 1)));                  // こんぼう (東どなり)
			var club = Player.liftUpObject;
			Assert.Equal(104, club.ID);
			Assert.Contains("テストはこんぼうをもちあげた", Game.Log());
			Assert.Equal(new MapPosition(3, 3, 1), club.pos);               // 頭の上
			// Long-tapping the tile again while holding the club drops it there; the game logs and
			// counts this as a throw.
			Act(() => Game.LongTap(new Vector3(4, 1, 1)));                  // 元のマスに落とす
			Assert.Null(Player.liftUpObject);
			Assert.Equal(new MapPosition(4, 2, 1), club.pos);
			Assert.Contains("テストはこんぼうをなげた", Game.Log());
			Act(() => Game.LongTap(new Vector3(4, 1, 1)));
			Assert.Same(club, Player.liftUpObject);
			Act(() => TapTile(Player));                                     // 自分のマス: かばんにしまう
			Assert.Null(Player.liftUpObject);
			Assert.NotNull(CommonObjects.itemBag.GetNode(new MapObjectState { id = 104 }));
			Assert.EndsWith("こんぼうをかばんにしまった</color>", Game.Log());
			TakeOutByShortcut(104);
			Assert.Equal(104, Player.liftUpObject.ID);
			Assert.Null(CommonObjects.itemBag.GetNode(new MapObjectState { id = 104 }));
			// Lift rose by 3 (the first lift, the second lift and taking it out of the bag), and
			// throw by 1 (the drop).
			Assert.Equal((lift + 3, thrown + 1), (records.LiftItem, records.ThrowItem));
			// Without stamina the throw fails and the club stays lifted.
			Player.Stamina = 0f;
			Act(() => Game.LongTap(new Vector3(4, 1, 1)));
			Assert.NotNull(Player.liftUpObject);
			Assert.EndsWith("スタミナが足りない</color>", Game.Log());

			// 野原: ゴブリンに投げてあてる
			Game.EnterMap(1, 2);
			// Puts a club straight into the bag, with its table entry, so it can be taken out in
			// the field.
			CommonObjects.itemBag.Push(new MapObjectState { id = 104 }, 1, CommonObjects.itemTable[104]);
			TakeOutByShortcut(104);
			// The expected damage is computed before the throw with the same Battle formula.
			float life = Goblin.Life, damage = Battle.ThrowDamage(Player, Player.liftUpObject, Goblin);
			Act(() => Game.LongTap(Goblin.pos.ToWorldPosition()));          // 3マス先へ投げる
			Assert.Equal(life - damage + Goblin.status.lifeRecover, Goblin.Life);   // ステップの終わりに回復
			// The log shows the damage rounded up.
			Assert.Contains("こんぼうはゴブリンに" + Mathf.CeilToInt(damage) + "のダメージ", Game.Log());
		}

		[Fact]
		public void WorldStepMovesTheOthersAndRegenerates()
		{
			Game.EnterMap(1, 2);
			Random.InitState(17);
			int step = CommonObjects.Step, near = Goblin.pos.GetDistance(Player.pos);
			Act(() => TapTile(2, 13));                                      // 西へ1歩
			// One tapped step advances the world step counter once.
			Assert.Equal(step + 1, CommonObjects.Step);
			Assert.True(Goblin.pos.GetDistance(Player.pos) < near);         // ゴブリンが近づく

			// 村: 動けるようにしたむらびとは歩きまわる。ライフとスタミナは1歩ごとに回復
			Game.EnterMap();
			var npc = Game.Chara(20);
			// Clearing NoMove lets the villager take part in the world step.
			npc.info.state.SetFlag(MapObjectState.Flag.NoMove, false);
			var start = npc.pos;
			Player.Life = 100f;
			Player.Stamina = 100f;
			step = CommonObjects.Step;
			// Taps back and forth between two tiles, up to 8 times, until the villager has moved.
			for (int i = 0; i < 8 && npc.pos == start; i++) Act(() => TapTile(3, i % 2 == 0 ? 2 : 1));
			Assert.NotEqual(start, npc.pos);
			int steps = CommonObjects.Step - step;
			// Recovery is linear: after n steps Life is 100 + n x lifeRecover, checked to 3
			// decimal places.
			Assert.Equal(100f + steps * Player.status.lifeRecover, Player.Life, 3);
			Assert.Equal(100f + steps * Player.status.staminaRecover, Player.Stamina, 3);
		}

		[Fact]
		public void MeleeDamagesByBattleRulesAndEnemiesStrikeBack()
		{
			Game.EnterMap(1, 2);
			Random.InitState(18);
			var slime = Slime;
			// The expected damage is read before the attack changes the slime's life.
			float life = slime.Life, damage = Battle.WeaponAttack(Player, slime);
			var popups = new List<string>();
			TapTile(slime);
			// Popups are gathered on every frame because they go away before idle.
			Game.Until(() => { popups.AddRange(CommonObjects.effectDisplay.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text)); return Game.Idle(); });
			// The slime also regenerates once at the end of that step.
			Assert.Equal(life - damage + slime.status.lifeRecover, slime.Life);
			Assert.Contains("テストはスライムに" + Mathf.CeilToInt(damage) + "のダメージ", Game.Log());
			Assert.Contains(Mathf.CeilToInt(damage).ToString(), popups);
			// Keeps attacking, up to 6 times, until the log holds both an enemy attack on the
			// player and an avoided attack; seed 18 makes this repeatable.
			for (int i = 0; i < 6 && !(Game.Log().Contains("はテストに") && Game.Log().Contains("攻撃をかわした")); i++) Act(() => TapTile(slime));
			Assert.Contains("はテストに", Game.Log());                        // 敵の攻撃
			Assert.Contains("は攻撃をかわした", Game.Log());
		}

		[Fact]
		public void DefeatedGoblinDropsItemsMoneyAndExp()
		{
			Game.EnterMap(1, 2);
			Random.InitState(19);
			var goblin = Goblin;
			// With 1 life one hit is enough; the loop allows for misses, and Settle passes the
			// reward messages.
			goblin.Life = 1f;
			int kills = CommonObjects.Records.KillNum, money = CommonObjects.saveManager.saveData.player.Money;
			for (int i = 0; i < 8 && goblin.Life > 0f; i++) { TapTile(goblin); Settle(); }
			Assert.Contains("ゴブリンはちからつきた", Game.Log());
			Assert.Null(Goblin);
			Assert.Equal(kills + 1, CommonObjects.Records.KillNum);
			// Defeating the goblin pays 20 money, 10 experience and a branch.
			Assert.Equal(money + 20, CommonObjects.saveManager.saveData.player.Money);
			Assert.Contains("20CB手に入れた", Game.Log());
			Assert.Contains("経験値10を取得", Game.Log());
			Assert.NotNull(CommonObjects.itemBag.GetNode(new MapObjectState { id = 108 }));   // きのえだ (確率 1)
		}

		[Fact]
		public void ExpOverLevelsGivesRewards()
		{
			Game.EnterMap();
			// 35 experience takes level 1 to level 3, and the level-up message waits for a touch
			// before the rewards are shown.
			Utility.GetExp(35);
			Assert.True(GameManager.WaitTouch);
			Game.Advance();
			Assert.Equal(3, CommonObjects.saveManager.saveData.player.Level);
			Assert.Contains("レベルが1から3にアップ！", Game.Log());
			Assert.Contains("たねを1個貴重品袋に入れた", Game.Log());          // MapObjectTable の愛称
			Assert.Contains("スキル:たいりょくを習得した", Game.Log());
			Assert.NotNull(CommonObjects.rareBag.GetNode(new MapObjectState { id = 110 }));
		}

		[Fact]
		public void TamedAndSummonedMonstersBecomeFellows()
		{
			Game.EnterMap(1, 2);
			Random.InitState(21);
			var slime = Slime;                                              // 正面 (北どなり)
			Goblin.info.state.SetFlag(MapObjectState.Flag.NoMove, true);    // ゴブリンはその場に
			int tames = CommonObjects.Records.TameNum;
			CommonObjects.itemBag.Push(new MapObjectState { id = 103 }, 1, CommonObjects.itemTable[103]);
			// Item 103 used from the shortcut tames the slime in front and swaps its controller
			// for a FellowController.
			UseByShortcut(Save.Shortcut.Type.Item, 103);
			Assert.Contains("スライムを手懐けた", Game.Log());
			Assert.IsType<FellowController>(slime.controller);
			Assert.True(slime.info.state[MapObjectState.Flag.Fellow]);
			Assert.Equal(tames + 1, CommonObjects.Records.TameNum);
			// Three steps south from (3,2,13); the slime follows and ends next to the player.
			for (int z = 12; z >= 10; z--) Act(() => TapTile(3, z));        // 南へ歩くとついてくる
			Assert.Equal(new MapPosition(3, 2, 10), Player.pos);
			Assert.Equal(1, slime.pos.GetDistance(Player.pos));

			// 召喚: スキル「しょうかん」をセット (スキルセットの窓と同じく set してエフェクトを取り直す)
			CommonObjects.skillBag.Push(new SkillState { id = 6, set = true }, null);   // しょうかんじゅつ
			CommonObjects.skillBag.Push(new SkillState { id = 5, set = true }, null);   // しょうかん
			Player.ResetSkillEffect();
			// Counters read before the summon to compare with after.
			int summons = CommonObjects.Records.SummonNum, count = GameManager.Map.characters.Count;
			UseByShortcut(Save.Shortcut.Type.Skill, 5);
			Assert.Contains("スライムを召喚した", Game.Log());
			Assert.Equal(summons + 1, CommonObjects.Records.SummonNum);
			// A summoned character is added at the end of the character list, flagged both Summon
			// and Fellow.
			var summoned = GameManager.Map.characters.Last();
			Assert.Equal(count + 1, GameManager.Map.characters.Count);
			Assert.True(summoned.info.state[MapObjectState.Flag.Summon] && summoned.info.state[MapObjectState.Flag.Fellow]);
		}

		[Fact]
		public void DeathLosesAndReturnsToTheCamp()
		{
			Game.EnterMap(1, 2);
			Random.InitState(22);
			var player = CommonObjects.saveManager.saveData.player;
			player.Money = 100;
			Utility.GetExp(5);                                              // レベル1 (0-10) のうち5
			int dead = CommonObjects.Records.DeadNum;
			Player.Life = 1f;
			var field = GameManager.Map;
			// Taps alternate between two tiles so the player stays in the field while the enemies
			// attack, until death is counted.
			for (int i = 0; i < 8 && Player.Life > 0f && CommonObjects.Records.DeadNum == dead; i++) Act(() => TapTile(i % 2 == 0 ? 2 : 3, 13));
			// Death moves the player to the camp map, so the wait ends only when a different map
			// instance is ready.
			Game.Until(() => GameManager.Initialized && GameManager.Map != field && Game.Idle());   // キャンプのマップに入り直す
			Assert.Equal(dead + 1, CommonObjects.Records.DeadNum);
			// Death takes half the money: 100 becomes 50.
			Assert.Equal(50, player.Money);
			Assert.Contains("50CB失った……", Game.Log());
			Assert.Equal(4, player.Exp);                                    // レベルの幅 10 x 0.1
			Assert.Contains("1の経験値を失った……", Game.Log());
			var lines = Game.Lines();
			Assert.Equal("マップアウト", lines[lines.LastIndexOf("<color=#ffff00>No.0にセーブをしました</color>") - 1]);   // セーブの前にマップアウトのイベント
			Assert.Equal(1, Player.pos.GetDistance(new MapPosition(1, 2, 1)));   // キャンプのとなりで南向き
			Assert.Equal(MapDirection.Type.South, Player.dir);
		}
	}
}
