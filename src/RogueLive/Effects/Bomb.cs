/*
 * Makes a map object explode, hitting the objects around it and then killing it. Each trigger
 * handler picks a source and the object that explodes, then calls Run. Run draws the param[2]
 * lottery and skips receivers in the NoDamage state. It gathers GetRoundObjects around the
 * exploding object and dispatches on the kind: slash, sting and strike go to RunDamage, and the
 * other kinds go to the fire, ice, poison and recovery routines. Finally it marks the exploding
 * object damaged, sets its life to 0 and calls Dead. Every routine starts from param[0] plus a
 * stat of the exploding object times param[4], chosen by GetAffectType. Damage is credited to the
 * exploding object, not the source.
 */
namespace RogueLive.Effects
{
	using System.Collections.Generic;

	using UnityEngine;

	/// <summary>爆発。</summary>
	/// <remarks>
	/// 公開：引数１（効果値）、引数２（継続ステップ）、引数３（発生確率）、引数４（継続効果引数）、引数５（効果加算率）
	/// </remarks>
	public class Bomb : Base
	{
		/// <summary>種類。</summary>
		private readonly Type type;

		/// <summary>生成。</summary>
		/// <param name="info">エフェクト情報。</param>
		/// <param name="type">種類。</param>
		public Bomb(EffectInfo info, Type type)
			: base(info)
		{
			// The kind chooses which routine Run dispatches to, and which sound and particle play.
			this.type = type;
		}

		/// <summary>自身攻撃時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。自身。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			// The attacker itself explodes.
			return Run(attackObj, attackObj);
		}

		/// <summary>他者攻撃時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。他者。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		/// <summary>自身被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。自身。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		/// <summary>他者被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			// Here the attacker is the object that explodes, with the damaged object as the
			// source.
			return Run(damageObj, attackObj);
		}

		/// <summary>投擲処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。。</param>
		/// <returns>成功。</returns>
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(throwObj, thrownObj);
		}

		/// <summary>被投擲衝突処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			// The thrown object explodes; damageObj is not used.
			return Run(thrownObj, thrownObj);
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
			return Run(useObj, useObj);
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
			return Run(useObj, GetTargetObject(useObj, 1));
		}

		/// <summary>自身騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。自身。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj);
		}

		/// <summary>他者騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			// If the rider is not a CharacterObject, the cast gives null and Run returns false.
			return Run(riddenObj, rideObj as CharacterObject);
		}

		/// <summary>実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <returns>効果結果。</returns>
		private bool Run(MapObject serveObj, MapObject receiveObj)
		{
			if (receiveObj == null || serveObj == null)
			{
				return false;
			}

			// 公開
			float rare = param[2];

			// The lottery is drawn first. An object in the NoDamage state neither explodes nor
			// dies.
			if (!Lottery(rare) || receiveObj.info.state[MapObjectState.Flag.NoDamage])
			{
				return false;
			}

			// The explosion message is pushed before the kind is checked, so it appears for every
			// kind, including RecoverLife.
			CommonObjects.messageWindow.Push(receiveObj.Name + "は爆発した", receiveObj);

			// 爆発範囲
			var objs = GetRoundObjects(receiveObj);

			// 実行
			switch (type)
			{
				// 斬爆実行
				case Type.Slash:
					{
						// Slash, sting and strike share RunDamage. They differ only in sound,
						// attack and defence stats, and resistance effect pair.
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Slash);
						CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Hit);

						// ダメージ計算
						RunDamage(serveObj, receiveObj, objs, Status.ExtendParameters.SlashAttack, Status.ExtendParameters.SlashDefence,
									Effects.Type.ReduceSlash, Effects.Type.IncreaseSlash);
					}
					break;

				case Type.Sting:
					{
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Sting);
						CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Hit);

						// ダメージ計算
						RunDamage(serveObj, receiveObj, objs, Status.ExtendParameters.StingAttack, Status.ExtendParameters.StingDefence,
									Effects.Type.ReduceSting, Effects.Type.IncreaseSting);
					}
					break;

				case Type.Strike:
					{
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Strike);
						CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Hit);

						// ダメージ計算
						RunDamage(serveObj, receiveObj, objs, Status.ExtendParameters.StrikeAttack, Status.ExtendParameters.StrikeDefence,
									Effects.Type.ReduceStrike, Effects.Type.IncreaseStrike);
					}
					break;

				// 燃爆実行
				case Type.Fire:
					{
						RunFire(serveObj, receiveObj, objs);
					}
					break;

				// 凍爆実行
				case Type.Ice:
					{
						RunIce(serveObj, receiveObj, objs);
					}
					break;

				// 毒爆実行
				case Type.Poison:
					{
						RunPoison(serveObj, receiveObj, objs);
					}
					break;

				// 回復爆実行
				case Type.RecoverLife:
					{
						RunRecoverLife(serveObj, receiveObj, objs);
					}
					break;
			}
			// The range list is cleared only after the chosen routine has finished iterating over
			// it.
			objs.Clear();

			// 爆発対象は死亡させる
			receiveObj.info.state.SetFlag(MapObjectState.Flag.Damaged, true);

			// The Damaged flag is set before life is zeroed. Dead is then called with null, so the
			// exploding object dies with no killer attributed, whatever its life was.
			receiveObj.Life = 0.0f;
			receiveObj.Dead(null);

			return true;
		}

		/// <summary>単ダメージ実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <param name="objs">効果範囲オブジェクト。</param>
		/// <param name="attackParam">攻撃力ステータス。</param>
		/// <param name="defenceParam">防御力ステータス。</param>
		/// <param name="reduce">減算耐性。</param>
		/// <param name="increase">加算耐性。</param>
		private void RunDamage(MapObject serveObj, MapObject receiveObj, List<MapObject> objs,
								Status.ExtendParameters attackParam, Status.ExtendParameters defenceParam,
								Effects.Type reduce, Effects.Type increase)
		{
			// 公開
			float param0 = param[0];
			float rare = param[2];
			float param4 = param[4];

			switch (GetAffectType(0.0f))
			{
				// 魔法値調整
				case AffectType.Physical:
					{
						// For Physical effects, the exploding object's matching attack stat is
						// scaled by param[4], so param[0] 30, a stat of 20 and param[4] 0.5 give
						// 40. Mental effects use MentalAttack instead, and any other affect type
						// leaves param[0] unchanged.
						param0 += receiveObj.status[attackParam] * param4;
					}
					break;

				case AffectType.Mental:
					{
						param0 += receiveObj.MentalAttack * param4;
					}
					break;
			}

			// ダメージ計算
			for (int i = 0, max = objs.Count; i < max; i++)
			{
				MapObject obj = objs[i];
				// Each target's own defence stat and resistance effects reduce the shared base
				// value. The exploding object is passed to Damaged as the damage source.
				float damage = Battle.Damage(param0, obj.status[defenceParam], obj, reduce, increase);

				// ダメージ処理
				obj.Damaged(receiveObj, damage, ParticleManager.Type.Hit);
			}
		}

		/// <summary>効果燃爆一定継続ダメージ実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <param name="objs">効果範囲オブジェクト。</param>
		private void RunFire(MapObject serveObj, MapObject receiveObj, List<MapObject> objs)
		{
			// 公開
			float param0 = param[0];
			// param[1] is truncated to a whole number of steps for the lingering effect.
			int param1 = (int)param[1];
			float rare = param[2];
			float param3 = param[3];
			float param4 = param[4];

			CommonObjects.soundManager.PlaySE(SoundManager.SE.Fire);
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Fire);

			switch (GetAffectType(0.0f))
			{
				// 魔法値調整
				case AffectType.Physical:
					{
						param0 += receiveObj.status[Status.ExtendParameters.HeatAttack] * param4;
					}
					break;

				case AffectType.Mental:
					{
						param0 += receiveObj.MentalAttack * param4;
					}
					break;
			}

			// ダメージ計算
			for (int i = 0, max = objs.Count; i < max; i++)
			{
				MapObject obj = objs[i];
				// Heat defence and heat resistance effects reduce the blast on each target.
				float damage = Battle.Damage(param0, obj.status[Status.ExtendParameters.HeatDefence], obj, Effects.Type.ReduceHeat, Effects.Type.IncreaseHeat);

				// 計算済みダメージ処理
				obj.Damaged(receiveObj, damage, ParticleManager.Type.Fire);

				// 炎継続
				if (obj.IsCharacter)
				{
					// Characters hit also receive a lingering burn built from ParamTable's default
					// damage and affect rate, param[1] steps and param[3]. The boosted param[0]
					// affects only the blast itself.
					Param p = new Param(Effects.Type.Fire, Flag.InitBuff | Flag.RecoveryDebuff, ParamTable.DefaultDegenerateDamage, param1, 1.0f, param3,
					                    ParamTable.DegenerateAffectRate);
					var e = Manager.Create(new EffectInfo() { param = p, itemParam = this.itemParam, skillParam = this.skillParam, level = level });
					// The lingering effect is applied at once through AttackOther, with the
					// exploding object as the attacker and 0 damage. It is not stored on this
					// object.
					e.AttackOther(receiveObj, obj, 0);
				}
			}
		}

		/// <summary>効果凍爆一定継続ダメージ実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <param name="objs">効果範囲オブジェクト。</param>
		private void RunIce(MapObject serveObj, MapObject receiveObj, List<MapObject> objs)
		{
			// 公開
			float param0 = param[0];
			int param1 = (int)param[1];
			float rare = param[2];
			float param3 = param[3];
			float param4 = param[4];

			CommonObjects.soundManager.PlaySE(SoundManager.SE.Ice);
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Ice);

			switch (GetAffectType(0.0f))
			{
				// 魔法値調整
				case AffectType.Physical:
					{
						param0 += receiveObj.status[Status.ExtendParameters.ColdAttack] * param4;
					}
					break;

				case AffectType.Mental:
					{
						param0 += receiveObj.MentalAttack * param4;
					}
					break;
			}

			// ダメージ計算
			for (int i = 0, max = objs.Count; i < max; i++)
			{
				MapObject obj = objs[i];
				float damage = Battle.Damage(param0, obj.status[Status.ExtendParameters.ColdDefence], obj, Effects.Type.ReduceCold, Effects.Type.IncreaseCold);

				// 計算済みダメージ処理
				obj.Damaged(receiveObj, damage, ParticleManager.Type.Ice);

				// 凍結状態継続
				if (obj.IsCharacter)
				{
					// Instead of lingering damage, the ice kind attaches a movement jam for
					// param[1] steps, with zero value and a zero last argument.
					Param p = new Param(Effects.Type.JamMove, Flag.InitBuff | Flag.DefenseDebuff, 0, param1, 1, param3, 0.0f);
					var e = Manager.Create(new EffectInfo() { name = "凍結", param = p, itemParam = this.itemParam, skillParam = this.skillParam, level = level });
					e.AttackOther(receiveObj, obj, 0);
				}
			}
		}

		/// <summary>効果毒爆一定継続ダメージ実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <param name="objs">効果範囲オブジェクト。</param>
		private void RunPoison(MapObject serveObj, MapObject receiveObj, List<MapObject> objs)
		{
			// 公開
			float param0 = param[0];
			int param1 = (int)param[1];
			float rare = param[2];
			float param3 = param[3];
			float param4 = param[4];

			CommonObjects.soundManager.PlaySE(SoundManager.SE.Poison);
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Poison);

			switch (GetAffectType(0.0f))
			{
				// 魔法値調整
				case AffectType.Physical:
					{
						param0 += receiveObj.PoisonAttack * param4;
					}
					break;

				case AffectType.Mental:
					{
						param0 += receiveObj.MentalAttack * param4;
					}
					break;
			}

			// ダメージ計算
			for (int i = 0, max = objs.Count; i < max; i++)
			{
				MapObject obj = objs[i];
				// Poison damage is the two-argument Battle.Damage result multiplied by the
				// target's poison damage correction rate. The other kinds instead pass their
				// resistance pair into Battle.Damage.
				float damage = Battle.Damage(param0, obj.status[Status.ExtendParameters.StrikeDefence]) *
					obj.GetDamageCollectionRate(Effects.Type.ReducePoison, Effects.Type.IncreasePoison);

				// 計算済みダメージ処理
				obj.Damaged(receiveObj, damage, ParticleManager.Type.Poison);

				// 毒継続
				if (obj.IsCharacter)
				{
					// As with the fire kind, the lingering poison uses ParamTable defaults for
					// damage and affect rate, with param[1] steps and param[3].
					Param p = new Param(Effects.Type.Poison, Flag.InitBuff | Flag.RecoveryDebuff, ParamTable.DefaultDegenerateDamage, param1, 1.0f, param3,
					                    ParamTable.DegenerateAffectRate);
					var e = Manager.Create(new EffectInfo() { param = p, itemParam = this.itemParam, skillParam = this.skillParam, level = level });
					e.AttackOther(receiveObj, obj, 0);
				}
			}
		}

		/// <summary>効果回復爆ライフ回復実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <param name="objs">効果範囲オブジェクト。</param>
		private void RunRecoverLife(MapObject serveObj, MapObject receiveObj, List<MapObject> objs)
		{
			//公開
			float param0 = param[0];
			float rare = param[2];
			float param3 = param[3];
			float param4 = param[4];

			CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);

			switch (GetAffectType(0.0f))
			{
				//魔法値調整
				case AffectType.Physical:
					{
						param0 += receiveObj.PoisonAttack * param4;
					}
					break;

				case AffectType.Mental:
					{
						param0 += receiveObj.MentalAttack * param4;
					}
					break;
			}

			// Every object in range gets its own heal, message, number display and particle.
			for (int i = 0, max = objs.Count; i < max; i++)
			{
				// Life rises by the boosted value directly, with no lottery or defence. The shown
				// amount is rounded up, so 12.2 displays as 13.
				MapObject obj = objs[i];

				//ライフを回復する
				obj.Life += param0;

				//メッセージ
				CommonObjects.messageWindow.Push(obj.Name + "のライフが" + Mathf.CeilToInt(param0) + "回復した", obj);

				//表示
				CommonObjects.effectDisplay.Recovery(Mathf.CeilToInt(param0), obj, 3);

				//パーティクル
				CommonObjects.particleManager.Play(obj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
			}
		}

		/// <summary>種類。</summary>
		public enum Type
		{
			Slash,			// 斬爆
			Sting,			// 突爆
			Strike,			// 砕爆
			Fire,			// 燃爆
			Ice,			// 凍爆
			Poison,			// 毒爆
			RecoverLife,	// 回復爆
		}
	}
}
