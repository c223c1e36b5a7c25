/*
 * Teaches the player recipes listed in the effect's parameter slots. Each hook maps its arguments
 * to a server and a receiver and calls Run, which acts only when the receiver is the player. Run
 * walks every slot and adds each positive recipe id to the shared recipe bag, with a message
 * naming the item. It plays success feedback if at least one recipe was new, and miss feedback
 * otherwise.
 */
using UnityEngine;
using RogueLive.Save;

namespace RogueLive.Effects
{
	public class LearnRecipe : Base
	{
		public LearnRecipe(EffectInfo info) : base(info){}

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
            // Only the receiver is checked; the server plays no part in Run.
            if( receiveObj == null )
            {
                return false;
            }

            // Non-player receivers return false before any message or sound.
            if(! receiveObj.IsPlayer )
            {
                return false;
            }

            bool ret = false;

            // Every parameter slot up to Param.paramMax is read as a possible recipe id, so one
            // effect can teach several recipes.
            for( int i = 0; i < Param.paramMax; i ++ )
            {
                int recipeID = (int)param[i];
                // Zero or negative slots count as empty and are skipped.
                if(! ( recipeID > 0 ) )
                {
                    continue;
                }

                // The recipe row gives an item id, whose table entry supplies the name used in the
                // message.
                RecipeTable.Param   recipeParam   = CommonObjects.recipeTable[recipeID];
                MapObjectTable.Param item   = CommonObjects.mapObjectTable[recipeParam.itemID];

                // When Push returns false the recipe was already known. That slot adds a message
                // but does not count as success.
                if( CommonObjects.recipeBag.Push( recipeID ) )
                {
                    CommonObjects.messageWindow.Push( "レシピ：" + item.Name+ "を手に入れた" );
                    ret = true;
                }
                else
                {
                    CommonObjects.messageWindow.Push( "レシピ：" + item.Name + "は既に持っている" );
                }
            }

            // For example, slots holding 5 and 7, where 5 is already known, give one already-have
            // message, one obtained message and success feedback.
            if( ret )
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed );
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss );
            }

            return ret;
        }
	}
}
