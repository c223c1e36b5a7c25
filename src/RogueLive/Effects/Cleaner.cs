/*
 * Cleaner is a use-only effect that asks the player to confirm, then removes saved, non-rare items
 * lying on the map. Run opens a yes/no window and replaces the player's effect flow with
 * JobChoice. JobChoice polls the window on each call until an answer arrives.
 */
using Carving;
using RogueLive.Save;

namespace RogueLive.Effects
{
	using Buff = Save.Buffs.Effect;

	public class Cleaner : Base
	{
		public Cleaner (EffectInfo info) : base (info)
		{
		}

		public override bool UseSelf (MapObject useObj)
		{
			if (param [Flag.Motion]) {
				useObj.SetActivateMotionFlow (useObj.effectFlow, true);
			}
			return Run (useObj as PlayerObject);
		}

		bool Run (PlayerObject receiveObj)
		{
			CommonObjects.soundManager.PlaySE (SoundManager.SE.Click);
			// The click sound plays before the check, so it also plays when the user is not a
			// player and false is returned.
			if (receiveObj == null) {
				return false;
			}

			CommonObjects.choicesSelecter.OpenWindow ("マップ上に設置したアイテムを全て消去しますか？", ChoicesSelecter.yesNo);
			receiveObj.effectFlow.Clear ();
			receiveObj.effectFlow.PushBack (JobChoice);
			return true;
		}

		bool JobChoice ()
		{
			// Answer 0 is yes and 1 is no. Any other value returns true, which keeps the job
			// running.
			switch (CommonObjects.choicesSelecter.UpdateWindow ()) {
			case 0:
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Succeed);
				GameManager.Map.ForEachItems ((obj) => {
					ItemTable.Param param = CommonObjects.itemTable [obj.ID];
					// An item with no table entry counts as non-rare. Even then, only objects
					// carrying the Save state flag are destroyed.
					if (param == null || !param [ItemTable.Flag.Rare]) {
						if (obj.info.state [MapObjectState.Flag.Save]) {
							obj.DestroyAndRemoveMap ();
						}
					}
				});
				return false;
			case 1:
				CommonObjects.soundManager.PlaySE (SoundManager.SE.Click);
				return false;
			}
			return true;
		}
	}
}
