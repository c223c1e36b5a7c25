/*
 * Runs a fishing attempt on the event's object. Start first queues a wait for the object's
 * movement flows. If the computed fishing level reaches the param's required level, it then queues
 * a job that swaps the object for another table entry through a coroutine; otherwise it may only
 * post a message. The level combines the trigger object's best fishing effect, which must pass its
 * Lottery, with the thrower's best one.
 */
using System.Collections;
using UnityEngine;

namespace RogueLive.Events
{
	public class FishingEvent : EventBase
	{
		public FishingEvent(EventParam param, MapObject obj) : base(param, obj)
		{ }

		public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
		{
			base.Start(triggerObj, activate);
			obj.motherFlow.Clear();
			obj.motherFlow.PushBack(JobWaitMove);
			int level = FishingLevel();
			int needLevel = (int)param.GetParam(0);
			// Example: level 2 against need 3 posts the required-level message. A level of 0,
			// which includes a failed lottery, posts nothing.
			if (level >= needLevel)
			{
				obj.motherFlow.PushBack(JobChangeObject);
				obj.motherFlow.PushBack(Utility.JobWait);
			}
			else if (level > 0)
			{
				CommonObjects.messageWindow.Push("釣り上げるには釣りLv" + needLevel + "が必要");
			}

			return MapObjectController.Decide.ZeroStepEvent;
		}

		private bool JobWaitMove()
		{
			return obj.actionFlow.Running() || obj.subActionFlow.Running() || obj.effectFlow.Running();
		}

		/// <summary>
		/// Pops itself before starting the coroutine, so the PopFront at the end of ChangeObject
		/// drops the Utility.JobWait that Start queued, holding the flow until the swap is done.
		/// </summary>
		private bool JobChangeObject()
		{
			obj.motherFlow.PopFront();
			GameManager.CallStartCoroutine(ChangeObject());
			return true;
		}

		private IEnumerator ChangeObject()
		{
			var changeID = (int)param.GetParam(1);
			var req = Utility.ChangeObject(obj, changeID);
			yield return req;
#pragma warning disable IDE0019, IDE0038
			var newObj = req.Current as MapObject; //ロード失敗するとnullの可能性あり
			if (newObj != null)
			{
				newObj.info.state.SetFlag(MapObjectState.Flag.NoLift, !newObj.param[MapObjectTable.Flag.Lift]);
			}
			// The name comes from the table by changeID, so this message is posted even when
			// newObj is null.
			CommonObjects.messageWindow.PushPlayer(CommonObjects.mapObjectTable[changeID].Name + "を釣り上げた");
			obj.motherFlow.PopFront();
			StartNext();
		}

		/// <summary>
		/// The comparison puts Fishing effects first, higher level first. Example: trigger level 2,
		/// thrower effect 1, buff 3, no passive gives 2 + max(1, 3) = 5; the thrower adds only its
		/// best source, not the sum.
		/// </summary>
		private int FishingLevel()
		{
			System.Comparison<RogueLive.Effects.Base> cmp = (x, y) =>
			{
				bool x_fishing = x.param.type == Effects.Type.Fishing;
				bool y_fishing = y.param.type == Effects.Type.Fishing;
				if (x_fishing && !y_fishing)
				{
					return -1;
				}
				if (!x_fishing && y_fishing)
				{
					return 1;
				}
				if (x_fishing && y_fishing)
				{
					var x_param = x as Effects.Fishing;
					var y_param = y as Effects.Fishing;
					return y_param.GetLevel() - x_param.GetLevel();
				}
				return -1;
			};

			Effects.Fishing param = triggerObj.GetEffect(cmp) as Effects.Fishing;
			if (param == null || param.GetLevel() <= 0)
			{
				return 0;
			}
			if (param != null && !param.Lottery())
			{
				return 0;
			}
			int ret = param != null ? param.GetLevel() : 0;
			var chara = triggerObj.ThrownBy as CharacterObject;
			if (chara != null)
			{
				param = chara.GetEffect(cmp) as Effects.Fishing;
				int level = param != null ? param.GetLevel() : 0;
				param = chara.buffs.GetEffect(cmp) as Effects.Fishing;
				if (param != null)
				{
					level = Mathf.Max(level, param.GetLevel());
				}
				param = chara.GetPassiveSkillEffect(cmp) as Effects.Fishing;
				if (param != null)
				{
					level = Mathf.Max(level, param.GetLevel());
				}
				ret += level;
			}
			return ret;
		}
	}
}
