/*
 * Carries out a melee attack for one map object in two steps that share targetDir and targetObj.
 * Check picks a horizontal direction toward a position, or keeps the current facing, and stores
 * the nearest target in that direction. Execute then looks the target up again, spends stamina and
 * settles the result at once: an empty swing, a dodge or damage. It also queues three jobs on the
 * object's actionFlow. Those jobs play the swing animation once turning has finished, run a short
 * timed motion, and then fire the attack event and clear the stored direction and target.
 * RunningAttackMotion reports whether either of the first two jobs is still at the head of the
 * flow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive.Actions
{
    public class Attack
    {
        private readonly MapObject obj;
        /// <summary>
        /// None means no attack is pending. Execute refuses to run while it is None, so a
        /// successful Check must come first.
        /// </summary>
        private MapDirection.Type targetDir;
        private MapObject targetObj;
        /// <summary>
        /// Motion progress from 0 to 1, advanced each frame by JobUpdateAttackMotion and reset to 0
        /// when it completes.
        /// </summary>
        private float lerp;

        /// <summary>
        /// These two delegates are made once in the constructor. The same job objects are pushed on
        /// every attack, so RunningAttackMotion can recognise them at the head of the flow.
        /// </summary>
        private readonly Carving.JobFlow.Job jobStartAttackMotion;
        private readonly Carving.JobFlow.Job jobUpdateAttackMotion;

        /// <summary>
        /// Progress per second. At 3.0 the update motion lasts about a third of a second.
        /// </summary>
        private static readonly float motionSpeed = 3.0f;

        public Attack(MapObject obj)
        {
            this.obj = obj;
            this.targetDir = MapDirection.Type.None;

            jobStartAttackMotion = JobStartAttackMotion;
            jobUpdateAttackMotion = JobUpdateAttackMotion;
        }

        public MapObjectController.Decide GetAction()
        {
            return MapObjectController.Decide.Attack;
        }

        /// <summary>
        /// Fails when the object is being held (underObject is set), has no stamina left, or
        /// carries a JamAttack effect. Only the player is shown a message in that last case.
        /// </summary>
        public bool Check(MapPosition pos)
        {
            targetDir = MapDirection.Type.None;
            targetObj = null;

            if (obj.underObject != null || obj.Stamina <= 0f)
                return false;

            if ((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.JamAttack))
            {
                if (obj.IsPlayer)
                    CommonObjects.messageWindow.PushPlayer("攻撃が封じられている");
                return false;
            }

            //自分の位置なら向いている方向
            var dir = MapDirection.GetHorizontalDirection(obj.pos, pos);
            if (dir == MapDirection.Type.None)
                dir = obj.dir;

            targetDir = dir;
            // The target may be null. Check still returns true, so a swing at empty space is
            // allowed.
            targetObj = SearchTarget(dir);
            return true;
        }

        /// <summary>
        /// Fails, and clears the pending attack, when Turn() returns false, stamina is gone, or
        /// Check never set a direction. activateEffect only controls whether attack effects may
        /// trigger after a hit.
        /// </summary>
        public bool Execute(bool activateEffect)
        {
            if (!obj.Turn() || obj.Stamina <= 0f || targetDir == MapDirection.Type.None)
            {
                targetDir = MapDirection.Type.None;
                targetObj = null;
                return false;
            }

            // JamAttack is checked again because buffs can change between Check and Execute. This
            // time no message is shown.
            if ((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.JamAttack))
            {
                targetDir = MapDirection.Type.None;
                targetObj = null;
                return false;
            }

            //動いているかもしれないので取り直す
            targetObj = SearchTarget(targetDir);

            obj.ActivateAction(MapObjectController.Decide.Attack);
            // Stamina is only required to be above zero, so the cost can push it below zero. For
            // example, 2 stamina minus a weapon cost of 5 leaves -3.
            obj.Stamina -= GetUseStamina();

            var motion = GetMotion();
            lerp = 0f;

            //振り終わるまで相手のダメージ表示を待たせる
            obj.actionFlow.Clear();
            // Clear drops any queued jobs first, so the flow always runs start motion, then update
            // motion, then attack end.
            obj.actionFlow.PushBack(jobStartAttackMotion);
            obj.actionFlow.PushBack(jobUpdateAttackMotion);
            obj.actionFlow.PushBack(JobAttackEnd);

            // There are four outcomes in this order: no target, avoided by an avoid effect,
            // avoided by the battle roll, or hit. Only a hit deals damage, updates records and can
            // trigger attack effects.
            if (targetObj == null)
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Swing);
            }
            else if (targetObj.ActivateAvoidEffect(obj, targetObj))
            {
                targetObj.Avoid(obj);
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Swing);
            }
            //回避したら
            else if (Battle.Avoid(obj, targetObj))
            {
                targetObj.Avoid(obj);
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Swing);
            }
            else
            {
                float damage = Battle.WeaponAttack(obj, targetObj);

                if (obj.IsPlayer)
                {
                    CommonObjects.Records.AttackNum++;
                    CommonObjects.Records.AttackDamage += damage;
                    CommonObjects.Records.AttackMax = damage;
                    (obj as PlayerObject).AddWeaponPower(targetObj.Level);
                }

                targetObj.Damaged(obj, damage, ParticleManager.Type.Hit);

                // Both sides' status is readjusted only when an attack effect actually fired.
                if (activateEffect && obj.ActivateAttackEffect(obj, targetObj, damage))
                {
                    obj.StatusAjustment();
                    targetObj.StatusAjustment();
                }

                Utility.PlayAttackSE(obj, motion);
            }

            // Returns true on misses and dodges too, since the action itself was used.
            return true;
        }

        /// <summary>
        /// Returns false once JobAttackEnd reaches the head of the flow, even though the flow is
        /// still running.
        /// </summary>
        public bool RunningAttackMotion()
        {
            if (!obj.actionFlow.Running())
                return false;

            var job = obj.actionFlow[0];
            return job == jobStartAttackMotion || job == jobUpdateAttackMotion;
        }

        //向いている方向の攻撃範囲内で一番近いもの
        private MapObject SearchTarget(MapDirection.Type dir)
        {
            int range = obj.status.attackRange;
            MapNodeBox box = obj.GetTurnBox(dir);
            List<MapObject> list = GameManager.Map.GetNeighborMapObjects(obj.pos, box, dir, range, range, NodeTypes.CharacterNotPassItemPassItem);

            MapObject target = null;
            if (list.Count > 0)
            {
                // After sorting, the first entry that is not the attacker itself becomes the
                // target. The list is cleared after it is read.
                Utility.SortCharacter(list, obj, box);
                for (int i = 0, n = list.Count; i < n; i++)
                {
                    if (list[i] != obj)
                    {
                        target = list[i];
                        break;
                    }
                }
                list.Clear();
            }

            return target;
        }

        //武器の使用スタミナ、武器がなければキャラクターの使用スタミナ
        private int GetUseStamina()
        {
            if (obj.IsPlayer)
            {
                var equip = (obj as PlayerObject).equipItems.GetParam(Status.EquipParts.Weapon);
                if (equip != null)
                    return equip.useStamina;
            }

            return (obj as CharacterObject).actionParam.useStamina;
        }

        private MapObjectTable.Flag GetMotion()
        {
            var flag = obj.GetAttackFlag();

            // When several flags are set, Slash wins over Sting and Sting over Strike. For
            // example, Slash|Strike returns Slash, and no flag at all returns None.
            if ((flag & MapObjectTable.Flag.Slash) != 0)
                return MapObjectTable.Flag.Slash;
            if ((flag & MapObjectTable.Flag.Sting) != 0)
                return MapObjectTable.Flag.Sting;
            if ((flag & MapObjectTable.Flag.Strike) != 0)
                return MapObjectTable.Flag.Strike;

            return MapObjectTable.Flag.None;
        }

        /// <summary>
        /// Returning true keeps this job waiting at the head of the flow while the object is still
        /// turning. Returning false after triggering the animation lets the flow move on.
        /// </summary>
        private bool JobStartAttackMotion()
        {
            //旋回が終わるまで待つ
            if (obj.RunningTurn())
                return true;

            if (obj.IsPlayer)
            {
                // A None motion falls into the default branch and plays "Strike". Non-players
                // always play the single "Attack" trigger.
                switch (GetMotion())
                {
                    case MapObjectTable.Flag.Slash:
                        (obj as CharacterObject).TriggerAnimation("Slash");
                        break;
                    case MapObjectTable.Flag.Sting:
                        (obj as CharacterObject).TriggerAnimation("Sting");
                        break;
                    default:
                        (obj as CharacterObject).TriggerAnimation("Strike");
                        break;
                }
            }
            else
            {
                (obj as CharacterObject).TriggerAnimation("Attack");
            }

            return false;
        }

        private bool JobUpdateAttackMotion()
        {
            // MoveTowards stops exactly at 1. At 60 frames per second each step adds 0.05, so the
            // motion lasts 20 frames.
            lerp = Mathf.MoveTowards(lerp, 1f, motionSpeed * Time.deltaTime);
            if (lerp >= 1f)
            {
                lerp = 0f;
                return false;
            }

            return true;
        }

        private bool JobAttackEnd()
        {
            // The event fires only while the attacker is still alive. It falls back to the
            // attacker itself as the target when the swing hit nothing.
            if (obj.Life > 0f)
                obj.ActivateObjectEvent(Events.ActivateFlag.Attack, targetObj ?? obj);

            // Clearing the direction makes any later Execute fail until Check runs again.
            targetDir = MapDirection.Type.None;
            targetObj = null;
            return false;
        }
    }
}
