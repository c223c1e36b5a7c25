/*
 * Dig is a digging effect. Run rolls the hit chance, holds the source's action flow with a wait
 * job, and starts a coroutine. After one second the coroutine picks a random item set from the
 * current map's set slots, drops it at the source's position and reports the result. Only at its
 * end does it pop the wait job, so the source's actions stay blocked until the drop resolves.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Carving;

namespace RogueLive.Effects
{
	//発掘
	public class Dig : Base
	{
		public Dig (EffectInfo info) : base (info)
		{
		}

		public override bool AttackSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj);
		}

		public override string BuffName ()
		{
			return "発掘";
		}

		public override bool AttackOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (damageObj);
		}

		public override bool DamageSelf (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (damageObj);
		}

		public override bool DamageOther (MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run (attackObj);
		}

		public override bool Thrown (MapObject throwObj, MapObject thrownObj)
		{
			return Run (thrownObj);
		}

		public override bool ThrownHit (MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run (damageObj);
		}

		public override bool UseSelf (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, true);
			}
			return Run (useObj);
		}

		public override bool UseOther (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, false);
			}
			return Run (GetTargetObject (useObj, 1));
		}

		public override bool RiddenSelf (MapObject rideObj, MapObject riddenObj)
		{
			return Run (riddenObj);
		}

		public override bool RiddenOther (MapObject rideObj, MapObject riddenObj)
		{
			return Run (rideObj);
		}

		public override bool StepEndProcess (MapObject obj)
		{
			return Run (obj);
		}

		bool Run (MapObject serveObj)
		{
			if (serveObj == null) {
				return false;
			}

			float digRate = param [0];
			// The hit chance is read from param[2].
			float hit = param [2];
			if (!Lottery (hit)) {
				return false;
			}

			// Clearing drops any queued actions before the wait job is added.
			serveObj.actionFlow.Clear ();
			serveObj.actionFlow.PushBack (Utility.JobWait);
			GameManager.CallStartCoroutine (StartDrop (serveObj));
			return true;
		}

		IEnumerator StartDrop (MapObject serveObj)
		{
			yield return new WaitForSeconds (1.0f);
			float digRate = param [0];
			MapTable.Param mapParam = CommonObjects.mapTable [CommonObjects.saveManager.saveData.mapID];

			// Slots with an ID of 0 or less are empty and are skipped.
			var sets = new List <int> (MapTable.itemSetMax);
			for (int i = 0, max = MapTable.itemSetMax; i < max; i++) {
				int setID = mapParam.GetItemSetID (i);
				if (setID > 0) {
					sets.Add (setID);
				}
			}
			if (sets.Count > 0) {
				// Each valid set has an equal chance of being picked.
				int itemSetID = sets [Random.Range (0, sets.Count)];
				var req = CommonObjects.itemSetTable.DropItemSet (itemSetID, serveObj.pos, serveObj.dir, digRate, false);
				// The coroutine waits on the drop request, then reads the dropped object from
				// Current. A null result means nothing dropped.
				yield return req;
				var dropObj = req.Current as MapObject;
				if (dropObj != null) {
					CommonObjects.soundManager.PlaySE (SoundManager.SE.Succeed);
					CommonObjects.particleManager.Play (dropObj.pos.ToWorldPosition (), ParticleManager.Type.Succeed);
					CommonObjects.messageWindow.Push (dropObj.Name + "を発掘した");
					// The dig count only rises on a successful drop.
					CommonObjects.Records.DigNum++;
				} else {
					CommonObjects.soundManager.PlaySE (SoundManager.SE.Miss);
					CommonObjects.particleManager.Play (serveObj.pos.ToWorldPosition (), ParticleManager.Type.Miss);
					CommonObjects.messageWindow.Push ("何も発掘できなかった");
				}
			} else {
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Miss);
				CommonObjects.particleManager.Play (serveObj.pos.ToWorldPosition (), ParticleManager.Type.Miss);
				CommonObjects.messageWindow.Push ("この土地には何も埋まっていないようだ");
			}
			// Runs on all three outcomes, releasing the wait job that Run pushed.
			serveObj.actionFlow.PopFront ();
		}
	}
}
