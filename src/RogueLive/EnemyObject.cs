/*
 * Initialises an enemy and picks its controller: fellow-flagged enemies get a FellowController
 * aimed at the player and a name plate, others get EnemyController.
 */
namespace RogueLive
{
    public class EnemyObject : CharacterObject
    {
        public override void Init()
        {
            base.Init();

            if (info.state[MapObjectState.Flag.Fellow])
            {
                controller = new FellowController(obj: this, targetObj: GameManager.Player);
                InitNamePlate();
            }
            else
            {
                controller = new EnemyController(obj: this, targetObj: GameManager.Player);
            }
        }
    }
}
