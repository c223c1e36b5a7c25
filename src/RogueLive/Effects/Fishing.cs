/*
 * Pulls one map object onto a free node near another. Each trigger names the object pulled toward
 * (serve) and the one moved (receive); Run checks the move is allowed, rolls param[2] as the
 * chance, finds the goal node and queues three jobs on the moved object's effectFlow: wait on its
 * actionFlow, move it in the map data, then slide its transform to the goal frame by frame.
 */
using UnityEngine;

namespace RogueLive.Effects
{
	public class Fishing : Base
	{
		private MapObject obj;
		private MapPosition goalPos;
		private static readonly float moveSpeed = 15f;

		public Fishing(EffectInfo info) : base(info)
		{
		}

		// （使用）攻撃すると引き寄せる
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, attackObj);
		}

		// （使用）攻撃されると引き寄せる
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		// （使用）ダメージを受けると引き寄せる
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		// （使用）ダメージを与えると引き寄せる
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj, attackObj);
		}

		// （使用）投げられた状態で引き寄せる
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(throwObj, thrownObj);
		}

		// （使用）投げてぶつけられた相手を引き寄せる
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(throwObj, damageObj);
		}

		// （使用）使用した時に自身に効果
		public override bool UseSelf(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			return Run(useObj, useObj);
		}

		// 正面の相手を引き寄せる
		public override bool UseOther(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			return Run(useObj, GetTargetObject(useObj, 1));
		}

		// （使用）騎乗すると引き寄せる
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj);
		}

		// （使用）騎乗されると引き寄せる
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj, rideObj);
		}

		private bool Run(MapObject serveObj, MapObject receiveObj)
		{
			if (receiveObj == null || serveObj == null) return false;
			// Objects flagged NoMove are not pulled, and no chance is rolled for them.
			if (receiveObj.param[MapObjectTable.Flag.NoMove]) return false;
			float rate = param[2];

			if (!Lottery(rate)) { return false; }

			// Taking the receiver out of the node map during the search keeps its own footprint
			// from occupying candidate nodes, and putting it back right after leaves the map
			// unchanged until JobStartMove performs the real move.
			var box = receiveObj.GetForwardBox();
			// 移動前にベースのマップから外す
			GameManager.Map.RemoveMapObjectFromNode(receiveObj.pos, receiveObj.info.type, box);
			var goalPos = GameManager.Map.GetStandNodeRound(receiveObj, serveObj.pos, box, 5, serveObj.dir, 1, 1, true);
			// 移動前に戻す
			GameManager.Map.SetMapObjectToNode(receiveObj, receiveObj.pos, box);
			// 移動できない
			if (goalPos.InValid())
			{
				return false;
			}
			// The target and goal live in instance fields until the jobs run, so a second Run on
			// the same instance replaces them.
			obj = receiveObj;
			this.goalPos = goalPos;
			obj.effectFlow.Clear();
			obj.effectFlow.PushBack(new Carving.JobFlow.Job(JobWaitAction));
			obj.effectFlow.PushBack(new Carving.JobFlow.Job(JobStartMove));
			obj.effectFlow.PushBack(new Carving.JobFlow.Job(JobMove));
			return true;
		}

		// 待機状態になるまで待つ
		private bool JobWaitAction()
		{
			return obj.actionFlow.Running();
		}

		private bool JobStartMove()
		{
			// 死亡した
			if (obj.Destroyed || obj.Life <= 0)
			{
				obj.effectFlow.Clear();
				return true;
			}
			var box = obj.GetForwardBox();
			GameManager.Map.MoveMapObject(obj, obj.pos, goalPos, box, box);
			obj.SetPosLiftObject();
			return false;
		}

		// 移動
		private bool JobMove()
		{
			var toPos = goalPos.ToWorldPosition();
			// Advances at most 15 units per second toward the goal and returns true until the
			// transform reaches it exactly; with a 0.1 s frame that is 1.5 units per call.
			obj.gameObject.transform.position = Vector3.MoveTowards(obj.gameObject.transform.position, toPos, moveSpeed * Time.deltaTime);
			obj.MoveLiftObject();
			return obj.gameObject.transform.position != toPos;
		}

		public int GetLevel()
		{
			// The stored level plus param[0] truncated to int; level 2 with param[0] of 1.5 gives
			// 3.
			return level + (int)param[0];
		}

		public bool Lottery()
		{
			float rate = param[2];
			return Lottery(rate);
		}
	}
}
