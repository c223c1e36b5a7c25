/*
 * DegenerateStatus is a damage-over-time status: poison, burning, sickness or weakness. Run rolls
 * the hit chance, builds a resistance value, and stores the per-step amount in data. If
 * ZeroResistance passes, it pushes itself as a buff on the character and announces it; otherwise
 * it plays a miss. Each step, StepEndProcess (also reached through BuffProcess) applies data.value
 * to the stats chosen by type. data is written to JSON with the buff, so the per-step amount
 * survives save and load.
 */
using UnityEngine;
using Carving;

namespace RogueLive.Effects
{
	using Buff = Save.Buffs.Effect;

	//病気起こす
	public class DegenerateStatus : Base
	{
		readonly Type type = default;

		[System.Serializable]
		struct Data
		{
			public float value;
		}

		/// <summary>
		/// Holds the per-step amount, which is fixed when the status is applied.
		/// </summary>
		Data data = default;

		public DegenerateStatus (EffectInfo info, Type type) : base (info)
		{
			this.type = type;
		}

		public override string BuffName ()
		{
			switch (type) {
			case Type.Poison:
				return "毒";
			case Type.Fire:
				return "延焼";
			case Type.Sick:
				return "病気";
			case Type.Weakness:
				return "衰弱";
			}
			// Unknown types return null.
			return null;
		}

		public override void Serialize (Buff save)
		{
			base.Serialize (save);
			// Base serialization runs first, then its json field is overwritten with this effect's
			// data.
			save.json = JsonUtility.ToJson (data);
		}

		public override void Deserialize (string name, string json)
		{
			base.Deserialize (name, json);
			this.data = JsonUtility.FromJson <Data> (json);
		}

		public override bool AttackSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj, attackObj as CharacterObject);
		}

		public override bool AttackOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj, damageObj as CharacterObject);
		}

		public override bool DamageSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj, damageObj as CharacterObject);
		}

		public override bool DamageOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (damageObj, attackObj as CharacterObject);
		}

		public override bool Thrown (MapObject throwObj, MapObject thrownObj)
		{
			return Run (throwObj, thrownObj as CharacterObject);
		}

		public override bool ThrownHit (MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run (thrownObj, damageObj as CharacterObject);
		}

		public override bool UseSelf (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, true);
			}
			return Run (useObj, useObj as CharacterObject);
		}

		public override bool UseOther (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, true);
			}
			return Run (useObj, GetTargetCharacter (useObj, 1));
		}

		public override bool RiddenSelf (MapObject rideObj, MapObject riddenObj)
		{
			return Run (rideObj, riddenObj as CharacterObject);
		}

		public override bool RiddenOther (MapObject rideObj, MapObject riddenObj)
		{
			return Run (riddenObj, rideObj as CharacterObject);
		}

		public override bool StepEndProcess (MapObject obj)
		{
			float damage = data.value;
			switch (type) {
			case Type.Poison:
				// Example: 4 per step at a collection rate of 1.5 removes 6 Life.
				damage *= obj.GetDamageCollectionRate (Effects.Type.ReducePoison, Effects.Type.IncreasePoison);
				obj.Life -= damage;
				break;
			case Type.Fire:
				damage *= obj.GetDamageCollectionRate (Effects.Type.ReduceHeat, Effects.Type.IncreaseHeat);
				obj.Life -= damage;
				break;
			// Sickness scales with the poison rates and drains both Stamina and Spirit.
			case Type.Sick:
				damage *= obj.GetDamageCollectionRate (Effects.Type.ReducePoison, Effects.Type.IncreasePoison);
				obj.Stamina -= damage;
				obj.Spirit -= damage;
				break;
			// Weakness is not scaled by any collection rate.
			case Type.Weakness:
				obj.Resistance -= damage;
				obj.MentalDefence -= damage;
				break;
			}
			// Dead runs after every tick. The displayed number is rounded up, and 21 is passed as
			// its display argument.
			obj.Dead (null);
			CommonObjects.effectDisplay.Damage (Mathf.CeilToInt (damage), obj, 21);
			return true;
		}

		public override bool BuffProcess (MapObject obj, int remainStep)
		{
			return StepEndProcess (obj);
		}

		bool Run (MapObject serveObj, CharacterObject receiveObj)
		{
			if (receiveObj == null || serveObj == null) {
				return false;
			}

			float damage = param [0];
			int lifeTime = (int)param [1];
			float hit = param [2];
			// param[3] is the starting resistance-check value, and the server's poison or mental
			// attack is added to it.
			float resist = param [3];
			float rate = param [4];

			if (!Lottery (hit) || receiveObj.info.state [MapObjectState.Flag.NoDamage]) {
				return false;
			}
			// The affect type is evaluated with the resist value here, but with 0 for the damage
			// scaling below.
			switch (GetAffectType (resist)) {
			case AffectType.Physical:
				resist += serveObj.PoisonAttack;
				break;
			case AffectType.Mental:
				resist += serveObj.MentalAttack;
				break;
			}

			// data.value is written before the resistance check, so it changes even when the
			// status is resisted. Example: a base of 3 plus PoisonAttack 10 at rate 0.2 gives 5
			// per step.
			data.value = damage;
			switch (GetAffectType (0.0f)) {
			case AffectType.Physical:
				data.value += serveObj.PoisonAttack * rate;
				break;
			case AffectType.Mental:
				data.value += serveObj.MentalAttack * rate;
				break;
			}
			

			if (ZeroResistance (receiveObj, resist)) {
				receiveObj.buffs.PushBuff (name, this, GetBuffStep (lifeTime, 0.0f));
				// The receiver's movement is stopped once the status takes hold.
				receiveObj.StopMove ();
				switch (type) {
				case Type.Poison:
					CommonObjects.soundManager.PlaySE (SoundManager.SE.Poison);
					CommonObjects.particleManager.Play (receiveObj.pos.ToWorldPosition (), ParticleManager.Type.Poison);
					CommonObjects.messageWindow.Push (receiveObj.Name + "は毒にかかった", receiveObj);
					break;
				case Type.Fire:
					CommonObjects.soundManager.PlaySE (SoundManager.SE.Fire);
					CommonObjects.particleManager.Play (receiveObj.pos.ToWorldPosition (), ParticleManager.Type.Fire);
					CommonObjects.messageWindow.Push (receiveObj.Name + "に火がついた", receiveObj);
					break;
				case Type.Sick:
					CommonObjects.soundManager.PlaySE (SoundManager.SE.Poison);
					CommonObjects.particleManager.Play (receiveObj.pos.ToWorldPosition (), ParticleManager.Type.Poison);
					CommonObjects.messageWindow.Push (receiveObj.Name + "は病気にかかった", receiveObj);
					break;
				case Type.Weakness:
					CommonObjects.soundManager.PlaySE (SoundManager.SE.Poison);
					CommonObjects.particleManager.Play (receiveObj.pos.ToWorldPosition (), ParticleManager.Type.Poison);
					CommonObjects.messageWindow.Push (receiveObj.Name + "は衰弱している", receiveObj);
					break;
				}
				return true;
			}
			switch (type) {
			case Type.Poison:
			case Type.Sick:
			case Type.Weakness:
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Poison);
				break;
			case Type.Fire:
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Fire);
				break;
			}
			CommonObjects.particleManager.Play (receiveObj.pos.ToWorldPosition (), ParticleManager.Type.Miss);
			// A resisted status plays the element sound and a miss particle, then returns false.
			return false;
		}

		public enum Type
		{
			Poison,
			Fire,
			Sick,
			Weakness
		}
	}
}
