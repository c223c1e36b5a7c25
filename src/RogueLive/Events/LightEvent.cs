/*
 * Toggles a child Light on the object, storing its on/off state in the DoorOpen flag.
 */
using UnityEngine;

namespace RogueLive.Events
{
	public class LightEvent : EventBase
	{
		/// <summary>
		/// Restores the light when the stored flag is already set at construction.
		/// </summary>
		public LightEvent(EventParam param, MapObject obj) : base(param, obj)
		{
			if (obj.info.state[MapObjectState.Flag.DoorOpen])
			{
				var light = obj.gameObject.GetComponentInChildren<Light>();
				light.enabled = true;
			}
		}

		public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
		{
			base.Start(triggerObj, activate);
			var light = obj.gameObject.GetComponentInChildren<Light>();
			if (obj.info.state[MapObjectState.Flag.DoorOpen])
			{
				light.enabled = false;
				obj.info.state.SetFlag(MapObjectState.Flag.DoorOpen, false);
			}
			else
			{
				light.enabled = true;
				obj.info.state.SetFlag(MapObjectState.Flag.DoorOpen, true);
			}

			//SE再生
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

			StartNext();
			return MapObjectController.Decide.ZeroStepEvent;
		}
	}
}
