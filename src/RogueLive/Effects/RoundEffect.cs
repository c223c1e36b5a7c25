/*
 * Applies an effect to each object that GetRoundObjects returns around a receiving object, with
 * the kind of effect set by the Type passed at construction. Each trigger override (attack,
 * damage, throw, use, ride) maps its objects to a server and a receiver and calls Run. Run rolls
 * param[2] with Lottery, gathers the surrounding objects, then does one of three things: it spawns
 * a Sleep, Poison or Sick effect on each neighbour, it deals Slash, Sting or Strike damage and
 * queues a spin, or it hands off to the heat, cold or stamina helper. The spin runs as a job on
 * the receiver's actionFlow. StartTurn stores the object and resets lerp, and JobTurn advances
 * lerp each frame until one full turn completes.
 */
namespace RogueLive.Effects
{
	using System.Collections.Generic;
	using UnityEngine;
	using Carving;

	public class RoundEffect : Base
	{
		/// <summary>
		/// The Jam members reach the default branch of Run, so they only pass the lottery and
		/// gather neighbours, then return true without further action.
		/// </summary>
		public enum Type
		{
			JamAttack,
			JamItem,
			JamSkill,
			JamMove,
			JamLift,
			Sleep,
			Poison,
			Sick,
			Slash,
			Sting,
			Strike,
			Heat,
			Cold,
			Stamina,
		}

		/// <summary>
		/// Spin speed in turns per second: JobTurn moves lerp toward 1 by deltaTime*3, so one full
		/// 360-degree turn takes about a third of a second.
		/// </summary>
		static private readonly float rotateSpeed = 3f;

		private readonly Type type;
		/// <summary>
		/// Progress of the current spin from 0 to 1, shared by StartTurn and JobTurn; reset to 0
		/// when a spin starts and when it ends.
		/// </summary>
		private float lerp;
		/// <summary>
		/// The object being spun; set by StartTurn and cleared by JobTurn when the turn finishes,
		/// so a second StartTurn on the same instance overwrites it.
		/// </summary>
		private MapObject attackObj;

		public RoundEffect(EffectInfo info, Type type) : base(info)
		{
			this.type = type;
		}

		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			// Both roles are the attacker, so the area is centred on the attacker itself.
			return Run(attackObj, attackObj);
		}

		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			// Roles are swapped: the damaged object serves and the attacker receives, so the area
			// is centred on the attacker.
			return Run(damageObj, attackObj);
		}

		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(throwObj, thrownObj);
		}

		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			// The thrown object serves and the hit object receives, centring the area on whatever
			// the throw struck.
			return Run(thrownObj, damageObj);
		}

		public override bool UseSelf(MapObject useObj)
		{
			if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			return Run(useObj, useObj);
		}

		public override bool UseOther(MapObject useObj)
		{
			if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			// If GetTargetCharacter finds nothing, Run gets null and returns false after the
			// motion has already been started.
			return Run(useObj, GetTargetCharacter(useObj, 1));
		}

		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj);
		}

		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj, rideObj);
		}

		private bool Run(MapObject serveObj, MapObject receiveObj)
		{
			// A missing server or receiver ends the effect with false before any roll or side
			// effect.
			if(receiveObj == null || serveObj == null) return false;

			float v		= param[0];			// 弱点突き威力
			int involve	= (int)param[1];	// 持続ターン
			float attack = param[2];		// 攻撃確率
			float defence = param[3];		// 防御確率
			float rate	= param[4];			// 威力増加倍率

			// 成功判定
			if(!Lottery(attack))
			{
				// A failed roll on param[2] ends the effect before any sound, particle or
				// neighbour lookup.
				return false;
			}
			
			// 対象を取得しておく
			List<MapObject> rounds = GetRoundObjects(receiveObj);

			// 効果アイコンを表示
			switch(type)
			{
			default:
				break;

			// Sleep, Poison and Sick apply nothing directly: for each neighbour a new effect of
			// the matching Effects.Type is built and fired with AttackOther from the receiver onto
			// that neighbour.
			case Type.Sleep:
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Use);
				CommonObjects.particleManager.Play(serveObj.pos.ToWorldPosition(), ParticleManager.Type.Use);
				for(int j = 0, n = rounds.Count; j < n; j++)
				{
					// Param copies this effect's flag and param[0]..param[4] unchanged; only the
					// effect kind differs, and item, skill and level carry over through
					// EffectInfo.
					Param p = new Param(RogueLive.Effects.Type.Sleep, param.flag, param[0], param[1], param[2], param[3], param[4]);
					Base effect = Manager.Create(new EffectInfo() { param = p, itemParam = itemParam, skillParam = skillParam, level = level });
					effect.AttackOther(receiveObj, rounds[j], 0f);
				}
				break;

			case Type.Poison:
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Use);
				CommonObjects.particleManager.Play(serveObj.pos.ToWorldPosition(), ParticleManager.Type.Use);
				for(int j = 0, n = rounds.Count; j < n; j++)
				{
					Param p = new Param(RogueLive.Effects.Type.Poison, param.flag, param[0], param[1], param[2], param[3], param[4]);
					Base effect = Manager.Create(new EffectInfo() { param = p, itemParam = itemParam, skillParam = skillParam, level = level });
					effect.AttackOther(receiveObj, rounds[j], 0f);
				}
				break;

			case Type.Sick:
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Use);
				CommonObjects.particleManager.Play(serveObj.pos.ToWorldPosition(), ParticleManager.Type.Use);
				for(int j = 0, n = rounds.Count; j < n; j++)
				{
					Param p = new Param(RogueLive.Effects.Type.Sick, param.flag, param[0], param[1], param[2], param[3], param[4]);
					Base effect = Manager.Create(new EffectInfo() { param = p, itemParam = itemParam, skillParam = skillParam, level = level });
					effect.AttackOther(receiveObj, rounds[j], 0f);
				}
				break;

			case Type.Slash:
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Slash);
				CommonObjects.particleManager.Play(serveObj.pos.ToWorldPosition(), ParticleManager.Type.Hit);
				// Power uses the receiver's SlashAttack and each neighbour's SlashDefence;
				// StartTurn then queues the spin on the receiver, with the animation name used
				// only when it is a player.
				RoundDamage(receiveObj, rounds, Status.ExtendParameters.SlashAttack, Status.ExtendParameters.SlashDefence, RogueLive.Effects.Type.ReduceSlash, RogueLive.Effects.Type.IncreaseSlash);
				StartTurn(receiveObj, "Slash");
				break;

			case Type.Sting:
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Sting);
				CommonObjects.particleManager.Play(serveObj.pos.ToWorldPosition(), ParticleManager.Type.Hit);
				RoundDamage(receiveObj, rounds, Status.ExtendParameters.StingAttack, Status.ExtendParameters.StingDefence, RogueLive.Effects.Type.ReduceSting, RogueLive.Effects.Type.IncreaseSting);
				StartTurn(receiveObj, "Sting");
				break;

			case Type.Strike:
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Strike);
				CommonObjects.particleManager.Play(serveObj.pos.ToWorldPosition(), ParticleManager.Type.Hit);
				RoundDamage(receiveObj, rounds, Status.ExtendParameters.StrikeAttack, Status.ExtendParameters.StrikeDefence, RogueLive.Effects.Type.ReduceStrike, RogueLive.Effects.Type.IncreaseStrike);
				StartTurn(receiveObj, "Strike");
				break;

			case Type.Heat:
				// Heat, Cold and Stamina play their own sound and particle inside the helper, at
				// the receiver's position rather than the server's.
				RoundHeat(receiveObj, rounds);
				break;

			case Type.Cold:
				RoundCold(receiveObj, rounds);
				break;

			case Type.Stamina:
				RoundStamina(receiveObj, rounds);
				break;
			}

			// Returns true whenever the lottery passed, even if no neighbours were found.
			rounds.Clear();
			return true;
		}

		/// <summary>
		/// Per-frame job body that returns true while turning and false once done. The angle is the
		/// facing angle minus lerp*360. For example, after 0.1 s in total, lerp is 0.3 and the
		/// angle is the facing angle minus 108 degrees.
		/// </summary>
		private bool JobTurn()
		{
			lerp = Mathf.MoveTowards(lerp, 1f, Time.deltaTime * rotateSpeed);
			attackObj.Angle = MapDirection.GetAngle(attackObj.dir) - lerp * 360f;
			if(lerp >= 1f)
			{
				// Snaps exactly back to the facing angle and clears lerp and attackObj, so a later
				// StartTurn starts from zero.
				attackObj.Angle = MapDirection.GetAngle(attackObj.dir);
				lerp = 0f;
				attackObj = null;
				return false;
			}
			return true;
		}

		private void StartTurn(MapObject attackObj, string animation)
		{
			// Without the Use flag no animation or spin is queued; the damage has already been
			// dealt by then.
			if(!param[Flag.Use]) return;
			lerp = 0f;
			this.attackObj = attackObj;
			// The casts assume the object is a CharacterObject; players get the per-kind animation
			// name and others get Attack.
			if(attackObj.IsPlayer)
			{
				(attackObj as CharacterObject).TriggerAnimation(animation);
			}
			else
			{
				(attackObj as CharacterObject).TriggerAnimation("Attack");
			}
			// Clearing actionFlow first drops any queued actions, so the spin job is the only one
			// pending.
			attackObj.actionFlow.Clear();
			attackObj.actionFlow.PushBack(new JobFlow.Job(JobTurn));
		}

		/// <summary>
		/// Power is param[0] plus the attacker's attack stat times param[4]. For example, with
		/// param[0]=10, SlashAttack 20 and param[4]=0.5, Physical gives 20. Any other affect type
		/// leaves power at param[0]. Battle.Damage takes each target's own defence stat and the
		/// reduce/increase kinds, and Damaged applies the result.
		/// </summary>
		private void RoundDamage(MapObject attackObj, List<MapObject> objs, Status.ExtendParameters attackParam, Status.ExtendParameters defenceParam, RogueLive.Effects.Type reduce, RogueLive.Effects.Type increase)
		{
			float pow = param[0];		// 威力
			float coe = param[4];	// 影響係数

			switch(GetAffectType())
			{
			case AffectType.Physical: pow += (float)attackObj.status[attackParam] * coe; break;
			case AffectType.Mental: pow += (float)attackObj.MentalAttack * coe; break;
			}

			for(int i = 0, n = objs.Count; i < n; i++)
			{
				MapObject target = objs[i];
				float damage = Battle.Damage(pow, (float)target.status[defenceParam], target, reduce, increase);
				target.Damaged(attackObj, damage, ParticleManager.Type.Hit);
			}
		}

		/// <summary>
		/// Same damage pattern as RoundDamage but with heat stats. Each character target also gets
		/// a Fire effect using the table's default damage and rate, a duration of param[1] and a
		/// chance of 1, with param[3] passed on. Non-characters only take damage.
		/// </summary>
		private void RoundHeat(MapObject attackObj, List<MapObject> objs)
		{
			float pow		= param[0];		// 威力
			int involve		= (int)param[1];	// 持続ターン
			float transition = param[3];	// 移行確率
			float coe		= param[4];	// 影響係数

			CommonObjects.soundManager.PlaySE(SoundManager.SE.Fire);
			CommonObjects.particleManager.Play(attackObj.pos.ToWorldPosition(), ParticleManager.Type.Fire);

			switch(GetAffectType())
			{
			case AffectType.Physical: pow += (float)attackObj.status[Status.ExtendParameters.HeatAttack] * coe; break;
			case AffectType.Mental: pow += (float)attackObj.MentalAttack * coe; break;
			}

			for(int i = 0, n = objs.Count; i < n; i++)
			{
				MapObject target = objs[i];
				float damage = Battle.Damage(pow, (float)target.status[Status.ExtendParameters.HeatDefence], target, RogueLive.Effects.Type.ReduceHeat, RogueLive.Effects.Type.IncreaseHeat);
				target.Damaged(attackObj, damage, ParticleManager.Type.Fire);

				if(target.IsCharacter)
				{
					Param p = new Param(RogueLive.Effects.Type.Fire, Flag.InitBuff | Flag.RecoveryDebuff, ParamTable.DefaultDegenerateDamage, involve, 1f, transition, ParamTable.DegenerateAffectRate);
					Base effect = Manager.Create(new EffectInfo() { param = p, itemParam = itemParam, skillParam = skillParam, level = level });
					effect.AttackOther(attackObj, target, 0f);
				}
			}
		}

		/// <summary>
		/// Same structure as RoundHeat with cold stats and ice visuals. Each character target gets
		/// a JamMove effect named 凍結 with power 0, a duration of param[1] and a chance of 1, with
		/// param[3] passed on.
		/// </summary>
		private void RoundCold(MapObject attackObj, List<MapObject> objs)
		{
			float pow		= param[0];		// 威力
			int involve		= (int)param[1];	// 持続ターン
			float transition = param[3];	// 移行確率
			float coe		= param[4];	// 影響係数

			CommonObjects.soundManager.PlaySE(SoundManager.SE.Ice);
			CommonObjects.particleManager.Play(attackObj.pos.ToWorldPosition(), ParticleManager.Type.Ice);

			switch(GetAffectType())
			{
			case AffectType.Physical: pow += (float)attackObj.status[Status.ExtendParameters.ColdAttack] * coe; break;
			case AffectType.Mental: pow += (float)attackObj.MentalAttack * coe; break;
			}

			for(int i = 0, n = objs.Count; i < n; i++)
			{
				MapObject target = objs[i];
				float damage = Battle.Damage(pow, (float)target.status[Status.ExtendParameters.ColdDefence], target, RogueLive.Effects.Type.ReduceCold, RogueLive.Effects.Type.IncreaseCold);
				target.Damaged(attackObj, damage, ParticleManager.Type.Ice);

				if(target.IsCharacter)
				{
					Param p = new Param(RogueLive.Effects.Type.JamMove, Flag.InitBuff | Flag.DefenseDebuff, 0f, involve, 1f, transition, 0f);
					Base effect = Manager.Create(new EffectInfo() { name = "凍結", param = p, itemParam = itemParam, skillParam = skillParam, level = level });
					effect.AttackOther(attackObj, target, 0f);
				}
			}
		}

		/// <summary>
		/// Drains stamina instead of calling Damaged. Power is param[0] plus PoisonAttack or
		/// MentalAttack times param[4], and stamina never drops below param[1]. For example,
		/// stamina 30 with power 12.5 and param[1] 20 leaves 20, while the message and number still
		/// report CeilToInt(12.5)=13.
		/// </summary>
		private void RoundStamina(MapObject attackObj, List<MapObject> objs)
		{
			float pow		= param[0];		// 威力
			float under		= param[1];		// 下限
			float coe		= param[4];	// 影響係数

			CommonObjects.soundManager.PlaySE(SoundManager.SE.Bad);
			CommonObjects.particleManager.Play(attackObj.pos.ToWorldPosition(), ParticleManager.Type.Bad);

			switch(GetAffectType())
			{
			case AffectType.Physical: pow += (float)attackObj.PoisonAttack * coe; break;
			case AffectType.Mental: pow += (float)attackObj.MentalAttack * coe; break;
			}

			for(int i = 0, n = objs.Count; i < n; i++)
			{
				MapObject target = objs[i];
				target.Stamina = Mathf.Max(target.Stamina - pow, under);
				target.StopMove();
				CommonObjects.messageWindow.Push(target.Name + "のスタミナに" + Mathf.CeilToInt(pow) + "のダメージ", target);
				CommonObjects.particleManager.Play(target.pos.ToWorldPosition(), ParticleManager.Type.Hit);
				CommonObjects.effectDisplay.Damage(Mathf.CeilToInt(pow), target, EffectDisplay.DamageType.Normal);
			}
		}
	}
}
