/*
 * Drives enemy turns. EnemyController decides each turn through a priority chain of range and
 * activation checks, an optional Lua action script, then escape, throw, skills, attack, lift,
 * chase and random movement, returning the first decision that is not None. ActionScript hosts the
 * Lua coroutine: the controller hands it the nearest hostile targets and a nearby ally, resumes
 * it, and pops whatever decision the script recorded through its exposed functions. A script
 * decision is checked again and translated into a controller decision. When the script yields
 * nothing usable, the built-in chain continues.
 */
using UnityEngine;
using MoonSharp.Interpreter.Interop;
using Lua = MoonSharp.Interpreter;

namespace RogueLive
{
    /// <summary>
    /// Marked as MoonSharp user data so the instance can be imported into Lua. Members flagged
    /// visible false are hidden from scripts, and private ones flagged visible true are exposed.
    /// </summary>
    [Lua.MoonSharpUserData]
    internal class ActionScript
    {
        /// <summary>
        /// Decisions a script can record. The controller translates Skill, Attack, Move and Escape
        /// and treats every other value as no decision.
        /// </summary>
        public enum Decide
        {
            None,
            Move,
            Turn,
            Attack,
            Lift,
            Throw,
            Skill,
            Escape,
            RandomMove
        }

        private readonly Carving.LuaManager script;
        private readonly CharacterObject obj;
        /// <summary>
        /// Set by SetObject before each resume. Any of them may be null, and the range functions
        /// treat null as out of range.
        /// </summary>
        private CharacterObject nearEnemy;
        private CharacterObject farEnemy;
        private CharacterObject fellow;
        /// <summary>
        /// The last decision recorded by a script call during the current resume; PopDecide reads
        /// it and resets it to None.
        /// </summary>
        private Decide decide;

        /// <summary>
        /// Imports this object into Lua under the name event, compiles the text as a coroutine and
        /// creates it. A failure during setup is swallowed, and because Resume also catches
        /// exceptions, a script that fails to load or run simply records no decision.
        /// </summary>
        public ActionScript(string text, CharacterObject obj)
        {
            this.obj = obj;
            try
            {
                script = new Carving.LuaManager();
                script.Import(name: "event", instance: this);
                script.CompileCoroutine(code: text);
                script.CreateCoroutine();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Skill slot index from the script's last accepted skill call. The controller reads it
        /// only when the popped decision is Skill.
        /// </summary>
        [MoonSharpVisible(visible: false)]
        public int number { get; private set; }

        /// <summary>
        /// Runs the coroutine until its next yield or its end. Decisions made during the run
        /// overwrite one another, so the last call wins.
        /// </summary>
        [MoonSharpVisible(visible: false)]
        public void Resume()
        {
            try
            {
                script.Resume();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Returns the decision and clears it, so a resume in which the script picks nothing yields
        /// None rather than the previous turn's choice.
        /// </summary>
        [MoonSharpVisible(visible: false)]
        public Decide PopDecide()
        {
            var r = decide;
            decide = Decide.None;
            return r;
        }

        [MoonSharpVisible(visible: false)]
        public void SetObject(CharacterObject nearEnemy,
                              CharacterObject farEnemy,
                              CharacterObject fellow)
        {
            this.nearEnemy = nearEnemy;
            this.farEnemy = farEnemy;
            this.fellow = fellow;
        }

        /// <summary>
        /// Exposed to scripts as a no-op, so debug calls in script text run without effect.
        /// </summary>
        [MoonSharpVisible(visible: true)]
        private void debug(string text)
        {
        }

        /// <summary>
        /// Records a skill decision only when the slot's skill can be used now, and tells the
        /// script whether it was accepted so it can pick something else. The controller checks
        /// usability again before acting.
        /// </summary>
        [MoonSharpVisible(visible: true)]
        private bool skill(int index)
        {
            var obj = this.obj;
            var actionP = obj.actionParam;
            var memberP = actionP.GetSkill(index: index);
            var param = CommonObjects.skillTable[memberP.id];
            if (obj.CheckUseSkill(state: new SkillState { id = memberP.id, level = memberP.level },
                                  param: param, skillName: memberP.nickName))
            {
                number = index;
                decide = Decide.Skill;
                return true;
            }
            return false;
        }

        [MoonSharpVisible(visible: true)]
        private void attack()
        {
            decide = Decide.Attack;
        }

        [MoonSharpVisible(visible: true)]
        private void chase()
        {
            decide = Decide.Move;
        }

        [MoonSharpVisible(visible: true)]
        private void escape()
        {
            decide = Decide.Escape;
        }

        [MoonSharpVisible(visible: true)]
        private bool real()
        {
            return obj.realDecide;
        }

        [MoonSharpVisible(visible: true)]
        private float random()
        {
            return Utility.RandomValue;
        }

        /// <summary>
        /// Returns the smaller distance to the near or far target, or int.MaxValue when neither
        /// exists. A script test such as enemyrange() &lt;= 2 therefore fails when there is no
        /// target.
        /// </summary>
        [MoonSharpVisible(visible: true)]
        private int enemyrange()
        {
            var r = int.MaxValue;
            if (nearEnemy != null)
            {
                r = Mathf.Min(a: obj.pos.GetDistance(pos: nearEnemy.pos), b: r);
            }
            if (farEnemy != null)
            {
                r = Mathf.Min(a: obj.pos.GetDistance(pos: farEnemy.pos), b: r);
            }
            return r;
        }

        /// <summary>
        /// Same rule for the ally: int.MaxValue when there is none.
        /// </summary>
        [MoonSharpVisible(visible: true)]
        private int fellowrange()
        {
            var r = int.MaxValue;
            if (fellow != null)
            {
                r = Mathf.Min(a: obj.pos.GetDistance(pos: fellow.pos), b: r);
            }
            return r;
        }

        /// <summary>
        /// Looks for a direction to face away from the threat, preferring the near target. It turns
        /// three steps from the direction toward the threat and advances one step before each test,
        /// so the first candidate is four steps round and all dirs.Length directions get tried. A
        /// direction is taken when the map gives a valid move position for the turned box and
        /// CheckTurn accepts it. It records no decision itself.
        /// </summary>
        [MoonSharpVisible(visible: true)]
        private bool turnescape()
        {
            MapPosition pos;
            if (nearEnemy != null)
            {
                pos = nearEnemy.pos;
            }
            else if (farEnemy != null)
            {
                pos = farEnemy.pos;
            }
            else
            {
                return false;
            }
            var obj = this.obj;
            var map = GameManager.Map;
            var dir = MapDirection.GetHorizontalDirection(origin: obj.pos, target: pos);
            // No horizontal direction toward the threat, so nothing is tried.
            if (dir == MapDirection.Type.None)
            {
                return false;
            }
            dir = MapDirection.Turn(dir: dir, step: 3);
            for (int i = 0, n = MapDirection.dirs.Length; i < n; ++i)
            {
                dir = MapDirection.Turn(dir: dir, step: 1);
                if (map.GetMovePosition(obj: obj, dir: dir, pos: obj.pos, up: 1,
                                        down: 2, box: obj.GetTurnBox(dir: dir)).InValid())
                {
                    continue;
                }
                if (!obj.CheckTurn(dir: dir))
                {
                    continue;
                }
                return true;
            }
            // When every direction fails, CheckTurn is called with None before failure is
            // reported.
            obj.CheckTurn(dir: MapDirection.Type.None);
            return false;
        }
    }

    /// <summary>
    /// Enemy AI. The range to targetObj and whether targetObj is in sight govern activation, and
    /// targetObj is also the goal when chasing.
    /// </summary>
    public class EnemyController : CharaController
    {
        private readonly MapObject targetObj;
        private ActionScript script;

        public EnemyController(CharacterObject obj, MapObject targetObj) : base(obj: obj)
        {
            this.targetObj = targetObj;
            InitActionScript();
        }

        /// <summary>
        /// Uses the script of the first enabled Action-type event. With no such event, script stays
        /// null and ActionScript returns None every turn.
        /// </summary>
        public void InitActionScript()
        {
            if (obj.eventInfo != null)
            {
                for (int i = 0, n = obj.eventInfo.Count; i < n; ++i)
                {
                    var item = obj.eventInfo[index: i];
                    if (item.enable)
                    {
                        if (item.type == Events.Type.Action)
                        {
                            script = new ActionScript(text: item.PopScriptFile(),
                                                       obj: obj as CharacterObject);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first non-None decision in priority order; the order of the blocks below is
        /// that priority.
        /// </summary>
        public override MapObjectController.Decide ThinkAction()
        {
            if (!CanAction())
            {
                return MapObjectController.Decide.None;
            }

            // Decisions from the base class take precedence over every enemy-specific step.
            var r = base.ThinkAction();
            if (r != MapObjectController.Decide.None)
            {
                return r;
            }

            var obj = this.obj as CharacterObject;
            var actionP = obj.actionParam;

            // The distance between this enemy's and the target's forward boxes decides both
            // activation here and chasing at the end.
            var range = obj.GetForwardBox().GetDistance(myPos: obj.pos, otherPos: targetObj.pos,
                                                        otherBox: targetObj.GetForwardBox());
            {
                // An inactive enemy acts only within activateRange; once active, it stays active
                // up to the larger of that range and the target's throw distance. Example: with
                // activateRange 5 and throwDistance 8, an active enemy at range 7 keeps acting,
                // one at range 9 deactivates and returns None, and an inactive one at range 7
                // passes this check.
                int max = actionP.activateRange;
                if (obj.Activated)
                {
                    max = Mathf.Max(a: max, b: targetObj.status.throwDistance);
                }
                if (range > max)
                {
                    obj.Activated = false;
                    return MapObjectController.Decide.None;
                }
            }

            // A neutral enemy that has not been activated only tries Always skills with no target,
            // or wanders.
            if (actionP[flag: ActionTable.Flag.Neutrality] && !obj.Activated)
            {
                r = ActionSkill(activateFlag: ActionTable.SkillParam.Flag.Always, targetObj: null);
                if (r != MapObjectController.Decide.None)
                {
                    return r;
                }
                return ActionRandomMove(rate: actionP.randomMoveRate);
            }

            // Once sight has activated it, the enemy stays active without further eyesight checks
            // until the range gate above clears it.
            if (obj.Activated || Utility.WithinEyesight(eyeObject: obj, target: targetObj, width: actionP.eyesight))
            {
                obj.Activated = true;
            }
            else
            {
                return ActionRandomMove(rate: actionP.randomMoveRate);
            }

            // Targets are gathered once here and shared by the script and by the built-in steps
            // below.
            SearchEnemy(nearEnemy: out CharacterObject nearEnemy,
                        farEnemy: out CharacterObject farEnemy,
                        fellow: out CharacterObject fellow);

            // A script decision comes before the built-in steps; None falls through to them.
            r = ActionScript(nearEnemy: nearEnemy, farEnemy: farEnemy, fellow: fellow);
            if (r != MapObjectController.Decide.None)
            {
                return r;
            }

            // Built-in escape uses a rate adjustment of 0, while the script's escape uses 1.
            r = ActionEscape(target: nearEnemy ?? farEnemy, rateAjust: 0);
            if (r != MapObjectController.Decide.None)
            {
                return r;
            }

            if (farEnemy != null)
            {
                r = ActionThrow(enemy: farEnemy);
                if (r != MapObjectController.Decide.None)
                {
                    return r;
                }
            }

            if (nearEnemy != null)
            {
                // A skill counts only if turning toward the target also gives a decision;
                // otherwise r is overwritten by the attack attempt.
                r = ActionSkill(activateFlag: ActionTable.SkillParam.Flag.Enemy, targetObj: nearEnemy);
                if (r != MapObjectController.Decide.None && ActionTurn(pos: nearEnemy.pos) != MapObjectController.Decide.None)
                {
                    return r;
                }
                r = ActionAttack(enemy: nearEnemy);
                if (r != MapObjectController.Decide.None)
                {
                    return r;
                }
            }

            if (farEnemy != null)
            {
                r = ActionSkill(activateFlag: ActionTable.SkillParam.Flag.Enemy, targetObj: farEnemy);
                if (r != MapObjectController.Decide.None && ActionTurn(pos: farEnemy.pos) != MapObjectController.Decide.None)
                {
                    return r;
                }
            }

            if (fellow != null)
            {
                r = ActionSkill(activateFlag: ActionTable.SkillParam.Flag.Fellow, targetObj: fellow);
                if (r != MapObjectController.Decide.None && ActionTurn(pos: fellow.pos) != MapObjectController.Decide.None)
                {
                    return r;
                }
            }

            // Always skills aim at farEnemy, which may be null here.
            r = ActionSkill(activateFlag: ActionTable.SkillParam.Flag.Always, targetObj: farEnemy);
            if (r != MapObjectController.Decide.None)
            {
                return r;
            }

            r = ActionLift();
            if (r != MapObjectController.Decide.None)
            {
                return r;
            }

            {
                // Chasing applies only when not adjacent and within chaseRange; for example,
                // chaseRange 6 chases at ranges 2 through 6.
                if (range > 1 && range <= actionP.chaseRange)
                {
                    r = ActionChase();
                    if (r != MapObjectController.Decide.None)
                    {
                        return r;
                    }
                }

                // When adjacent (range at most 1) the random move uses rate 1; otherwise it uses
                // the table's random move rate.
                r = ActionRandomMove(rate: range <= 1 ? 1 : actionP.randomMoveRate);
                if (r != MapObjectController.Decide.None)
                {
                    return r;
                }
            }

            return MapObjectController.Decide.None;
        }

        /// <summary>
        /// Needs the Chase flag. It tries a full route to the target first and falls back to a
        /// single step toward it.
        /// </summary>
        private MapObjectController.Decide ActionChase()
        {
            var obj = this.obj as CharacterObject;
            var actionP = obj.actionParam;
            if (actionP[flag: ActionTable.Flag.Chase] && targetObj != null)
            {
                if (obj.MakeRoute(goalPos: targetObj.pos, goalObj: targetObj,
                                  range: ParamTable.MakeRouteRangeEnemy,
                                  searchMax: ParamTable.MakeRouteTimesEnemy,
                                  searchType: MapManager.SearchType.WithoutGoal))
                {
                    return MapObjectController.Decide.Move;
                }
                if (obj.MakeRouteOneStep(goalPos: targetObj.pos))
                {
                    return MapObjectController.Decide.Move;
                }
            }
            return MapObjectController.Decide.None;
        }

        /// <summary>
        /// Scans the characters around this enemy and sorts them into hostile targets and an ally,
        /// taking them in the order the map returns them.
        /// </summary>
        private void SearchEnemy(out CharacterObject nearEnemy,
                                 out CharacterObject farEnemy,
                                 out CharacterObject fellow)
        {
            var map = GameManager.Map;
            fellow = null;
            nearEnemy = farEnemy = null;
            var selfForward = obj.GetForwardBox();
            // Reach is the larger forward box side minus 1, plus the throw distance; a 1 by 1 box
            // with throwDistance 3 scans 3 cells out and 3 high.
            var rangeMax = Mathf.Max(a: selfForward.XLength, b: selfForward.ZLength) - 1 +
                       obj.status.throwDistance;
            var list = map.GetRoundMapObjects(pos: obj.pos, dir: obj.dir, outerNum: rangeMax, height: rangeMax,
                                              types: NodeTypes.Character);
            for (int i = 0, n = list.Count; i < n; ++i)
            {
                var p = list[index: i];
                if (p == obj)
                {
                    continue;
                }
                // The player and player fellows are hostile here. The first hostile seen becomes
                // farEnemy, and the first one within attackRange becomes nearEnemy and ends the
                // scan. Both can therefore be the same object, and characters after it, allies
                // included, are never examined.
                if (p.IsPlayer || p.info.state[flag: MapObjectState.Flag.Fellow])
                {
                    if (farEnemy == null)
                    {
                        farEnemy = p as CharacterObject;
                    }
                    if (selfForward.GetDistance(myPos: obj.pos, otherPos: p.pos, otherBox: p.GetForwardBox()) <=
                        obj.status.attackRange)
                    {
                        nearEnemy = p as CharacterObject;
                        break;
                    }
                }
                else if (p.info.state[flag: MapObjectState.Flag.Enemy])
                {
                    // Enemy-flagged characters are allies of this enemy, and only the first one
                    // found is kept.
                    if (fellow == null)
                    {
                        fellow = p as CharacterObject;
                    }
                }
            }
            // Empties the returned list once the scan is done.
            list.Clear();
        }

        /// <summary>
        /// Hands the targets to the script, resumes it and translates the popped decision. Each
        /// translation is checked again here, and a decision that cannot be carried out returns
        /// None, so ThinkAction continues with its built-in steps.
        /// </summary>
        private MapObjectController.Decide ActionScript(CharacterObject nearEnemy,
                                                        CharacterObject farEnemy,
                                                        CharacterObject fellow)
        {
            if (script == null)
            {
                return MapObjectController.Decide.None;
            }

            var obj = this.obj as CharacterObject;
            var actionP = obj.actionParam;
            script.SetObject(nearEnemy: nearEnemy, farEnemy: farEnemy, fellow: fellow);
            script.Resume();
            var decide = script.PopDecide();
            switch (decide)
            {
                case RogueLive.ActionScript.Decide.Skill:
                    {
                        // script.number is the slot recorded by the script's accepted skill call.
                        var memberP = actionP.GetSkill(index: script.number);
                        var param = CommonObjects.skillTable[memberP.id];
                        if (obj.CheckUseSkill(state: new SkillState { id = memberP.id, level = memberP.level },
                                              param: param, skillName: memberP.nickName))
                        {
                            // ZeroStep skills map to the zero-step use decision and all others to
                            // the one-step one.
                            return param[flag: SkillTable.Flag.ZeroStep] ?
                                   MapObjectController.Decide.UseZeroStepSkill :
                                   MapObjectController.Decide.UseOneStepSkill;
                        }
                    }
                    break;

                case RogueLive.ActionScript.Decide.Attack:
                    // Attack needs a near target; the script's choice alone does not supply one.
                    if (nearEnemy != null)
                    {
                        var r = ActionAttack(enemy: nearEnemy);
                        if (r != MapObjectController.Decide.None)
                        {
                            return r;
                        }
                    }
                    break;
                case RogueLive.ActionScript.Decide.Move:
                    {
                        var r = ActionChase();
                        if (r != MapObjectController.Decide.None)
                        {
                            return r;
                        }
                    }
                    break;
                case RogueLive.ActionScript.Decide.Escape:
                    {
                        var r = ActionEscape(target: nearEnemy ?? farEnemy, rateAjust: 1);
                        if (r != MapObjectController.Decide.None)
                        {
                            return r;
                        }
                    }
                    break;
            }

            return MapObjectController.Decide.None;
        }
    }
}
