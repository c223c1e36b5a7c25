/*
 * Opens and closes a door object, gating the opening on a key item or a lock level. Opening
 * removes the door from its forward map nodes, sets DoorOpen, plays the open animation and hides
 * the Wall child; closing reverses each step. eventData slot 0 records that the lock is undone and
 * slot 1 that the door stands open. Both paths queue JobDoor on effectFlow, which starts the next
 * events when the flow runs it.
 */
using static Carving.JobFlow;
using RogueLive.Effects;
using UnityEngine;

namespace RogueLive.Events
{
    public class DoorEvent : EventBase
    {
        public DoorEvent(EventParam param, MapObject obj) : base(param, obj)
        {
            // Rebuilds an open door at construction, with animator speed 100 so the open animation
            // finishes almost at once.
            if (eventData != null && eventData[1] == 1f) // 開錠で開いたか
            {
                GameManager.Map.RemoveMapObjectFromNode(obj.pos, obj.info.type, obj.GetForwardBox());
                obj.info.state.SetFlag(MapObjectState.Flag.DoorOpen, true);
                Animator animator = obj.gameObject.GetComponentInChildren<Animator>();
                animator.speed = 100f;
                animator.SetBool("Open", true);
                this.obj.gameObject.transform.Find("Wall").gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Assigned before Start to open by picking. When present, Start skips the key check and
        /// reads the level from it, and a successful opening resets it to null.
        /// </summary>
        public Picking picking { get; set; }

        public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
        {
            base.Start(triggerObj, activate);

            Animator animator = obj.gameObject.GetComponentInChildren<Animator>();

            if (obj.info.state[MapObjectState.Flag.DoorOpen])
            {
                // Closing proceeds only when CheckExist returns true for the forward box;
                // otherwise None is returned and the door stays open.
                if (!GameManager.Map.CheckExist(obj, obj.pos, obj.GetForwardBox()))
                {
                    return MapObjectController.Decide.None;
                }
                GameManager.Map.SetMapObjectToNode(obj, obj.pos, obj.GetForwardBox());

                // Clearing slot 1 stops a rebuild from reopening the door. Slot 0 stays set, so
                // the lock stays undone.
                if (eventData != null) { eventData[1] = 0f; }
                obj.info.state.SetFlag(MapObjectState.Flag.DoorOpen, false);
                animator.speed = 1f;
                animator.SetBool("Open", false);
                obj.gameObject.transform.Find("Wall").gameObject.SetActive(true);
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);

                obj.effectFlow.Clear();
                obj.effectFlow.PushBack(new Job(JobDoor));
            }
            else
            {
                // Once slot 0 is set, the door reopens with no key or level check.
                if (eventData != null && eventData[0] != 0f)
                {
                    // 鍵はあいたまま
                }
                else
                {
                    // Param 0 is the lock level and param 1 the key item ID. With both at 0 or
                    // less, the door opens with no check.
                    int level = (int)param.GetParam(0);
                    int key = (int)param.GetParam(1);
                    bool clearKey = false;
                    // The bag is searched for the key only when no picking is supplied; clearKey
                    // is true if at least one item with the key's ID is held. Without the key and
                    // with level 0 or less, Start refuses and returns ZeroStepEvent.
                    if (key > 0 && picking == null)
                    {
                        clearKey = ItemBag.AutoCountNum(new MapObjectState() {id = key}, null) > 0;

                        if (!clearKey && level <= 0)
                        {
                            CommonObjects.messageWindow.Push("扉にはカギがかかっている");
                            StartNext();

                            return MapObjectController.Decide.ZeroStepEvent;
                        }
                        else
                        {
                            CommonObjects.messageWindow.Push(CommonObjects.mapObjectTable[key].Name + "で扉を開けた");
                        }
                    }
                    // Example: lock level 3 with a picking level of 2 refuses and shows the level;
                    // a picking level of 3 or more opens the door.
                    if (!clearKey && level > 0)
                    {
                        int pickingLevel = 0;
                        if (picking != null) { pickingLevel = picking.GetLevel(); }
                        else { pickingLevel = Utility.PickingLevel(triggerObj); }

                        // ロックレベル判定
                        if (pickingLevel < level)
                        {
                            CommonObjects.messageWindow.Push("扉にはカギ(Lv" + level + ")がかかっている");
                            StartNext();

                            return MapObjectController.Decide.ZeroStepEvent;
                        }
                        else
                        {
                            CommonObjects.messageWindow.Push("扉をピッキングでこじ開けた");
                        }
                    }
                    picking = null;
                }
                // Marks the lock undone and the door open in the saved or temporary event data.
                if (eventData != null) { eventData[0] = 1f; eventData[1] = 1f; }
                GameManager.Map.RemoveMapObjectFromNode(obj.pos, obj.info.type, obj.GetForwardBox());
                obj.info.state.SetFlag(MapObjectState.Flag.DoorOpen, true);
                animator.SetBool("Open", true);
                obj.gameObject.transform.Find("Wall").gameObject.SetActive(false);
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);

                obj.effectFlow.Clear();
                obj.effectFlow.PushBack(new Job(JobDoor));
            }

            // Opening and closing both cost a step, unlike the refusals above, which return
            // ZeroStepEvent.
            return MapObjectController.Decide.OneStepEvent;
        }

        /// <summary>
        /// Judges by lock level alone: a level of 0 or less is never openable this way, and picking
        /// must not be null.
        /// </summary>
        public bool CanOpen(Picking picking)
        {
            int level = (int)param.GetParam(0);

            if (level <= 0) { return false; }

            return picking.GetLevel() >= level;
        }

        public int GetLevel()
        {
            return (int)param.GetParam(0);
        }

        /// <summary>
        /// Effect-flow job that starts the next events in the chain and returns false.
        /// </summary>
        private bool JobDoor()
        {
            StartNext();

            return false;
        }
    }
}
