/*
 * Gives a map object the behaviour of a character: it builds one action object per kind of action,
 * loads its action parameters from the action table by ID, and turns its passive skills into
 * effect objects. Most public action methods forward to those action objects or to the assigned
 * controller, which decides and executes turns. Each Activate…Effect hook first runs the base
 * class hook, then the passive skill effects in list order, and for some hooks the buff manager,
 * and reports whether anything fired. Init has to run before the other members, since it creates
 * the actions, buffs, actionParam and skillEffects that they dereference.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using RogueLive.Actions;
using RogueLive.Effects;

namespace RogueLive
{
    public class CharacterObject : MapObject
    {
        /// <summary>
        /// Holds the timed buffs and debuffs; StatusAjustment reads them, and the attack, damage,
        /// avoid and step-end hooks consult them after the skill effects.
        /// </summary>
        public BuffManager buffs { get; private set; }
        /// <summary>
        /// Row of the action table for this object's ID, set in Init; it supplies the skill slots
        /// read by CreateSkillEffect and GetSkillLevel.
        /// </summary>
        public ActionTable.Param actionParam { get; private set; }
        /// <summary>
        /// Decides and runs this character's turns. DecideAction, GetAction, ResetAction and
        /// ExecuteAction dereference it without a check, so a subclass such as EnemyObject assigns
        /// it after base Init.
        /// </summary>
        public MapObjectController controller { get; set; }
        /// <summary>
        /// Only stored here; enemy Lua scripts read it through their real() function.
        /// </summary>
        public bool realDecide { get; set; }

        protected Fall fallAction { get; set; }
        protected Attack attackAction { get; set; }
        protected Move moveAction { get; set; }
        protected Lift liftAction { get; set; }
        protected Throw throwAction { get; set; }
        protected UseSkill useSkillAction { get; set; }

        /// <summary>
        /// Effects built from passive skills in Init. Every hook walks them in insertion order,
        /// which is skill slot order and then effect slot order.
        /// </summary>
        protected List<Effects.Base> skillEffects { get; private set; }
        protected Animator animator { get; private set; }

        /// <summary>
        /// Text label shown above the character; null until InitNamePlate runs and again after
        /// DestroyNamePlate.
        /// </summary>
        private TextMeshPro namePlate;

        public override void Init()
        {
            // Runs first so that the base class state used below is initialised before the action
            // objects and table lookups.
            base.Init();

            // The damaged, turn, lifted, thrown and dead action fields are inherited; the rest are
            // declared in this class. Each action object is given this character.
            damagedAction = new Damaged(obj: this);
            attackAction = new Attack(obj: this);
            turnAction = new Turn(obj: this);
            moveAction = new Move(obj: this);
            liftAction = new Lift(obj: this);
            throwAction = new Throw(obj: this);
            liftedAction = new Lifted(obj: this);
            thrownAction = new Thrown(obj: this);
            fallAction = new Fall(obj: this);
            deadAction = new Dead(obj: this);
            useSkillAction = new UseSkill(obj: this);

            buffs = new BuffManager();
            // Has to come before CreateSkillEffect, which reads its skill slots from actionParam.
            actionParam = CommonObjects.actionTable[ID];
            // Searches this object and its children, so the Animator may sit on a child model.
            // When none exists it stays null, and every animation helper checks for that.
            animator = gameObject.transform.GetComponentInChildren<Animator>();

            CreateSkillEffect();

            // A sleep flag set on the map object is turned into a buff: the flag is cleared and a
            // Sleep jam action is pushed with duration -1. From then on sleep is tracked only
            // through buffs, and ActivateAction erases it.
            if (info.state[MapObjectState.Flag.Sleep])
            {
                info.state.SetFlag(flag: MapObjectState.Flag.Sleep, b: false);
                var param = new Effects.Param(type: Effects.Type.Sleep,
                                              flag: Effects.Flag.InitBuff | Effects.Flag.RecoveryDebuff,
                                              p0: 0, p1: 0, p2: 0, p3: 0, p4: 0);
                buffs.PushBuff("睡眠", new JamAction(info: new EffectInfo { param = param }, 
                                                     type: JamAction.Type.Sleep), duration: -1);
            }
        }

        /// <summary>
        /// Does nothing when no plate exists.
        /// </summary>
        public void SetDrawDistanceNamePlate(bool enabled)
        {
            if (namePlate != null)
            {
                namePlate.gameObject.SetActive(enabled);
            }
        }

        /// <summary>
        /// The Animator setters are skipped while the GameObject is inactive or no Animator was
        /// found, so callers need not check either case.
        /// </summary>
        public void TriggerAnimation(string condition)
        {
            if (animator != null && gameObject.activeSelf)
            {
                animator.SetTrigger(name: condition);
            }
        }

        public void BoolAnimation(string condition, bool value)
        {
            if (animator != null && gameObject.activeSelf)
            {
                animator.SetBool(name: condition, value: value);
            }
        }

        public void IntegerAnimation(string condition, int value)
        {
            if (animator != null && gameObject.activeSelf)
            {
                animator.SetInteger(name: condition, value: value);
            }
        }

        /// <summary>
        /// Unlike the typed setters, this one first looks the parameter up by name and then
        /// dispatches on its type. A Bool receives value, a Trigger is fired and value is ignored,
        /// and Int or Float parameters or unknown names are left untouched.
        /// </summary>
        public void PlayAnimation(string condition, bool value)
        {
            if (animator != null && gameObject.activeSelf)
            {
                var m = Array.Find(array: animator.parameters, match: x => x.name == condition);
                if (m != null)
                {
                    switch (m.type)
                    {
                        case AnimatorControllerParameterType.Bool:
                            animator.SetBool(name: condition, value: value);
                            break;

                        case AnimatorControllerParameterType.Trigger:
                            animator.SetTrigger(name: condition);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the normalizedTime of layer 0, whose integer part counts completed loops.
        /// Without an Animator it returns 1, the value at the end of one pass, so the animation
        /// reads as finished.
        /// </summary>
        public float AnimationTime()
        {
            if (animator != null)
            {
                return animator.GetCurrentAnimatorStateInfo(layerIndex: 0).normalizedTime;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Builds skillEffects from the passive skills in the valid slots. For each effect slot up
        /// to effectMax it asks Effects.Manager for an effect, and keeps it only if the result is
        /// non-null and its Passive check on this character returns true. Example: one passive
        /// skill whose slots yield A, null and C, where only A passes Passive, leaves just A in the
        /// list. Non-passive skills add nothing here.
        /// </summary>
        private void CreateSkillEffect()
        {
            skillEffects = new List<Effects.Base>();
            for (var i = 0; i < ActionTable.skillMax; ++i)
            {
                var skillP = actionParam.GetSkill(index: i);
                if (skillP.Valid())
                {
                    var param = CommonObjects.skillTable[skillP.id];
                    if (param[flag: SkillTable.Flag.Passive])
                    {
                        for (var j = 0; j < SkillTable.effectMax; ++j)
                        {
                            var effect = Effects.Manager.Create(new EffectInfo {
                                name = param.name,
                                param = param.GetEffect(index: j),
                                skillParam = param,
                                level = skillP.level
                            });
                            if (effect != null && effect.Passive(obj: this))
                            {
                                skillEffects.Add(item: effect);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// DecideAction asks the controller for a new decision, while GetAction returns the one it
        /// already holds without deciding again.
        /// </summary>
        public MapObjectController.Decide DecideAction()
        {
            return controller.DecideAction();
        }

        public MapObjectController.Decide GetAction()
        {
            return controller.decide;
        }

        public void ResetAction()
        {
            controller.ResetAction();
        }

        /// <summary>
        /// ActivateDamageEffect skips non-forced damage effects when the attacker has the Damaged
        /// flag set. Clearing the flag here, before each execution, limits that suppression to a
        /// flag raised after this character's latest executed action.
        /// </summary>
        public bool ExecuteAction(MapObjectController.Decide action)
        {
            info.state.SetFlag(flag: MapObjectState.Flag.Damaged, b: false);
            return controller.Execute(action: action);
        }

        /// <summary>
        /// Instantiates the shared prefab, parents it to this object and places it 0.1 above the
        /// top of the box. For example, a box with YLength 2 puts the plate at local y 1.1.
        /// </summary>
        public void InitNamePlate()
        {
            namePlate = UnityEngine.Object.Instantiate(original: CommonObjects.namePlate).GetComponent<TextMeshPro>();
            namePlate.transform.SetParent(parent: gameObject.transform);
            namePlate.SetText(text: param.NamePlateName);
            namePlate.transform.localPosition = new Vector3(x: 0, y: Box.YLength / 2.0f + 0.1f, z: 0);
        }

        /// <summary>
        /// Expects a plate to exist, because namePlate is dereferenced without a check. Clearing it
        /// afterwards turns later UpdateNamePlate and SetDrawDistanceNamePlate calls into no-ops.
        /// </summary>
        public void DestroyNamePlate()
        {
            UnityEngine.Object.Destroy(obj: namePlate.gameObject);
            namePlate = null;
        }

        /// <summary>
        /// Refreshes the text from NamePlateName; like DestroyNamePlate, it needs a plate to exist.
        /// </summary>
        public void LevelUpNamaPlate()
        {
            namePlate.SetText(text: param.NamePlateName);
        }

        /// <summary>
        /// Aligns the plate with the camera's forward vector so the text faces the view, then tints
        /// it by remaining life.
        /// </summary>
        public void UpdateNamePlate()
        {
            if (namePlate != null)
            {
                namePlate.transform.forward = CommonObjects.cameraController.mainCamera.transform.forward;

                // Thresholds are checked from low to high: a ratio of 0.2 gives (1, 0.2, 0.2), 0.3
                // gives (0.5, 1, 0), and 0.5 or more gives white.
                if (status.life.Ratio < 0.25f)
                {
                    namePlate.color = new Color(r: 1, g: 0.2f, b: 0.2f);
                }
                else if (status.life.Ratio < 0.5f)
                {
                    namePlate.color = new Color(r: 0.5f, g: 1, b: 0.0f);
                }
                else
                {
                    namePlate.color = Color.white;
                }
            }
        }

        /// <summary>
        /// Recomputes status from this character's buffs and action parameters. The hooks below
        /// call it right after any effect flagged UpdateStatus fires, so later effects in the same
        /// pass see the new values.
        /// </summary>
        public override void StatusAjustment()
        {
            status.UpdateStatus(obj: this, buffs: buffs, actionParam: actionParam);
        }

        /// <summary>
        /// This method and the ones after it, up to UseSkill, forward to the action object of the
        /// same kind and return its result unchanged.
        /// </summary>
        public bool FallGround(bool damaged)
        {
            return fallAction.Execute(damaged: damaged);
        }

        public virtual bool CheckAttack(MapPosition pos)
        {
            return attackAction.Check(pos: pos);
        }

        public bool Attack(bool activateEffect)
        {
            return attackAction.Execute(activateEffect: activateEffect);
        }

        public override bool RunningAttackMotion()
        {
            return attackAction.RunningAttackMotion();
        }

        public bool MakeRandomRoute()
        {
            return moveAction.MakeRandomRoute();
        }

        public override void StopMove()
        {
            moveAction.StopMove();
        }

        public bool CheckMoveNextRoute()
        {
            return moveAction.CheckMoveNextRoute();
        }

        public bool MoveNextRoute()
        {
            return moveAction.MoveNextRoute();
        }

        public bool ForceMoveNextRoute()
        {
            return moveAction.ForceMoveNextRoute();
        }

        public bool RouteMoving()
        {
            return moveAction.RouteMoving();
        }

        public bool MakeRoute(MapPosition goalPos, MapObject goalObj, int range, int searchMax, MapManager.SearchType searchType)
        {
            return moveAction.MakeRoute(goalPos: goalPos, goalObj: goalObj,
                                        range: range, searchMax: searchMax, searchType: searchType);
        }

        public bool MakeRouteOneStep(MapPosition goalPos)
        {
            return moveAction.MakeRouteOneStep(goalPos: goalPos);
        }

        public bool ForceSlide(MapPosition goalPos)
        {
            return moveAction.ForceSlide(goalPos: goalPos);
        }

        public bool CheckLift(MapPosition pos)
        {
            return liftAction.Check(pos: pos);
        }

        public bool Lift()
        {
            return liftAction.Execute();
        }

        public bool CheckThrow(MapPosition pos)
        {
            return throwAction.Check(pos: pos);
        }

        public virtual bool Throw()
        {
            return throwAction.Execute();
        }

        public virtual bool CheckUseSkill(SkillState state, SkillTable.Param param, string skillName)
        {
            return useSkillAction.Check(state: state, param: param, skillName: skillName);
        }

        public virtual bool UseSkill()
        {
            return useSkillAction.Execute();
        }

        /// <summary>
        /// Returns the level of the first valid slot holding the skill ID. When no slot matches it
        /// returns 0, so 0 also means the skill is not learned.
        /// </summary>
        public virtual int GetSkillLevel(int id)
        {
            for (var i = 0; i < ActionTable.skillMax; ++i)
            {
                var skillP = actionParam.GetSkill(index: i);
                if (skillP.Valid() && skillP.id == id)
                {
                    return skillP.level;
                }
            }
            return 0;
        }

        /// <summary>
        /// Erasing any sleep buff after the base activation wakes the character. The message is
        /// pushed only when Erase reports a match, and the erase callback does nothing.
        /// </summary>
        public override void ActivateAction(MapObjectController.Decide decide)
        {
            base.ActivateAction(decide: decide);

            if (buffs.Erase(pred: x => x.type == Effects.Type.Sleep, action: x => { }))
            {
                CommonObjects.messageWindow.Push(text: Name + "は目を覚ました", obj: this);
            }
        }

        /// <summary>
        /// Runs the base hook, then every passive effect flagged Attack (AttackSelf) or
        /// AttackOther, then the buffs. It returns true if any of them reported firing.
        /// </summary>
        public override bool ActivateAttackEffect(MapObject attackObj, MapObject damageObj, float damage)
        {
            var r = base.ActivateAttackEffect(attackObj: attackObj, damageObj: damageObj, damage: damage);

            // Each effect's chain is set to whether the previous effect fired in this pass.
            // Example: with effects A, B and C where only A fires, B.chain is true and C.chain is
            // false; the first effect always gets false. The other hooks use the same rule.
            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.Attack] &&
                    p.AttackSelf(attackObj: attackObj, damageObj: damageObj, damage: damage))
                {
                    // Status is recomputed at once so that the next effect works with the updated
                    // values.
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }

                if (p.param[flag: Effects.Flag.AttackOther] &&
                    p.AttackOther(attackObj: attackObj, damageObj: damageObj, damage: damage))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }
            }

            if (buffs.Attack(attackObj: attackObj, damageObj: damageObj, damage: damage))
            {
                r = true;
            }

            return r;
        }

        /// <summary>
        /// Follows the same pattern as ActivateAttackEffect for Damage and DamageOther effects,
        /// with an extra gate on the attacker.
        /// </summary>
        public override bool ActivateDamageEffect(MapObject attackObj, MapObject damageObj, float damage)
        {
            var r = base.ActivateDamageEffect(attackObj: attackObj, damageObj: damageObj, damage: damage);

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.Damage])
                {
                    // An effect runs when there is no attacker, when the attacker's Damaged flag
                    // is clear, or when the effect is flagged ForceActivate. For example, an
                    // attacker flagged Damaged since its last ExecuteAction triggers only
                    // ForceActivate effects.
                    if (attackObj == null || !attackObj.info.state[flag: MapObjectState.Flag.Damaged] ||
                        p.param[flag: Effects.Flag.ForceActivate])
                    {
                        if (p.DamageSelf(attackObj: attackObj, damageObj: damageObj, damage: damage))
                        {
                            if (p.param[flag: Effects.Flag.UpdateStatus])
                            {
                                StatusAjustment();
                            }
                            r = true;
                            chain = true;
                        }
                    }
                }

                if (p.param[flag: Effects.Flag.DamageOther])
                {
                    if (attackObj == null || !attackObj.info.state[flag: MapObjectState.Flag.Damaged] ||
                        p.param[flag: Effects.Flag.ForceActivate])
                    {
                        if (p.DamageOther(attackObj: attackObj, damageObj: damageObj, damage: damage))
                        {
                            if (p.param[flag: Effects.Flag.UpdateStatus])
                            {
                                StatusAjustment();
                            }
                            r = true;
                            chain = true;
                        }
                    }
                }
            }

            // Buffs run after all the skill effects; they can set the result but leave the chain
            // values alone.
            if (buffs.Damage(attackObj: attackObj, damageObj: damageObj, damage: damage))
            {
                r = true;
            }

            return r;
        }

        /// <summary>
        /// Only skill effects run here; this hook and the thrown, thrown-hit, use and ridden hooks
        /// consult no buffs.
        /// </summary>
        public override bool ActivateDeadEffect(MapObject attackObj, MapObject damageObj)
        {
            var r = base.ActivateDeadEffect(attackObj: attackObj, damageObj: damageObj);

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.Dead] &&
                    p.DeadSelf(attackObj: attackObj, damageObj: damageObj))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }

                if (p.param[flag: Effects.Flag.DeadOther] &&
                    p.DeadOther(attackObj: attackObj, damageObj: damageObj))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }
            }

            return r;
        }

        /// <summary>
        /// Thrown has a single flag, so each effect gets at most one call.
        /// </summary>
        public override bool ActivateThrownEffect(MapObject throwObj, MapObject thrownObj)
        {
            var r = base.ActivateThrownEffect(throwObj: throwObj, thrownObj: thrownObj);

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.Thrown] &&
                    p.Thrown(throwObj: throwObj, thrownObj: thrownObj))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }
            }

            return r;
        }

        public override bool ActivateThrownHitEffect(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
        {
            var r = base.ActivateThrownHitEffect(throwObj: throwObj, thrownObj: thrownObj, damageObj: damageObj, damage: damage);

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.ThrownHit] &&
                    p.ThrownHit(throwObj: throwObj, thrownObj: thrownObj, damageObj: damageObj, damage: damage))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }
            }

            return r;
        }

        /// <summary>
        /// Use and UseOther may both fire for the same effect, and either one sets chain for the
        /// next effect.
        /// </summary>
        public override bool ActivateUseEffect(MapObject useObj)
        {
            var r = base.ActivateUseEffect(useObj: useObj);

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.Use] && p.UseSelf(useObj: useObj))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }

                if (p.param[flag: Effects.Flag.UseOther] && p.UseOther(useObj: useObj))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }
            }

            return r;
        }

        public override bool ActivateRiddenEffect(MapObject rideObj, MapObject riddenObj)
        {
            var r = base.ActivateRiddenEffect(rideObj: rideObj, riddenObj: riddenObj);

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.Ridden] && p.RiddenSelf(rideObj: rideObj, riddenObj: riddenObj))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }

                if (p.param[flag: Effects.Flag.RiddenOther] && p.RiddenOther(rideObj: rideObj, riddenObj: riddenObj))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }
            }

            return r;
        }

        /// <summary>
        /// Avoid is called on every effect with no flag check, so each effect's own Avoid decides
        /// whether it applies. Buffs are consulted afterwards.
        /// </summary>
        public override bool ActivateAvoidEffect(MapObject attackObj, MapObject damageObj)
        {
            var r = base.ActivateAvoidEffect(attackObj: attackObj, damageObj: damageObj);

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.Avoid(attackObj: attackObj, damageObj: damageObj))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }
            }

            if (buffs.Avoid(attackObj: attackObj, damageObj: damageObj))
            {
                r = true;
            }

            return r;
        }

        /// <summary>
        /// Skill effects flagged StepEnd run first, then BuffProcess advances the buffs. The buff
        /// step does not change the returned value.
        /// </summary>
        public override bool ActivateStepEndEffect()
        {
            var r = base.ActivateStepEndEffect();

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.StepEnd] && p.StepEndProcess(obj: this))
                {
                    if (p.param[flag: Effects.Flag.UpdateStatus])
                    {
                        StatusAjustment();
                    }
                    r = true;
                    chain = true;
                }
            }

            buffs.BuffProcess(obj: this);

            return r;
        }

        /// <summary>
        /// Passes status itself to each Passive-flagged effect and does not call StatusAjustment
        /// afterwards.
        /// </summary>
        public override bool ActivatePassiveEffect()
        {
            var r = base.ActivatePassiveEffect();

            var chain = false;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var p = skillEffects[i];

                p.chain = chain;
                chain = false;

                if (p.param[flag: Effects.Flag.Passive] && p.StatusAjustment(status: status))
                {
                    r = true;
                    chain = true;
                }
            }

            return r;
        }

        /// <summary>
        /// Picks one effect with the comparison. The first item is accepted only if comparing it
        /// with itself gives 0, and after that an item replaces the current best whenever
        /// compare(best, item) is positive. Example: with a compare that subtracts a numeric key,
        /// keys 2, 1 and 3 give 2 first (2-2=0), then 1 (2-1&gt;0), and 3 is rejected (1-3&lt;0).
        /// The list is empty → null.
        /// </summary>
        public Effects.Base GetPassiveSkillEffect(System.Comparison<Effects.Base> compare)
        {
            Effects.Base best = null;
            for (int i = 0, n = skillEffects.Count; i < n; ++i)
            {
                var item = skillEffects[i];
                if (best == null)
                {
                    if (compare.Invoke(x: item, y: item) == 0)
                    {
                        best = item;
                    }
                }
                else if (compare.Invoke(x: best, y: item) > 0)
                {
                    best = item;
                }
            }
            return best;
        }
    }
}
