/*
 * Applies a timed restriction buff (attack, item, skill, move, lift or sleep) to a character when
 * any effect hook fires. Each hook picks a serving object and a receiving character and passes
 * them to Run. Run rolls the lottery, adds the server's attack bonus to the strength, and tests
 * the receiver's resistance or mental defence. On success the buff is pushed onto the receiver
 * with this instance as its handler, its movement stops and a per-type message is shown; otherwise
 * miss feedback plays. While the buff is held, StepEndProcess adds spirit each step for the sleep
 * type.
 */
using UnityEngine;
using RogueLive.Save;

namespace RogueLive.Effects
{
	public class JamAction : Base
	{
        /// <summary>
        /// Restriction kinds. The value given at construction fixes the buff label, which check Run
        /// uses and which message it shows.
        /// </summary>
        public enum Type { Attack, Item, Skill, Move, Lift, Sleep }
        private readonly Type type;

		public JamAction(EffectInfo info, Type type) : base(info)
        {
            this.type = type;
        }

        /// <summary>
        /// Returns the label shown for the buff, or null for any value outside the six cases.
        /// </summary>
        public override string BuffName()
        {
            switch( type )
            {
                case Type.Attack: return "攻撃不可";
                case Type.Item:   return "アイテム使用不可";
                case Type.Skill:  return "スキル使用不可";
                case Type.Move:   return "移動不可";
                case Type.Lift:   return "持ち上げ不可";
                case Type.Sleep:  return "睡眠";
            }

            return null;
        }

		/// <summary>
		/// The hooks differ only in which object serves and which receives. A receiver that is not
		/// a CharacterObject becomes null, and Run then returns false.
		/// </summary>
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
            // Roles are reversed here: the damaged object serves and the attacker receives.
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
			// When the motion flag is set, the activation motion is queued on the user's effect
			// flow before the effect resolves.
			if( param[Flag.Motion] )
			{
				useObj.SetActivateMotionFlow( useObj.effectFlow, true );
			}

            return Run(useObj, useObj as CharacterObject);
		}
		public override bool UseOther(MapObject useObj)
		{
			if( param[Flag.Motion] )
			{
				useObj.SetActivateMotionFlow( useObj.effectFlow, true );
			}

            // GetTargetCharacter picks the receiver from the user; a null result makes Run fail.
            return Run(useObj, GetTargetCharacter(useObj));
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
        /// Called at step end while the buff is active. Only the sleep type changes anything,
        /// adding ParamTable.SleepSpiritDelta to Spirit, and every type returns true.
        /// </summary>
        public override bool StepEndProcess(MapObject obj)
        {
            if( type == Type.Sleep )
            {
                obj.Spirit += ParamTable.SleepSpiritDelta;
            }

            return true;
        }
        //============================================================
        // 内部処理
        //============================================================
        private bool Run(MapObject serveObj, CharacterObject receiveObj )
        {
            // Both objects are required: the server supplies the attack bonus and the receiver
            // gets the buff.
            if( receiveObj == null || serveObj == null )
            {
                return false;
            }

            // Param1 is the buff length in steps, Param2 the lottery chance and Param3 the base
            // strength.
            int     step    = (int)param[Param.Param1];
            float   lottery = param[Param.Param2];
            float   value   = param[Param.Param3];

            // A lost roll returns false quietly, with no miss sound or particle.
            if(! Lottery( lottery ) )
            {
                return false;
            }

            // Strength grows by the server's PoisonAttack for physical affect or MentalAttack for
            // mental affect. For example, base 10 with MentalAttack 5 gives 15 under mental
            // affect.
            switch( GetAffectType(value) )
            {
                case AffectType.Physical: value += serveObj.PoisonAttack; break;
                case AffectType.Mental:   value += serveObj.MentalAttack; break;
            }

            bool ok = false;
            // Item, skill and sleep restrictions are tested against mental defence; attack, move
            // and lift are tested against general resistance.
            switch( type )
            {
                case Type.Item:
                case Type.Skill:
                case Type.Sleep:
                    ok = ZeroMentalDefence( receiveObj, value );
                    break;

                default:
                    ok = ZeroResistance( receiveObj, value );
                    break;
            }

            if( ok )
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Jam);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Bad );

                // The buff is keyed by this effect's name, and GetBuffStep turns Param1 into its
                // duration.
                receiveObj.buffs.PushBuff( name, this, GetBuffStep(step) );
                // Any movement in progress is halted when the restriction lands.
                receiveObj.StopMove();

                switch( this.type )
                {
                    case Type.Attack: CommonObjects.messageWindow.Push( receiveObj.Name + "は攻撃できなくなった", receiveObj ); break;
                    case Type.Item:   CommonObjects.messageWindow.Push( receiveObj.Name + "はアイテムを使えなくなった", receiveObj ); break;
                    case Type.Skill:  CommonObjects.messageWindow.Push( receiveObj.Name + "はスキルを使えなくなった", receiveObj ); break;
                    case Type.Move:   CommonObjects.messageWindow.Push( receiveObj.Name + "は移動できなくなった", receiveObj ); break;
                    case Type.Lift:   CommonObjects.messageWindow.Push( receiveObj.Name + "はもちあげられなくなった", receiveObj ); break;
                    case Type.Sleep:  CommonObjects.messageWindow.Push( receiveObj.Name + "は眠った", receiveObj ); break;
                }
                return true;
            }

            CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
            CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss );

            return false;
        }
	}
}
