/*
 * Handles entering a camp. It plays a walk sound, counts the visit and stores param 0 as the camp
 * ID in the save data and map backup. It shows the camp's name from campTable and resets the
 * trigger's camp buffs, status and stomach before returning Decide.Camp. The trigger must be a
 * PlayerObject, since it is cast to reach buffs.
 */
namespace RogueLive.Events
{
    public class CampEvent : EventBase
    {
        public CampEvent(EventParam param, MapObject obj) : base(param, obj) { }

        public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
        {
            base.Start(triggerObj, activate);

            CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
            CommonObjects.Records.CampInNum++;

            int campID = (int)param.GetParam(0);

            // Keeps the visited-camp list sorted and free of duplicates; a repeat visit leaves it
            // unchanged.
            if (!CommonObjects.saveManager.saveData.camps.Contains(campID))
            {
                CommonObjects.saveManager.saveData.camps.Add(campID);
                CommonObjects.saveManager.saveData.camps.Sort();
            }

            CommonObjects.mapBackupData.campID = campID;

            CommonObjects.saveManager.saveData.mapEntryID = 0;
            CommonObjects.saveManager.saveData.campID = campID;
            CommonObjects.saveManager.saveData.startCamp = true;

            CampTable.Param data = CommonObjects.campTable[campID];
            CommonObjects.messageWindow.Push("<align=\"center\">～" + Utility.ReplaceTagText(data.name) + "～</align>");

            (triggerObj as PlayerObject).buffs.ClearCampIn();
            triggerObj.status.Reset();

            CommonObjects.saveManager.saveData.player.Stomach = 0f;

            return MapObjectController.Decide.Camp;
        }
    }
}
