/*
 * Moves the player to another map. It waits for actions, fades out, runs MapOut events, saves,
 * then loads the target scene, holding the trigger's mother flow with a JobWait until loading
 * ends.
 */
using System.Collections;
using RogueLive.Save;

namespace RogueLive.Events
{
	public class MapOutEvent : EventBase
	{
		public MapOutEvent(EventParam param, MapObject obj) : base(param, obj)
		{ }

		public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
		{
			base.Start(triggerObj, activate);
			triggerObj.StepEndProcess();
			++CommonObjects.Step;
			//死亡時に発動した場合はそのまま下層がメインメニューへ移行する
			if (triggerObj.Life <= 0)
			{
				// Returning None makes EventManager.ActivateEvent go on to this EventInfo's next
				// param instead of waiting.
				return MapObjectController.Decide.None;
			}
			this.triggerObj.motherFlow.Clear();
			this.triggerObj.motherFlow.PushBack(Utility.JobWait);
			CommonObjects.effectDisplay.RaycastTarget = true;
			GameManager.CallStartCoroutine(Move());
			return MapObjectController.Decide.ZeroStepEvent;
		}

		private IEnumerator Move()
		{
			GameManager.FlushMessage();
			while (JobWaitAction())
			{
				yield return null;
			}

			if ((triggerObj as PlayerObject).CheckPutInBagItem())
			{
				(triggerObj as PlayerObject).PutInBagItem();
			}
			Utility.DropLiftedObject(triggerObj.liftUpObject);

			CommonObjects.effectDisplay.FadeOut();
			while (CommonObjects.effectDisplay.FadeRunning())
			{
				yield return null;
			}
			var mapID = (int)param.GetParam(0);
			var mapEntry = (int)param.GetParam(1);
			CommonObjects.mapBackupData.mapID = mapID;
			CommonObjects.mapBackupData.mapEntryID = mapEntry;
			//セーブ
			//セーブしてからマップイベントを実行すると意図外の挙動になる可能性があるためセーブ前に行う
			//マップアウトイベントの終了を待てるよう、その間は待ちを外す
			triggerObj.motherFlow.PopFront();
			// Runs the MapOut activation of every map event while the wait is lifted.
			yield return GameManager.Event.ActivateEvent(ActivateFlag.MapOut);
			triggerObj.motherFlow.PushFront(Utility.JobWait);
			CommonObjects.saveManager.saveData.mapEntryID = mapEntry;
			CommonObjects.saveManager.saveData.startCamp = false;
			CommonObjects.saveManager.Serialize(mapID);
			// The common data is saved only if the slot save succeeded. The map move still goes
			// ahead either way.
			yield return CommonObjects.saveManager.Save(CommonObjects.saveManager.commonData.currentSlot);
			if (CommonObjects.saveManager.error == SaveManager.Error.None)
			{
				yield return CommonObjects.saveManager.SaveCommon();
				if (CommonObjects.saveManager.error == SaveManager.Error.None)
				{
					CommonObjects.messageWindow.PushSystem("No." + CommonObjects.saveManager.commonData.currentSlot + "にセーブをしました");
				}
				else
				{
					CommonObjects.messageWindow.PushSystem("共通データのセーブに失敗しました");
				}
			}
			else
			{
				CommonObjects.messageWindow.PushSystem("No." + CommonObjects.saveManager.commonData.currentSlot + "のセーブに失敗しました");
			}

			//マップ移動処理
			CommonObjects.Records.MoveMap++;
			CommonObjects.hintTable.PushHint();
			CommonObjects.MoveMap();
			MapTable.Param mapParam = CommonObjects.mapTable[mapID]; //移動先マップ情報取得
			// The scene name pads the id to four digits, e.g. id 12 loads "Map0012".
			var async = AssetCache.LoadLevelAsync(mapParam.bundle, string.Format("Map{0:d4}", mapParam.id));
			yield return AssetCache.WaitRequest(async);
			// Removes the JobWait pushed back after the MapOut events, freeing the trigger's flow.
			triggerObj.motherFlow.PopFront(); //終了報告
		}
	}
}
