/*
 * Death is an instant or delayed kill effect. Run rolls the hit chance. With a nonzero param[1]
 * and a character receiver, it is pushed as a buff, and BuffProcess kills when the remaining steps
 * reach zero. With zero duration it kills at once. With a duration on a non-character, it records
 * the current step, and StepEndProcess kills once enough steps have passed. A step of -1 means no
 * timer is armed.
 */
using UnityEngine;
using UnityEngine.UI;
using Carving;

namespace RogueLive.Effects
{
	//即死
	public class Death : Base
	{
		int step = default;

		public Death (EffectInfo info) : base (info)
		{
			step = -1;
		}

		public override string BuffName ()
		{
			return "死亡";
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
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, true);
			}
			return Run (useObj);
		}

		public override bool UseOther (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, true);
			}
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

		bool Run (MapObject receiveObj)
		{
			if (receiveObj == null) {
				return false;
			}
			//効果時間が存在すれば状態異常として扱う。
			bool buff = param [1] != 0.0f;
			int time = (int)param [1];
			float hit = param [2];
			if (!Lottery (hit)) {
				return false;
			}
			// A fractional param[1] such as 0.5 counts as a buff but truncates to time 0. On a
			// non-character this falls to the immediate kill.
			if (buff && receiveObj.IsCharacter) {
				(receiveObj as CharacterObject).buffs.PushBuff (name, this, time);
			} else if (time == 0) {
				//即死
				receiveObj.Life = 0;
				receiveObj.Dead (null);
			} else {
				// Arms the StepEndProcess timer from the current global step.
				step = CommonObjects.Step;
			}
			return true;
		}

		public override bool StepEndProcess (MapObject obj)
		{
			if (step < 0) {
				return false;
			}

			int time = (int)param [1];
			// Example: armed at step 10 with time 3, the kill happens once Step reaches 12,
			// because 12 - 10 >= 3 - 1.
			if (CommonObjects.Step - step >= time - 1) {
				obj.Life = 0.0f;
				//即死
				obj.Dead (null);
				return true;
			}
			return false;
		}

		public override bool BuffProcess (MapObject obj, int remainStep)
		{
			if (remainStep == 0) {
				//即死
				obj.Life = 0.0f;
				obj.Dead (null);
				return true;
			}
			return false;
		}
	}
}
