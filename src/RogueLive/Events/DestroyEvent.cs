/*
 * With probability param 0, removes objects from the map and starts the next events in the chain.
 * A positive param 1 destroys every map object whose label equals it; zero or negative destroys
 * only this event's own obj. When the random roll exceeds param 0, nothing happens and None is
 * returned. Example: 0.3 fires only on a roll of 0.3 or less.
 */
namespace RogueLive.Events
{
    public class DestroyEvent : EventBase
    {
        public DestroyEvent(EventParam param, MapObject obj) : base(param, obj) { }

        public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
        {
            base.Start(triggerObj, activate);

            float probability = param.GetParam(0);
            if (Utility.RandomValue > probability) { return MapObjectController.Decide.None; }

            int label = (int)param.GetParam(1);
            if (label > 0)
            {
                GameManager.Map.ForEachMapObjects((MapObject obj) =>
                {
                    if (obj.info.label == label)
                    {
                        obj.DestroyAndRemoveMap();
                    }
                });
            }
            else
            {
                this.obj.DestroyAndRemoveMap();
            }
            StartNext();

            return MapObjectController.Decide.ZeroStepEvent;
        }
    }
}
