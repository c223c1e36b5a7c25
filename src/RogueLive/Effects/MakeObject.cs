/*
 * Creates an object from the map object table and places it in a character's hands as if lifted.
 * Run checks that the character is free to lift and wins the lottery. It then replaces the
 * character's effect flow with a wait job and a lift job and starts the Make coroutine. Make loads
 * the prefab asynchronously and instantiates it at the character's position and facing. It
 * attaches the object as lifted, optionally raises one of its extended status values by the
 * character's attack bonus, plays a sound matching the object's attack kind, and pops the wait
 * job.
 */
using UnityEngine;
using System.Collections;
using Carving;
using RogueLive.Save;

namespace RogueLive.Effects
{
	public class MakeObject : Base
	{
		public MakeObject(EffectInfo info) : base(info){}

		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run( attackObj as CharacterObject );
		}
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( damageObj as CharacterObject );
		}
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( damageObj as CharacterObject );
		}
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
            return Run( attackObj as CharacterObject );
		}
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
            return Run( thrownObj as CharacterObject );
		}
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run( damageObj as CharacterObject );
		}
		public override bool UseSelf(MapObject useObj)
		{
			if( param[Flag.Motion] )
			{
				useObj.SetActivateMotionFlow( useObj.effectFlow, false );
			}

            return Run( useObj as CharacterObject );
		}
		public override bool UseOther(MapObject useObj)
		{
			if( param[Flag.Motion] )
			{
				useObj.SetActivateMotionFlow( useObj.effectFlow, false );
			}

            return Run( GetTargetCharacter(useObj) );
		}
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
            return Run( riddenObj as CharacterObject );
		}
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
            return Run( rideObj as CharacterObject );
		}

        //============================================================
        // 内部処理
        //============================================================
        private bool Run( CharacterObject receiveObj )
        {
            if( receiveObj == null )
            {
                return false;
            }

            // A character that is already carrying something, or is standing on something, cannot
            // receive a new object.
            if( receiveObj.liftUpObject != null || receiveObj.underObject != null )
            {
                return false;
            }

            // An active lift restriction blocks the effect, and only the player is told why.
            if( receiveObj.buffs.CheckEffect( (x) => x.type == Type.JamLift ) )
            {
                if( receiveObj.IsPlayer )
                {
                    CommonObjects.messageWindow.PushPlayer( "もちあげが封じられている" );
                }
                return false;
            }

            // Param2 is read as the lottery chance here and again as rate in Make.
            float    lottery = param[Param.Param2];

            if(! Lottery( lottery ) )
            {
                return false;
            }

            // Pending effect jobs are dropped. The wait job stays at the front until Make pops it,
            // after which JobLift is next in the flow.
            receiveObj.effectFlow.Clear();
            receiveObj.effectFlow.PushBack( Utility.JobWait );
            receiveObj.effectFlow.PushBack( new Carving.JobFlow.Job( JobLift ) );
            
            GameManager.CallStartCoroutine( Make( receiveObj ) );
            return true;
        }

        private IEnumerator Make( CharacterObject receiveObj )
        {
            // Param0 is the map object id and Param1 an extended-status index, or -1 for none.
            // Param3 set to nonzero marks the object for saving, and Param4 is the multiplier on
            // the attack bonus.
            int     id              = (int)param[Param.Param0];
            int     extend          = (int)param[Param.Param1];
            float   rate            = param[Param.Param2];
            bool    save            = ( param[Param.Param3] != 0 );
            float   affectRate      = param[Param.Param4];

            MapObjectState      state           = new MapObjectState { id = id };
            MapObjectTable.Param mapObjectParam = CommonObjects.mapObjectTable[state.id];

            var req = AssetCache.LoadAssetAsync( "prefabs", mapObjectParam.resource, typeof( GameObject ) );
            // Execution pauses here until the asset request completes, while the wait job holds
            // the character's flow.
            yield return AssetCache.WaitRequest( req );
                    
            MapObject    item       = GameManager.Map.InstantiateMapObject( state, receiveObj.pos, receiveObj.dir, req.GetAsset<GameObject>() );

            item.LiftedFromBag( receiveObj );
            item.info.state.SetFlag( MapObjectState.Flag.Save, save );

            receiveObj.BoolAnimation( "Lift", true );
            receiveObj.liftUpObject = item;

            float    power   = 0;
            // For example, Param4 0.5 with PoisonAttack 5 under physical affect gives power 2.5,
            // which is rounded up and added to the chosen status as 3.
            if( extend != -1 )
            {
                switch( GetAffectType(0) )
                {
                    case AffectType.Physical: power += receiveObj.PoisonAttack * affectRate; break;
                    case AffectType.Mental:   power += receiveObj.MentalAttack * affectRate; break;
                }

                // The rounded-up value is cast to short before it is added.
                item.status[(Status.ExtendParameters)extend] += (short)Mathf.CeilToInt( power );
            }
            
            this.PlaySE( item );
            receiveObj.effectFlow.PopFront();
        }

        /// <summary>
        /// Picks the first matching sound, checking heat, then cold, then a poison effect on the
        /// object, and otherwise plays a plain success sound.
        /// </summary>
        private void PlaySE( MapObject obj )
        {
            var flag = obj.GetAttackFlag();

            if( ( flag & MapObjectTable.Flag.Heat ) != 0 )
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Fire);
            }
            else if( ( flag & MapObjectTable.Flag.Cold ) != 0 )
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Ice);
            }
            else if( obj.CheckEffect( (x) => x.type == Type.Poison ) )
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Poison);
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
            }
        }

        /// <summary>
        /// Always returns false. It is the job queued after the wait job in Run.
        /// </summary>
        private bool    JobLift()
        {
            return false;
        }
	}
}
