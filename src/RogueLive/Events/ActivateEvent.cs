/*
 * Sets off an Attack action on matching characters on the map, then starts the next events in the
 * chain. A nonzero param 0 matches characters whose info.label equals param 1. Zero matches the
 * character whose ID equals param 1. Every character is checked, so several can be activated at
 * once. Start always returns ZeroStepEvent.
 */
namespace RogueLive.Events
{
    public class ActivateEvent : EventBase
    {
        public ActivateEvent(EventParam param, MapObject obj) : base(param, obj) { }

        public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
        {
            base.Start(triggerObj, activate);

            if ((int)param.GetParam(0) != 0)
            {
                int label = (int)param.GetParam(1);
                GameManager.Map.ForEachCharacters((CharacterObject obj) =>
                {
                    if (obj.info.label == label)
                    {
                        obj.ActivateAction(MapObjectController.Decide.Attack);
                    }
                });
            }
            else
            {
                int ID = (int)param.GetParam(1);
                GameManager.Map.ForEachCharacters((CharacterObject obj) =>
                {
                    if (obj.ID == ID)
                    {
                        obj.ActivateAction(MapObjectController.Decide.Attack);
                    }
                });
            }
            StartNext();

            return MapObjectController.Decide.ZeroStepEvent;
        }
    }
}
