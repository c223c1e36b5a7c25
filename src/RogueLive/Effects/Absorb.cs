/*
 * Implements an absorb special effect that moves Life, Stamina or Spirit from one character to
 * another object. Each trigger hook (attack, damage, throw, use, ride) only decides which object
 * gains and which character loses, then calls Run. Run rolls the rate, computes the amount from
 * the effect parameters and the gainer's attack stats, and hands it to Damage and Recovery. Damage
 * subtracts the amount from the loser and Recovery adds it to the gainer, both on the stat
 * selected by Param.AbsorbType, each showing a number and a message.
 */
using UnityEngine;
using AssetBundles;

namespace RogueLive.Effects {
	/// <summary>特殊効果【吸収】</summary>
	public class Absorb : Base {
		/// <summary>コンストラクタ</summary>
		/// <param name="info">効果情報</param>
		public Absorb(EffectInfo info) : base(info) {
		}
		/// <summary>自身が攻撃する場合</summary>
		/// <param name="attackObj">効果を保持している攻撃側オブジェクト</param>
		/// <param name="damageObj">ターゲットになるオブジェクト</param>
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage) {
			return Run(attackObj, attackObj as CharacterObject, damage);
		}
		/// <summary>
		/// The attacker drains the object it hit.
		/// </summary>
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage) {
			return Run(attackObj, damageObj as CharacterObject, damage);
		}
		/// <summary>自身がダメージを受ける場合</summary>
		/// <param name="damageObj">効果を保持している防御側オブジェクト</param>
		/// <param name="attackObj">攻撃側オブジェクト</param>
		/// <param name="damage">受けるダメージ</param>
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage) {
			return Run(attackObj, damageObj as CharacterObject, damage);
		}
		/// <summary>
		/// The reverse of AttackOther: the damaged object drains its attacker.
		/// </summary>
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage) {
			return Run(damageObj, attackObj as CharacterObject, damage);
		}
		/// <summary>自身が投擲物を利用する場合</summary>
		/// <param name="thrownObj">投擲物になるオブジェクト</param>
		/// <param name="throwObj">投てき物を投げたオブジェクト</param>
		public override bool Thrown(MapObject throwObj, MapObject thrownObj) {
			// The thrower drains the thrown object, but only when that object is a character.
			return Run(throwObj, thrownObj as CharacterObject, 0.0f);
		}
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage){
			return Run(throwObj, damageObj as CharacterObject, damage);
		}
		/// <summary>対象が利用可能な場合</summary>
		/// <param name="useObj">使用するオブジェクト</param>
		public override bool UseSelf(MapObject useObj) {
			// When the Motion flag is set, the holder's effect flow is activated as a motion flow
			// before absorbing.
			if(param[Flag.Motion]){
				useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			}
			return Run(useObj, useObj as CharacterObject, 0.0f);
		}
		public override bool UseOther(MapObject useObj){
			if(param[Flag.Motion]){
				useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			}
			// The drained character is whatever GetTargetCharacter returns for the user with
			// argument 1.
			return Run(useObj, GetTargetCharacter(useObj, 1), 0.0f);
		}
		/// <summary>自身が騎乗する場合</summary>
		/// <param name="riddenObj">騎乗されるオブジェクト</param>
		/// <param name="rideObj">騎乗するオブジェクト</param>
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj) {
			return Run(rideObj, riddenObj as CharacterObject, 0.0f);
		}
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj) {
			return Run(riddenObj, rideObj as CharacterObject, 0.0f);
		}
		/// <summary>特殊効果を発動させるメソッド</summary>
		/// <param name="serveObj">吸収するオブジェクト</param>
		/// <param name="receiveObj">効果を受けるオブジェクト</param>
		/// <param name="damage">ダメージ</param>
		/// <returns name="bool">特殊効果がかかった場合true</returns>
		bool Run(MapObject serveObj, CharacterObject receiveObj, float damage) {
			// The receiver must be a CharacterObject. The hooks cast with "as", so a non-character
			// arrives as null and the hook returns false.
			if(receiveObj == null || serveObj == null) {
				return false;
			}
			var minDamage = param[Param.DamageMin];
			var rate = param[Param.Rate];
			var attack = param[Param.Attack];
			// Nothing happens when the rate lottery fails or the receiver has the NoDamage flag
			// set.
			if(!Lottery(rate) || receiveObj.info.state[MapObjectState.Flag.NoDamage]){
				return false;
			}
			// The amount comes only from parameters and stats; the damage argument does not enter
			// it. Example: DamageMin 5, Attack 0.5 and PoisonAttack 20 under the Physical type
			// give 5 + 20 × 0.5 = 15. Any other affect type leaves DamageMin alone.
			switch(GetAffectType(0.0f)) {
				case AffectType.Physical:
					minDamage += serveObj.PoisonAttack * attack;
					break;
				case AffectType.Mental:
					minDamage += serveObj.MentalAttack * attack;
					break;
				default:
					break;
			}
			// Damage returns early for a non-positive amount. Recovery has no such check, so it
			// still runs and shows its number and message.
			Damage(receiveObj, minDamage);
			Recovery(serveObj, minDamage);
			receiveObj.StopMove();
			// StopMove and Dead are called on the receiver after every successful absorb, whatever
			// value remains, with the gainer passed to Dead.
			receiveObj.Dead(serveObj);
			return true;
		}
		void Damage(CharacterObject obj, float damage) {
			if(damage <= 0.0f){
				return;
			}
			// Only Life, Stamina and Spirit are changed. Any other AbsorbType value changes no
			// stat, yet the damage number is still shown.
			switch((Status.ExtendParameters)param[Param.AbsorbType]){
				case Status.ExtendParameters.Life:
					obj.Life -= damage;
					break;
				case Status.ExtendParameters.Stamina:
					obj.Stamina -= damage;
					break;
				case Status.ExtendParameters.Spirit:
					obj.Spirit -= damage;
					break;
			}
			// The shown number is rounded up, so 2.1 is displayed as 3.
			var damageNum = Mathf.CeilToInt(damage);
			CommonObjects.effectDisplay.Damage(damageNum, obj, 19);
		}
		void Recovery(MapObject obj, float damage) {
			switch((Status.ExtendParameters)param[Param.AbsorbType]){
				case Status.ExtendParameters.Life:
					obj.Life += damage;
					CommonObjects.messageWindow.Push(obj.Name + "は" + Mathf.CeilToInt(damage) + "のライフを吸い取った", obj);
					break;
				case Status.ExtendParameters.Stamina:
					obj.Stamina += damage;
					CommonObjects.messageWindow.Push(obj.Name + "は" + Mathf.CeilToInt(damage) + "のスタミナを吸い取った", obj);
					break;
				case Status.ExtendParameters.Spirit:
					obj.Spirit += damage;
					CommonObjects.messageWindow.Push(obj.Name + "は" + Mathf.CeilToInt(damage) + "のスピリットを吸い取った", obj);
					break;
			}
			// Rounded up the same way as in Damage, so the recovery number matches the damage
			// number for the same amount.
			int damageNum = Mathf.CeilToInt(damage);
			CommonObjects.effectDisplay.Recovery(damageNum, obj, 3);
		}
	}
}
