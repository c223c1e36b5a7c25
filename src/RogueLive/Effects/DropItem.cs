/*
 * DropItem is a status attached to characters. Run rolls the hit chance and pushes this effect as
 * a buff lasting GetBuffStep(param[1]). A receiver that is not a CharacterObject becomes null
 * through the cast, and Run returns false. BuffName prefers the explicit name, then the item's
 * map-object name, then the skill name.
 */
using Carving;

namespace RogueLive.Effects
{
	//効果から付与される特性
	public class DropItem : Base
	{
		public DropItem (EffectInfo info) : base (info)
		{
		}

		public override bool AttackSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj as CharacterObject);
		}

		public override bool AttackOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (damageObj as CharacterObject);
		}

		public override bool DamageSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (damageObj as CharacterObject);
		}

		public override bool DamageOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj as CharacterObject);
		}

		public override bool Thrown (MapObject throwObj, MapObject thrownObj)
		{
			return Run (thrownObj as CharacterObject);
		}

		public override bool ThrownHit (MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run (damageObj as CharacterObject);
		}

		public override bool UseSelf (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, true);
			}
			return Run (useObj as CharacterObject);
		}

		public override bool UseOther (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, true);
			}
			return Run (GetTargetCharacter (useObj, 1));
		}

		public override bool RiddenSelf (MapObject rideObj, MapObject riddenObj)
		{
			return Run (riddenObj as CharacterObject);
		}

		public override bool RiddenOther (MapObject rideObj, MapObject riddenObj)
		{
			return Run (rideObj as CharacterObject);
		}

		bool Run (CharacterObject receiveObj)
		{
			if (receiveObj == null) {
				return false;
			}

			int itemSetID = (int)param [0];
			int time = (int)param [1];
			// The hit chance is read from param[2].
			float hit = param [2];
			if (!Lottery (hit)) {
				return false;
			}
			receiveObj.buffs.PushBuff (name, this, GetBuffStep (time, 0.0f));
			return true;
		}

		public override string BuffName ()
		{
			if (name != null) {
				return name;
			}
			// The item's display name is looked up in mapObjectTable by the item's id.
			if (itemParam != null) {
				return CommonObjects.mapObjectTable [itemParam.id].Name;
			}
			if (skillParam != null) {
				return skillParam.name;
			}
			return null;
		}

		public int GetLevel ()
		{
			// A positive level wins. Otherwise param[0] is truncated, so level 0 with param[0] =
			// 7.9 returns 7.
			return level > 0 ? level : (int)param [0];
		}
	}
}
