/*
 * Reveals hidden objects near a character, either at once or as a buff that repeats the search.
 * Each trigger picks one object and calls Run, which rolls param[2]. If param[1] is nonzero and
 * the object is a character, Run pushes this effect as a buff for GetBuffStep(param[1]) steps.
 * Otherwise it searches immediately. SearchRound scans around the object with a width of
 * param[0]+level. It unhides live, undestroyed hidden objects for as long as the searcher's Spirit
 * covers the cost of param[3] per find.
 */
namespace RogueLive.Effects
{
	using System.Collections.Generic;
	using UnityEngine;

	public class Search : Base
	{
		public Search(EffectInfo info) : base(info) { }

		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj);
		}

		public override string BuffName()
		{
			return "探索";
		}

		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj);
		}

		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj);
		}

		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj);
		}

		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(thrownObj);
		}

		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(damageObj);
		}

		public override bool UseSelf(MapObject useObj)
		{
			if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			return Run(useObj);
		}

		public override bool UseOther(MapObject useObj)
		{
			if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			// Uses GetTargetObject, so a non-character target is searched immediately but never
			// receives the buff.
			return Run(GetTargetObject(useObj, 1));
		}

		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj);
		}

		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj);
		}

		public override bool StepEndProcess(MapObject obj)
		{
			// Goes through Run, so the step-end call rolls the lottery again and may push the buff
			// again.
			return Run(obj);
		}

		/// <summary>
		/// 継続処理
		/// １歩経過する度にやりたい処理。
		/// </summary>
		public override bool BuffProcess(MapObject obj, int remainStep)
		{
			// Buff steps skip the lottery and the buff check and search directly.
			return SearchRound(obj);
		}

		private bool Run(MapObject serveObj)
		{
			if(serveObj == null) return false;

			int id		= (int)param[0];
			int involve	= (int)param[1];		// 持続ターン
			float attack	= param[2];		// 攻撃確率
			float defence	= param[3];	// 防御確率

			// 成功判定
			if(!Lottery(attack))
			{
				return false;
			}

			// 索敵状態になるか
			if(involve != 0 && serveObj.IsCharacter)
			{
				// The buff path returns true without searching on this call; finds come later
				// through BuffProcess.
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
				CommonObjects.particleManager.Play(serveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
				(serveObj as CharacterObject).buffs.PushBuff(name, this, GetBuffStep(involve));
				return true;
			}
			else
			{
				// 即座に索敵
				return SearchRound(serveObj);
			}
		}

		/// <summary>
		/// 周りを索敵する
		/// 視界の範囲内の隠れているオブジェクトを発見する（spiritを消費する）
		/// </summary>
		private bool SearchRound(MapObject obj)
		{
			// Range grows with level: param[0]=2 at level 1 passes 3 as both width arguments.
			int width			= (int)param[0] + level;
			float spirit		= param[3];
			bool succeed			= false;

			List<MapObject> list = GameManager.Map.GetRoundMapObjects(obj.pos, obj.dir, width, width, NodeTypes.CharacterNotPassItemPassItem);
			for(int i = 0, n = list.Count; i < n; i++)
			{
				// Stops once Spirit falls below the cost per find; with Spirit 5 and a cost of 2,
				// at most two objects are revealed. A cost of 0 never stops the loop.
				if(obj.Spirit < spirit) break;

				MapObject next = list[i];
				// Hidden objects with no life left, or already destroyed, stay hidden and cost
				// nothing.
				if(next.info.state[MapObjectState.Flag.Hide] && next.Life > 0f && !next.Destroyed)
				{
					CommonObjects.particleManager.Play(next.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
					next.info.state.SetFlag(MapObjectState.Flag.Hide, false);
					next.gameObject.SetActive(true);

					obj.StopMove();
					obj.Spirit -= spirit;

					CommonObjects.messageWindow.Push(next.Name + "を発見した", obj);

					CommonObjects.Records.SearchNum++;
					succeed = true;
				}
			}
			list.Clear();

			if(succeed)
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			}
			// True only if at least one object was revealed; the success sound plays once, however
			// many were found.
			return succeed;
		}
	}
}
