/*
 * Checks rules that map events depend on. A Lua talk script attached to villager 20 prints values
 * read through the event commands. EventParam objects built from JSON are asked whether they fire
 * for a given actor and ActivateFlag. A script that fails partway is checked to end its event
 * without blocking the next talk. Talker and Talk form the shared path: Talker enters the script
 * map and installs the Lua text, and Talk taps the villager and steps five frames.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using RogueLive.Events;
using UnityEngine;
using Xunit;

namespace RogueLive.Tests
{
	// イベントが頼る決まり: スクリプトが読む比較とフラグ, EventParam の読み方, スクリプトのエラー
	public class EventRuleTests
	{
		/// <summary>
		/// The newest line of the message log.
		/// </summary>
		static string Last => Game.Lines().Last();

		// むらびとに会話のスクリプトをつける (Lua の talkscript と同じ EventInfo.InitTalk)
		static MapObject Talker(string lua, int eventID = 0)
		{
			Game.EnterMap(1, 1, "Events/Script");
			var villager = GameManager.Map.characters.First(x => x.ID == 20);
			// TextAsset is built through its non-public constructor that takes bytes, so the Lua
			// source can come from a string in memory.
			var text = (TextAsset)Activator.CreateInstance(typeof(TextAsset), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Encoding.UTF8.GetBytes(lua) }, null);
			villager.InitEvent().InitTalk(villager, eventID, text, false);
			return villager;
		}
		static void Talk()
		{
			// Height 1.25 aims at the middle of something standing on tile (3,3), which is the
			// villager.
			Game.Tap(new Vector3(3, 1.25f, 3));
			Game.Step(5);
		}

		[Fact]
		public void ScriptReadsFlagsKeysAndTargetsAsTheCommandsCompareThem()
		{
			// exist(20) is read once before borflag and once after, so the pair "1 0" shows that
			// the Tame flag stops the villager being counted. set(0, 5) is read back by get(0),
			// which gives the last field, 5.
			var villager = Talker(@"return function()
				local before = event:exist(20)
				event:borflag(event.Tame + event.NoLift)
				event:set(0, 5)
				event:mes(string.format('%s %s %d %d %d %d %d %d', tostring(event:activatetouch()), tostring(event:activatedead()),
					before, event:exist(20), event:markerkey(2), event:markerobj(2), event:markerkey(3), event:get(0)), false)
			end", 3001);
			Talk();
			Game.Until(Game.Idle);
			// 触れて起動, 仲間の印の付いたものは数えない, カギの効果の値はカギにだけある
			Assert.Equal("true false 1 0 1 112 0 5", Last);
			Assert.True(villager.info.state[MapObjectState.Flag.Tame]);
			// The value is stored under 3001 because that event ID was passed to InitTalk.
			Assert.Equal(5f, CommonObjects.saveManager.saveData.GetEventDataNoAdd(3001)[0]);
		}

		[Fact]
		public void EventParamChecksItsFlagsTargetsAndDirections()
		{
			Game.EnterMap(1, 1, "Events/Basic");
			var player = GameManager.Player;
			Assert.Equal(MapDirection.Type.North, player.dir);
			// JSON fields left out keep their defaults, so each case sets only the flags it tests.
			EventParam Param(string json) => JsonUtility.FromJson<EventParam>(json);

			var touch = Param("{\"typeSerialized\": 2, \"touch\": true, \"targetPlayer\": true, \"paramSerialized\": [3, 4.5], \"textSerialized\": \"a\"}");
			Assert.True(touch.Activated(player, ActivateFlag.Touch));
			Assert.False(touch.Activated(player, ActivateFlag.Into));
			// paramSerialized [3, 4.5] gives ParamCount 2, and GetParam(1) is its second value,
			// 4.5.
			Assert.Equal((2, 4.5f, "a"), (touch.ParamCount, touch.GetParam(1), touch.text));
			// 向きと相手で絞る
			Assert.False(Param("{\"touch\": true, \"targetPlayer\": true, \"north\": false}").Activated(player, ActivateFlag.Touch));
			Assert.False(Param("{\"touch\": true, \"targetEnemy\": true}").Activated(player, ActivateFlag.Touch));
			// 死亡やマップインは相手も向きも見ない
			Assert.True(Param("{\"dead\": true, \"north\": false}").Activated(player, ActivateFlag.Dead));
			Assert.True(Param("{\"mapin\": true}").Activated(null, ActivateFlag.MapIn));
			// A mapin param fires only on MapIn and not on FadeIn.
			Assert.False(Param("{\"mapin\": true}").Activated(null, ActivateFlag.FadeIn));
			// 1度だけのものは起動すると止まる
			var once = Param("{\"once\": true, \"into\": true, \"targetPlayer\": true}");
			// Execute on a once param returns true; after that, even a matching Into no longer
			// activates it.
			Assert.True(once.Execute());
			Assert.False(once.Activated(player, ActivateFlag.Into));
		}

		[Fact]
		public void ScriptErrorEndsTheEventQuietlyAndTheScriptRunsAgainNextTime()
		{
			// The yield after the first message lets the test stop there before the failing call
			// is reached.
			Talker(@"return function()
				event:mes('まえ')
				coroutine.yield()
				event:nosuch()
				event:mes('あと')
			end");
			Talk();
			Assert.Equal("まえ", Last);
			// Advancing past "まえ" reaches event:nosuch. Afterwards "あと" never appears and the game
			// goes idle.
			Game.Advance();
			Game.Step(10);
			Assert.Equal("まえ", Last);
			Assert.True(Game.Idle());
			Talk();
			// Two "まえ" lines show the second talk ran the script from its start.
			Assert.Equal(2, Game.Lines().Count(x => x == "まえ"));
		}
	}
}
