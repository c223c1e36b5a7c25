/*
 * At Init, the Fellow state flag chooses the controller: FellowController if set, otherwise
 * NPCController, each aimed at the player.
 */
namespace RogueLive
{
	/// <summary>
	/// キャラクタ
	/// </summary>
	public class NPCObject : CharacterObject
	{
		public NPCObject() { }

		public override void Init()
		{
			base.Init();
			this.InitNamePlate();
			if (info.state[MapObjectState.Flag.Fellow])
			{
				this.controller = new FellowController(this, GameManager.Player);
			}
			else
			{
				this.controller = new NPCController(this, GameManager.Player);
			}
		}
	}
}
