/*
 * Teaches the player one skill at a set level taken from the effect's parameters. Each hook maps
 * its arguments to a server and a receiver and calls Run, which acts only for the player. Run
 * builds a SkillState from slot 0 (skill id) and slot 1 (level), pushes it into the shared skill
 * bag, and reports either success or that the skill is already learned. Whatever the bag answers,
 * the skill is then passed to the skill-up table's LearnSkillorRecipe.
 */
using UnityEngine;
using RogueLive.Save;

namespace RogueLive.Effects
{
	public class LearnSkill : Base
	{
		public LearnSkill(EffectInfo info) : base(info){}

		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run( attackObj, attackObj );
		}
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( attackObj, damageObj );
		}
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( attackObj, damageObj );
		}
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( damageObj, attackObj );
		}
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
            return Run( throwObj, thrownObj );
		}
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run( thrownObj, damageObj );
		}
		public override bool UseSelf(MapObject useObj)
		{
			if( param[Flag.Motion] )
			{
				useObj.SetActivateMotionFlow( useObj.effectFlow, false );
			}

            return Run( useObj, useObj );
		}
		public override bool UseOther(MapObject useObj)
		{
			if( param[Flag.Motion] )
			{
				useObj.SetActivateMotionFlow( useObj.effectFlow, false );
			}

            return Run( useObj, GetTargetCharacter(useObj) );
		}
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
            return Run( rideObj, riddenObj );
		}
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
            return Run( riddenObj, rideObj );
		}

        //============================================================
        // 内部処理
        //============================================================
        private bool Run( MapObject serveObj, MapObject receiveObj )
        {
            // Only the receiver is checked; the server plays no part.
            if( receiveObj == null )
            {
                return false;
            }

            // Non-player receivers return false before any table lookup or feedback.
            if(! receiveObj.IsPlayer )
            {
                return false;
            }

            int         skillID     = (int)param[0];
            // This local level shadows the effect's own level field, so the learned level comes
            // from slot 1, not from the effect.
            int         level       = (int)param[1];
            SkillState  skillState  = new SkillState { id = skillID, level = level };
            SkillTable.Param skillParam = CommonObjects.skillTable[skillID];
            bool        ret         = false;

            // When Push returns false the skill is reported as already learned. The message shows
            // both the skill name and the level.
            if( CommonObjects.skillBag.Push( skillState, skillParam ) )
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed );

                CommonObjects.messageWindow.Push( "スキル:" + skillParam.name + "+" + level + "を習得した" );
                ret = true;
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss );

                CommonObjects.messageWindow.Push( "スキル:" + skillParam.name + "+" + level  + "は習得済み");
            }

            // Runs for both outcomes, after the message, with the same SkillState.
            CommonObjects.skillUpTable.LearnSkillorRecipe( skillState, false, true );

            return ret;
        }
	}
}
