/*
 * Grants the player experience when the effect fires. Every trigger passes a receiver to Run,
 * which accepts only the player and refuses once the saved experience has reached the maximum
 * level's requirement; on success it replaces the player's actionFlow with one job that adds
 * param[0] experience and one that waits on GameManager.WaitTouch.
 */
using UnityEngine;

namespace RogueLive.Effects
{
	public class GetExp : Base
	{
		public GetExp(EffectInfo info) : base(info) { }

		// （使用）攻撃すると経験値を得る
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, attackObj);
		}

		// （使用）攻撃されると経験値を得る
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		// （使用）ダメージを受けると経験値を得る
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		// （使用）ダメージを与えると経験値を得る
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj, attackObj);
		}

		// （使用）投げられた状態で経験値を得る
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(throwObj, thrownObj);
		}

		// （使用）投げてぶつけられた状態で経験値を得る
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(thrownObj, damageObj);
		}

		// （使用）使用した時に自身が経験値を得る
		public override bool UseSelf(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			return Run(useObj, useObj);
		}

		// 正面の相手が経験値を得る
		public override bool UseOther(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			return Run(useObj, GetTargetCharacter(useObj, 1));
		}

		// （使用）騎乗すると経験値を得る
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj);
		}

		// （使用）騎乗されると経験値を得る
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj, rideObj);
		}

		private bool Run(MapObject serveObj, MapObject receiveObj)
		{
			if (receiveObj == null) return false;
			// serveObj is not read in Run; a non-player receiver returns false with no sound or
			// message.
			if (!receiveObj.IsPlayer) return false;
			// This local param is the level-table row for ParamTable.LevelMax and hides the
			// inherited effect param inside Run; when the saved player Exp has reached that row's
			// exp, the effect misses.
			var param = CommonObjects.levelTable[ParamTable.LevelMax];
			if (CommonObjects.saveManager.saveData.player.Exp >= param.exp)
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
				CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss);
				CommonObjects.messageWindow.Push("これ以上経験値を得られない");
				return false;
			}
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
			// The receiver's actionFlow is emptied first, so the two experience jobs replace
			// whatever it had queued.
			receiveObj.actionFlow.Clear();
			receiveObj.actionFlow.PushBack(new Carving.JobFlow.Job(JobStartExp));
			receiveObj.actionFlow.PushBack(new Carving.JobFlow.Job(JobWaitExp));
			return true;
		}

		private bool JobStartExp()
		{
			// Here param is the effect's own parameters again; param[0] truncated to int is the
			// amount granted, whatever the effect's level.
			int exp = (int)param[0];
			Utility.GetExp(exp);

			return false;
		}

		private bool JobWaitExp()
		{
			return GameManager.WaitTouch;
		}
	}
}
