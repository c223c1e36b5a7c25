/*
 * Turns an AI decision into a character action and provides helpers that choose those decisions.
 * Execute first gives the base controller a chance, then requires CanAction, and a sleeping
 * character spends the turn without acting. The protected Action helpers never act themselves;
 * each returns a Decide value or None. Lift, random move and escape are also gated by a random
 * roll against a rate.
 */
using Carving;
using RogueLive.Effects;
using System;
using System.Collections.Generic;

namespace RogueLive
{
	public class CharaController : MapObjectController
	{
		/// <summary>
		/// Rotation offsets, relative to the direction toward the threat, tried in this order when
		/// looking for a way to flee; the first one that yields a route wins.
		/// </summary>
		private static readonly int[] escapeDir = new int[7] { 4, 3, 5, 2, 6, 1, 7 };

		public CharaController(CharacterObject obj)
			: base(obj)
		{
		}

		public override bool Execute(Decide decide)
		{
			if (base.Execute(decide))
			{
				return true;
			}
			if (!CanAction())
			{
				return false;
			}
			CharacterObject characterObject = obj as CharacterObject;
			// A Sleep effect uses up the action: returning true reports the turn as spent without
			// doing anything.
			if (characterObject.buffs.CheckEffect((Effects.Param x) => x.type == Effects.Type.Sleep))
			{
				return true;
			}
			switch (decide)
			{
			case Decide.Move:
				return characterObject.MoveNextRoute();
			case Decide.Turn:
				return characterObject.Turn();
			case Decide.Attack:
				return characterObject.Attack(activateEffect: true);
			case Decide.Lift:
				return characterObject.Lift();
			case Decide.Throw:
				return characterObject.Throw();
			case Decide.UseOneStepSkill:
			case Decide.UseZeroStepSkill:
			case Decide.SelfSkill:
				return characterObject.UseSkill();
			// Event decisions need no character action here and count as done.
			case Decide.OneStepEvent:
			case Decide.ZeroStepEvent:
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Goes ahead only when the roll does not exceed LiftRate and the character has the Lift
		/// flag. Chooses Lift if any object found in the forward box can be lifted.
		/// </summary>
		protected Decide ActionLift()
		{
			if (Utility.RandomValue > ParamTable.LiftRate)
			{
				return Decide.None;
			}
			Decide result = Decide.None;
			ActionTable.Param actionParam = (obj as CharacterObject).actionParam;
			if (actionParam[ActionTable.Flag.Lift])
			{
				CharacterObject characterObject = obj as CharacterObject;
				List<MapObject> neighborMapObjects = GameManager.Map.GetNeighborMapObjects(obj.pos, obj.GetForwardBox(), obj.dir, 1, 1, NodeTypes.CharacterNotPassItemPassItem);
				int i = 0;
				int count = neighborMapObjects.Count;
				while (i < count)
				{
					if (characterObject.CheckLift(neighborMapObjects[i].pos))
					{
						result = Decide.Lift;
						break;
					}
					i++;
				}
				neighborMapObjects.Clear();
			}
			return result;
		}

		protected Decide ActionRandomMove(float rate)
		{
			if (Utility.RandomValue > rate)
			{
				return Decide.None;
			}
			if ((obj as CharacterObject).MakeRandomRoute())
			{
				return Decide.Move;
			}
			return Decide.None;
		}

		/// <summary>
		/// Chooses Throw only if the character can face the enemy and a throw at its position is
		/// possible; the turn itself is not returned.
		/// </summary>
		protected Decide ActionThrow(MapObject enemy)
		{
			if (ActionTurn(enemy.pos) != Decide.None && (obj as CharacterObject).CheckThrow(enemy.pos))
			{
				return Decide.Throw;
			}
			return Decide.None;
		}

		protected Decide ActionTurn(MapPosition pos)
		{
			if (obj.CheckTurn(MapDirection.GetHorizontalDirection(obj.pos, pos)))
			{
				return Decide.Turn;
			}
			return Decide.None;
		}

		/// <summary>
		/// The chance to flee is escapeRate plus rateAjust; for example, 0.3 and 0.2 give a roll
		/// threshold of 0.5. A target with no horizontal direction means no escape. Each offset
		/// from escapeDir gives a candidate move position, and the first valid one that MakeRoute
		/// can reach becomes a Move.
		/// </summary>
		protected Decide ActionEscape(MapObject target, float rateAjust)
		{
			if (target == null)
			{
				return Decide.None;
			}
			CharacterObject characterObject = obj as CharacterObject;
			ActionTable.Param actionParam = characterObject.actionParam;
			if (Utility.RandomValue > actionParam.escapeRate + rateAjust)
			{
				return Decide.None;
			}
			MapDirection.Type horizontalDirection = MapDirection.GetHorizontalDirection(obj.pos, target.pos);
			if (horizontalDirection == MapDirection.Type.None)
			{
				return Decide.None;
			}
			int i = 0;
			for (int num = escapeDir.Length; i < num; i++)
			{
				MapDirection.Type type = MapDirection.Turn(horizontalDirection, escapeDir[i]);
				MapNodeBox turnBox = characterObject.GetTurnBox(type);
				MapPosition movePosition = GameManager.Map.GetMovePosition(characterObject, type, characterObject.pos, characterObject.status.moveUp, characterObject.status.moveDown, turnBox);
				if (!movePosition.InValid() && characterObject.MakeRoute(movePosition, null, 2, 5, MapManager.SearchType.WithoutGoal))
				{
					return Decide.Move;
				}
			}
			return Decide.None;
		}

		/// <summary>
		/// Needs the Attack flag and the ability to face the enemy. Characters within attack range
		/// in that direction are sorted, and if the first is this character itself, no attack is
		/// chosen; otherwise CheckAttack on the enemy's position decides.
		/// </summary>
		protected Decide ActionAttack(MapObject enemy)
		{
			if (!(obj as CharacterObject).actionParam[ActionTable.Flag.Attack])
			{
				return Decide.None;
			}
			if (ActionTurn(enemy.pos) != Decide.None)
			{
				MapDirection.Type horizontalDirection = MapDirection.GetHorizontalDirection(obj.pos, enemy.pos);
				if (horizontalDirection == MapDirection.Type.None)
				{
					return Decide.None;
				}
				MapNodeBox turnBox = obj.GetTurnBox(horizontalDirection);
				List<MapObject> neighborMapObjects = GameManager.Map.GetNeighborMapObjects(obj.pos, turnBox, horizontalDirection, obj.status.attackRange, obj.status.attackRange, NodeTypes.Character);
				if (neighborMapObjects.Count > 0)
				{
					Utility.SortCharacter(neighborMapObjects, obj, turnBox);
					MapObject mapObject = neighborMapObjects[0];
					neighborMapObjects.Clear();
					if (mapObject == obj)
					{
						return Decide.None;
					}
					if ((obj as CharacterObject).CheckAttack(enemy.pos))
					{
						return Decide.Attack;
					}
				}
			}
			return Decide.None;
		}

		/// <summary>
		/// With a target, RotSkill chooses the skill from the facing boxes and positions of both
		/// sides, using the current direction when the target gives no horizontal direction.
		/// Without a target, only activateFlag is used.
		/// </summary>
		protected Decide ActionSkill(ActionTable.SkillParam.Flag activateFlag, MapObject targetObj)
		{
			ActionTable.Param actionParam = (obj as CharacterObject).actionParam;
			ActionTable.SkillParam skillParam;
			if (targetObj != null)
			{
				MapDirection.Type horizontalDirection = MapDirection.GetHorizontalDirection(obj.pos, targetObj.pos);
				if (horizontalDirection == MapDirection.Type.None)
				{
					horizontalDirection = obj.dir;
				}
				skillParam = actionParam.RotSkill(activateFlag, obj.GetTurnBox(horizontalDirection), obj.pos, horizontalDirection, targetObj.GetForwardBox(), targetObj.pos);
			}
			else
			{
				skillParam = actionParam.RotSkill(activateFlag);
			}
			if (skillParam.Valid())
			{
				SkillTable.Param param = CommonObjects.skillTable[skillParam.id];
				if ((obj as CharacterObject).CheckUseSkill(new SkillState
				{
					id = skillParam.id,
					level = skillParam.level
				}, param, skillParam.nickName))
				{
					// ZeroStep skills become UseZeroStepSkill in both branches. Otherwise
					// Always-flagged skills become SelfSkill and the rest become UseOneStepSkill.
					if ((activateFlag & ActionTable.SkillParam.Flag.Always) != 0)
					{
						return param[SkillTable.Flag.ZeroStep] ? Decide.UseZeroStepSkill : Decide.SelfSkill;
					}
					return param[SkillTable.Flag.ZeroStep] ? Decide.UseZeroStepSkill : Decide.UseOneStepSkill;
				}
			}
			return Decide.None;
		}
	}
}
