/*
 * Grants one of four kinds of armour buff and handles what happens while it is active. Run draws
 * the param[2] lottery and pushes this object as a buff on the receiving character for
 * GetBuffStep(param[1]) steps. It then plays kind-specific feedback and, for Fire, Ice and Poson,
 * creates an inner effect kept in the effect field. DamageOtherBuff forwards to that inner effect,
 * or, for Sting, computes sting damage against the attacker. Serialize and Deserialize carry the
 * inner effect alongside the base state, and StatusAjustment raises a defence stat by param[0] for
 * Fire and Ice.
 */
namespace RogueLive.Effects
{
	using UnityEngine;

	using Save = RogueLive.Save.Buffs.Effect;

	/// <summary>鎧補助。</summary>
	/// <remarks>
	/// 公開：引数１（効果値）、引数２（バフ継続ステップ）、引数３（発生確率）、引数４、引数５（付与効果引数）
	/// </remarks>
	public class ArmorBuff : Base
	{
		/// <summary>種類。</summary>
		private readonly Type	type;

		/// <summary>発動効果。</summary>
		private Base			effect;

		/// <summary>生成。</summary>
		/// <param name="info">エフェクト情報。</param>
		/// <param name="type">種類。</param>
		public ArmorBuff(EffectInfo info, Type type)
			: base(info)
		{
			// The kind is fixed at construction. It selects the buff name, the stat adjustment,
			// the inner effect built in Run and the branch taken in DamageOtherBuff.
			this.type = type;
		}

		/// <summary>バフ名取得。</summary>
		/// <returns>補助。</returns>
		public override string BuffName()
		{
			// Any value outside the four listed kinds returns null.
			switch (type)
			{
				case Type.Fire: return "炎鎧";
				case Type.Ice: return "氷鎧";
				case Type.Poson: return "毒鎧";
				case Type.Sting: return "トゲ鎧";

				default: return null;
			}
		}

		/// <summary>シリアライズ。</summary>
		/// <param name="save">効果セーブ。</param>
		public override void Serialize(Save save)
		{
			base.Serialize(save);
			// The inner effect is written after the base state, and Deserialize reads it back from
			// the same name and json. A reloaded Fire, Ice or Poson armour therefore keeps its
			// inner effect instead of losing it.
			SerializeEffect(save, effect);
		}

		/// <summary>デシリアライズ。</summary>
		/// <param name="name">名前。</param>
		/// <param name="json">Json。</param>
		public override void Deserialize(string name, string json)
		{
			base.Deserialize(name, json);
			effect = DeserializeEffect(name, json);
		}

		/// <summary>自身攻撃時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。自身。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			// The as cast yields null for any object that is not a CharacterObject, and Run then
			// returns false, so only characters receive the armour.
			return Run(attackObj, attackObj as CharacterObject);
		}

		/// <summary>他者攻撃時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。他者。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj as CharacterObject);
		}

		/// <summary>自身被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。自身。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj as CharacterObject);
		}

		/// <summary>他者被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			// Here the attacker becomes the wearer, while the damaged object is passed as the
			// source.
			return Run(damageObj, attackObj as CharacterObject);
		}

		/// <summary>投擲処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。。</param>
		/// <returns>成功。</returns>
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(throwObj, thrownObj as CharacterObject);
		}

		/// <summary>被投擲衝突処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(thrownObj, damageObj as CharacterObject);
		}

		/// <summary>使用処理。</summary>
		/// <param name="useObj">使用オブジェクト。自身。</param>
		/// <returns>成功。</returns>
		public override bool UseSelf(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			return Run(useObj, useObj as CharacterObject);
		}

		/// <summary>他者使用処理。</summary>
		/// <param name="useObj">使用オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool UseOther(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			// GetTargetCharacter is used because the receiver must be a CharacterObject.
			return Run(useObj, GetTargetCharacter(useObj, 1));
		}

		/// <summary>自身騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。自身。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj as CharacterObject);
		}

		/// <summary>他者騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj, rideObj as CharacterObject);
		}

		/// <summary>被継続バフ付与時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageOtherBuff(MapObject attackObj, MapObject damageObj, float damage)
		{
			// Unlike Run, this path uses attackObj directly, because Sting damages it, so a null
			// attacker ends the call.
			if (attackObj == null)
			{
				return false;
			}

			float param0 = param[0];
			float param4 = param[4];

			switch (type)
			{
			case Type.Fire:
			case Type.Ice:
			case Type.Poson:
				{
					// effect stays null until Run or Deserialize stores one. In that case nothing
					// is forwarded, and the method falls through to false.
					if (effect != null)
					{
						return effect.DamageOther(attackObj, damageObj, damage);
					}
				}
				break;

			case Type.Sting:
				{
					switch (GetAffectType(0.0f))
					{
						//魔法値調整
						case AffectType.Physical:
							{
								// For Sting, the base value param[0] grows by a stat of damageObj
								// times param[4]. With param[0] 10, a stat of 20 and param[4] 0.5,
								// the value is 20. Battle.Damage then reduces it by the attacker's
								// StingDefence and sting resistance effects before it is applied
								// to attackObj with damageObj as the source.
								param0 += damageObj.PoisonAttack * param4;
							}
							break;

						case AffectType.Mental:
							{
								param0 += damageObj.MentalAttack * param4;
							}
							break;
					}

					//ダメージ計算
					damage = Battle.Damage(param0,
											attackObj.status[Status.ExtendParameters.StingDefence],
											attackObj, Effects.Type.ReduceSting, Effects.Type.IncreaseSting);

					//計算済みダメージ処理
					return attackObj.Damaged(damageObj, damage, ParticleManager.Type.Hit);
				}
			}

			// This return is reached for Fire, Ice or Poson when no inner effect exists.
			return false;
		}

		/// <summary>ステータス調整。</summary>
		/// <remarks>装備時ステータス調整。</remarks>
		/// <param name="status">ステータス。</param>
		/// <returns>成功。</returns>
		public override bool StatusAjustment(Status.ExtendStatus status)
		{
			// The cast truncates toward zero, so param[0] 7.9 adds 7, and a negative value lowers
			// the stat.
			short param0 = (short)param[0];

			switch (type)
			{
				// Only Fire and Ice change a stat. Poson and Sting leave the status untouched but
				// still report success.
				case Type.Fire: status[Status.ExtendParameters.ColdDefence] += param0; break;
				case Type.Ice: status[Status.ExtendParameters.HeatDefence] += param0; break;
			}

			return true;
		}

		/// <summary>実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <returns>効果結果。</returns>
		private bool Run(MapObject serveObj, CharacterObject receiveObj)
		{
			// serveObj is not checked; only the receiving character is required.
			if (receiveObj == null)
			{
				return false;
			}

			//公開
			float param0 = param[0];
			int param1 = (int)param[1];
			float rare = param[2];
			float param3 = param[3];
			float param4 = param[4];

			// The buff is pushed only after the lottery passes, so a failed draw leaves the
			// receiver unchanged.
			if (!Lottery(rare))
			{
				return false;
			}

			//バフ付与
			receiveObj.buffs.PushBuff(name, this, GetBuffStep(param1));

			//実行
			switch (type)
			{
				//炎鎧実行
				case Type.Fire:
					{
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Fire);
						CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Fire);
						CommonObjects.messageWindow.Push(receiveObj.Name + "の体が炎で覆われた", receiveObj);

						//炎継続
						{
							// The inner burn effect takes this armour's param[0], param[3] and
							// param[4] with the default degenerate step, so its strength follows
							// the armour's configuration.
							Param p = new Param(Effects.Type.Fire, Flag.InitBuff | Flag.RecoveryDebuff, param0, ParamTable.DefaultDegenerateStep, 1.0f, param3, param4);

							// Each successful Run replaces the previous inner effect, so only the
							// latest one is forwarded and saved.
							effect = Manager.Create(new EffectInfo() { param = p, itemParam = this.itemParam, skillParam = this.skillParam, level = level });
						}
					} break;

				//氷鎧実行
				case Type.Ice:
					{
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Ice);
						CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Ice);
						CommonObjects.messageWindow.Push(receiveObj.Name + "の体が氷で覆われた", receiveObj);

						//凍結状態付与
						{
							// The Ice inner effect is a movement jam with the name given below,
							// zero value and the default jam step. param[0] is not used for it.
							Param p = new Param(Effects.Type.JamMove, Flag.InitBuff | Flag.DefenseDebuff, 0.0f, ParamTable.DefaultJamStep, 1.0f, param3, param4);

							effect = Manager.Create(new EffectInfo() { name = "凍結", param = p, itemParam = this.itemParam, skillParam = this.skillParam, level = level });
						}
					} break;

				//毒鎧実行
				case Type.Poson:
					{
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Poison);
						CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Poison);
						CommonObjects.messageWindow.Push(receiveObj.Name + "の体が毒で覆われた", receiveObj);

						//毒継続
						{
							Param p = new Param(Effects.Type.Poison, Flag.InitBuff | Flag.RecoveryDebuff, param0, ParamTable.DefaultDegenerateStep, 1.0f, param3, param4);

							effect = Manager.Create(new EffectInfo() { param = p, itemParam = this.itemParam, skillParam = this.skillParam, level = level });
						}
					} break;

				//トゲ鎧実行
				case Type.Sting:
					{
						// Sting creates no inner effect and leaves the effect field as it was. Its
						// damage is computed in DamageOtherBuff instead.
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Use);
						CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Use);
						CommonObjects.messageWindow.Push(receiveObj.Name + "の体がトゲで覆われた", receiveObj);
					} break;
			}

			// Every kind reports success once the buff has been pushed.
			return true;
		}

		/// <summary>種類。</summary>
		public enum Type
		{
			Fire,	//炎鎧
			Ice,	//氷鎧
			Poson,	//毒鎧
			Sting,	//トゲ鎧
		}
	}
}
