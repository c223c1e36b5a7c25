/*
 * Lets MoonSharp Lua event scripts drive map events through the game. The host binds one event by
 * calling StartEvent with the event object, the trigger object, the event's parameters, its save
 * record and the activation reason. Each call clears every pending-command field except flag. The
 * script then calls the lowercase functions exposed below. Queries, flag changes, sounds, warps
 * and deaths act at once. Other functions only record a pending Command, with id, marker, num,
 * text, spawnType, flag and objList, for other code to read through the hidden getters and carry
 * out, after which ClearCommand resets the command.
 */
using UnityEngine;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

namespace RogueLive.Events
{
	using Effects;

	/// <summary>
	/// MoonSharpUserData registers the class with MoonSharp. MoonSharpVisible(false) hides public
	/// members from Lua, and MoonSharpVisible(true) exposes the private lowercase methods as script
	/// functions.
	/// </summary>
	[MoonSharpUserData]
	public class ScriptCommand
	{
		#region /* コマンド種類 */
		/// <summary>
		/// Each value is a distinct power of two, from 2 up to 524288, so the values can be
		/// combined with bitwise OR or plain addition without overlapping.
		/// </summary>
		public static readonly int Save = 2;       // セーブポイントにするフラグ
		public static readonly int NoMove = 4;     // 移動しないフラグ
		public static readonly int Fellow = 8;     // 起動時こちらの味方にするフラグ
		public static readonly int NPC = 16;       // 起動時中立にするフラグ
		public static readonly int Enemy = 32;     // 起動時こちらの敵にするフラグ
		public static readonly int NoDamage = 64;  // ダメージを与えないフラグ
		public static readonly int NoLift = 128;   // 持ち上げられないフラグ
		public static readonly int DoorOpen = 256; // 扉が開いているフラグ
		public static readonly int Hide = 512;     // 隠れているフラグ
		public static readonly int Tame = 1024;    // 仲間モンスターフラグ
		public static readonly int Summon = 2048;  // 召喚モンスターフラグ
		public static readonly int Activated = 4096; // イベント起動簡易保存フラグ
		public static readonly int Destroyed = 8192; // 破壊フラグ
		public static readonly int NoPutInBag = 16384; // 拾ったアイテムがバックに入らないフラグ
		public static readonly int Sleep = 32768;      // 起動時眠っているフラグ
		public static readonly int PlaneMove = 65536;  // 移動時の段差を無視するフラグ
		public static readonly int Gizmo = 131072;     // エディタのギズモ表示フラグ
		public static readonly int Debug = 262144;     // デバッグイベントフラグ
		public static readonly int NoDistance = 524288;// 描画距離を無視するフラグ
		#endregion /* コマンド種類 */
		/// <summary>
		/// Kind of pending action a Lua call leaves behind. None (0) means nothing is pending. The
		/// other members take implicit values in declaration order, so Message is 1 and DropSet is
		/// 24.
		/// </summary>
		public enum Command
		{
			None = 0,
			Message,
			Move,
			Slide,
			Select,
			Shop,
			Item,
			Spawn,
			PlayBGM,
			PlaySE,
			LoadScript,
			SubScript,
			Camera,
			MoveMap,
			Fade,
			Change,
			Wait,
			CompleteQuest,
			TalkScript,
			EnemyScript,
			ActionScript,
			ParticleToObj,
			ParticleToMarker,
			Exchange,
			DropSet,
		}
		/// <summary>
		/// Chosen by spawn (Round), forcespawn (Force) and emptyspawn (Empty). StartEvent resets it
		/// to None.
		/// </summary>
		public enum SpawnType
		{
			None,
			Round,
			Force,
			Empty,
		}
		/// <summary>
		/// The four event-context fields below are set only by StartEvent. The Lua functions use
		/// them without null checks, so StartEvent must run before any script function is called.
		/// </summary>
		private MapObject eventObj;
		private MapObject triggerObj;
		private EventParam param;
		private RogueLive.Save.EventData eventData;

		[MoonSharpVisible(false)]
		public void StartEvent(MapObject eventObj, MapObject triggerObj, EventParam param, RogueLive.Save.EventData eventData, ActivateFlag activate)
		{
			this.eventObj = eventObj;
			this.triggerObj = triggerObj;
			this.param = param;
			this.eventData = eventData;
			this.activate = activate;

			command = Command.None;
			id = 0;
			marker = 0;
			num = 0;
			text = null;
			spawnType = SpawnType.None;
			objList.Clear();
		}
		[MoonSharpVisible(false)]
		public ScriptCommand.Command command { get; private set; }
		[MoonSharpVisible(false)]
		public int id { get; private set; }
		/// <summary>
		/// Holds a marker number for spawn, particle and exchange commands. movemap stores the map
		/// entry here, and the script-launch commands store their add flag here as 1 or 0.
		/// </summary>
		[MoonSharpVisible(false)]
		public int marker { get; private set; }
		/// <summary>
		/// Besides a label, this holds the item count for pushitem and the event ID for talkscript
		/// and enemyscript.
		/// </summary>
		[MoonSharpVisible(false)]
		public int num { get; private set; } // ラベル扱い
		/// <summary>
		/// Holds a BGM or SE name, a script file, a particle name, the event's own text for spawns,
		/// or the dropset rate written as a string.
		/// </summary>
		[MoonSharpVisible(false)]
		public string text { get; private set; }
		[MoonSharpVisible(false)]
		public SpawnType spawnType { get; private set; }
		[MoonSharpVisible(false)]
		public ActivateFlag activate { get; private set; }
		[MoonSharpVisible(false)]
		public MapObjectState.Flag flag { get; private set; }
		/// <summary>
		/// Objects the pending command applies to or must wait on. Several calls in one script run
		/// append to the same list, and an object can appear more than once.
		/// </summary>
		[MoonSharpVisible(false)]
		public readonly List<MapObject> objList = new List<MapObject>(1);

		[MoonSharpVisible(false)]
		public void ClearCommand()
		{
			command = ScriptCommand.Command.None;
		}
		[MoonSharpVisible(false)]
		public int eventID()
		{
			return param.evendID;
		}
		/// <summary>
		/// オブジェクトのIDが同じかチェック(召喚物と仲間は除く)
		/// </summary>
		[MoonSharpVisible(false)]
		public static bool targetObj(MapObject obj, int id)
		{
			return obj.ID == id && !obj.info.state[MapObjectState.Flag.Tame] && !obj.info.state[MapObjectState.Flag.Summon]; // 召喚モンスターや仲間は除く
		}
		/// <summary>
		/// オブジェクトのIDが同じかチェック(召喚物と仲間は除く)
		/// </summary>
		[MoonSharpVisible(false)]
		public static bool targetObj(MapObject obj, params int[] ids)
		{
			return !obj.info.state[MapObjectState.Flag.Tame] && !obj.info.state[MapObjectState.Flag.Summon] && System.Array.IndexOf(ids, obj.ID) >= 0; // 召喚モンスターや仲間は除く
		}
		/// <summary>
		/// オブジェクトのラベルが同じかチェック(召喚物と仲間は除く)
		/// </summary>
		[MoonSharpVisible(false)]
		public static bool targetLabel(MapObject obj, int label)
		{
			return obj.info.label == label && !obj.info.state[MapObjectState.Flag.Tame] && !obj.info.state[MapObjectState.Flag.Summon]; // 召喚モンスターや仲間は除く
		}
		/// <summary>
		/// オブジェクトのラベルが同じかチェック(召喚物と仲間は除く)
		/// </summary>
		[MoonSharpVisible(false)]
		public static bool targetLabel(MapObject obj, params int[] labels)
		{
			return !obj.info.state[MapObjectState.Flag.Tame] && !obj.info.state[MapObjectState.Flag.Summon] && System.Array.IndexOf(labels, obj.info.label) >= 0; // 召喚モンスターや仲間は除く
		}
		// 固有効果(キーオブジェクト)を先頭に並べる比較
		private static int Comparison(Effects.Base x, Effects.Base y)
		{
			bool xKey = x.param.type == Effects.Type.KeyObject;
			bool yKey = y.param.type == Effects.Type.KeyObject;
			if(xKey && !yKey)
				return -1;
			if(!xKey && yKey)
				return 1;
			if(xKey && yKey)
				return 0;
			return -1;
		}

		/////////////////
		// lua用メソッド
		/////////////////

		#region /* lua用メソッド */
		// トリガーオブジェクトのID
		[MoonSharpVisible(true)]
		private int triggerid()
		{
			return triggerObj.ID;
		}
		// トリガーオブジェクトのラベル
		[MoonSharpVisible(true)]
		private int triggerlabel()
		{
			return triggerObj.info.label;
		}
		// イベントオブジェクトのID
		[MoonSharpVisible(true)]
		private int selfid()
		{
			return eventObj.ID;
		}
		// イベントID
		[MoonSharpVisible(true)]
		private int eventid()
		{
			return param.evendID;
		}
		// マップ開始で起動フラグ
		[MoonSharpVisible(true)]
		private bool activatemapin()
		{
			return activate == ActivateFlag.MapIn;
		}
		// 簡易セーブ後で起動フラグ
		[MoonSharpVisible(true)]
		private bool activatefadein()
		{
			return activate == ActivateFlag.FadeIn;
		}
		// オブジェクトに触れた/調べたタイミングで起動フラグ
		[MoonSharpVisible(true)]
		private bool activatetouch()
		{
			return activate == ActivateFlag.Touch;
		}
		// オブジェクトが死んだタイミングで起動フラグ
		[MoonSharpVisible(true)]
		private bool activatedead()
		{
			return activate == ActivateFlag.Dead;
		}
		// 死んだ後で起動フラグ
		[MoonSharpVisible(true)]
		private bool activatedeadend()
		{
			return activate == ActivateFlag.DeadEnd;
		}
		// オブジェクトにダメージを受けたタイミングで起動フラグ
		[MoonSharpVisible(true)]
		private bool activatedamage()
		{
			return activate == ActivateFlag.Damage;
		}
		// オブジェクトが攻撃したタイミングで起動フラグ
		[MoonSharpVisible(true)]
		private bool activateattack()
		{
			return activate == ActivateFlag.Attack;
		}
		// オブジェクトに触れて起動フラグ
		[MoonSharpVisible(true)]
		private bool activateinto()
		{
			return activate == ActivateFlag.Into;
		}
		// オブジェクトから出て起動フラグ
		[MoonSharpVisible(true)]
		private bool activategoout()
		{
			return activate == ActivateFlag.GoOut;
		}
		// 歩いた歩数の最後に起動フラグ
		[MoonSharpVisible(true)]
		private bool activatestepend()
		{
			return activate == ActivateFlag.StepEnd;
		}

		// 歩いた歩数
		[MoonSharpVisible(true)]
		private int step()
		{
			return CommonObjects.Step;
		}
		// オブジェクトに触れた上限
		[MoonSharpVisible(true)]
		private void touch()
		{
			GameManager.StartWaitMessage(MessageWindow.Type.Normal);
			command = Command.Wait;
		}
		// 男の子か判別
		[MoonSharpVisible(true)]
		private bool male()
		{
			return CommonObjects.saveManager.saveData.player.male;
		}
		// テキストをメッセージウィンドウに表示
		[MoonSharpVisible(true)]
		private void mes(string text, bool wait = true)
		{
			CommonObjects.messageWindow.Push(Utility.ReplaceTagText(text));
			if(wait)
			{
				GameManager.StartWaitMessage(MessageWindow.Type.Normal);
				command = Command.Message;
			}
		}
		/// <summary>
		/// Both overloads have empty bodies, so a call from Lua does nothing. The Conditional
		/// attribute only strips calls made from C# code compiled without RLDEBUG.
		/// </summary>
		[System.Diagnostics.Conditional("RLDEBUG")]
		[MoonSharpVisible(true)]
		private void debug(string text){}
		[System.Diagnostics.Conditional("RLDEBUG")]
		[MoonSharpVisible(true)]
		private void debug(string text, bool exp){}
		// 名前付きで画面上部に会話テキストを表示
		[MoonSharpVisible(true)]
		private void serif(string text, bool wait = true)
		{
			serif(eventObj.Name, text, wait);
		}
		// 名前付きで画面上部に会話テキストを表示
		[MoonSharpVisible(true)]
		private void serif(int id, string text, bool wait = true)
		{
			serif(CommonObjects.mapObjectTable[id].Name, text, wait);
		}
		// 名前付きで画面上部に会話テキストを表示
		[MoonSharpVisible(true)]
		private void serif(string name, string text, bool wait = true)
		{
			CommonObjects.messageWindow.PushSerif(name, Utility.ReplaceTagText(text));
			if(wait)
			{
				GameManager.StartWaitMessage(MessageWindow.Type.Normal);
				command = Command.Message;
			}
		}
		// トリガーオブジェクトが指定の目印に向かって移動
		[MoonSharpVisible(true)]
		private void move(params int [] data)
		{
			if(data.Length == 1)
			{
				StartMove(triggerObj, data[0]);
			}
			else
			{
				var map = GameManager.Map;
				map.ForEachCharacters(obj =>
				{
					for(int i=0, n=data.Length; i<n; i+=2)
					{
						if(targetObj(obj, data[i]))
						{
							StartMove(obj, data[i + 1]);
						}
					}
				});
			}
			command = Command.Move;
		}
		/// <summary>
		/// A marker is a Marker-type event whose first parameter equals the number. If none exists,
		/// the object stays put. A lifted object is detached from its carrier and the carrier's
		/// Lift animation is stopped; any other object is taken off its map node before routing.
		/// When MakeRoute fails, ForceMove places the object on the marker at once and it is not
		/// waited on. Only objects with a route go into objList.
		/// </summary>
		private void StartMove(MapObject obj, int marker)
		{
			var entry = GameManager.Event.SearchEvent((x) => x.type == Type.Marker && (int)x.GetParam(0) == marker);
			if(entry == null)
				return;
			// マップに入る前は以下の処理は無効
			if(obj.underObject != null)
			{
				var chara = obj.underObject as CharacterObject;
				chara.BoolAnimation("Lift", false);
				obj.underObject.liftUpObject = null;
				obj.underObject = null;
			}
			else
			{
				// マップノードから消す
				GameManager.Map.RemoveMapObjectFromNode(obj.pos, obj.info.type, obj.GetForwardBox());
			}
			// マップノードに設定してから移動しよう
			var moveFlag = (obj as CharacterObject).MakeRoute(entry.info.pos, null, ParamTable.MakeRouteRangePlayer, ParamTable.MakeRouteTimesPlayer, MapManager.SearchType.Ground);
			if(!moveFlag)
			{
				GameManager.Map.ForceMove(obj, obj.pos, entry.info.pos, obj.dir, false);
			}
			else
				objList.Add(obj);
		}
		// オブジェクトが目印に向かって滑る
		[MoonSharpVisible(true)]
		private void slide(params int [] data)
		{
			if(data.Length == 1)
			{
				StartSlide(triggerObj, data[0]);
			}
			else
			{
				var map = GameManager.Map;
				map.ForEachCharacters(obj =>
				{
					for(int i=0, n=data.Length; i<n; i+=2)
					{
						if(targetObj(obj, data[i]))
						{
							StartSlide(obj, data[i + 1]);
						}
					}
				});
			}
			command = Command.Slide;
		}
		/// <summary>
		/// Mirrors StartMove, except that ForceSlide replaces route making. An object only goes
		/// into objList when ForceSlide returns true.
		/// </summary>
		private void StartSlide(MapObject obj, int marker)
		{
			var entry = GameManager.Event.SearchEvent((x) => x.type == Type.Marker && (int)x.GetParam(0) == marker);
			if(entry == null)
				return;
			// マップに入る前は以下の処理は無効
			if(obj.underObject != null)
			{
				var chara = obj.underObject as CharacterObject;
				chara.BoolAnimation("Lift", false);
				obj.underObject.liftUpObject = null;
				obj.underObject = null;
			}
			else
			{
				// マップノードから消す
				GameManager.Map.RemoveMapObjectFromNode(obj.pos, obj.info.type, obj.GetForwardBox());
			}
			var moveFlag = (obj as CharacterObject).ForceSlide(entry.info.pos);
			if(!moveFlag)
			{
				GameManager.Map.ForceMove(obj, obj.pos, entry.info.pos, obj.dir, false);
			}
			else
				objList.Add(obj);
		}
		// オブジェクトが指定の目印の場所へワープ
		[MoonSharpVisible(true)]
		private void warp(params int [] data)
		{
			if(data.Length == 1)
			{
				StartWarp(eventObj, data[0]);
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					for(int i=0, n=data.Length; i<n; i+=2)
					{
						if(targetObj(obj, data[i]))
						{
							StartWarp(obj, data[i + 1]);
						}
					}
				});
			}
			GameManager.Map.ForEachMapObjects(x => x.SetDrawDistance());
		}
		[MoonSharpVisible(true)]
		private void warptoobj(params int [] data)
		{
			if(data.Length == 1)
			{
				StartWarpToMapObject(eventObj, data[0]);
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					for(int i=0, n=data.Length; i<n; i+=2)
					{
						if(targetObj(obj, data[i]))
						{
							StartWarpToMapObject(obj, data[i + 1]);
						}
					}
				});
			}
			GameManager.Map.ForEachMapObjects(x => x.SetDrawDistance());
		}
		/// <summary>
		/// The object takes the marker's direction. The final ForceMove argument is false only for
		/// an object that was lifted, and true for one still on its node.
		/// </summary>
		private void StartWarp(MapObject obj, int marker)
		{
			var entry = GameManager.Event.SearchEvent((x) => x.type == Type.Marker && (int)x.GetParam(0) == marker);
			if(entry == null)
				return;
			if(obj.underObject != null)
			{
				var chara = obj.underObject as CharacterObject;
				chara.BoolAnimation("Lift", false);
				obj.underObject.liftUpObject = null;
				obj.underObject = null;
				GameManager.Map.ForceMove(obj, obj.pos, entry.info.pos, entry.info.dir, false);
			}
			else
				GameManager.Map.ForceMove(obj, obj.pos, entry.info.pos, entry.info.dir, true);
		}
		/// <summary>
		/// Uses only the first matching target. The stand-node search starts from the target's
		/// direction turned by one step. An invalid result leaves the object where it is, and the
		/// object keeps its own facing.
		/// </summary>
		private void StartWarpToMapObject(MapObject obj, int target)
		{
			var targets = GameManager.Map.FindMapObjects(x => targetObj(x, target));
			if(targets.Count == 0)
				return;
			var tobj = targets[0];
			targets.Clear();
			var pos = GameManager.Map.GetStandNodeRound(obj, tobj.pos, obj.GetForwardBox(), 5, MapDirection.Turn(tobj.dir, 1), 4, 4, false);
			if(pos.InValid())
				return;
			if(obj.underObject != null)
			{
				var chara = obj.underObject as CharacterObject;
				chara.BoolAnimation("Lift", false);
				obj.underObject.liftUpObject = null;
				obj.underObject = null;
				GameManager.Map.ForceMove(obj, obj.pos, pos, obj.dir, false);
			}
			else
				GameManager.Map.ForceMove(obj, obj.pos, pos, obj.dir, true);
		}
		// マップ上のオブジェクトを目印へワープか、いなければ目印に召喚
		[MoonSharpVisible(true)]
		private void warporspawn(int id, int marker, int label = 0, int flag = 0)
		{
			if(exist(id) > 0)
			{
				warp(id, marker);
				return ;
			}
			forcespawn(id, marker, label, flag);
		}
		// 指定のIDのオブジェクト達が目印に向いて止まる
		[MoonSharpVisible(true)]
		private void turntomarker(int marker, params int [] ids)
		{
			var entry = GameManager.Event.SearchEvent((x) => x.type == Type.Marker && (int)x.GetParam(0) == marker);
			if(entry == null)
				return;
			GameManager.Map.ForEachMapObjects(obj =>
			{
				if(targetObj(obj, ids) && obj.CheckTurn(MapDirection.GetHorizontalDirection(obj.pos, entry.info.pos)))
				{
					obj.Turn();
					objList.Add(obj);
				}
			});
			command = Command.Wait;
		}
		// 指定のIDのオブジェクト達が特定のオブジェクトに向いて止まる
		[MoonSharpVisible(true)]
		private void turntoobj(int target, params int [] ids)
		{
			var targets = GameManager.Map.FindMapObjects(x => x.ID == target);
			if(targets.Count == 0)
				return ;
			GameManager.Map.ForEachMapObjects(obj =>
			{
				if(targetObj(obj, ids) && obj.CheckTurn(MapDirection.GetHorizontalDirection(obj.pos, targets[0].pos)))
				{
					obj.Turn();
					objList.Add(obj);
				}
			});
			targets.Clear();
			command = Command.Wait;
		}
		// 2つのオブジェクトを向き合わせる
		[MoonSharpVisible(true)]
		private void turneach(int target0 = 0, int target1 = 0)
		{
			MapObject obj0 = null, obj1 = null;

			if(target0 > 0)
			{
				var targets = GameManager.Map.FindMapObjects(x => targetObj(x, target0));
				if(targets.Count > 0)
				{
					obj0 = targets[0];
					targets.Clear();
				}
			}
			else
			{
				obj0 = eventObj;
			}

			if(target1 > 0)
			{
				var targets = GameManager.Map.FindMapObjects(x => targetObj(x, target1));
				if(targets.Count > 0)
				{
					obj1 = targets[0];
					targets.Clear();
				}
			}
			else
			{
				obj1 = GameManager.Player;
			}

			if(obj0 != null && obj1 != null)
			{
				if(obj0.CheckTurn(MapDirection.GetHorizontalDirection(obj0.pos, obj1.pos)))
				{
					obj0.Turn();
					objList.Add(obj0);
				}
				if(obj1.CheckTurn(MapDirection.GetHorizontalDirection(obj1.pos, obj0.pos)))
				{
					obj1.Turn();
					objList.Add(obj1);
				}
			}
			command = Command.Wait;
		}
		// IDのオブジェクトが指定の場所に落ちる
		[MoonSharpVisible(true)]
		private void fall(bool damaged, params int [] ids)
		{
			if(ids.Length == 0)
			{
				(eventObj as CharacterObject).FallGround(damaged);
				objList.Add(eventObj);
			}
			else
			{
				GameManager.Map.ForEachCharacters(obj =>
				{
					if(targetObj(obj, ids))
					{
						obj.FallGround(damaged);
						objList.Add(obj);
					}
				});
			}
			command = Command.Wait;
		}
		// IDのオブジェクトが指定のアニメーションをする
		[MoonSharpVisible(true)]
		private void motion(string name, params int [] ids)
		{
			if(ids.Length == 0)
			{
				(eventObj as CharacterObject).PlayAnimation(name, true);
			}
			else
			{
				GameManager.Map.ForEachCharacters(obj =>
				{
					if(targetObj(obj, ids))
					{
						obj.PlayAnimation(name, true);
					}
				});
			}
		}
		// IDのオブジェクトの指定のアニメーションを停止する
		[MoonSharpVisible(true)]
		private void stopmotion(string name, params int [] ids)
		{
			if(ids.Length == 0)
			{
				(eventObj as CharacterObject).PlayAnimation(name, false);
			}
			else
			{
				GameManager.Map.ForEachCharacters(obj =>
				{
					if(targetObj(obj, ids))
					{
						obj.PlayAnimation(name, false);
					}
				});
			}
		}
		// 選択ウィンドウを開く
		[MoonSharpVisible(true)]
		private void select(string title, params string [] choices)
		{
			CommonObjects.choicesSelecter.OpenWindow(Utility.ReplaceTagText(title), choices);
			command = Command.Select;
		}
		// klv[index] = value
		[MoonSharpVisible(true)]
		private void set(int index, int value)
		{
			eventData[index] = value;
		}
		// klv[id]
		[MoonSharpVisible(true)]
		private float get(int index)
		{
			return eventData[index];
		}
		// イベントオブジェクトのklv[index]
		[MoonSharpVisible(true)]
		private float info(int index)
		{
			return param.GetParam(index);
		}
		// イベントオブジェクトのklv長さ
		[MoonSharpVisible(true)]
		private int infocount()
		{
			return param.ParamCount;
		}
		// イベントオブジェクトのテキスト
		[MoonSharpVisible(true)]
		private string infotext()
		{
			return param.text;
		}
		// 指定のだれかIDがマップ上にいるか
		[MoonSharpVisible(true)]
		private int exist(params int [] ids)
		{
			var objs = GameManager.Map.FindMapObjects(x =>
				targetObj(x, ids)
			);
			int count = objs.Count;
			objs.Clear();
			return count;
		}
		// 指定のだれかラベルがマップ上にいるか
		[MoonSharpVisible(true)]
		private int existlabel(params int [] labels)
		{
			var objs = GameManager.Map.FindMapObjects(x =>
				targetLabel(x, labels)
			);
			int count = objs.Count;
			objs.Clear();
			return count;
		}
		// ショップを開く
		[MoonSharpVisible(true)]
		private void shop(int shopID)
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
			CommonObjects.bagWindow.ShopIn();
			CommonObjects.menuWindow.OpenShop(shopID);
			command = Command.Shop;
		}
		// 経験値をプレイヤーに増やす
		[MoonSharpVisible(true)]
		private void addexp(int val)
		{
			Utility.GetExp(val);
		}
		// 所持金を増やす
		[MoonSharpVisible(true)]
		private void addmoney(int val)
		{
			CommonObjects.saveManager.saveData.player.Money += val;
			CommonObjects.messageWindow.PushPlayer(val + "CB手に入れた");
			GameManager.StartWaitMessage(MessageWindow.Type.Normal);
			command = Command.Message;
		}
		// プレイヤーのバッグにアイテムを入れる
		[MoonSharpVisible(true)]
		private void pushitem(int id, int num = 1)
		{
			this.id = id;
			this.num = num;
			command = Command.Item;
		}
		// マップバッグやプレイヤーのバッグからアイテムの数を取得
		[MoonSharpVisible(true)]
		private int itemnum(int id)
		{
			return ItemBag.AutoCountNum(new MapObjectState(){ id = id }, null);
		}
		// マップバッグやプレイヤーのバッグからアイテムを取り出す
		[MoonSharpVisible(true)]
		private void popitem(int id, int num)
		{
			ItemBag.AutoPop(new MapObjectState(){ id = id }, num, null);
			var item = CommonObjects.mapObjectTable[id];
			CommonObjects.messageWindow.PushPlayer(string.Format("{0}を{1}個取り出した", item.Name, num));
		}
		// クエストを開始する
		[MoonSharpVisible(true)]
		private void startquest(int questID)
		{
			var quest = CommonObjects.questTable[questID];
			bool firstPlay;
			CommonObjects.saveManager.saveData.GetEventData(questID, out firstPlay);
			CommonObjects.messageWindow.PushPlayer(string.Format("クエストNo.{0}「{1}」が開始", quest.no, Utility.ReplaceTagText(quest.name)));
			GameManager.StartWaitMessage(MessageWindow.Type.Normal);
			command = Command.Message;
		}
		// 指定のクエストは実行したことがある
		[MoonSharpVisible(true)]
		private bool queststarted(int questID)
		{
			return CommonObjects.saveManager.saveData.GetEventDataNoAdd(questID) != null;
		}
		// 指定のクエストは完了している
		[MoonSharpVisible(true)]
		private bool questcompleted(int questID)
		{
			var data = CommonObjects.saveManager.saveData.GetEventDataNoAdd(questID);
			return data != null && data.Completed;
		}
		// 指定のクエストを実行していて未完了である
		[MoonSharpVisible(true)]
		private bool questprogressing(int questID)
		{
			var data = CommonObjects.saveManager.saveData.GetEventDataNoAdd(questID);
			return data != null && !data.Completed;
		}
		// 指定のクエストのklv[index] = value
		[MoonSharpVisible(true)]
		private void setquest(int questID, int index, float value)
		{
			var data = CommonObjects.saveManager.saveData.GetEventDataNoAdd(questID);
			if(data != null)
				data[index] = value;
		}
		// 指定のクエストのklv[index]
		[MoonSharpVisible(true)]
		private float getquest(int questID, int index)
		{
			var data = CommonObjects.saveManager.saveData.GetEventDataNoAdd(questID);
			if(data != null)
				return data[index];
			return float.NaN;
		}
		// 指定のクエストを完了する
		[MoonSharpVisible(true)]
		private void completequest(int questID)
		{
			var quest = CommonObjects.questTable[questID];
			var data = CommonObjects.saveManager.saveData.GetEventDataNoAdd(questID);
			if(data != null)
			{
				if(data.Completed)
					return;
				data[3] = GameManager.Player.Level;
				data.endStep = CommonObjects.Step;
				CommonObjects.saveManager.saveData.player.Stomach = 0;
				CommonObjects.messageWindow.PushPlayer(string.Format("クエストNo.{0}「{1}」が完了しました", quest.no, Utility.ReplaceTagText(quest.name)));
				id = questID;
				command = Command.CompleteQuest;
			}
		}
		// 指定のクエストのklv[index]
		[MoonSharpVisible(true)]
		private float getdataquest(int questID, int index)
		{
			var quest = CommonObjects.questTable[questID];
			bool firstTime;
			var data = CommonObjects.saveManager.saveData.GetEventData(quest.id, out firstTime);
			return data[index];
		}
		// 指定のクエストのklv[index] = value
		[MoonSharpVisible(true)]
		private void setdataquest(int questID, int index, float value)
		{
			var quest = CommonObjects.questTable[questID];
			bool firstTime;
			var data = CommonObjects.saveManager.saveData.GetEventData(quest.id, out firstTime);
			data[index] = value;
		}
		// 指定座標に指定のオブジェクトを召喚
		private void spawnCommon(SpawnType spawnType, int mapObjectID, int marker, int label, int flag)
		{
			id = mapObjectID;
			this.marker = marker;
			num = label;
			this.spawnType = spawnType;
			command = Command.Spawn;
			text = param.text;
			this.flag = (MapObjectState.Flag)flag;
		}
		[MoonSharpVisible(true)]
		private void spawn(int mapObjectID, int marker = 0, int label = 0, int flag = 0)
		{
			spawnCommon(SpawnType.Round, mapObjectID, marker, label, flag);
		}
		[MoonSharpVisible(true)]
		private void forcespawn(int mapObjectID, int marker = 0, int label = 0, int flag = 0)
		{
			spawnCommon(SpawnType.Force, mapObjectID, marker, label, flag);
		}
		[MoonSharpVisible(true)]
		private void emptyspawn(int mapObjectID, int marker = 0, int label = 0, int flag = 0)
		{
			spawnCommon(SpawnType.Empty, mapObjectID, marker, label, flag);
		}
		// 指定のオブジェクトが死亡
		[MoonSharpVisible(true)]
		private void dead(params int [] ids)
		{
			if(ids.Length == 0)
			{
				triggerObj.Life = 0f;
				triggerObj.Dead();
				objList.Add(triggerObj);
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					if(targetObj(obj, ids))
					{
						obj.Life = 0f;
						obj.Dead();
						objList.Add(obj);
					}
				});
			}
			command = Command.Wait;
		}
		// ラベルで指定のオブジェクトが死亡
		[MoonSharpVisible(true)]
		private void deadlabel(params int [] labels)
		{
			GameManager.Map.ForEachMapObjects(obj =>
			{
				if(targetLabel(obj, labels))
				{
					obj.Life = 0f;
					obj.Dead();
					objList.Add(obj);
				}
			});
			command = Command.Wait;
		}
		// 指定のオブジェクトを削除
		[MoonSharpVisible(true)]
		private void destroy(params int [] ids)
		{
			if(ids.Length == 0)
			{
				eventObj.DestroyAndRemoveMap();
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					if(targetObj(obj, ids))
					{
						obj.DestroyAndRemoveMap();
					}
				});
			}
		}
		// ラベルで指定のオブジェクトを削除
		[MoonSharpVisible(true)]
		private void destroylabel(params int [] labels)
		{
			if(labels.Length == 0)
			{
				eventObj.DestroyAndRemoveMap();
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					if(targetLabel(obj, labels))
					{
						obj.DestroyAndRemoveMap();
					}
				});
			}
		}
		// 指定のオブジェクトの攻撃行動を起動
		[MoonSharpVisible(true)]
		private void activateaction(params int [] ids)
		{
			if(ids.Length == 0)
			{
				eventObj.ActivateAction(MapObjectController.Decide.Attack);
			}
			else
			{
				GameManager.Map.ForEachCharacters(obj =>
				{
					if(targetObj(obj, ids))
					{
						obj.ActivateAction(MapObjectController.Decide.Attack);
					}
				});
			}
		}
		// ラベルで指定のオブジェクトの攻撃行動を起動
		[MoonSharpVisible(true)]
		private void activateactionlabel(params int [] labels)
		{
			GameManager.Map.ForEachCharacters(obj =>
			{
				if(targetLabel(obj, labels))
				{
					obj.ActivateAction(MapObjectController.Decide.Attack);
				}
			});
		}
		// 注目するオブジェクトがいる位置へ
		[MoonSharpVisible(true)]
		private void look(int id = 0)
		{
			if(id == 0)
			{
				CommonObjects.cameraController.SetFollowObject(GameManager.Player.gameObject);
				command = Command.Camera;
			}
			else
			{
				var objs = GameManager.Map.FindMapObjects(x => targetObj(x, id));
				if(objs.Count > 0)
				{
					CommonObjects.cameraController.SetFollowObject(objs[0].gameObject);
					command = Command.Camera;
					objs.Clear();
				}
			}
		}
		// ラベルで指定のオブジェクトがいる位置へ
		[MoonSharpVisible(true)]
		private void looklabel(int label)
		{
			var objs = GameManager.Map.FindMapObjects(x => targetLabel(x, label));
			if(objs.Count > 0)
			{
				CommonObjects.cameraController.SetFollowObject(objs[0].gameObject);
				command = Command.Camera;
				objs.Clear();
			}
		}
		// カメラを追跡物に合わせる
		[MoonSharpVisible(true)]
		private void lookfit(int id = 0)
		{
			if(id == 0)
			{
				CommonObjects.cameraController.SetFollowObject(GameManager.Player.gameObject);
			}
			else
			{
				var objs = GameManager.Map.FindMapObjects(x => targetObj(x, id));
				if(objs.Count > 0)
				{
					CommonObjects.cameraController.SetFollowObject(objs[0].gameObject);
					objs.Clear();
				}
			}
			CommonObjects.cameraController.FitLookPosition();
		}
		// ラベルでカメラを追跡物に合わせる
		[MoonSharpVisible(true)]
		private void lookfitlabel(int label)
		{
			var objs = GameManager.Map.FindMapObjects(x => targetLabel(x, label));
			if(objs.Count > 0)
			{
				CommonObjects.cameraController.SetFollowObject(objs[0].gameObject);
				objs.Clear();
			}
			CommonObjects.cameraController.FitLookPosition();
		}
		// 始めからのBGMを引数なしで鳴らす
		[MoonSharpVisible(true)]
		private void playbgm(string sound = "")
		{
			if(sound == string.Empty)
			{
				CommonObjects.soundManager.PlayBGM(GameManager.Bgm);
			}
			else
			{
				text = sound;
				command = Command.PlayBGM;
			}
		}
		// BGM停止
		[MoonSharpVisible(true)]
		private void stopbgm()
		{
			CommonObjects.soundManager.StopBGM();
		}
		// SEを鳴らす
		[MoonSharpVisible(true)]
		private bool playse(string sound)
		{
			var values = System.Enum.GetValues(typeof(SoundManager.SE)) as SoundManager.SE[];
			for(int i=0, n=values.Length; i<n; ++i)
			{
				var value = values[i];
				if(value.ToString() == sound)
				{
					CommonObjects.soundManager.PlaySE(value);
					return true;
				}
			}
			text = sound;
			command = Command.PlaySE;
			return false;
		}
		// 敵と中立をこちらの味方にする
		[MoonSharpVisible(true)]
		private void fellow(params int [] ids)
		{
			if(ids.Length == 0)
			{
				SetFellow(eventObj as CharacterObject);
			}
			else
			{
				var map = GameManager.Map;
				for(int i=map.characters.Count - 1; i>=0; --i)
				{
					var obj = map.characters[i];
					if(targetObj(obj, ids) == false)
						continue;
					SetFellow(obj);
				}
			}
		}
		// 敵と中立をこちらの味方にする。複数いる場合は1体だけ。
		[MoonSharpVisible(true)]
		private void fellowone(int id)
		{
			var map = GameManager.Map;
			for(int i=map.characters.Count - 1; i>=0; --i)
			{
				var obj = map.characters[i];
				if(obj.info.state[MapObjectState.Flag.Fellow])
					continue;
				if(targetObj(obj, id) == false)
					continue;
				SetFellow(obj);
				break;
			}
		}
		/// <summary>
		/// Enemy is checked before NPC. Both branches install a FellowController, reset the action
		/// and clear NoLift, NoMove and PlaneMove; only the Enemy branch rebuilds the name plate. A
		/// character with neither flag only gets StatusAjustment.
		/// </summary>
		private void SetFellow(CharacterObject obj)
		{
			if(obj.info.state[MapObjectState.Flag.Enemy])
			{
				obj.controller = new FellowController(obj, GameManager.Player);
				obj.ResetAction();
				obj.info.state.SetFlag(MapObjectState.Flag.Fellow, true);
				obj.info.state.SetFlag(MapObjectState.Flag.Enemy, false);
				obj.info.state.SetFlag(MapObjectState.Flag.NoLift, false);
				obj.info.state.SetFlag(MapObjectState.Flag.NoMove, false);
				obj.info.state.SetFlag(MapObjectState.Flag.PlaneMove, false);
				obj.InitNamePlate();
			}
			else if(obj.info.state[MapObjectState.Flag.NPC])
			{
				obj.controller = new FellowController(obj, GameManager.Player);
				obj.ResetAction();
				obj.info.state.SetFlag(MapObjectState.Flag.Fellow, true);
				obj.info.state.SetFlag(MapObjectState.Flag.NPC, false);
				obj.info.state.SetFlag(MapObjectState.Flag.NoLift, false);
				obj.info.state.SetFlag(MapObjectState.Flag.NoMove, false);
				obj.info.state.SetFlag(MapObjectState.Flag.PlaneMove, false);
			}
			// 起動時のイベント実行でパラメーターを変更した場合ためのコールド
			obj.StatusAjustment();
		}
		// 味方と中立を敵にする
		[MoonSharpVisible(true)]
		private void feral(params int [] ids)
		{
			var map = GameManager.Map;
			if(ids.Length == 0)
			{
				SetFeral(eventObj as CharacterObject);
			}
			else
			{
				for(int i=map.characters.Count - 1; i>=0; --i)
				{
					var obj = map.characters[i];
					if(targetObj(obj, ids) == false)
						continue;
					SetFeral(obj);
				}
			}
		}
		/// <summary>
		/// Decides from obj.param, which holds the table flags, rather than the current state. An
		/// object defined as Enemy becomes an enemy again and one defined as NPC becomes neutral,
		/// while other objects only get StatusAjustment.
		/// </summary>
		private void SetFeral(CharacterObject obj)
		{
			if(obj.param[MapObjectTable.Flag.Enemy])
			{
				obj.info.state.SetFlag(MapObjectState.Flag.Enemy, true);
				obj.info.state.SetFlag(MapObjectState.Flag.Fellow, false);
				obj.controller = new EnemyController(obj, GameManager.Player);
			}
			else if(obj.param[MapObjectTable.Flag.NPC])
			{
				obj.info.state.SetFlag(MapObjectState.Flag.NPC, true);
				obj.info.state.SetFlag(MapObjectState.Flag.Fellow, false);
				obj.controller = new NPCController(obj, GameManager.Player);
			}
			// 起動時のイベント実行でパラメーターを変更した場合ためのコールド
			obj.StatusAjustment();
		}
		// 本を開いてテキストスプリクトを配列として取得
		[MoonSharpVisible(true)]
		private string [] loadbook()
		{
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);
			return param.subScriptFile.text.Split(new [] {';'}, System.StringSplitOptions.RemoveEmptyEntries);
		}
		// スクリプトファイルを読み込んで実行
		[MoonSharpVisible(true)]
		private void script(string file)
		{
			text = file;
			command = Command.LoadScript;
		}
		// 開いてる本のスクリプトを一時停止してサブスクリプト
		[MoonSharpVisible(true)]
		private void subscript()
		{
			command = Command.SubScript;
		}
		// プレイヤーの特定スキルレベルを取得
		[MoonSharpVisible(true)]
		private int skilllevel(int id)
		{
			return GameManager.Player.GetSkillLevel(id);
		}
		// プレイヤーのバッグに特定レベルのスキルを入れる
		[MoonSharpVisible(true)]
		private void pushskill(int id, int level = 1)
		{
			Utility.PushSkill(id, level);
			GameManager.StartWaitMessage(MessageWindow.Type.Normal);
			command = Command.Message;
		}
		// プレイヤーのバッグに特定合成表をいれる
		[MoonSharpVisible(true)]
		private void pushrecipe(int id)
		{
			Utility.PushRecipe(id);
			GameManager.StartWaitMessage(MessageWindow.Type.Normal);
			command = Command.Message;
		}
		// マップを移動
		[MoonSharpVisible(true)]
		private void movemap(int mapid, int mapentry)
		{
			id = mapid;
			marker = mapentry; // 移動後に移動先の目印に召喚オブジェクトを配置するイベント実行
			command = Command.MoveMap;
		}
		// フェードアウト
		[MoonSharpVisible(true)]
		private void fadeout(float time = 0f)
		{
			CommonObjects.effectDisplay.FadeOut(time);
			command = Command.Fade;
		}
		// フェードイン
		[MoonSharpVisible(true)]
		private void fadein(float time = 0f)
		{
			CommonObjects.effectDisplay.FadeIn(time);
			command = Command.Fade;
		}
		// ホワイトアウト
		[MoonSharpVisible(true)]
		private void fadeoutwhite(float time = 0f)
		{
			CommonObjects.effectDisplay.Fade(new Color(1f, 1f, 1f, 1f), time);
			command = Command.Fade;
		}
		// ホワイトイン
		[MoonSharpVisible(true)]
		private void fadeinwhite(float time = 0f)
		{
			CommonObjects.effectDisplay.Fade(new Color(1f, 1f, 1f, 0f), time);
			command = Command.Fade;
		}
		// 指定のオブジェクトのIDを変更する
		[MoonSharpVisible(true)]
		private void changeobj(int changeid, params int [] ids)
		{
			if(ids.Length == 0)
			{
				objList.Add(eventObj);
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					if(targetObj(obj, ids))
					{
						objList.Add(obj);
					}
				});
			}
			id = changeid;
			command = Command.Change;
		}
		// 指定のラベルのオブジェクトのIDを変更する
		[MoonSharpVisible(true)]
		private void changeobjlabel(int changeid, params int [] labels)
		{
			var objs = GameManager.Map.FindMapObjects(x => targetLabel(x, labels));
			objList.AddRange(objs);
			objs.Clear();
			id = changeid;
			command = Command.Change;
		}
		// イベントオブジェクトの行動終了まで処理を待つ
		[MoonSharpVisible(true)]
		private void waittrigger()
		{
			objList.Add(triggerObj);
			command = Command.Wait;
		}
		// スクリプト停止
		[MoonSharpVisible(true)]
		private void waitself()
		{
			objList.Add(eventObj);
			command = Command.Wait;
		}
		// 0~1の乱数
		[MoonSharpVisible(true)]
		private float random()
		{
			return Utility.RandomValue;
		}
		// minからmaxを限界値としたランダム整数
		[MoonSharpVisible(true)]
		private int random(int min, int max)
		{
			return UnityEngine.Random.Range(min, max);
		}
		// キャラクターの移動を強制的に止める
		[MoonSharpVisible(true)]
		private void stopmove()
		{
			GameManager.Map.ForEachCharacters(x =>
			{
				x.StopMove();
				x.ResetAction();
			});
		}
		// 味方かどうか確認
		[MoonSharpVisible(true)]
		private bool isfellow(int id = 0)
		{
			if(id == 0)
			{
				return eventObj.info.state[MapObjectState.Flag.Fellow];
			}
			var fellow = GameManager.Map.characters.Find(x => x.Destroyed == false && targetObj(x, id));
			return fellow != null && fellow.info.state[MapObjectState.Flag.Fellow];
		}
		// 指定のオブジェクトとのトークスクリプトを実行
		[MoonSharpVisible(true)]
		private void talkscript(int mapObjectID, int eventID, string scriptFile, bool add = false)
		{
			var objs = GameManager.Map.FindMapObjects(x => targetObj(x, mapObjectID));
			if(objs.Count > 0)
			{
				objList.AddRange(objs);
				objs.Clear();
				num = eventID;
				text = scriptFile;
				marker = add ? 1 : 0;
				command = Command.TalkScript;
			}
		}
		// 敵管理者用スクリプトを実行
		[MoonSharpVisible(true)]
		private void enemyscript(int mapObjectID, int eventID, string scriptFile, bool add = false)
		{
			var objs = GameManager.Map.FindMapObjects(x => targetObj(x, mapObjectID));
			if(objs.Count > 0)
			{
				objList.AddRange(objs);
				objs.Clear();
				num = eventID;
				text = scriptFile;
				marker = add ? 1 : 0;
				command = Command.EnemyScript;
			}
		}
		// 控え実行用スクリプトを実行
		[MoonSharpVisible(true)]
		private void actionscript(int mapObjectID, string scriptFile, bool add = false)
		{
			var objs = GameManager.Map.FindMapObjects(x => targetObj(x, mapObjectID));
			if(objs.Count > 0)
			{
				objList.AddRange(objs);
				objs.Clear();
				text = scriptFile;
				marker = add ? 1 : 0;
				command = Command.ActionScript;
			}
		}
		// 指定のオブジェクトにパーティクルを起動
		[MoonSharpVisible(true)]
		private void particletoobj(string name, params int [] ids)
		{
			if(ids.Length == 0)
			{
				objList.Add(eventObj);
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					if(targetObj(obj, ids))
					{
						objList.Add(obj);
					}
				});
			}
			text = name;
			command = Command.ParticleToObj;
		}
		// 指定の目印にパーティクルを起動
		[MoonSharpVisible(true)]
		private void particletomarker(string name, int marker)
		{
			text = name;
			this.marker = marker;
			command = Command.ParticleToMarker;
		}
		// 指定のオブジェクトのパーティクルを停止
		[MoonSharpVisible(true)]
		private void stopparticletoobj(params int [] ids)
		{
			var particles = GameObject.FindGameObjectsWithTag("Particle");
			if(ids.Length == 0)
			{
				for(int i=0, n=particles.Length; i<n; ++i)
				{
					var particle = particles[i];
					if(particle.transform.position == eventObj.pos.ToWorldPosition())
					{
						particle.GetComponent<ParticleSystem>().Stop();
						break;
					}
				}
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					if(System.Array.IndexOf(ids, obj.ID) >= 0)
					{
						for(int i=0, n=particles.Length; i<n; ++i)
						{
							var particle = particles[i];
							if(particle.transform.position == obj.pos.ToWorldPosition())
							{
								particle.GetComponent<ParticleSystem>().Stop();
								break;
							}
						}
					}
				});
			}
		}
		// 指定のマーカーにあるパーティクルを停止
		[MoonSharpVisible(true)]
		private void stopparticletomarker(int marker)
		{
			var entry = GameManager.Event.SearchEvent((x) => x.type == Type.Marker && (int)x.GetParam(0) == marker);
			if(entry == null)
				return;
			var particles = GameObject.FindGameObjectsWithTag("Particle");
			for(int i=0, n=particles.Length; i<n; ++i)
			{
				var particle = particles[i];
				if(particle.transform.position == entry.info.pos.ToWorldPosition())
				{
					particle.GetComponent<ParticleSystem>().Stop();
					break;
				}
			}
		}
		// 自身から対象物の距離を取る
		[MoonSharpVisible(true)]
		private int distance(int targetID, int originID = 0)
		{
			MapObject target = null;
			var targets = GameManager.Map.FindMapObjects(x => targetObj(x, targetID));
			if(targets.Count == 0)
			{
				return int.MaxValue;
			}
			target = targets[0];
			targets.Clear();
			MapObject origin = null;
			if(originID == 0)
			{
				origin = eventObj;
			}
			else
			{
				targets = GameManager.Map.FindMapObjects(x => targetObj(x, originID));
				if(targets.Count == 0)
				{
					return int.MaxValue;
				}
				origin = targets[0];
				targets.Clear();
			}
			return target.pos.GetDistance(origin.pos);
		}
		// トリガーオブジェクトの固有効果をもってるかどうか
		[MoonSharpVisible(true)]
		private int triggerkey()
		{
			var effect = triggerObj.GetEffect(Comparison);
			// 固有効果がなければ
			return effect != null ? (int)effect.param[0] : 0;
		}
		// 指定のオブジェクトの体力を増減させる
		[MoonSharpVisible(true)]
		private float addlife(int targetID, int life, bool force = false)
		{
			var targets = GameManager.Map.FindMapObjects(x => targetObj(x, targetID));
			if(targets.Count == 0)
			{
				return -1f;
			}
			var target = targets[0];
			targets.Clear();
			if(target.Life > 0 || force)
			{
				target.Life += life;
				CommonObjects.effectDisplay.Recovery(Mathf.CeilToInt(life), target, 3);
			}
			return target.Life;
		}
		// 指定のオブジェクトの体力を取得
		[MoonSharpVisible(true)]
		private float getlife(int targetID)
		{
			var targets = GameManager.Map.FindMapObjects(x => targetObj(x, targetID));
			if(targets.Count == 0)
			{
				return 0f;
			}
			var target = targets[0];
			targets.Clear();
			return target.Life;
		}

		#region // マーカーオブジェクト取得メソッド用
		/// <summary>
		/// The node lookup uses the marker's position. isItem chooses whether the pass-through item
		/// or the standing object is preferred, with the other as fallback. null is returned when
		/// there is no marker, node or object.
		/// </summary>
		private MapObject GetMarkerObject(int marker, bool isItem)
		{
			var entry = param; // 汎用なのでmarker = 0は自分自身
			if(marker != 0)
			{
				entry = GameManager.Event.SearchEvent((x) => x.type == Type.Marker && (int)x.GetParam(0) == marker);
			}
			if(entry != null)
			{
				var node = GameManager.Map.GetMapNodeRange(entry.info.pos);
				if(node != null)
				{
					if(isItem)
					{
						if(node.passItem != null)
							return node.passItem;
						else if(node.obj != null)
							return node.obj;
					}
					else
					{
						if(node.obj != null)
							return node.obj;
						else if(node.passItem != null)
							return node.passItem;
					}
				}
			}
			return null;
		}
		#endregion

		// マーカーのオブジェクトの固有効果をもってるかどうか
		[MoonSharpVisible(true)]
		private int markerkey(int marker, bool isItem = true)
		{
			var target = GetMarkerObject(marker, isItem);
			if(target == null)
				return 0;
			var effect = target.GetEffect(Comparison);
			// 固有効果がなければ
			return effect != null ? (int)effect.param[0] : 0;
		}
		// マーカーのオブジェクトを取得
		[MoonSharpVisible(true)]
		private int markerobj(int marker, bool isItem = true)
		{
			var target = GetMarkerObject(marker, isItem);
			if(target == null)
				return 0;
			return target.ID;
		}
		// マーカーのオブジェクトのフラグを取得
		[MoonSharpVisible(true)]
		private int markerflag(int marker, bool isItem = true)
		{
			var target = GetMarkerObject(marker, isItem);
			if(target == null)
				return 0;
			return (int)target.info.state.flag;
		}
		// クエストでオブジェクトを持って行くイベント
		[MoonSharpVisible(true)]
		private void exchangeitem(int questID, int marker)
		{
			MapObject target = GetMarkerObject(marker, true);
			if(target != null)
			{
				id = questID;
				this.marker = marker;
				command = Command.Exchange;
			}
		}
		// アイテムそのものの抽選表に従ってアイテムをドロップする
		[MoonSharpVisible(true)]
		private void dropset(int itemSetID, float rate, int marker = 0, int label = 0, int flag = 0)
		{
			id = itemSetID;
			this.marker = marker;
			num = label;
			this.flag = (MapObjectState.Flag)flag;
			text = rate.ToString();
			command = Command.DropSet;
		}
		// フラグを加算
		[MoonSharpVisible(true)]
		private void borflag(int flag, params int [] ids)
		{
			if(ids.Length == 0)
			{
				eventObj.info.state.flag |= (MapObjectState.Flag)flag;
			}
			else
			{
				GameManager.Map.ForEachMapObjects(obj =>
				{
					if(targetObj(obj, ids))
					{
						obj.info.state.flag |= (MapObjectState.Flag)flag;
					}
				});
			}
		}
		/// <summary>
		/// Always returns false.
		/// </summary>
		[MoonSharpVisible(true)]
		private bool trial()
		{
			return false;
		}
		#endregion /* lua用メソッド */
	}
}
