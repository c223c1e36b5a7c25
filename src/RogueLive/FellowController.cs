/*
 * Runs the turn-by-turn AI for a character on the player's side. ThinkAction tries actions in a
 * fixed priority order and returns the first Decide that is not None. The chain starts with the
 * base controller and an activation check on distance to the target. SearchEnemy is then called
 * once to supply a nearest attackable enemy, a first-found enemy and a first-found fellow. These
 * feed escape, throw, attack and skill attempts, followed by lifting, random throws, chasing and
 * random movement. The target object given to the constructor anchors both the activation check
 * and the chase logic.
 */
namespace RogueLive
{
	using UnityEngine;
	using System.Linq;

	/// <summary>
	/// マップオブジェクトをプレイヤーチームにしたときのコントローラ
	/// </summary>
	public class FellowController : CharaController
	{
		/// <summary>
		/// Object the fellow stays near; its distance decides whether the fellow acts at all and
		/// whether it chases.
		/// </summary>
		private readonly MapObject targetObj;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public FellowController(CharacterObject obj, MapObject targetObj) : base(obj)
		{
			this.targetObj = targetObj;
		}

		/// <summary>
		/// 思考
		/// </summary>
		public override Decide ThinkAction()
		{
			// 動作できないなら終了
			if (!this.CanAction()) return Decide.None;

			{
				// A non-None result from the base controller wins over everything below.
				var decide = base.ThinkAction();
				if (decide != Decide.None) return decide;
			}
			var actionParam = (obj as CharacterObject).actionParam;
			// ターゲットと距離が離れているなら動かない
			var targetDist = obj.GetForwardBox().GetDistance(obj.pos, targetObj.pos, targetObj.GetForwardBox());
			// Example: with activateRange 5 and the target 6 away, the fellow returns None and
			// ignores any nearby enemies.
			if (targetDist > actionParam.activateRange) return Decide.None;

			// Every branch below reads these three results, so the scan is done once per think.
			SearchEnemy(out var nearEnemy, out var farEnemy, out var fellow);

			// 逃げる
			{
				// Escapes from the attackable enemy when there is one, otherwise from the
				// first-found enemy.
				var decide = ActionEscape(nearEnemy ?? farEnemy, 0f);
				if (decide != Decide.None) return decide;
			}
			// 敵に投げる
			if (farEnemy != null)
			{
				var decide = ActionThrow(farEnemy);
				if (decide != Decide.None) return decide;
			}
			// 敵を攻撃
			if (nearEnemy != null)
			{
				var decide = ActionSkill(ActionTable.SkillParam.Flag.Enemy, nearEnemy);
				// The skill counts only if turning toward the enemy also succeeds; otherwise
				// control falls through to a plain attack.
				if (decide != Decide.None && ActionTurn(nearEnemy.pos) != Decide.None) return decide;

				decide = ActionAttack(nearEnemy);
				if (decide != Decide.None) return decide;
			}
			// 敵スキル
			if (farEnemy != null)
			{
				var decide = ActionSkill(ActionTable.SkillParam.Flag.Enemy, farEnemy);
				if (decide != Decide.None && ActionTurn(farEnemy.pos) != Decide.None) return decide;
			}
			// 味方スキル
			if (fellow != null)
			{
				var decide = ActionSkill(ActionTable.SkillParam.Flag.Fellow, fellow);
				if (decide != Decide.None && ActionTurn(fellow.pos) != Decide.None) return decide;
			}
			// 無差別スキル
			{
				// farEnemy may still be null here.
				var decide = ActionSkill(ActionTable.SkillParam.Flag.Always, farEnemy);
				if (decide != Decide.None) return decide;
			}
			// 上を持つ
			{
				var decide = ActionLift();
				if (decide != Decide.None) return decide;
			}
			// たまに投げる
			{
				var decide = ActionRandomThrow();
				if (decide != Decide.None) return decide;
			}
			// 行動できないターゲットに隣接できるなら敵を追いかける
			if (!(1 < targetDist && targetDist <= actionParam.chaseRange) && farEnemy != null && farEnemy.GetForwardBox().GetDistance(farEnemy.pos, targetObj.pos, targetObj.GetForwardBox()) <= 1)
			{
				var decide = ActionChaseEnemy(farEnemy);
				if (decide != Decide.None) return decide;
			}
			// ターゲットを追いかける
			if (1 < targetDist && targetDist <= actionParam.chaseRange)
			{ // 近くならターゲットを追う
				var decide = ActionChase();
				if (decide != Decide.None) return decide;
			}
			// ランダム移動
			{
				var decide = ActionRandomMove(actionParam.randomMoveRate);
				if (decide != Decide.None) return decide;
			}
			return Decide.None;
		}

		/// <summary>
		/// ターゲットを狙って移動
		/// </summary>
		private MapObjectController.Decide ActionChase()
		{
			var actionParam = (obj as CharacterObject).actionParam;
			// 移動しないならスキップ
			if (!actionParam[ActionTable.Flag.Chase]) return Decide.None;
			// 移動対象がいなければ終了
			if (targetObj == null) return Decide.None;

			var chaOnj = obj as CharacterObject;
			// Tries a full route that avoids characters first, then falls back to a single step
			// toward the target.
			if (chaOnj.MakeRoute(targetObj.pos, targetObj, ParamTable.MakeRouteRangeFellow, ParamTable.MakeRouteTimesFellow, MapManager.SearchType.NoCharacter))
			{
				return Decide.Move;
			}
			else if (chaOnj.MakeRouteOneStep(targetObj.pos))
			{
				return Decide.Move;
			}
			return Decide.None;
		}

		/// <summary>
		/// 指定したターゲットを狙って移動
		/// </summary>
		private MapObjectController.Decide ActionChaseEnemy(MapObject targetObj)
		{
			var actionParam = (obj as CharacterObject).actionParam;
			// 移動しないならスキップ
			if (!actionParam[ActionTable.Flag.Chase]) return Decide.None;
			// 移動対象がいなければ終了
			if (targetObj == null) return Decide.None;

			var chaOnj = obj as CharacterObject;
			// Unlike ActionChase there is no one-step fallback, so a failed route yields None.
			if (chaOnj.MakeRoute(targetObj.pos, targetObj, ParamTable.MakeRouteRangeFellow, ParamTable.MakeRouteTimesFellow, MapManager.SearchType.WithoutGoal))
			{
				return Decide.Move;
			}
			return Decide.None;
		}

		/// <summary>
		/// 持っているキャラクターか物を投げる
		/// </summary>
		private MapObjectController.Decide ActionRandomThrow()
		{
			// 持っていなければ終了
			if (obj.liftUpObject == null) return Decide.None;
			// 投げなければ終了
			if (Utility.RandomValue > ParamTable.RandomThrowRate) return Decide.None;

			Utility.DropLiftedObject(obj.liftUpObject, true);
			return Decide.OneStepEvent;
		}

		/// <summary>
		/// 周囲の味方と敵を調べる
		/// </summary>
		private void SearchEnemy(out CharacterObject nearEnemy, out CharacterObject farEnemy, out CharacterObject fellow)
		{
			nearEnemy = farEnemy = fellow = null;
			var forwardBox = obj.GetForwardBox();
			// Scan radius is the longer side of the forward box minus 1, plus throw distance.
			// Example: a 2x1 box with throwDistance 3 gives 2 - 1 + 3 = 4.
			var rangeMax = Mathf.Max(forwardBox.XLength, forwardBox.ZLength) - 1 + obj.status.throwDistance;
			var roundObjs = GameManager.Map.GetRoundMapObjects(obj.pos, obj.dir, rangeMax, rangeMax, NodeTypes.Character);
			for (int i = 0, imax = roundObjs.Count; i < imax; i++)
			{
				var mapObj = roundObjs[i];
				if (mapObj == obj) continue;

				if (mapObj.info.state[MapObjectState.Flag.Enemy] && mapObj.Activated)
				{ // 敵ならターゲットにする
					// Holds the first enemy in list order, whatever its distance.
					if (farEnemy == null) farEnemy = mapObj as CharacterObject;

					// 攻撃できるなら終了
					if (forwardBox.GetDistance(obj.pos, mapObj.pos, mapObj.GetForwardBox()) <= obj.status.attackRange)
					{
						// The scan stops at the first enemy within attack range, so fellows later
						// in the list are never seen.
						nearEnemy = mapObj as CharacterObject;
						break;
					}
				}
				else if (mapObj.IsPlayer || mapObj.info.state[MapObjectState.Flag.Fellow])
				{ // プレイヤー側なら終了
					if (fellow == null) fellow = mapObj as CharacterObject;
				}
			}
			// The list is emptied after the scan; the out parameters keep their own references.
			roundObjs.Clear();
		}
	}
}
