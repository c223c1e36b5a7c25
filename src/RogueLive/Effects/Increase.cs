/*
 * Gives a character a timed buff that amplifies one damage or recovery kind, chosen by the
 * effect's table type. Every hook maps its arguments to a serving object and a receiving character
 * and calls Run. Run rolls the lottery, adds the server's attack bonus to the strength and tests
 * it against the receiver's resistance. On success the buff is pushed with this instance as
 * handler, the receiver stops moving and a message built from BuffName is shown; a failed
 * resistance test plays miss feedback. The multiplier is not applied here; it is exposed through
 * IncreaseRate.
 */
using UnityEngine;
using RogueLive.Save;

namespace RogueLive.Effects
{
	public class Increase : Base
	{
		public Increase(EffectInfo info) : base(info){}

        /// <summary>
        /// The label follows param.type rather than a constructor argument, so one class serves all
        /// seven amplification kinds. Any other type yields null.
        /// </summary>
        public override string BuffName()
        {
            switch( param.type )
            {
                case Type.IncreaseSlash:    return "切り増幅";
                case Type.IncreaseSting:    return "刺し増幅";
                case Type.IncreaseStrike:   return "叩き増幅";
                case Type.IncreaseHeat:     return "高温増幅";
                case Type.IncreaseCold:     return "低温増幅";
                case Type.IncreasePoison:   return "毒増幅";
                case Type.IncreaseRecovery: return "回復増幅";
            }
            
            return null;
        }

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
			// With the motion flag set, the activation motion is queued before the effect
			// resolves.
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

        //============================================================
        // 内部処理
        //============================================================
        private bool Run(MapObject serveObj, CharacterObject receiveObj )
        {
            if( receiveObj == null || serveObj == null )
            {
                return false;
            }

            // Param0 is the rate returned by IncreaseRate, Param1 the buff length in steps, Param2
            // the lottery chance and Param3 the base strength.
            float   rate    = param[Param.Param0];
            int     step    = (int)param[Param.Param1];
            float   lottery = param[Param.Param2];
            float   value   = param[Param.Param3];

            // A lost roll ends quietly, without a miss sound or particle.
            if(! Lottery( lottery ) )
            {
                return false;
            }

            // For example, base 8 with PoisonAttack 4 under physical affect becomes 12 before the
            // resistance test.
            switch( GetAffectType(value) )
            {
                case AffectType.Physical: value += serveObj.PoisonAttack; break;
                case AffectType.Mental:   value += serveObj.MentalAttack; break;
            }

            // Unlike JamAction, every amplification kind uses the general resistance test.
            if( ZeroResistance( receiveObj, value ) )
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Bad);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Bad );
                receiveObj.buffs.PushBuff( name, this, GetBuffStep(step) );
                receiveObj.StopMove();
                // The message joins the receiver's name with the BuffName label.
                CommonObjects.messageWindow.Push( receiveObj.Name + "に" + BuffName() + "効果", receiveObj );
                return true;
            }

            CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
            CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss );
            
            return false;
        }

        /// <summary>
        /// Returns Param0 unchanged. The value comes from the effect table, not from the roll or
        /// the strength.
        /// </summary>
        public float IncreaseRate()
        {
            return param[Param.Param0];
        }
	}
}
