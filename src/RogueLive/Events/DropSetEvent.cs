/*
 * Drops an item set at the event's map position and facing. Start holds the trigger's motherFlow
 * with a wait job and starts the DropItem coroutine. When the item set table's drop routine
 * finishes, the coroutine pops that wait job and starts the next events, so the trigger stays
 * blocked for the whole drop.
 */
using System.Collections;
using static Carving.JobFlow;

namespace RogueLive.Events
{
    public class DropSetEvent : EventBase
    {
        public DropSetEvent(EventParam param, MapObject obj) : base(param, obj) { }

        public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
        {
            base.Start(triggerObj, activate);

            triggerObj.motherFlow.Clear();
            triggerObj.motherFlow.PushBack(Utility.JobWait);

            GameManager.CallStartCoroutine(DropItem());

            return MapObjectController.Decide.ZeroStepEvent;
        }

        private IEnumerator DropItem()
        {
            int itemSet = (int)param.GetParam(0);
            float dropRate = param.GetParam(1);

            yield return CommonObjects.itemSetTable.DropItemSet(itemSet, param.info.pos, param.info.dir, dropRate, true);
            triggerObj.motherFlow.PopFront();

            StartNext();
        }

        private static Job waitJob;
    }
}
