/*
 * Lets a character pick up a nearby map object. Check validates a target and stores its position
 * in targetPos, and Execute must follow it. Execute re-checks turn, stamina and the JamLift buff
 * before asking the target to be lifted. A successful lift sets the animations, records
 * liftUpObject and queues a one-step job.
 */
using UnityEngine;

namespace RogueLive.Actions
{
    public class Lift
    {
        private readonly MapObject obj;
        private MapPosition targetPos;

        public Lift(MapObject obj)
        {
            this.obj = obj;
            this.targetPos = MapPosition.InvalidPos;
        }

        public MapObjectController.Decide GetAction()
        {
            return MapObjectController.Decide.Lift;
        }

        public bool Check(MapPosition pos)
        {
            // targetPos is reset first, so a failed check never leaves an old target for Execute.
            targetPos = MapPosition.InvalidPos;

            // A character that already carries something, is itself carried, or has no stamina
            // cannot lift.
            if (obj.liftUpObject != null || obj.underObject != null || obj.Stamina <= 0f)
                return false;

            if ((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.JamLift))
            {
                if (obj.IsPlayer)
                    CommonObjects.messageWindow.PushPlayer("もちあげが封じられている");
                return false;
            }

            var goal = GameManager.Map.GetCanLiftMapObject(pos, obj);
            if (goal != null)
            {
                // Only the player may lift hidden objects.
                if (!obj.IsPlayer)
                {
                    if (goal.info.state[MapObjectState.Flag.Hide])
                        return false;
                }

                if (obj.info.state[MapObjectState.Flag.Fellow] && goal.param[MapObjectTable.Flag.FellowNoLift])
                    return false;

                var box = obj.GetForwardBox();
                var goalBox = goal.GetForwardBox();
                // The target must be within a distance of 1 between the two boxes.
                if (box.GetDistance(obj.pos, goal.pos, goalBox) <= 1)
                {
                    targetPos = pos;
                    return true;
                }
            }

            return false;
        }

        public bool Execute()
        {
            // Fails, and clears the target, when obj.Turn() returns false or stamina ran out after
            // Check.
            if (!obj.Turn() || obj.Stamina <= 0f)
            {
                targetPos = MapPosition.InvalidPos;
                return false;
            }

            if ((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.JamLift))
            {
                targetPos = MapPosition.InvalidPos;
                return false;
            }

            MapObject mapObj = GameManager.Map.GetCanLiftMapObject(targetPos, obj);
            // Lifted is asked with the same distance limit of 1 used in Check. It can refuse, in
            // which case nothing changes except that the target is cleared.
            if (mapObj != null && mapObj.Lifted(obj, 1))
            {
                obj.ActivateAction(MapObjectController.Decide.None);
                (obj as CharacterObject).BoolAnimation("Walk", false);
                (obj as CharacterObject).BoolAnimation("Lift", true);
                obj.liftUpObject = mapObj;

                if (obj.IsPlayer)
                {
                    // The liftFilter setting can hide the message, but the sound still plays.
                    if (!CommonObjects.saveManager.commonData.settings.liftFilter)
                        CommonObjects.messageWindow.PushPlayer(obj.Name + "は" + mapObj.Name + "をもちあげた");
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);
                }

                obj.actionFlow.Clear();
                obj.actionFlow.PushBack(JobLift);
                return true;
            }

            targetPos = MapPosition.InvalidPos;
            return false;
        }

        private bool JobLift()
        {
            // Ends at once, so the lift itself takes no extra frames.
            return false;
        }
    }
}
