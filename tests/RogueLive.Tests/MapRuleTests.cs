/*
 * Pins down the map rules that map jobs rely on: the damage and avoidance formulas in Battle,
 * route search through CreateMapRoute, direction arithmetic in MapDirection and box turning in
 * MapNodeBox. The Battle and route cases load map 1 with Game.EnterMap so real characters and
 * terrain are used, while the direction and box cases call the helpers with no scene. Inside a
 * case, status values, facing and position are changed one after another, so each assertion
 * depends on what the lines before it left behind.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using P = RogueLive.Status.ExtendParameters;

namespace RogueLive.Tests
{
	// マップのジョブが頼る規則: Battle の計算, MapRoute, MapDirection, MapNodeBox
	public class MapRuleTests
	{
		[Fact]
		public void DamageIsAttackMinusDefenceAtLeastOneUnlessFarBelow()
		{
			// Read together, the five cases give the rule: ordinary hits are attack minus defence
			// (10 - 3 = 7), the result stays at 1 while defence exceeds attack by no more than the
			// attack value, and a zero attack or a defence of 21 against 10 gives 0.
			Assert.Equal(0f, Battle.Damage(0f, 5f));
			Assert.Equal(7f, Battle.Damage(10f, 3f));
			Assert.Equal(1f, Battle.Damage(10f, 10f));
			Assert.Equal(1f, Battle.Damage(10f, 20f));      // 差が攻撃値までは 1
			Assert.Equal(0f, Battle.Damage(10f, 21f));
		}

		[Fact]
		public void WeaponAttackAddsHeightAndBackAttack()
		{
			Game.EnterMap(1, 2);
			var player = GameManager.Player;
			var goblin = GameManager.Map.characters.First(c => c.ID == 10);   // (3,2,16) 南向き, プレイヤーは (3,2,13)
			player.status[P.StrikeAttack] = 20;
			goblin.status[P.StrikeDefence] = 5;
			// The base is 20 attack minus 5 defence = 15; with the extra argument 3 it becomes 23
			// - 5 = 18, and every later case multiplies the base of 15.
			Assert.Equal(15f, Battle.WeaponAttack(player, goblin));            // 正面から
			Assert.Equal(18f, Battle.WeaponAttack(player, goblin, 3f));        // 攻撃値に足す
			goblin.dir = MapDirection.Type.North;                             // 背後から: 差 4 x 0.1
			Assert.Equal(15f * 1.4f, Battle.WeaponAttack(player, goblin));
			goblin.dir = MapDirection.Type.South;
			player.pos = player.pos.GetMovedPos(0, 2, 0);                      // 2段上から: +0.2
			Assert.Equal(15f * 1.2f, Battle.WeaponAttack(player, goblin));
			// Moves accumulate, so the player is now 10 levels up; at 0.1 per level that would be
			// +1.0, but the bonus stops at 1.3.
			player.pos = player.pos.GetMovedPos(0, 8, 0);                      // 上限 0.3
			Assert.Equal(15f * 1.3f, Battle.WeaponAttack(player, goblin));
			// NoDamage wins over every bonus, even with the height bonus still in place.
			goblin.info.state.SetFlag(MapObjectState.Flag.NoDamage, true);
			Assert.Equal(0f, Battle.WeaponAttack(player, goblin));
		}

		[Fact]
		public void AvoidOnlyWhenDodgeExceedsAccuracyAndStaminaLeft()
		{
			Game.EnterMap(1, 2);
			var player = GameManager.Player;
			var goblin = GameManager.Map.characters.First(c => c.ID == 10);
			goblin.status[P.Accuracy] = 10;
			player.status[P.Dodge] = 10;
			// With accuracy equal to dodge no random draw is needed; the result is always false.
			Assert.False(Battle.Avoid(goblin, player));                        // 命中 >= 回避
			player.status[P.Dodge] = 100;                                     // 差は AvoidMax で頭打ち: 0.5 の確率
			// Seeding makes the count reproducible, and the 440 to 560 window leaves room around
			// the expected 500 of 1000.
			Random.InitState(1);
			int avoided = Enumerable.Range(0, 1000).Count(_ => Battle.Avoid(goblin, player));
			Assert.InRange(avoided, 440, 560);
			player.status[P.Dodge] = 14;                                      // 差 4: 4/20 x 0.5 = 0.1
			// Continues the same seeded random stream as the loop above.
			avoided = Enumerable.Range(0, 1000).Count(_ => Battle.Avoid(goblin, player));
			Assert.InRange(avoided, 70, 130);
			// With no stamina left, avoidance fails even though dodge is above accuracy.
			player.Stamina = 0f;
			Assert.False(Battle.Avoid(goblin, player));
		}

		[Fact]
		public void RouteGoesAroundTheWallOrIsEmpty()
		{
			Game.EnterMap();
			var map = GameManager.Map;
			var player = GameManager.Player;
			var route = new List<MapPosition>();
			// Every call refills the one shared route list, so the empty results below also show
			// that a failed search clears what an earlier success left there.
			void Make(MapPosition goal, int range = 32, int searchMax = 1000) =>
				map.CreateMapRoute(player, 1, 2, searchMax, range, player.pos, goal, null, route, MapManager.SearchType.WithoutGoal);

			Make(new MapPosition(1, 2, 3));                                    // 壁 (x2, z2-4) の向こう
			Assert.Equal(new MapPosition(1, 2, 3), route.Last());
			// Six positions with the goal last; the path bends around the wall instead of crossing
			// it.
			Assert.Equal(6, route.Count);
			Assert.DoesNotContain(route, p => p.x == 2 && p.z >= 2 && p.z <= 4);
			Make(new MapPosition(7, 2, 1));                                    // 離れ小島
			Assert.Empty(route);
			// The goal is reachable, but the search range of 3 does not reach it.
			Make(new MapPosition(2, 2, 5), range: 3);                          // 範囲の外
			Assert.Empty(route);
			// Only the search limit changes, so the empty result comes from stopping after two
			// nodes.
			Make(new MapPosition(2, 2, 5), searchMax: 2);                      // 調べる数が足りない
			Assert.Empty(route);
		}

		[Fact]
		public void DirectionsTurnAndGiveAngles()
		{
			// Turn moves one step clockwise by default and wraps from Northwest back to North.
			Assert.Equal(MapDirection.Type.Northeast, MapDirection.Turn(MapDirection.Type.North));
			Assert.Equal(MapDirection.Type.North, MapDirection.Turn(MapDirection.Type.Northwest));
			Assert.Equal(MapDirection.Type.Northwest, MapDirection.Turn(MapDirection.Type.North, -1));
			// Up and down directions turn within their own layer, four steps is half a turn, and
			// plain Up has nothing to turn.
			Assert.Equal(MapDirection.Type.UpNorth, MapDirection.Turn(MapDirection.Type.UpNorthwest));
			Assert.Equal(MapDirection.Type.DownNorth, MapDirection.Turn(MapDirection.Type.DownSouth, 4));
			Assert.Equal(MapDirection.Type.Up, MapDirection.Turn(MapDirection.Type.Up, 3));
			Assert.Equal(MapDirection.Type.West, MapDirection.HorizontalCounter(MapDirection.Type.East));
			// Angles are degrees clockwise from North, and a downward direction takes the angle of
			// its horizontal part.
			Assert.Equal(225f, MapDirection.GetAngle(MapDirection.Type.Southwest));
			Assert.Equal(90f, MapDirection.GetAngle(MapDirection.Type.DownEast));
			// An angle snaps to the nearest of the eight directions, and -90 wraps round to 270,
			// which is West.
			Assert.Equal(MapDirection.Type.North, MapDirection.GetDirByAngle(350f));
			Assert.Equal(MapDirection.Type.West, MapDirection.GetDirByAngle(-90f));
			// From (1,1,1) to (2,1,0) x grows and z shrinks, so +x is east and +z is north.
			Assert.Equal(MapDirection.Type.Southeast, MapDirection.GetHorizontalDirection(new MapPosition(1, 1, 1), new MapPosition(2, 1, 0)));
			// DirDiff is a signed step count; counter-clockwise is negative.
			Assert.Equal(-2, MapDirection.DirDiff(MapDirection.Type.North, MapDirection.Type.West));
		}

		[Fact]
		public void BoxTurnsItsLengths()
		{
			// The end corner (1,2,2) gives an X length of 1 and Y and Z lengths of 2, which is not
			// a single-width box.
			var box = new MapNodeBox(new MapPosition(0, 0, 0), new MapPosition(1, 2, 2));   // 幅1 奥行2 高さ2
			Assert.Equal(MapNodeBox.Type.Other, box.type);
			// Assert.Same shows the instance itself comes back, not a turned copy.
			Assert.Same(box, box.GetTurnBox(MapDirection.Type.Northeast));       // 北向きのまま
			foreach (var dir in new[] { MapDirection.Type.East, MapDirection.Type.West })
			{
				var turned = box.GetTurnBox(dir);
				// A quarter turn swaps the X and Z lengths; the height is not touched.
				Assert.Equal((2, 1, 2), (turned.XLength, turned.ZLength, turned.YLength));
			}
			// Facing south keeps the lengths but moves the depth, so the box reaches one tile
			// behind as well as one tile ahead.
			var south = box.GetTurnBox(MapDirection.Type.Southwest);
			Assert.Equal((1, 2), (south.XLength, south.ZLength));
			Assert.Equal((1, 1), (south.MinusZ, south.PlusZ));                  // 後ろへ1マス伸びる
			var single = new MapNodeBox(new MapPosition(0, 0, 0), new MapPosition(1, 2, 1));
			// A box that is one tile wide and one tile deep has nothing to swap, so every turn
			// returns it unchanged.
			Assert.Equal(MapNodeBox.Type.SingleWidth, single.type);
			Assert.Same(single, single.GetTurnBox(MapDirection.Type.East));
		}
	}
}
