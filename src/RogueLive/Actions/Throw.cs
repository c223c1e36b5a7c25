/*
 * Throws the object the character holds at a target cell. Check tests the holder's state, the
 * distance and the lifted object's own throw test, then remembers the target. Execute tests the
 * distance again, performs the throw, charges stamina and empties the hands. Every Execute path
 * resets targetPos, so each Execute needs a fresh Check.
 */
using UnityEngine;

namespace RogueLive.Actions
{
	public class Throw
	{
		private readonly MapObject			obj;
		private MapPosition					targetPos;

		public Throw(MapObject obj)
		{
			this.obj			= obj;

			targetPos			= MapPosition.InvalidPos;
		}

		public MapObjectController.Decide GetAction()
		{
			return MapObjectController.Decide.Throw;
		}

		public bool	Check(MapPosition pos)
		{
			if(obj.liftUpObject == null || obj.underObject != null || obj.Stamina <= 0f)
			{
				targetPos	= MapPosition.InvalidPos;

				return false;
			}
			else if(obj.GetForwardBox().GetDistance(obj.pos, pos, 0.5f) > obj.status.throwDistance)
			{
				targetPos	= MapPosition.InvalidPos;

				return false;
			}
			else if(obj.liftUpObject.CheckThrown(obj, pos) == true)
			{
				targetPos	= pos;

				return true;
			}

			targetPos		= MapPosition.InvalidPos;

			return false;
		}

		public bool	Execute()
		{
			if(obj.Turn() == false || obj.Stamina <= 0f)
			{
				targetPos	= MapPosition.InvalidPos;

				return false;	
			}

			if(obj.GetForwardBox().GetDistance(obj.pos, targetPos, 0.5f) > obj.status.throwDistance)
			{
				targetPos	= MapPosition.InvalidPos;

				return false;
			}

			if(obj.liftUpObject.Thrown(obj, targetPos) == true)
			{
				if(obj.IsPlayer == true)
				{
					if(CommonObjects.saveManager.commonData.settings.throwFilter == false)
						CommonObjects.messageWindow.PushPlayer(obj.Name + "は" + obj.liftUpObject.Name + "をなげた");
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);
				}

				// Throwing a character costs ThrowCharacterStamina, while any other object costs
				// ThrowItemStamina.
				if(obj.liftUpObject.IsCharacter == true)	obj.Stamina -= ParamTable.ThrowCharacterStamina;
				else										obj.Stamina -= ParamTable.ThrowItemStamina;

				(obj as CharacterObject).TriggerAnimation("Throw");

				obj.liftUpObject		= null;
				targetPos				= MapPosition.InvalidPos;

				obj.actionFlow.Clear();
				// A zero-length wait runs ahead of JobThrow, so the Lift animation ends in a later
				// job rather than inside Execute.
				obj.actionFlow.PushBackWait(0f);
				obj.actionFlow.PushBack(JobThrow);

				return true;
			}

			targetPos					= MapPosition.InvalidPos;

			return false;
		}

		private bool	JobThrow()
		{
			(obj as CharacterObject).BoolAnimation("Lift", false);

			return false;
		}
	}
}
