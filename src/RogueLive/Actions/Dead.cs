/*
 * Handles a map object whose Life has reached zero by queuing the death sequence on its
 * actionFlow, optionally deferred behind a Dead object event and later followed by a DeadEnd
 * event. The normal chain spins the object and logs the defeat. While the player is alive, it then
 * hands out dropped items, money and experience, and waits for a touch before the end event. Drops
 * run as a coroutine started from JobDropItem, and both of them pop flow entries themselves.
 * Destroy is separate and detaches the object from the map and from anything it carries or rides
 * on.
 */
using UnityEngine;
using static Carving.JobFlow;

namespace RogueLive.Actions
{
    public class Dead
    {
        private readonly MapObject obj;
        private float time;

        private MapObject attackedObj;

        public Dead(MapObject obj)
        {
            this.obj = obj;
        }

        public bool Execute(MapObject attackedObj)
        {
            // A destroyed object never starts the sequence again, and Execute also returns false
            // whenever Life is still above zero.
            if (obj.Destroyed)
                return false;

            if (obj.Life <= 0)
            {
                obj.StopMove();
                // An object being carried is released from its carrier, so the carrier's lift
                // animation stops and its liftUpObject no longer points at it.
                if (obj.underObject != null)
                {
                    (obj.underObject as CharacterObject).BoolAnimation("Lift", false);
                    obj.underObject.liftUpObject = null;
                }

                // Stored for the later jobs that log the kill, fire events and pass the attacker
                // to DeadEnd.
                this.attackedObj = attackedObj;
                time = 0f;

                // Dead events and rewards happen only while the player is alive, so a player death
                // skips drops, experience and the DeadEnd event.
                if (GameManager.Player.Life > 0)
                {
                    // The event gets the attacker, or the dying object itself when there is none.
                    // If an event starts, the death chain is postponed on reserveFlow until it
                    // finishes.
                    if (obj.ActivateObjectEvent(Events.ActivateFlag.Dead, attackedObj ?? obj) != MapObjectController.Decide.None)
                    {
                        obj.actionFlow.Clear();
                        obj.reserveFlow.Clear();
                        obj.reserveFlow.PushBack(JobUpdateDeadEvent);
                        return true;
                    }
                }

                // Order matters: the spin plays first, then JobDead logs the defeat and calls
                // DeadEnd, and only then are rewards given.
                obj.actionFlow.Clear();
                obj.actionFlow.PushBack(JobDeadMotion);
                obj.actionFlow.PushBack(JobDead);
                if (GameManager.Player.Life > 0)
                {
                    obj.actionFlow.PushBack(JobDropItem);
                    obj.actionFlow.PushBack(Utility.JobWait);
                    obj.actionFlow.PushBack(JobDropExp);
                    obj.actionFlow.PushBack(JobWaitDropExp);
                    obj.actionFlow.PushBack(JobStartDeadEndEvent);
                }

                return true;
            }

            return false;
        }

        private bool JobUpdateDeadEvent()
        {
            // Returns true until motherFlow stops; then it clears reserveFlow and queues the same
            // chain Execute would have queued.
            if (!obj.motherFlow.Running())
            {
                obj.reserveFlow.Clear();
                obj.actionFlow.Clear();
                obj.actionFlow.PushBack(JobDeadMotion);
                obj.actionFlow.PushBack(JobDead);
                if (GameManager.Player.Life > 0)
                {
                    obj.actionFlow.PushBack(JobDropItem);
                    obj.actionFlow.PushBack(Utility.JobWait);
                    obj.actionFlow.PushBack(JobDropExp);
                    obj.actionFlow.PushBack(JobWaitDropExp);
                    obj.actionFlow.PushBack(JobStartDeadEndEvent);
                }
            }

            return true;
        }

        private bool JobStartDeadEndEvent()
        {
            // A DeadEnd event that starts replaces both flows with a wait on motherFlow; otherwise
            // the job ends.
            if (obj.ActivateObjectEvent(Events.ActivateFlag.DeadEnd, attackedObj ?? obj) != MapObjectController.Decide.None)
            {
                obj.actionFlow.Clear();
                obj.reserveFlow.Clear();
                obj.reserveFlow.PushBack(JobUpdateDeadEndEvent);
                return true;
            }
            else
                return false;
        }

        private bool JobUpdateDeadEndEvent()
        {
            return obj.motherFlow.Running();
        }

        private bool JobDeadMotion()
        {
            // Spins at 900 degrees per second for 0.5 s, about 450 degrees in total, then resets
            // the timer.
            Vector3 eular = obj.info.rotateTransform.eulerAngles;
            eular.y += 900 * Time.deltaTime;
            obj.info.rotateTransform.eulerAngles = eular;

            time += Time.deltaTime;
            if (time >= 0.5f)
            {
                time = 0f;
                return false;
            }

            return true;
        }

        private System.Collections.IEnumerator DropItem()
        {
            // An ID with no drop table entry gives no item, item set or money.
            var dropParam = CommonObjects.dropTable[obj.ID];

            if (dropParam != null)
            {
                for (int i = 0; i < DropTable.dropItemMax; i++)
                {
                    var item = dropParam.GetDropItem(i);
                    if (!item.Valid())
                        continue;

                    // A slot drops only when Utility.RandomValue is not above its rate. If the
                    // slot names an effect, CheckDropEffect must also pass.
                    if (Utility.RandomValue > item.rate)
                        continue;

                    if (!CheckDropEffect(item))
                        continue;

                    var state = new MapObjectState
                    {
                        id = item.id,
                        step = CommonObjects.Step
                    };

                    // Each drop is awaited before the next slot. The callbacks push the message
                    // for the bag, the valuables bag, or a drop on the floor.
                    yield return Utility.GetItem(state, item.num, obj
                            , (name, num) => CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個かばんに入れた")
                            , (name, num) => CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個貴重品袋に入れた")
                            , (name) => CommonObjects.messageWindow.Push(name + "を落とした"));
                }


                // A dropSet of 0 means no item set. Otherwise the request is awaited and its
                // Current is read as the dropped object.
                if (dropParam.dropSet != 0)
                {
                    var req = CommonObjects.itemSetTable.DropItemSet(dropParam.dropSet, obj.pos, obj.dir, 1f, true);
                    yield return req;

                    var dropObj = req.Current as MapObject;

                    if (dropObj != null)
                        CommonObjects.messageWindow.Push(dropObj.Name + "を落とした");
                }

                if (dropParam.money > 0)
                {
                    // Money goes straight into the save data and the total records rather than
                    // onto the floor.
                    CommonObjects.saveManager.saveData.player.Money += dropParam.money;
                    CommonObjects.Records.TotalMoney += dropParam.money;

                    CommonObjects.messageWindow.PushPlayer(dropParam.money + "CB手に入れた");
                }
            }

            // Pops one more flow entry once every drop has been handed out; JobDropItem popped one
            // before starting this coroutine.
            obj.actionFlow.PopFront();
        }

        private bool CheckDropEffect(DropTable.DropItem dropItem)
        {
            // Items with no required effect always pass.
            if (dropItem.effectType == Effects.Type.None)
                return true;

            // The comparison ranks effects of the required type ahead of all others and, among
            // them, higher levels first. Comparing a level 2 with a level 3 effect gives 3 - 2 =
            // 1, so the level 3 one sorts earlier.
            var comp = new System.Comparison<Effects.Base>((x, y) =>
            {
                var p1 = x.param.type == dropItem.effectType;
                var p2 = y.param.type == dropItem.effectType;

                //要求効果のみ
                if (p1 == true && p2 == false)
                    return -1;
                if (p1 == false && p2 == true)
                    return +1;

                //ふたつとも、要求効果
                if (p1 && p2)
                    return (y as Effects.DropItem).GetLevel() - (x as Effects.DropItem).GetLevel();

                return -1;
            });

            // Passive skills, then buffs, then the player's own passive effects are checked in
            // turn. The first DropItem effect whose level reaches needLevel grants the item and
            // pushes a message naming it.
            var effect = GameManager.Player.GetPassiveSkillEffect(comp) as Effects.DropItem;
            if (effect != null && effect.GetLevel() >= dropItem.needLevel)
            {
                CommonObjects.messageWindow.PushPlayer(effect.BuffName() + "の効果でアイテムを入手");
                return true;
            }

            effect = GameManager.Player.buffs.GetEffect(comp) as Effects.DropItem;
            if (effect != null && effect.GetLevel() >= dropItem.needLevel)
            {
                CommonObjects.messageWindow.PushPlayer(effect.BuffName() + "の効果でアイテムを入手");
                return true;
            }

            // This search also requires the Passive flag, so only passive effects of the required
            // type rank first.
            effect = GameManager.Player.GetEffect(new System.Comparison<Effects.Base>((x, y) =>
            {
                var p1 = x.param.type == dropItem.effectType && x.param[Effects.Flag.Passive];
                var p2 = y.param.type == dropItem.effectType && y.param[Effects.Flag.Passive];

                //要求効果のみ
                if (p1 == true && p2 == false)
                    return -1;
                if (p1 == false && p2 == true)
                    return +1;

                //ふたつとも、要求効果
                if (p1 && p2)
                    return (y as Effects.DropItem).GetLevel() - (x as Effects.DropItem).GetLevel();

                return -1;
            })) as Effects.DropItem;
            if (effect != null && effect.GetLevel() >= dropItem.needLevel)
            {
                CommonObjects.messageWindow.PushPlayer(effect.BuffName() + "の効果でアイテムを入手");
                return true;
            }

            return false;
        }

        private bool JobDropItem()
        {
            // Summoned or tamed objects drop nothing. In both branches the flow entry is popped
            // before returning.
            if (!obj.info.state[MapObjectState.Flag.Summon] && !obj.info.state[MapObjectState.Flag.Tame])
            {
                obj.actionFlow.PopFront();
                GameManager.CallStartCoroutine(DropItem());
                return true;
            }
            else
            {
                obj.actionFlow.PopFront();
                return false;
            }
        }

        private bool JobDropExp()
        {
            var dropParam = CommonObjects.dropTable[obj.ID];

            // Experience follows the same rule: no table entry, or a summoned or tamed object,
            // means no experience.
            if (dropParam != null && !obj.info.state[MapObjectState.Flag.Summon] && !obj.info.state[MapObjectState.Flag.Tame])
                Utility.GetExp(dropParam.exp);

            return false;
        }

        private bool JobWaitDropExp()
        {
            // Holds the flow while GameManager.WaitTouch is true.
            return GameManager.WaitTouch;
        }

        private bool JobDead()
        {
            if (obj.IsCharacter)
                CommonObjects.messageWindow.Push(obj.Name + "はちからつきた", obj);

            // Kills and breaks are recorded only when the player dealt the final blow; characters
            // count as kills and other objects as breaks.
            if (attackedObj != null && attackedObj.IsPlayer)
            {
                if (obj.IsCharacter)
                    CommonObjects.Records.KillNum++;
                else
                    CommonObjects.Records.BreakNum++;
            }

            obj.DeadEnd(attackedObj);
            return false;
        }

        public bool Destroy()
        {
            // The object is hidden, not destroyed.
            obj.gameObject.SetActive(false);

            // An object riding on another was already taken off its node when it was lifted, so
            // only free-standing objects are removed here.
            if (obj.underObject == null)
                GameManager.Map.RemoveMapObjectFromNode(obj.pos, obj.info.type, obj.GetForwardBox());

            // Anything this object carries is dropped before it disappears.
            Utility.DropLiftedObject(obj.liftUpObject, true);

            if (obj.underObject != null)
            {
                (obj.underObject as CharacterObject).BoolAnimation("Lift", false);
                obj.underObject.liftUpObject = null;
                obj.underObject = null;
            }

            return true;
        }
    }
}
