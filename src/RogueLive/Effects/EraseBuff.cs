/*
 * Removes up to four configured kinds of buff from one character. Each trigger override, whether
 * on use, attack, damage, throw or riding, picks which side receives the effect and passes it to
 * Run, which rolls the chance once, tries every configured type and then plays success feedback
 * or, when nothing was removed, a miss with a message.
 */
using UnityEngine;

namespace RogueLive.Effects
{
	public class EraseBuff : Base
	{
		public EraseBuff(EffectInfo info) : base(info)
		{
		}

		// （使用）攻撃すると消す
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj as CharacterObject);
		}

		// （使用）攻撃されると消す
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj as CharacterObject);
		}

		// （使用）ダメージを受けると消す
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj as CharacterObject);
		}

		// （使用）ダメージを与えると消す
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj as CharacterObject);
		}

		// （使用）投げられた状態で消す
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(thrownObj as CharacterObject);
		}

		// （使用）投げてぶつけられた状態で消す
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(damageObj as CharacterObject);
		}

		// 使用した時に自身の状態が回復
		public override bool UseSelf(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			return Run(useObj as CharacterObject);
		}

		// 使用した時に正面の生物の状態が回復
		public override bool UseOther(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			return Run(GetTargetCharacter(useObj, 1));
		}

		// （使用）騎乗すると消す
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj as CharacterObject);
		}

		// （使用）騎乗されたテイムが消す
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj as CharacterObject);
		}

		private bool Run(CharacterObject receiveObj)
		{
			// The as CharacterObject casts in the triggers give null for anything that is not a
			// character, and that returns false here.
			if (receiveObj == null) return false;
			// param[0], [1], [3] and [4] hold buff types and param[2] the chance; for example
			// [Poison, None, 0.5, None, None] rolls once at 0.5 and, on success, erases only
			// poison.
			var type1 = (Type)(int)param[0];
			var type2 = (Type)(int)param[1];
			var type3 = (Type)(int)param[3];
			var type4 = (Type)(int)param[4];
			float rate = param[2];

			// A failed roll returns false with no sound, particle or message; the success or miss
			// feedback below follows only a roll that passes.
			if (!Lottery(rate)) { return false; }

			// Each Erase result is stored before the results are combined, so all four types are
			// attempted even after an earlier one succeeds.
			bool result1 = Erase(receiveObj, type1);
			bool result2 = Erase(receiveObj, type2);
			bool result3 = Erase(receiveObj, type3);
			bool result4 = Erase(receiveObj, type4);
			if (result1 || result2 || result3 || result4)
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
				CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
				return true;
			}
			else
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
				CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss);
				CommonObjects.messageWindow.Push(receiveObj.Name + "には効果がなかった", receiveObj);
			}
			return false;
		}

		// 指定バフか判定して取り消す
		private bool Erase(CharacterObject receiveObj, Type type)
		{
			if (type == Type.None) return false;
			// Every buff of the given type is removed, and each removed buff posts its name, or
			// BuffName when it has none, as a message.
			return receiveObj.buffs.Erase(x => x.type == type, x =>
			{
				CommonObjects.messageWindow.Push((x.name ?? x.BuffName()) + "が消えた", receiveObj);
			});
		}

	}
}
