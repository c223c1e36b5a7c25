/*
 * Identifies an unidentified object by replacing it with the object its event data decides. Run
 * rolls the lottery, then scans the receiver's event entries. An enabled entry of the unknown type
 * supplies a required level and a random replacement id; a respawn entry supplies only an event
 * id. If the effect's level plus Param0 reaches the required level, the receiver's effect flow is
 * held by a wait job while the Change coroutine swaps the object, records the event, marks the new
 * object for saving and pops the wait. Otherwise Run reports the level needed, or that the target
 * is not unidentified.
 */
using UnityEngine;
using System.Collections;
using RogueLive.Save;

namespace RogueLive.Effects
{
	public class Judge : Base
	{
		public Judge(EffectInfo info) : base(info){}

		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			// Unlike the character-only effects, the receiver may be any MapObject, so objects
			// lying on the map can be targets.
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
			return Run( throwObj, damageObj );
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

            // GetTargetObject is used instead of GetTargetCharacter, so a non-character object can
            // be judged.
            return Run( useObj, GetTargetObject(useObj) );
		}
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
            return Run( rideObj, riddenObj );
		}
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
            return Run( riddenObj, rideObj as CharacterObject );
		}

        //============================================================
        // 内部処理
        //============================================================
        private bool Run( MapObject serveObj, MapObject receiveObj )
        {
            if( receiveObj == null || serveObj == null )
            {
                return false;
            }

            // Param0 is a bonus added to the effect's level for the level test; Param2 is the
            // lottery chance.
            int     value   = (int)param[Param.Param0];
            float   lottery = param[Param.Param2];

            if(! Lottery( lottery ) )
            {
                return false;
            }

            // Zero means not found. decideID stays 0 when no enabled unknown-type entry exists,
            // which leads to the not-unidentified message.
            int needLevel   = 0;
            int decideID    = 0;
            int eventID     = 0;
            
            RogueLive.Events.EventInfo info = receiveObj.eventInfo;
            if( info != null )
            {
                // Later matching entries overwrite earlier ones, so the last qualifying entry
                // wins.
                for( int i = 0, iMax = info.Count; i < iMax; i ++ )
                {
                    RogueLive.Events.EventParam ep = info[i];
                    if( ep.enable && ep.type == RogueLive.Events.Type.Unkown )
                    {
                        needLevel   = (int)ep.GetParam( 0 );
                        // With int bounds, Random.Range excludes the upper bound. The id therefore
                        // comes from parameter slots 1 to ParamCount-1, while slot 0 holds the
                        // needed level.
                        decideID    = (int)ep.GetParam( UnityEngine.Random.Range( 1, ep.ParamCount ) );
                        eventID     = ep.evendID;
                    }
                    else if( ep.type == RogueLive.Events.Type.Respawn )
                    {
                        // A respawn entry contributes only its event id, and is read whether or
                        // not it is enabled.
                        eventID     = ep.evendID;
                    }
                }
            }

            if( decideID > 0 )
            {
                // For example, level 2 with Param0 1 meets a needed level of 3 (2 + 1 >= 3) but
                // not a needed level of 4.
                if( level + value >= needLevel )
                {
                    // The receiver's pending effect jobs are dropped, and a wait job blocks its
                    // flow until Change pops it at the end.
                    receiveObj.effectFlow.Clear();
                    receiveObj.effectFlow.PushBack( Utility.JobWait );

                    GameManager.CallStartCoroutine( Change( serveObj, receiveObj, decideID, eventID ) );
                    return true;
                }

                CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss );

                CommonObjects.messageWindow.Push( receiveObj.Name + "の鑑定にはLv" + needLevel + "必要" );
                return false;
            }

            CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
            CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss );

            CommonObjects.messageWindow.Push( receiveObj.Name + "は未鑑定品ではない" );
            return false;
        }

        /// <summary>
        /// Runs as a coroutine because ChangeObject is awaited. On both branches the final PopFront
        /// releases the wait job pushed by Run.
        /// </summary>
        private IEnumerator Change( MapObject serveObj, MapObject receiveObj, int id, int eventID )
        {
            var req = Utility.ChangeObject( receiveObj, id );
            yield return req;

            // A null result is reported as the object being badly placed for judging.
            var newObj = req.Current as MapObject;
            if( newObj != null )
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed );
                
                if( eventID > 0 )
                {
                    // In the save entry for the event, slot 0 is set to 1 and slot 1 to the
                    // current step.
                    var data = CommonObjects.saveManager.saveData.GetEventDataNoAdd( eventID );
                    data[0] = 1;
                    data[1] = CommonObjects.Step;
                }

                newObj.info.state.SetFlag( MapObjectState.Flag.Save, true ); // 鑑定できたらセーブ対象にする
                
                // 鑑定できたら壊れるように（命のコイン対応）
                if( ! newObj.param[MapObjectTable.Flag.NoDamage] )
                {
                    newObj.info.state.SetFlag( MapObjectState.Flag.NoDamage, false );
                }

                // The new object is activated only after its save and damage flags are set.
                newObj.ActivateAction( MapObjectController.Decide.None );
                CommonObjects.messageWindow.Push( receiveObj.Name + "は" + newObj.Name + "だった" );

                // 記録用
                if( serveObj != null && serveObj.IsPlayer )
                {
                    CommonObjects.Records.JudgeNum ++;
                }
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                CommonObjects.particleManager.Play( receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss );

                CommonObjects.messageWindow.Push( receiveObj.Name + "の位置が悪くて鑑定できない" );
            }

            receiveObj.effectFlow.PopFront();
        }
	}
}
