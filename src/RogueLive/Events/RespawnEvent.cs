/*
 * Keeps a dead object removed until lifeStep steps have passed, using eventData[0] as the dead
 * mark and eventData[1] as the step of death.
 */
namespace RogueLive.Events
{
	public class RespawnEvent : EventBase
	{
		public RespawnEvent(EventParam param, MapObject obj) : base(param, obj)
		{ }

		public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
		{
			base.Start(triggerObj, activate);
			var lifeStep = (int)param.GetParam(0);
			if (activate == ActivateFlag.MapIn)
			{
				if (eventData[0] != 0)
				{
					// Example: death at step 100, lifeStep 50: entering at 130 removes it,
					// entering at 160 keeps it. A negative lifeStep always removes it.
					if (lifeStep < 0 || CommonObjects.Step - eventData[1] < lifeStep)
					{
						obj.DestroyAndRemoveMap();
					}
				}
			}
			else if (activate == ActivateFlag.Dead)//プレイヤーが死んだ場合でもSpawnが消滅させてくれるようにダメージでは呼ばれないように
			{
				eventData[0] = 1;
				eventData[1] = CommonObjects.Step;
			}
			StartNext();
			return MapObjectController.Decide.ZeroStepEvent;
		}
	}
}
