/*
 * Provides display names for stat groups, and StatusUp, a buff that raises stats. StatusUp rolls
 * param[2] and computes a bonus: param[0]+level plus the server's PoisonAttack or MentalAttack
 * times param[4], rounded up. It stores the bonus in data for saving and pushes itself as a buff
 * on the receiver. StatusAjustment adds the bonus to the stat group chosen by type. The Move type
 * computes no bonus and instead adds param[3] and param[4] to moveUp and moveDown.
 */
namespace RogueLive.Effects
{
	public static class StatusChange
	{
		public enum Type
		{
			Weapon,
			Defence,
			Base,
			Move,
			Other,
		}

		/// <summary>
		/// Only Other uses extend, resolving it through Status.GetParamName; any value outside the
		/// enum returns null.
		/// </summary>
		static public string StatusName(Type type, Status.ExtendParameters extend)
		{
			switch(type)
			{
			case Type.Weapon: return "攻撃力";
			case Type.Defence: return "防御力";
			case Type.Base: return "ライフ、スタミナ、スピリット";
			case Type.Move: return "移動";
			case Type.Other: return Status.GetParamName(extend);
			}
			return null;
		}
	}

	public class StatusUp : Base
	{
		/// <summary>
		/// Holds the bonus in a serializable struct so JsonUtility can save and restore it with the
		/// buff.
		/// </summary>
		[System.Serializable]
		private struct Data
		{
			/// <summary>
			/// A short, so the float sum in Run and Passive is truncated when stored.
			/// </summary>
			public short value;		// 増加値
		}

		private readonly StatusChange.Type type;
		private readonly Status.ExtendParameters extend;
		private Data data;
		
		public StatusUp(EffectInfo info, StatusChange.Type type, Status.ExtendParameters extend) : base(info)
		{
			this.type = type;
			this.extend = extend;
		}

		public override string BuffName()
		{
			return StatusChange.StatusName(type, extend) + "アップ";
		}

		public override void Serialize(Save.Buffs.Effect save)
		{
			base.Serialize(save);
			// Assigned after the base call, so this JSON is what ends up in save.json.
			save.json = UnityEngine.JsonUtility.ToJson(data);
		}

		public override void Deserialize(string name, string json)
		{
			base.Deserialize(name, json);
			// Restores the bonus from JSON after the base has read its part.
			data = UnityEngine.JsonUtility.FromJson<Data>(json);
		}

		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, attackObj as CharacterObject);
		}

		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj as CharacterObject);
		}

		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj as CharacterObject);
		}

		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj, attackObj as CharacterObject);
		}

		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(throwObj, thrownObj as CharacterObject);
		}

		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(thrownObj, damageObj as CharacterObject);
		}

		public override bool UseSelf(MapObject useObj)
		{
			if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			return Run(useObj, useObj as CharacterObject);
		}

		public override bool UseOther(MapObject useObj)
		{
			if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			return Run(useObj, GetTargetCharacter(useObj, 1));
		}

		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj as CharacterObject);
		}

		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj, rideObj as CharacterObject);
		}

		/// <summary>
		/// Adds data.value to each stat in the type's group; for example, a bonus of 5 on Weapon
		/// raises all three attack stats by 5. Move ignores data and adds param[3] and param[4]
		/// cast to sbyte. Always returns true.
		/// </summary>
		public override bool StatusAjustment(Status.ExtendStatus status)
		{
			switch(type)
			{
			case StatusChange.Type.Weapon:
				status[Status.ExtendParameters.SlashAttack] += data.value;
				status[Status.ExtendParameters.StingAttack] += data.value;
				status[Status.ExtendParameters.StrikeAttack] += data.value;
				break;

			case StatusChange.Type.Defence:
				status[Status.ExtendParameters.SlashDefence] += data.value;
				status[Status.ExtendParameters.StingDefence] += data.value;
				status[Status.ExtendParameters.StrikeDefence] += data.value;
				break;

			case StatusChange.Type.Base:
				status[Status.ExtendParameters.Life] += data.value;
				status[Status.ExtendParameters.Stamina] += data.value;
				status[Status.ExtendParameters.Spirit] += data.value;
				break;

			case StatusChange.Type.Move:
				status.moveUp += (sbyte)param[3];
				status.moveDown += (sbyte)param[4];
				break;

			case StatusChange.Type.Other:
				status[extend] += data.value;
				break;
			}
			return true;
		}

		public override bool StepEndProcess(MapObject obj)
		{
			// Reapplies the stored bonus to obj.status at each step end.
			StatusAjustment(obj.status);
			return true;
		}

		/// <summary>
		/// Move returns at once because it needs no bonus; other types recompute the bonus from obj
		/// itself rather than from a server.
		/// </summary>
		public override bool Passive(MapObject obj)
		{
			switch(type)
			{
			case StatusChange.Type.Move:
				return true;

			default:
				break;
			}

			// 基礎値をもとに増加値を決定する
			data.value = (short)(param[0] + level);

			// Example: param[0]=3, level 2, PoisonAttack 7 and rate 0.5 give 5 + CeilToInt(3.5) =
			// 9.
			float rate = param[4];	// 威力増加倍率

			switch(GetAffectType())
			{
			case AffectType.Physical: data.value += (short)UnityEngine.Mathf.CeilToInt((float)obj.PoisonAttack * rate); break;
			case AffectType.Mental: data.value += (short)UnityEngine.Mathf.CeilToInt((float)obj.MentalAttack * rate); break;
			}
			return true;
		}

		private bool Run(MapObject serveObj, CharacterObject receiveObj)
		{
			if(receiveObj == null || serveObj == null) return false;

			switch(type)
			{
			// Move pushes the buff without computing data or calling StatusAjustment here, so its
			// move changes arrive through later StatusAjustment calls.
			case StatusChange.Type.Move:
				{
					int involve	= (int)param[1];	// 持続ターン
					float attack = param[2];		// 攻撃確率
					float defence = param[3];		// 防御確率
					// 成功判定
					if(!Lottery(attack))
					{
						return false;
					}

					CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
					CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
					receiveObj.buffs.PushBuff(name, this, GetBuffStep(involve));
					receiveObj.StopMove();
					CommonObjects.messageWindow.Push(receiveObj.Name + "は" + StatusChange.StatusName(type, extend) + "がアップした", receiveObj);
				}
				break;

			default:
				{
					// 基礎値をもとに増加値を決定する
					float v		= param[0];			// 基礎値
					int involve	= (int)param[1];	// 持続ターン
					float attack = param[2];		// 攻撃確率
					float defence = param[3];		// 防御確率
					float rate	= param[4];			// 威力増加倍率

					// 成功判定
					if(!Lottery(attack))
					{
						return false;
					}

					// The bonus is computed from the server's stats but applied to the receiver.
					data.value = (short)(v + level);

					switch(GetAffectType())
					{
					case AffectType.Physical: data.value += (short)UnityEngine.Mathf.CeilToInt((float)serveObj.PoisonAttack * rate); break;
					case AffectType.Mental: data.value += (short)UnityEngine.Mathf.CeilToInt((float)serveObj.MentalAttack * rate); break;
					}

					CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
					CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
					// The buff is pushed first, then StatusAjustment applies the bonus to the
					// receiver's current status at once.
					receiveObj.buffs.PushBuff(name, this, GetBuffStep(involve));
					receiveObj.StopMove();
					StatusAjustment(receiveObj.status);
					CommonObjects.messageWindow.Push(receiveObj.Name + "は" + StatusChange.StatusName(type, extend) + "がアップした", receiveObj);
				}
				break;
			}

			return true;
		}
	}
}
