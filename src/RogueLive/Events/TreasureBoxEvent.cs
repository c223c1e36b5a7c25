/*
 * Runs a treasure box on the map. A touch checks the opened flag in eventData, the lock level in
 * param 1 and any picking assigned beforehand, then marks the box opened with the current step and
 * plays its opening. Touch then blocks the object's motherFlow with a wait job and starts GetItem
 * as a coroutine. GetItem hands out each item id listed from param 2 onward, waiting for each
 * message to be acknowledged, then pops that job and calls StartNext. On entering the floor, MapIn
 * either shows the box already open or, once param 0 steps have passed, resets it to closed so it
 * can be opened again.
 */
using Carving;
using static Carving.JobFlow;
using UnityEngine;
using RogueLive.Effects;
using System.Collections;
using System.Collections.Generic;

namespace RogueLive.Events
{
    /// <summary>
    /// 宝箱イベント
    /// [installEventParam]
    /// 0:閉じた状態
    /// [param]
    /// 0:再びカギがかかるまでのステップ数 -1 で再びカギはかからない
    /// 1:鍵のレベル 0は鍵がかかっていない
    /// 2以降マップ物更新ID
    /// </summary>
    public class TreasureBoxEvent : EventBase
    {
        private static Job lf = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="param">イベントパラメータ</param>
        /// <param name="obj">自身のマップ物</param>
        public TreasureBoxEvent(EventParam param, MapObject obj) : base(param, obj)
        {
        }

        /// <summary>
        /// 接触時に使う解錠手段
        /// </summary>
        public Picking picking { get; set; } = null;

        /// <summary>
        /// イベント開始
        /// </summary>
        /// <param name="triggerObj">起動させたマップ物</param>
        /// <param name="activate">起動方法</param>
        /// <returns>フロアに介入したかどうか</returns>
        public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
        {
            base.Start(triggerObj, activate);
            // Only Touch and MapIn are handled; any other activation returns None without calling
            // StartNext here.
            switch (activate)
            {
                case ActivateFlag.Touch:
                    return Touch();
                case ActivateFlag.MapIn:
                    return MapIn();
            }
            return MapObjectController.Decide.None;
        }

        /// <summary>
        /// 接触
        /// </summary>
        /// <returns>フロアに介入したかどうか</returns>
        private MapObjectController.Decide Touch()
        {
            // eventData[0] is 1 once the box has been opened and stays so until MapIn resets it
            // after the relock delay, so an opened box only reports that it is empty.
            if (this.eventData[0] == 1.0f)
            {
                CommonObjects.messageWindow.Push("宝箱は空だ");
                StartNext();
                return MapObjectController.Decide.ZeroStepEvent;
            }

            // Lock level from param 1; a level of 0 or below skips every key check and opens
            // directly.
            int level = (int)this.param.GetParam(1);
            if (level > 0)
            {
                // picking has to be assigned by the caller before Start; without it a locked box
                // only shows its lock level.
                if (this.picking == null)
                {
                    CommonObjects.messageWindow.Push("宝箱にはカギ(Lv" + level + ")がかかっている");
                    StartNext();
                    return MapObjectController.Decide.ZeroStepEvent;
                }
                // A true UseKey takes the key path, whose message names the item looked up in
                // mapObjectTable by ItemID; false takes the lockpicking path with its own message.
                if (this.picking.UseKey())
                {
                    int pickingLevel = this.picking.GetLevel();
                    string itemName = CommonObjects.mapObjectTable[this.picking.ItemID()].Name;
                    // The picking is cleared before the level check, so each assigned picking
                    // serves one attempt whether or not it succeeds; e.g. a Lv 2 key on a Lv 3
                    // lock fails, and the next touch without a new picking just reports the lock.
                    this.picking = null;
                    if (pickingLevel < level)
                    {
                        CommonObjects.messageWindow.Push("宝箱にはカギ(Lv" + level + ")がかかっている");
                        StartNext();
                        return MapObjectController.Decide.ZeroStepEvent;
                    }
                    CommonObjects.messageWindow.Push(itemName + "で宝箱のカギを開けた");
                    GameManager.StartWaitMessage(MessageWindow.Type.Normal);
                }
                else
                {
                    int pickingLevel = this.picking.GetLevel();
                    this.picking = null;
                    if (pickingLevel < level)
                    {
                        CommonObjects.messageWindow.Push("宝箱にはカギ(Lv" + level + ")がかかっている");
                        StartNext();
                        return MapObjectController.Decide.ZeroStepEvent;
                    }
                    CommonObjects.messageWindow.Push("宝箱をピッキングでこじ開けた");
                    GameManager.StartWaitMessage(MessageWindow.Type.Normal);
                }
            }
            else
            {
                CommonObjects.messageWindow.Push("宝箱を開けた");
                GameManager.StartWaitMessage(MessageWindow.Type.Normal);
            }

            // The opened flag and the step of opening are stored together; MapIn compares this
            // step with the current one to decide whether to relock.
            if (this.eventData != null)
            {
                this.eventData[0] = 1.0f;
                this.eventData[1] = CommonObjects.Step;
            }

            OpenTresureBox(true);
            // motherFlow is cleared and given a wait job before the coroutine starts, so the box's
            // flow stays blocked until GetItem pops that job at its end.
            this.obj.motherFlow.Clear();
            this.obj.motherFlow.PushBack(Utility.JobWait);
            GameManager.CallStartCoroutine(GetItem());

            // Only a successful opening reports OneStepEvent; every other exit of Touch reports
            // ZeroStepEvent.
            return MapObjectController.Decide.OneStepEvent;
        }

        /// <summary>
        /// 中に入っているアイテムの取得
        /// </summary>
        private IEnumerator GetItem()
        {
            // Items are not handed out until the opening message has been acknowledged and
            // WaitTouch turns false.
            while (GameManager.WaitTouch)
            {
                yield return null;
            }
            // Params from index 2 on are item ids, one item of each; with two or fewer params the
            // loop does nothing and the box just finishes.
            for (int i = 2, last = this.param.ParamCount; i < last; i++)
            {
                int id = (int)this.param.GetParam(i);
                MapObjectState state = new MapObjectState
                {
                    id = id,
                    flag = MapObjectState.Flag.Save,
                    step = CommonObjects.Step
                };
                // Yielding on Utility.GetItem hands items out one at a time; the three callbacks
                // push the message for whichever outcome it picks: into the bag, into the
                // valuables bag, or the item popping out.
                yield return Utility.GetItem(state, 1, obj,
                    (string name, int num) =>
                    {
                        CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個かばんに入れた");
                    },
                    (string name, int num) =>
                    {
                        CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個貴重品袋に入れた");
                    },
                    (string name) =>
                    {
                        CommonObjects.messageWindow.Push(name + "が飛び出した");
                    });
                GameManager.StartWaitMessage(MessageWindow.Type.Normal);
                while (GameManager.WaitTouch)
                {
                    yield return null;
                }
            }
            // Removes the wait job pushed in Touch, and only then starts the next event.
            this.obj.motherFlow.PopFront();
            StartNext();
        }

        /// <summary>
        /// 宝箱を開ける
        /// </summary>
        /// <param name="touch">プレイヤーが起こした事象か</param>
        private void OpenTresureBox(bool touch)
        {
            Animator animator = this.obj.gameObject.GetComponentInChildren<Animator>();
            // A touch plays the opening at normal speed and, only when the trigger is the player,
            // counts the box in the records and plays the lift sound.
            if (touch)
            {
                if (this.triggerObj != null && this.triggerObj.IsPlayer)
                {
                    CommonObjects.Records.TresureBox++;
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);
                }
                animator.speed = 1.0f;
            }
            else
            {
                // At speed 100 the open animation completes almost at once, so the box appears
                // already open when the floor is entered.
                animator.speed = 100.0f;
            }
            animator.SetBool("Open", true);
        }

        /// <summary>
        /// フロアに入る
        /// </summary>
        /// <returns>フロアに介入したかどうか</returns>
        private MapObjectController.Decide MapIn()
        {
            // A box never opened needs nothing restored; otherwise a negative param 0 keeps it
            // open for good, and a positive one keeps it open only while fewer steps than param 0
            // have passed since opening.
            if (this.eventData[0] == 0.0f)
            {
                //  中からアイテムを取得した事が無い
                StartNext();
                return MapObjectController.Decide.ZeroStepEvent;
            }
            else if (((int)this.param.GetParam(0)) < 0)
            {
                //  再びカギがかかることはない
                OpenTresureBox(false);
                StartNext();
                return MapObjectController.Decide.ZeroStepEvent;
            }
            else if (CommonObjects.Step - this.eventData[1] < ((int)this.param.GetParam(0)))
            {
                // Example: param 0 = 50, opened at step 100; entering at 130 gives 30 < 50 so the
                // box stays open, while at 160 the difference is 60 and the code falls through to
                // the reset below.
                OpenTresureBox(false);
                StartNext();
                return MapObjectController.Decide.ZeroStepEvent;
            }
            // Resetting the flag leaves the box in its closed pose, and the next Touch must pass
            // the same lock level again.
            eventData[0] = 0.0f;
            StartNext();
            return MapObjectController.Decide.ZeroStepEvent;
        }

        /// <summary>
        /// 開けられるか確認する
        /// </summary>
        /// <param name="picking">解錠用マップ物</param>
        /// <returns>開けられるかどうか</returns>
        public bool CanOpen(Picking picking)
        {
            // Returns false for an unlocked box; otherwise the picking's level must reach the lock
            // level, e.g. a Lv 2 picking on a Lv 2 lock gives true.
            int level = (int)param.GetParam(1);
            if (level <= 0)
            {
                return false;
            }
            return picking.GetLevel() >= level;
        }

        /// <summary>
        /// 開錠レベルの取得
        /// </summary>
        /// <returns>開錠レベル</returns>
        public int GetLevel()
        {
            return (int)param.GetParam(1);
        }
    }
}
