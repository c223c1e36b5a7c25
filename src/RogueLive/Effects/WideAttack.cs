/*
 * Strikes the characters around one chosen character, in a fan of directions centred on its
 * facing. Each hook picks which object acts as the attacker and calls Run. Run rolls for
 * activation, then attacks at once or queues JobAttack and JobWaitAttack on that character's
 * effectFlow. AttackWide collects at most one object per direction into objList, resolves a dodge
 * or weapon damage for each, then empties the list. targetObj is state shared between Run and the
 * queued jobs, so a later Run replaces the character that pending jobs act for.
 */
using System.Collections.Generic;

namespace RogueLive.Effects
{
    public class WideAttack : Base
    {
        /// <summary>
        /// Set by Run and read by JobAttack, AttackWide, AddTarget and JobWaitAttack, so it must be
        /// assigned before any of them runs.
        /// </summary>
        private CharacterObject targetObj;
        /// <summary>
        /// Scratch list for one AttackWide pass, with an initial capacity of one slot per compass
        /// direction; AttackWide clears it at the end of every pass.
        /// </summary>
        private readonly List<MapObject> objList;

        public WideAttack(EffectInfo info) : base(info) { objList = new List<MapObject>(8); }

        /// <summary>
        /// Only AttackSelf passes attack=true, so the wide strike runs at once inside the caller's
        /// attack instead of being queued on effectFlow.
        /// </summary>
        public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(attackObj as CharacterObject, false, true);
        }

        /// <summary>
        /// The hooks differ only in which object is cast to CharacterObject as the attacker. A
        /// non-character gives null and Run returns false without effect.
        /// </summary>
        public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(damageObj as CharacterObject, false, false);
        }

        public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(damageObj as CharacterObject, false, false);
        }

        public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(attackObj as CharacterObject, false, false);
        }

        public override bool Thrown(MapObject throwObj, MapObject thrownObj)
        {
            return Run(thrownObj as CharacterObject, false, false);
        }

        public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
        {
            return Run(damageObj as CharacterObject, false, false);
        }

        public override bool UseSelf(MapObject useObj)
        {
            return Run(useObj as CharacterObject, true, false);
        }

        /// <summary>
        /// Targets whatever GetTargetCharacter returns for useObj with argument 1. UseSelf and
        /// UseOther are the only hooks that pass motion=true.
        /// </summary>
        public override bool UseOther(MapObject useObj)
        {
            return Run(GetTargetCharacter(useObj, 1), true, false);
        }

        public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
        {
            return Run(riddenObj as CharacterObject, false, false);
        }

        public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
        {
            return Run(rideObj as CharacterObject, false, false);
        }

        public override bool StepEndProcess(MapObject obj)
        {
            return Run(obj as CharacterObject, false, false);
        }

        /// <summary>
        /// Returns true when the effect fires. Parameter slot 0 is the range handed to AttackWide
        /// and slot 2 the rate handed to Lottery. Nothing changes when serveObj is null or the
        /// lottery fails.
        /// </summary>
        private bool Run(CharacterObject serveObj, bool motion, bool attack)
        {
            if (serveObj == null || serveObj == null) { return false; }

            int range = (int)param[0];
            float activationRate = param[2];

            if (!Lottery(activationRate)) { return false; }

            targetObj = serveObj;

            // With motion requested and the Motion flag set, the queued jobs follow whatever
            // SetActivateMotionFlow puts in effectFlow. Otherwise the flow is emptied so they run
            // first.
            if (motion && param[Flag.Motion])
            {
                serveObj.SetActivateMotionFlow(serveObj.effectFlow, true);
            }
            else
            {
                serveObj.effectFlow.Clear();
            }

            if (attack)
            {
                AttackWide(range);
            }
            else
            {
                // Order matters: JobAttack strikes first, then JobWaitAttack keeps the flow
                // waiting while targetObj's actionFlow is running.
                serveObj.effectFlow.PushBack(new Carving.JobFlow.Job(JobAttack));
                serveObj.effectFlow.PushBack(new Carving.JobFlow.Job(JobWaitAttack));
            }

            return true;
        }

        /// <summary>
        /// Effect-flow job that looks at the cell one step ahead of targetObj in its facing. If
        /// CheckAttack accepts that cell and Attack(true) returns false, effectFlow is cleared and
        /// true is returned with no wide strike. In every other case the wide strike runs and false
        /// is returned.
        /// </summary>
        private bool JobAttack()
        {
            int range = (int)param[0];
            MapPosition attackPos = MapDirection.GetMovePosition(targetObj.pos, targetObj.dir);
            if (targetObj.CheckAttack(attackPos) && !targetObj.Attack(true))
            {
                targetObj.effectFlow.Clear();
                return true;
            }

            AttackWide(range);

            return false;
        }

        /// <summary>
        /// Direction steps by range: 1 gives -1 and +1, 2 gives -2 to +2, 3 gives -3 to +3, and 4
        /// gives -3 to +4. Any other value adds only the facing step 0. Example: range 2 facing
        /// North checks five turn steps, -2, -1, 0, +1 and +2.
        /// </summary>
        private void AttackWide(int range)
        {
            AddTarget(0);
            // objList is empty on entry, so check is 0 or 1. The loop starts at check, which skips
            // the facing target: it is never struck here, but it still blocks a duplicate of
            // itself from a side direction.
            int check = objList.Count;

            switch (range)
            {
                case 1:
                {
                    AddTarget(-1); AddTarget(+1);
                    break;
                }
                case 2:
                {
                    AddTarget(-2); AddTarget(-1); AddTarget(+1); AddTarget(+2);
                    break;
                }
                case 3:
                {
                    AddTarget(-3); AddTarget(-2); AddTarget(-1); AddTarget(+1); AddTarget(+2); AddTarget(+3);
                    break;
                }
                case 4:
                {
                    AddTarget(-3); AddTarget(-2); AddTarget(-1); AddTarget(+1); AddTarget(+2); AddTarget(+3); AddTarget(+4);
                    break;
                }
            }

            // Each target either dodges through Battle.Avoid or takes Battle.WeaponAttack damage,
            // passing 0 for both extra values and showing a Hit particle.
            for (int i = check, imax = objList.Count; i < imax; i++)
            {
                MapObject obj = objList[i];
                if (Battle.Avoid(targetObj, obj))
                {
                    obj.Avoid(targetObj);
                }
                else
                {
                    float damage = Battle.WeaponAttack(targetObj, obj, 0f, 0f);
                    obj.Damaged(targetObj, damage, ParticleManager.Type.Hit);
                }
            }

            objList.Clear();
        }

        /// <summary>
        /// Turns targetObj's facing by step and asks the map for neighbours one node away in that
        /// direction. The candidates are sorted with Utility.SortCharacter and only the first is
        /// kept, unless objList already holds it, so each object is taken at most once per pass.
        /// </summary>
        private void AddTarget(int step)
        {
            MapDirection.Type dir = MapDirection.Turn(targetObj.dir, step);
            MapNodeBox box = targetObj.GetTurnBox(dir);
            List<MapObject> list = GameManager.Map.GetNeighborMapObjects(targetObj.pos, box, dir, 1, 1, NodeTypes.CharacterNotPassItemPassItem);
            if (list.Count > 0)
            {
                Utility.SortCharacter(list, targetObj, box);
                MapObject target = list[0];
                list.Clear();
                if (!objList.Contains(target))
                {
                    objList.Add(target);
                }
            }
        }

        /// <summary>
        /// Keeps the effect flow waiting until targetObj's actionFlow stops running.
        /// </summary>
        private bool JobWaitAttack()
        {
            return targetObj.actionFlow.Running();
        }
    }
}
