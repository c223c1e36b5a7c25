/*
 * Makes a character perform several attacks in a row by queuing jobs on its effect flow. Run reads
 * the attack count into num, rolls the lottery, stores the character in targetObj, prepares or
 * clears the flow and queues attack, wait and re-attack jobs. JobReAttack decrements num and
 * requeues the three jobs while attacks remain, so the jobs share targetObj and num across frames.
 * StepEndProcess also calls Run, so the effect can fire at step end as well as from the hooks.
 */
using UnityEngine;
using RogueLive.Save;

namespace RogueLive.Effects
{
	public class MultiAttack : Base
	{
		public MultiAttack(EffectInfo info) : base(info){}

		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run( attackObj as CharacterObject, false );
		}
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( damageObj as CharacterObject, false );
		}
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( damageObj as CharacterObject, false );
		}
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( attackObj as CharacterObject, false );
		}
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
            return Run( thrownObj as CharacterObject, false );
		}
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run( damageObj as CharacterObject, false );
		}
		/// <summary>
		/// Only the two use hooks pass true, which lets the activation motion lead into the
		/// attacks.
		/// </summary>
		public override bool UseSelf(MapObject useObj)
		{
            return Run( useObj as CharacterObject, true );
		}
		public override bool UseOther(MapObject useObj)
		{
            return Run( GetTargetCharacter(useObj), true );
		}
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
            return Run( riddenObj as CharacterObject, false );
		}
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
            return Run( rideObj as CharacterObject, false );
		}

        public override bool StepEndProcess( MapObject obj )
        {
            return Run( obj as CharacterObject, false );
        }

        //============================================================
        // 内部処理
        //============================================================
        private CharacterObject   targetObj;
        /// <summary>
        /// Run sets targetObj and num, and the job methods read them on later frames. A second Run
        /// before the chain ends retargets the chain and resets the count.
        /// </summary>
        private int               num;

        private bool Run( CharacterObject serveObj, bool motion )
        {
            if( serveObj == null )
            {
                return false;
            }

            num = (int)param[Param.Param0];
            float lottery = param[Param.Param2];

            if(! Lottery( lottery ) )
            {
                return false;
            }

            targetObj = serveObj;

            // With motion requested and the motion flag set, the motion flow is prepared; in every
            // other case pending effect jobs are dropped.
            if( motion )
            {
                if( param[Flag.Motion] )
                {
                    serveObj.SetActivateMotionFlow( serveObj.effectFlow, true );
                }
                else
                {
                    serveObj.effectFlow.Clear();
                }
            }
            else
            {
                serveObj.effectFlow.Clear();
            }

            // Without the motion flag, a 0.3 second wait comes before the first attack.
            if(! param[Flag.Motion] )
            {
                serveObj.effectFlow.PushBackWait( 0.3f );
            }

            serveObj.effectFlow.PushBack( new Carving.JobFlow.Job( JobAttack ) );
            serveObj.effectFlow.PushBack( new Carving.JobFlow.Job( JobWaitAttack ) );
            serveObj.effectFlow.PushBack( new Carving.JobFlow.Job( JobReAttack ) );
            return true;
        }

        private bool JobAttack()
        {
            // The attack square is the one next to the character in its facing direction.
            MapPosition attackPos = MapDirection.GetMovePosition( targetObj.pos, targetObj.dir );

            // If the square can be attacked but Attack returns false, the rest of the chain is
            // dropped and the method returns true; otherwise it returns false.
            if( targetObj.CheckAttack( attackPos ) && ! targetObj.Attack(false) )
            {
                targetObj.effectFlow.Clear();
                return true;
            }

            return false;
        }

        private bool JobWaitAttack()
        {
            // Returns whether the character's action flow is still running.
            return targetObj.actionFlow.Running();
        }

        private bool JobReAttack()
        {
            // For example, Param0 3 gives three attacks: after the third, num reaches 0 and
            // nothing more is queued. A count of 0 or 1 still gives one attack.
            -- num;

            if( num > 0 )
            {
                // The flow is cleared before requeuing, and a 0.1 second gap is placed between
                // attacks.
                targetObj.effectFlow.Clear();
                targetObj.effectFlow.PushBackWait( 0.1f );
                targetObj.effectFlow.PushBack( new Carving.JobFlow.Job( JobAttack ) );
                targetObj.effectFlow.PushBack( new Carving.JobFlow.Job( JobWaitAttack ) );
                targetObj.effectFlow.PushBack( new Carving.JobFlow.Job( JobReAttack ) );
                return true;
            }

            return false;
        }
	}
}
