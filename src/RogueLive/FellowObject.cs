/*
 * Player-team character: after base setup and a name plate, a FellowController makes it follow the
 * player.
 */
namespace RogueLive
{
	/// <summary>
	/// プレイヤーチームキャラクタ
	/// </summary>
	public class FellowObject : CharacterObject
	{
		public FellowObject() { }

		public override void Init()
		{
			base.Init();
			this.InitNamePlate();
			this.controller = new FellowController(this, GameManager.Player);
		}

	}
}
