/*
 * Base for map events. It holds the event's parameters, its owning map object and optional saved
 * or temporary event data, and provides the chaining that subclasses use. Subclasses call
 * base.Start first to record the trigger and activation flags, then StartNext to run the following
 * entries of the same EventInfo.
 */
using RogueLive.Save;

namespace RogueLive.Events
{
    public class EventBase
    {
        protected readonly EventParam param;
        protected readonly EventData eventData;
        protected readonly MapObject obj;

        public EventBase(EventParam param, MapObject obj)
        {
            this.param = param;
            this.obj = obj;

            // A positive ID loads or creates save-data state and a negative one uses the event
            // manager's temporary data. Zero leaves eventData null, which is why subclasses
            // null-check it.
            if (this.param.evendID > 0)
            {
                bool create;
                eventData = CommonObjects.saveManager.saveData.GetEventData(this.param.evendID, out create);
            }
            else if (this.param.evendID < 0)
            {
                eventData = GameManager.Event.GetTempEventData(this.param.evendID);
            }
        }

        protected MapObject triggerObj { get; private set; }

        protected ActivateFlag activate { get; private set; }

        public override string ToString()
        {
            return param.type.ToString() + "," + param.evendID + "," + obj + "," + triggerObj;
        }

        private void Clear()
        {
            triggerObj = null;
            activate = ActivateFlag.None;
        }

        public virtual MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
        {
            this.triggerObj = triggerObj;
            this.activate = activate;

            return MapObjectController.Decide.None;
        }

        /// <summary>
        /// Waits while any of three flows runs: the trigger's action flow, the trigger's sub-action
        /// flow, or the owner's sub-action flow. Because &amp;&amp; binds tighter than ||, a null
        /// obj skips only its own check.
        /// </summary>
        protected bool JobWaitAction()
        {
            return triggerObj.actionFlow.Running() || triggerObj.subActionFlow.Running() || obj != null && obj.subActionFlow.Running();
        }

        /// <summary>
        /// Finds this param's index in info; the ++i before break starts the scan just after it.
        /// Each later enabled entry that passes Activated is started, and the first non-None result
        /// is returned at once, keeping the trigger state. If none is non-None, the trigger and
        /// flags are cleared and None is returned. An absent param leaves i at Count, so nothing
        /// runs.
        /// </summary>
        protected MapObjectController.Decide StartNext()
        {
            int i = 0;
            for (int imax = param.info.Count; i < imax; i++)
            {
                if (param.info[i] == param) { ++i; break; }
            }

            for (int imax = param.info.Count; i < imax; i++)
            {
                EventParam next = this.param.info[i];
                if (next.enable && next.Activated(triggerObj, activate))
                {
                    MapObjectController.Decide decide = GameManager.Event.StartEvent(next, triggerObj, activate);
                    if (decide != MapObjectController.Decide.None) { return decide; }
                }
            }

            Clear();

            return MapObjectController.Decide.None;
        }
    }
}
