/*
 * Grants a fall-damage reduction buff and keeps its strength in a small serializable struct, so
 * the value survives save and load. Each hook maps its arguments to a server and a receiving
 * character and calls Run. Run rolls the lottery, plays success feedback, recomputes the strength
 * from the server through Passive and pushes the buff with this instance as handler. Passive can
 * also be called directly, and the stored value is read through GetLevel.
 */
using UnityEngine;
using RogueLive.Save;

namespace RogueLive.Effects
{
	public class Landing : Base
	{
		public Landing(EffectInfo info) : base(info){}

        public override string BuffName()
        {
            return "落下ダメージ軽減";
        }

        /// <summary>
        /// Holds the only state that must persist with the buff. JsonUtility needs the Serializable
        /// attribute to write its field.
        /// </summary>
        [System.Serializable]
        private struct Data
        {
            public int value;
        }
        private Data data;
        
        /// <summary>
        /// Base data is written first; the json field is then overwritten with this struct.
        /// </summary>
        public override void Serialize(RogueLive.Save.Buffs.Effect save)
        {
            base.Serialize(save);
            save.json  = UnityEngine.JsonUtility.ToJson(data);
        }

        /// <summary>
        /// The same json string goes to the base and is parsed into the struct; fields absent from
        /// it take default values.
        /// </summary>
        public override void Deserialize(string name, string json)
        {
            base.Deserialize(name, json);
            data = UnityEngine.JsonUtility.FromJson<Data>(json);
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
			if( param[Flag.Motion] )
			{
				useObj.SetActivateMotionFlow( useObj.effectFlow, false );
			}

            return Run(useObj, useObj as CharacterObject);
		}
		public override bool UseOther(MapObject useObj)
		{
			if( param[Flag.Motion] )
			{
				useObj.SetActivateMotionFlow( useObj.effectFlow, false );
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
        public override bool Passive( MapObject obj )
        {
            // Strength is Param0, plus level times Param3, plus obj's PoisonAttack or MentalAttack
            // times Param4. For example, 2 + 3 × 1 + 4 × 0.5 = 7.
            float   power   = param[Param.Param0] + ( level * param[Param.Param3] );

            switch( GetAffectType(0) )
            {
                case AffectType.Physical: power += obj.PoisonAttack * param[Param.Param4]; break;
                case AffectType.Mental:   power += obj.MentalAttack * param[Param.Param4]; break;
            }

            // CeilToInt rounds up, so 6.2 is stored as 7. The result replaces any earlier value.
            data.value = Mathf.CeilToInt(power);
            return true;
        }

        /// <summary>
        /// Returns the last value stored by Passive or Deserialize, which is 0 before either runs.
        /// </summary>
        public int GetLevel()
        {
            return data.value;
        }

        private bool Run( MapObject serveObj, CharacterObject receiveObj )
        {
            if( receiveObj == null || serveObj == null )
            {
                return false;
            }

            float   rate    = param[Param.Param0];
            int     step    = (int)param[Param.Param1];
            float   lottery = param[Param.Param2];
            float   decrem  = param[Param.Param3];
            float   value   = param[Param.Param4];

            if(! Lottery( lottery ) )
            {
                return false;
            }

            // There is no resistance test, so a winning roll always applies the buff.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
            CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed );

            // The strength is computed from the server, while the buff goes on the receiver.
            Passive( serveObj );
            receiveObj.buffs.PushBuff( name, this, GetBuffStep(step) );
            return true;
        }
	}
}
