/*
 * Puts this object on top of a carrier. Execute checks the distance, takes the object off its map
 * node, places it one box height above the carrier and animates it up with JobFly. ExecuteFromBag
 * places it there at once.
 */
using UnityEngine;

namespace RogueLive.Actions
{
    public class Lifted
    {
        private readonly MapObject obj;
        private Vector3 goalPos;

        public Lifted(MapObject obj)
        {
            this.obj = obj;
        }

        public bool Execute(MapObject obj, int distance)
        {
            MapNodeBox box = this.obj.GetForwardBox();
            MapNodeBox goalBox = obj.GetForwardBox();

            // Refuses when the carrier is farther away than distance.
            if (goalBox.GetDistance(obj.pos, this.obj.pos, box) <= distance)
            {
                this.obj.ActivateSpaceEvent(Events.ActivateFlag.GoOut);

                this.obj.underObject = obj;
                this.obj.StopMove();
                this.obj.ActivateAction(MapObjectController.Decide.None);

                GameManager.Map.RemoveMapObjectFromNode(this.obj.pos, this.obj.info.type, box);

                this.obj.StartRotate(MapDirection.Get8dirsTo4dirs(obj.dir));

                MapPosition pos = obj.pos;
                // Stacks the object on the carrier's box: a carrier at y 3 with YLength 2 puts the
                // object at y 5.
                pos.y += obj.Box.YLength;
                this.obj.pos = pos;

                this.obj.SetPosLiftObject();

                StartLifted(pos.ToWorldPosition());
                return true;
            }

            return false;
        }

        public bool ExecuteFromBag(CharacterObject obj)
        {
            this.obj.underObject = obj;
            // Nothing is removed from a node and there is no flight here; the object is set on the
            // carrier instantly, and an object carried by the player is flagged for saving.
            this.obj.dir = MapDirection.Get8dirsTo4dirs(obj.dir);
            this.obj.pos = obj.pos.GetMovedPos(0, obj.Box.YLength, 0);
            this.obj.gameObject.transform.position = this.obj.pos.ToWorldPosition();

            if (obj.IsPlayer)
                this.obj.info.state.SetFlag(MapObjectState.Flag.Save, true);

            this.obj.Step = CommonObjects.Step;
            this.obj.Angle = MapDirection.GetAngle(this.obj.dir);

            return true;
        }

        private void StartLifted(Vector3 pos)
        {
            goalPos = pos;

            obj.actionFlow.Clear();
            obj.actionFlow.PushBack(JobFly);
        }

        private bool JobFly()
        {
            obj.gameObject.transform.position = Vector3.MoveTowards(obj.gameObject.transform.position, goalPos, liftedSpeed * Time.deltaTime);
            obj.MoveLiftObject();

            // Stays true until MoveTowards reaches the goal exactly, moving at 15 units per
            // second.
            return (obj.gameObject.transform.position != goalPos);
        }

        private static readonly float liftedSpeed = 15f;
    }
}
