/*
 * Turns touch and UI input into one Decide per think for the player character, and executes the
 * player-only decisions. ThinkAction checks, in order, the base result, sleep, the bag window, the
 * shortcut buttons, then touch input. A click handles space events, then object events, then acts
 * on or moves to the touched node. A long press throws or drops a held object at the pressed node,
 * or lifts one there. A compass click turns the player. The private Action helpers wrap Check
 * calls and push a stamina message when a check fails with stamina at zero or below.
 */
namespace RogueLive
{
	using UnityEngine;
	using Carving;
	using RogueLive.Save;
	using RogueLive.Events;

	/// <summary>
	/// プレイヤーキャラクタのコントローラ
	/// </summary>
	public class PlayerController : CharaController
	{
		/// <summary>
		/// Keeps touch state between thinks; Update is called once per think and CurrentPos is read
		/// afterwards.
		/// </summary>
		private readonly TouchInput touch;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public PlayerController(CharacterObject obj) : base(obj)
		{
			touch = new TouchInput();
		}

		/// <summary>
		/// 思考
		/// </summary>
		public override Decide ThinkAction()
		{
			{
				var decide = base.ThinkAction();
				if (decide != Decide.None) return decide;
			}

			// Sleep consumes the step with a message, so no input is read.
			if ((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.Sleep))
			{
				CommonObjects.messageWindow.PushPlayer(obj.Name + "は眠っている");
				return Decide.OneStepEvent;
			}
			// Menu needs no further work: Execute returns true for it directly.
			if (CommonObjects.bagWindow.Click())
			{
				return Decide.Menu;
			}
			// ショートカット起動
			{
				var decide = ActionShortcut();
				if (decide != Decide.None) return decide;
			}

			// 移動範囲内のノード取得
			var result = touch.Update();
			if (result == TouchInput.Result.Click)
			{
				// 移動先トリガー発生
				{
					// Space events take precedence over the touched node's object events and
					// actions.
					var decide = ActionSpaceEvent(touch.CurrentPos);
					if (decide != Decide.None) return decide;
				}
				// 移動先トリガー発生
				EventInfo eventInfo;
				var touchNode = GameManager.Map.GetMapNodeByScreen(touch.CurrentPos, NodeTypes.GroundNotPassItem, out eventInfo);
				if (eventInfo != null)
				{ // タッチで主人公とアクティブ化するオブジェクトのトリガーを先に処理
					{
						var decide = ActionObjectEvent(eventInfo);
						if (decide != Decide.None) return decide;
					}
				}
				// ノードがタッチトリガーのオブジェクトなら
				if (touchNode != null)
				{
					{ // 上を持っていればタッチ対象に投げる・ドロップする
						var decide = ActionBasic(touchNode);
						if (decide != Decide.None) return decide;
					}
					// 上を持っていなければタッチ対象に移動
					return ActionMove(touchNode, null);
				}
			}
			else if (result == TouchInput.Result.LongPressing)
			{ // 長押しで投げる座標の指定
				touch.Clear();
				if (obj.liftUpObject != null)
				{ // 上を持っているなら指定方向に投げる・ドロップ
					var throwNode = GameManager.Map.GetMapNodeByScreen(touch.CurrentPos, NodeTypes.GroundNotPassItemPassItem);
					if (throwNode != null)
					{ // 長押しのノードを投げたりドロップする
						// Ground, or a standable NotPassItem, targets the cell above it; anything
						// else targets the node itself. Example: ground at y 0 gives a throw at y
						// 1.
						var pos = throwNode.type == MapNode.Type.Ground || (throwNode.type == MapNode.Type.NotPassItem && throwNode.obj.param[MapObjectTable.Flag.Stand]) ? throwNode.pos.GetUp() : throwNode.pos;
						var turnDecide = ActionTurn(pos);
						// Turning is evaluated first, so even a failed throw still returns the
						// turn result and plays the walk sound if the player turned.
						var decide = ActionThrow(pos);
						if (decide != Decide.None) return decide;
						if (obj.IsTurn()) CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
						return turnDecide;
					}
				}
				else
				{ // 何も持っていなければ指定方向に持つ
					var liftThrowNode = GameManager.Map.GetMapNodeByScreen(touch.CurrentPos, NodeTypes.GroundNotPassItemPassItemCharacter);
					if (liftThrowNode != null)
					{ // 長押しのノードを持つ
						// Only ground raises the target; an item or character is lifted from its
						// own cell.
						var pos = liftThrowNode.type == MapNode.Type.Ground ? liftThrowNode.pos.GetUp() : liftThrowNode.pos;
						var turnDecide = ActionTurn(pos);
						var decide = ActionLift(pos);
						if (decide != Decide.None) return decide;
						if (obj.IsTurn()) CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
						return turnDecide;
					}
				}
			}
			else if (CommonObjects.shortcut.ClickCompass())
			{
				// Rotates by one step from the current direction, and only when CheckTurn allows
				// it.
				if (obj.CheckTurn(MapDirection.Turn(obj.dir)))
				{
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
					return Decide.Turn;
				}
			}
			return Decide.None;
		}

		public override bool Execute(Decide decide)
		{
			// Player-specific decisions run only when the base controller did not handle the
			// decision.
			if (base.Execute(decide)) return true;
			switch (decide)
			{
				case Decide.UseItem:
					return (obj as PlayerObject).UseItem();
				case Decide.PutInBag:
					return (obj as PlayerObject).PutInBagItem();
				case Decide.TakeOutBag:
					return (obj as PlayerObject).LiftFromBag();
				case Decide.Menu:
					return true;
				case Decide.Camp:
					return true;
			}
			return false;
		}

		/// <summary>
		/// ショートカット
		/// </summary>
		private Decide ActionShortcut()
		{
			var isLongPushing = false;
			// A click wins over a long press; a negative index means neither happened.
			var index = CommonObjects.shortcut.ClickShortcut();
			if (index < 0)
			{
				index = CommonObjects.shortcut.LongPressingShortcut();
				if (index < 0) return Decide.None;
				isLongPushing = true;
			}
			Save.Shortcut shortcut = CommonObjects.saveManager.saveData.shortcut[index];
			switch (shortcut.type)
			{
				case Save.Shortcut.Type.Item:
					// Finds the bagged item by a state carrying only the shortcut id.
					var itemObjectNode = CommonObjects.itemBag.GetNode(new MapObjectState { id = shortcut.id });
					// アイテムを持っていなかったら持ってない、使えないなら使えないメッセージ
					if (itemObjectNode == null)
					{
						var param = CommonObjects.mapObjectTable[shortcut.id];
						CommonObjects.messageWindow.Push(param.Name + "を持っていない");
					}
					else
					{
						if (isLongPushing) // 長押しなら始末
						{
							// Long-pressing an item shortcut takes the item out of the bag when it
							// can be lifted.
							if ((obj as PlayerObject).CheckLiftFromBag(itemObjectNode, false))
							{
								return Decide.TakeOutBag;
							}
							var param = CommonObjects.mapObjectTable[shortcut.id];
							CommonObjects.messageWindow.Push(param.Name + "はもてない");
						}
						else
						{ // 使用
							if ((obj as PlayerObject).CheckUseItem(itemObjectNode, CommonObjects.itemTable[shortcut.id]))
							{
								return Decide.UseItem;
							}
							var param = CommonObjects.mapObjectTable[shortcut.id];
							CommonObjects.messageWindow.Push(param.Name + "は使えない");
						}
					}
					break;
				case Save.Shortcut.Type.Skill:
					var skillState = CommonObjects.skillBag.GetState(shortcut.id);
					var skillParam = CommonObjects.skillTable[shortcut.id];
					if (skillState == null || !skillState.set)
					{ // スキルを覚えていなかったらメッセージ
						CommonObjects.messageWindow.Push(skillParam.name + "はセットされていない");
					}
					else
					{
						if (isLongPushing) // 長押しなら必要ターン数
						{
							// Remaining steps = max(0, coolTime - (Step - useStep)). Example:
							// coolTime 10, used at step 40, now step 45 gives 5; at step 55 it
							// gives 0.
							var diff = Mathf.Max(0, skillParam.coolTime - CommonObjects.Step + skillState.useStep);
							CommonObjects.messageWindow.PushPlayer(skillParam.name + "は" + diff + "ステップのクールダウンが必要");
						}
						else
						{
							obj.CheckTurn(MapDirection.Type.None);
							if ((obj as CharacterObject).CheckUseSkill(skillState, skillParam, string.Empty))
							{
								// The ZeroStep flag selects which skill decision is returned.
								return skillParam[SkillTable.Flag.ZeroStep] ? Decide.UseZeroStepSkill : Decide.UseOneStepSkill;
							}
						}
					}
					break;
				case Save.Shortcut.Type.Craft:
					// Craft shortcuts do nothing and show no message, unlike an unset shortcut.
					break;
				default:
					CommonObjects.messageWindow.Push("ショートカットが設定されていない");
					break;
			}
			return Decide.None;
		}

		/// <summary>
		/// 指定したノードへの移動処理
		/// </summary>
		private Decide ActionMove(MapNode goalNode, MapObject goalObj)
		{
			var moveToPos = goalNode.pos;
			// Ground means standing on the cell above. A NotPassItem is raised only if the player
			// can stand on top; otherwise the route goes to the item's own cell.
			if (goalNode.type == MapNode.Type.Ground)
			{
				moveToPos.y++;
			}
			else if (goalNode.type == MapNode.Type.NotPassItem) // 待っていたいオブジェクトで移動、落ちる以外ならビヘイビアの方に任せる
			{
				var upper = goalNode.pos.GetUp();
				if (GameManager.Map.CheckStand(obj, upper, obj.Box, false))
				{
					moveToPos.y++;
				}
			}
			// The touch particle plays even when no route is found.
			CommonObjects.particleManager.Play(moveToPos.ToWorldPosition(), ParticleManager.Type.Touch);

			// 経路を作る
			if ((obj as CharacterObject).MakeRoute(moveToPos, goalObj, ParamTable.MakeRouteRangePlayer, ParamTable.MakeRouteTimesPlayer, MapManager.SearchType.WithoutGoal))
			{ // 経路があるなら移動
				// Both a route and a valid next step are needed to return Move.
				if ((obj as CharacterObject).CheckMoveNextRoute())
				{
					return Decide.Move;
				}
			}
			return Decide.None;
		}

		/// <summary>
		/// 移動先トリガー処理
		/// </summary>
		private Decide ActionSpaceEvent(Vector3 screenPos)
		{
			var eventInfo = GameManager.Event.GetMapNodeByScreen(screenPos);
			if (eventInfo != null)
			{ // 移動先イベント発生
				var trigger = eventInfo.referenceEvent ?? eventInfo;
				// Distance is measured to eventInfo.pos, even when the handlers come from
				// referenceEvent; anything farther than 1 is ignored.
				if (obj.GetForwardBox().GetDistance(obj.pos, eventInfo.pos) > 1) return Decide.None;
				// Handlers run in order; the first non-None decision wins.
				for (int i = 0, max = trigger.Count; i < max; i++)
				{
					var handler = trigger[i];
					if (handler.enable && handler.Activated(obj, ActivateFlag.Touch))
					{
						var decide = GameManager.Event.StartEvent(handler, obj, ActivateFlag.Touch);
						if (decide != Decide.None) return decide;
					}
				}
			}
			return Decide.None;
		}

		/// <summary>
		/// オブジェクト重複トリガー処理
		/// </summary>
		private Decide ActionObjectEvent(EventInfo eventInfo)
		{
			var trigger = eventInfo.referenceEvent ?? eventInfo;
            // Skips the event when something sits under the trigger object, or when the object is
            // farther than 1.
            if (trigger.obj.underObject != null || obj.GetForwardBox().GetDistance(obj.pos, trigger.obj.pos, trigger.obj.GetForwardBox()) > 1) return Decide.None;
			// 触れるだけでアクティブ化するオブジェクトが移動先の場合は先にアクティブ化しておく
			for (int i = 0, max = trigger.Count; i < max; i++)
			{
				var handler = trigger[i];
				if (handler.enable && handler.Activated(obj, ActivateFlag.Touch))
				{
					var decide = GameManager.Event.StartEvent(handler, obj, ActivateFlag.Touch);
					if (decide != Decide.None) return decide;
				}
			}
			return Decide.None;
		}

		/// <summary>
		/// 移動先のノードがタッチトリガーのオブジェクトだったときの処理
		/// </summary>
		private Decide ActionBasic(MapNode node)
		{
			{ // 移動先が上なら投げるか攻撃
				// The turn result is ignored; the player faces the node whatever follows.
				ActionTurn(node.pos);
				// A non-standable NotPassItem is treated as a target to throw at or attack.
				if (node.type == MapNode.Type.NotPassItem && !node.obj.param[MapObjectTable.Flag.Stand])
				{
					var distance = obj.GetForwardBox().GetDistance(obj.pos, node.pos, node.obj.GetForwardBox());
					// 持っているものを投げる
					if (distance <= 1 && obj.liftUpObject != null)
					{
						var decide = ActionThrow(node.pos);
						if (decide != Decide.None) return decide;
					}
					// 攻撃する
					if (distance <= obj.status.attackRange && (obj as CharacterObject).CheckAttack(node.pos))
					{
						return Decide.Attack;
					}
				}
			}
			// 持っているなら上のタッチチェック
			var upperNode = GameManager.Map.GetMapNodeRange(node.pos.GetUp());
			// The player touched the node under itself: putting in the bag is tried first, then an
			// attack check, then a stamina message.
			if (upperNode != null && upperNode.obj == obj) // 攻撃
			{
				if ((obj as PlayerObject).CheckPutInBagItem())
				{
					return Decide.PutInBag;
				}
				if ((obj as CharacterObject).CheckAttack(upperNode.pos))
				{
					return Decide.Attack;
				}
				if (obj.Stamina <= 0f)
				{
					CommonObjects.messageWindow.PushPlayer("スタミナが足りない");
				}
				return Decide.None;
			}
			// 何か持っていれば
			var moveToObj = upperNode?.obj ?? upperNode?.passItem;
			if (moveToObj != null)
			{
				var distance = obj.GetForwardBox().GetDistance(obj.pos, moveToObj.pos, moveToObj.GetForwardBox());
				// オブジェクトトリガー
				if (distance <= 1)
				{
					// The object's touch event runs before any throw or attack.
					var decide = moveToObj.ActivateObjectEvent(ActivateFlag.Touch, obj);
					if (decide != Decide.None) return decide;
					if (upperNode.type == MapNode.Type.Character || (upperNode.type == MapNode.Type.NotPassItem && !moveToObj.param[MapObjectTable.Flag.Stand]))
					{ // 投げる
						if (obj.liftUpObject != null)
						{
							var decide2 = ActionThrow(upperNode.pos);
							if (decide2 != Decide.None) return decide2;
						}
					}
				}
				//移動先に対象がいるなら攻撃する
				if (distance <= obj.status.attackRange)
				{
					// Attacks only characters or non-standable items within attackRange.
					if (upperNode.type == MapNode.Type.Character || (upperNode.type == MapNode.Type.NotPassItem && !moveToObj.param[MapObjectTable.Flag.Stand]))
					{
						if ((obj as CharacterObject).CheckAttack(upperNode.pos))
						{
							return Decide.Attack;
						}
						else
						{ // 攻撃できないならメッセージ
							if (obj.Stamina <= 0f)
							{
								CommonObjects.messageWindow.PushPlayer("スタミナが足りない");
							}
						}
					}
				}
			}
			return Decide.None;
		}

		/// <summary>
		/// 投げる
		/// </summary>
		private Decide ActionThrow(MapPosition pos)
		{
			if ((obj as CharacterObject).CheckThrow(pos))
			{
				return Decide.Throw;
			}
			else
			{ // 投げれないならメッセージ
				// Other failures stay silent; only a lack of stamina gets a message.
				if (obj.Stamina <= 0f)
				{
					CommonObjects.messageWindow.PushPlayer("スタミナが足りない");
				}
			}
			return Decide.None;
		}

		/// <summary>
		/// 持つ
		/// </summary>
		private Decide ActionLift(MapPosition pos)
		{
			if ((obj as CharacterObject).CheckLift(pos))
			{
				return Decide.Lift;
			}
			else
			{ // 持てないならメッセージ
				// As with throwing, only a lack of stamina gets a message.
				if (obj.Stamina <= 0f)
				{
					CommonObjects.messageWindow.PushPlayer("スタミナが足りない");
				}
			}
			return Decide.None;
		}
	}
}
