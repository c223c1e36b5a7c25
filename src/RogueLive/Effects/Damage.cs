/*
 * Damage lowers one chosen stat of a receiver once. The amount is the base value plus the server's
 * poison or mental attack, scaled by a rate. Each hook picks a server/receiver pair for Run. Life
 * damage goes through the battle formula, or through direct subtraction when display is off. Other
 * stats are lowered directly and, when display is on, get a sound, particle, number, message and a
 * short shake. JobUpdateDamaged runs the shake on the receiver's effect flow and reads the obj and
 * lerp fields set by Run, so one instance shakes one object at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using Carving;

namespace RogueLive.Effects
{
	//ダメージを与える
	public class Damage : Base
	{
		//ダメージ表現で揺らすオブジェクト
		MapObject obj = default;

		/// <summary>
		/// Shake progress runs from 0 to 1.
		/// </summary>
		float lerp = default;

		public Damage (EffectInfo info) : base (info)
		{
		}

		public override bool AttackSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj, attackObj);
		}

		public override bool AttackOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj, damageObj);
		}

		public override bool DamageSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj, damageObj);
		}

		public override bool DamageOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (damageObj, attackObj);
		}

		public override bool Thrown (MapObject throwObj, MapObject thrownObj)
		{
			return Run (throwObj, thrownObj);
		}

		public override bool ThrownHit (MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run (thrownObj, damageObj);
		}

		public override bool UseSelf (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, false);
			}
			return Run (useObj, useObj);
		}

		public override bool UseOther (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, false);
			}
			return Run (useObj, GetTargetObject (useObj, 1));
		}

		public override bool RiddenSelf (MapObject rideObj, MapObject riddenObj)
		{
			return Run (riddenObj, riddenObj);
		}

		public override bool RiddenOther (MapObject rideObj, MapObject riddenObj)
		{
			return Run (riddenObj, rideObj);
		}

		bool Run (MapObject serveObj, MapObject receiveObj)
		{
			if (receiveObj == null || serveObj == null) {
				return false;
			}

			float damage = param [0];
			// param[1] holds the target stat as a float, which is cast to the enum.
			var paramType = (Status.ExtendParameters)(int)param [1];
			float hit = param [2];
			// Any nonzero param[3] turns on the sound, particle and message path.
			bool particle = param [3] != 0.0f;
			float rate = param [4];

			// A failed lottery returns false, and so does a receiver with the NoDamage state.
			if (!Lottery (hit) || receiveObj.info.state [MapObjectState.Flag.NoDamage]) {
				return false;
			}

			switch (GetAffectType (0.0f)) {
			case AffectType.Physical:
				// Example: a base of 5, PoisonAttack 8 and rate 0.5 give 5 + 8 * 0.5 = 9.
				damage += serveObj.PoisonAttack * rate;
				break;
			case AffectType.Mental:
				damage += serveObj.MentalAttack * rate;
				break;
			}

			switch (paramType) {
			case Status.ExtendParameters.Life:
				if (particle) {
					Utility.PlayAttackSE (serveObj, MapObjectTable.Flag.None);
					// WeaponAttack turns the amount into the final damage. Damaged is passed null
					// as the attacker.
					receiveObj.Damaged (null, Battle.WeaponAttack (serveObj, receiveObj, damage, 0.0f), ParticleManager.Type.Hit);
				} else {
					// Without display, the raw amount is subtracted and Dead is called with no
					// attacker.
					receiveObj.Life -= damage;
					receiveObj.Dead (null);
				}
				return true;
			case Status.ExtendParameters.Stamina:
				receiveObj.Stamina -= damage;
				break;
			case Status.ExtendParameters.Spirit:
				receiveObj.Spirit -= damage;
				break;
			case Status.ExtendParameters.Resistance:
				receiveObj.Resistance -= damage;
				break;
			case Status.ExtendParameters.MentalDefence:
				receiveObj.MentalDefence -= damage;
				break;
			// An unsupported stat changes nothing and returns false.
			default:
				return false;
			}
			
			if (particle) {
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Bad);
				CommonObjects.particleManager.Play (receiveObj.pos.ToWorldPosition (), ParticleManager.Type.Bad);
				CommonObjects.effectDisplay.Damage (Mathf.CeilToInt (damage), receiveObj, EffectDisplay.DamageType.Normal);
				// The message shows the raw float while the number display rounds up. For example,
				// 2.5 shows as 3 on screen but "2.5" in the message.
				CommonObjects.messageWindow.Push (receiveObj.Name + "は" + Status.GetParamName (paramType) + "に" + damage + "のダメージ");
				this.obj = receiveObj;
				this.lerp = 0.0f;
				// Clearing the receiver's effect flow drops any jobs still pending there.
				obj.effectFlow.Clear ();
				obj.effectFlow.PushBack (JobUpdateDamaged);
			}
			return true;
		}

		//ダメージを与えた際のオブジェクトの震える動作
		bool JobUpdateDamaged ()
		{
			// Progress rises by 4 per second, so the shake lasts about a quarter second. Each
			// frame jitters x and z by up to ±0.1, and at the end the object snaps back to its
			// tile position.
			lerp = Mathf.MoveTowards (lerp, 1.0f, 4.0f * Time.deltaTime);
			Vector3 pos = obj.pos.ToWorldPosition ();
			pos.x += Random.Range (-0.1f, 0.1f);
			pos.z += Random.Range (-0.1f, 0.1f);
			obj.gameObject.transform.position = pos;
			if (lerp >= 1.0f) {
				obj.gameObject.transform.position = obj.pos.ToWorldPosition ();
				return false;
			}
			return true;
		}
	}
}
