/*
 * Breath is a directional breath attack that hits objects in front of a source object. Every
 * trigger hook picks one of its arguments as that source and passes it to Run. Run finds the
 * targets and deals element damage for Fire and Ice. It then gives each character target a
 * follow-up status built by PushBuff. The element held in type decides the attack and defence
 * stats, the resistance effect types, the particles, the sound and which status is applied.
 * PushBuff reads the same five params as Run but gives slots 1 and 2 other meanings.
 */
using UnityEngine;

namespace RogueLive.Effects
{
	//吐く
	public class Breath : Base
	{
		/// <summary>
		/// The element is fixed at construction and is read by every switch in this class.
		/// </summary>
		readonly Type type = default;

		public Breath (EffectInfo info, Type type) : base (info)
		{
			this.type = type;
		}

		public override bool AttackSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj);
		}

		public override bool AttackOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (damageObj);
		}

		public override bool DamageSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (damageObj);
		}

		public override bool DamageOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj);
		}

		public override bool Thrown (MapObject throwObj, MapObject thrownObj)
		{
			return Run (thrownObj);
		}

		public override bool ThrownHit (MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run (damageObj);
		}

		public override bool UseSelf (MapObject useObj)
		{
			// With the Motion flag set, the user's motion flow starts on its effect flow before
			// the breath runs.
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, false);
			}
			return Run (useObj);
		}

		public override bool UseOther (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, false);
			}
			// The object returned by GetTargetObject becomes the breath's source, so the breath
			// starts from there and not from the user.
			return Run (GetTargetObject (useObj, 1));
		}

		public override bool RiddenSelf (MapObject rideObj, MapObject riddenObj)
		{
			return Run (riddenObj);
		}

		public override bool RiddenOther (MapObject rideObj, MapObject riddenObj)
		{
			return Run (rideObj);
		}

		public override bool StepEndProcess (MapObject obj)
		{
			return Run (obj);
		}

		/// <summary>
		/// A null source returns false and does nothing. Otherwise the result is always true, even
		/// when no object is in range.
		/// </summary>
		bool Run (MapObject serveObj)
		{
			if (serveObj == null) {
				return false;
			}

			float damage = param [0];
			int range = (int)param [1];
			int width = (int)param [2];
			float hit = param [3];
			float rate = param [4];

			// Example: with param[0] = 10, an AttackPower of 20 and rate = 0.5, the breath deals
			// 10 + 20 * 0.5 = 20 before defence.
			damage += AttackPower (serveObj) * rate;

			// The neighbor search calls this predicate on candidate positions. A position passes
			// only if the map has a ground route to it from the source. Particles play from inside
			// the predicate, and only on positions at the same y as the source.
			System.Predicate <MapPosition> attackCond = (pos) => {
				if (GameManager.Map.PassRoute (serveObj.pos, pos, NodeTypes.GroundNotPassItem)) {
					if (serveObj.pos.y == pos.y) {
						Particle (pos);
					}
					return true;
				}
				return false;
			};

			Effects.Type reduceType = GetReduceType ();
			Effects.Type increaseType = GetIncreaseType ();
			// Candidates come from the source's forward box and facing direction, spread by width,
			// and are filtered by attackCond.
			var objs = GameManager.Map.GetNeighborMapObjects (serveObj.pos, serveObj.GetForwardBox (), serveObj.dir, width, 1, NodeTypes.CharacterNotPassItemPassItem, attackCond);
			for (int i = 0, max = objs.Count; i < max; i++) {
				MapObject receiveObj = objs [i];
				// Poison breath deals no direct damage here. Its targets only receive the status
				// from PushBuff.
				switch (type) {
				case Type.Fire:
				case Type.Ice:
					// Battle.Damage weighs the damage against the receiver's element defence and
					// its reduce/increase effect types for this element.
					float power = Battle.Damage (damage, DefensePower (receiveObj), receiveObj, reduceType, increaseType);
					receiveObj.Damaged (serveObj, power, ParticleManager.Type.None);
					break;
				default:
					break;
				}
				// Non-character objects can take Fire or Ice damage but never get a status.
				if (receiveObj.IsCharacter) {
					PushBuff (serveObj, receiveObj as CharacterObject);
				}
			}
			objs.Clear ();
			// The sound plays once per breath, after all targets, even when nothing was hit.
			PlaySE ();
			return true;
		}

		/// <summary>
		/// Returns None for any element without a matching resistance effect.
		/// </summary>
		Effects.Type GetReduceType ()
		{
			switch (type) {
			case Type.Fire:
				return Effects.Type.ReduceHeat;
			case Type.Ice:
				return Effects.Type.ReduceCold;
			case Type.Poison:
				return Effects.Type.ReducePoison;
			}
			return Effects.Type.None;
		}

		Effects.Type GetIncreaseType ()
		{
			switch (type) {
			case Type.Fire:
				return Effects.Type.IncreaseHeat;
			case Type.Ice:
				return Effects.Type.IncreaseCold;
			case Type.Poison:
				return Effects.Type.IncreasePoison;
			}
			return Effects.Type.None;
		}

		/// <summary>
		/// Physical breath uses the source's element attack stat for Fire and Ice, and 0 for
		/// Poison. Mental breath uses MentalAttack for every element. Any other affect type adds 0.
		/// </summary>
		float AttackPower (MapObject obj)
		{
			switch (GetAffectType (0.0f)) {
			case AffectType.Physical:
				{
					switch (type) {
					case Type.Fire:
						return obj.status [Status.ExtendParameters.HeatAttack];
					case Type.Ice:
						return obj.status [Status.ExtendParameters.ColdAttack];
					}
				}
				break;
			case AffectType.Mental:
				return obj.MentalAttack;
			}
			return 0.0f;
		}

		/// <summary>
		/// Poison has no defence stat here, so it returns 0.
		/// </summary>
		float DefensePower (MapObject obj)
		{
			switch (type) {
			case Type.Fire:
				return obj.status [Status.ExtendParameters.HeatDefence];
			case Type.Ice:
				return obj.status [Status.ExtendParameters.ColdDefence];
			}
			return 0.0f;
		}

		void Particle (MapPosition pos)
		{
			switch (type) {
			case Type.Fire:
				CommonObjects.particleManager.Play (pos.ToWorldPosition (), ParticleManager.Type.Fire);
				break;
			case Type.Ice:
				CommonObjects.particleManager.Play (pos.ToWorldPosition (), ParticleManager.Type.Ice);
				break;
			case Type.Poison:
				CommonObjects.particleManager.Play (pos.ToWorldPosition (), ParticleManager.Type.Poison);
				break;
			}
		}

		void PlaySE ()
		{
			switch (type) {
			case Type.Fire:
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Fire);
				break;
			case Type.Ice:
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Ice);
				break;
			case Type.Poison:
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Poison);
				break;
			}
		}

		/// <summary>
		/// The param slots are reread with other meanings: [1] is the status lifetime and [2] minus
		/// one is its level. For example, param[2] = 3 gives level 2.
		/// </summary>
		void PushBuff (MapObject at , CharacterObject def)
		{
			float damage = param [0];
			int lifeTime = (int)param [1];
			int level = (int)param [2] - 1;
			float hit = param [3];
			float rate = param [4];
			switch (type) {
			case Type.Fire:
				{
					// Burning uses the table's default damage and affect rate, not this breath's
					// damage.
					Param param = new Param (Effects.Type.Fire, Flag.InitBuff | Flag.RecoveryDebuff, ParamTable.DefaultDegenerateDamage, lifeTime, 1.0f, hit, ParamTable.DegenerateAffectRate);
					Effects.Base buff = Effects.Manager.Create (new EffectInfo {
						param = param,
						itemParam = itemParam,
						skillParam = skillParam,
						level = level
					});
					// The new effect is applied through its AttackOther hook, with at as the
					// attacker and def as the damaged object.
					buff.AttackOther (at, def, 0.0f);
				}
				break;
			case Type.Ice:
				{
					// Freeze lands only when Utility.RandomValue is at most the target's cold
					// damage collection rate. For example, a rate of 0.3 freezes on rolls up to
					// 0.3. Otherwise a "resisted freezing" message is pushed.
					if (Utility.RandomValue <= def.GetDamageCollectionRate (Effects.Type.ReduceCold, Effects.Type.IncreaseCold)) {
						Param param = new Param (Effects.Type.JamMove, Flag.InitBuff | Flag.DefenseDebuff, 0.0f, lifeTime, 1.0f, hit, 0.0f);
						Effects.Base buff = Effects.Manager.Create (new EffectInfo {
							name = "凍結",
							param = param,
							itemParam = itemParam,
							skillParam = skillParam,
							level = level
						});
						buff.AttackOther (at, def, 0.0f);
					} else {
						CommonObjects.messageWindow.Push (def.Name + "は凍結に耐えた", def);
					}
				}
				break;
			case Type.Poison:
				{
					// Poison passes this breath's own damage and rate into the poison effect.
					Param param = new Param (Effects.Type.Poison, Flag.InitBuff | Flag.RecoveryDebuff, damage, lifeTime, 1.0f, hit, rate);
					Effects.Base buff = Effects.Manager.Create (new EffectInfo {
						param = param,
						itemParam = itemParam,
						skillParam = skillParam,
						level = level
					});
					buff.AttackOther (at, def, 0.0f);
				}
				break;
			}
		}

		public enum Type : int
		{
			Fire,
			Ice,
			Poison
		}
	}
}
