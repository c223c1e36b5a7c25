/*
 * Stores the object the character is lifting into the item bag and removes it from the map. Check
 * requires the character to lift one object that itself lifts nothing, while not being under
 * anything. Execute reads the lifted object straight away, so it relies on Check having passed.
 */
using UnityEngine;

namespace RogueLive.Actions
{
	public class PutInBag
	{
		private readonly MapObject			obj;

		public PutInBag(MapObject obj)
		{
			this.obj			= obj;
		}

		public MapObjectController.Decide GetAction()
		{
			return MapObjectController.Decide.PutInBag;
		}

		public bool	Check()
		{
			if(obj.liftUpObject == null || obj.underObject != null || obj.liftUpObject.liftUpObject != null)
			{
				return false;
			}

			return true;
		}

		public bool	Execute()
		{
			MapObject		lift		= obj.liftUpObject;

			// Refused when the object lacks PutIn or its state has NoPutInBag; a NoPutInDamaged
			// object is also refused while its life is below maximum.
			if(lift.param[MapObjectTable.Flag.PutIn] == true && lift.info.state[MapObjectState.Flag.NoPutInBag] == false)
			{
				ItemTable.Param	itemParam	= CommonObjects.itemTable[lift.ID];

				if(lift.param[MapObjectTable.Flag.NoPutInDamaged] == true && lift.Life < lift.status.life.Max)
				{
					CommonObjects.messageWindow.PushPlayer("傷ついたものはしまえない");

					return false;
				}

				// A null result from AutoPush means the bag had no room; rare items get their own
				// message.
				if(ItemBag.AutoPush(lift.info.state, 1, itemParam) != null)
				{
					if(itemParam[ItemTable.Flag.Rare] == true)
					{
						CommonObjects.messageWindow.PushPlayer(lift.Name + "を貴重品袋にしまった");
					}
					else
					{
						CommonObjects.messageWindow.PushPlayer(lift.Name + "をかばんにしまった");
					}
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);

					// The Dead event fires before the object is destroyed and removed from the
					// map.
					lift.ActivateObjectEvent(Events.ActivateFlag.Dead, obj);
					lift.DestroyAndRemoveMap();

					(obj as CharacterObject).BoolAnimation("Lift", false);
					obj.liftUpObject				= null;

					obj.actionFlow.Clear();
					obj.actionFlow.PushBack(JobPutIn);

					return true;
				}
				else
				{
					CommonObjects.messageWindow.PushPlayer("かばんがぱんぱんだ");

					return false;
				}
			}
			else
			{
				CommonObjects.messageWindow.PushPlayer(lift.Name + "はしまえない");

				return false;
			}
		}

		/// <summary>
		/// Finishes at once, so the queue ends right after Execute.
		/// </summary>
		private bool	JobPutIn()
		{
			return false;
		}
	}
}
