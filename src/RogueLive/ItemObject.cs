/*
 * Sets up an item map object: after the base initialization, Init gives it its own damaged, turn,
 * lifted, thrown and dead action handlers, each built around this object.
 */
using Carving;
using RogueLive.Actions;

namespace RogueLive
{
    /// <summary>
    /// アイテムクラス
    /// </summary>
    public class ItemObject : MapObject
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ItemObject()
        {

        }


        /// <summary>
        /// 初期化
        /// </summary>
        public override void Init()
        {
            base.Init();
            damagedAction = new Damaged(this);
            turnAction = new Turn(this);
            liftedAction = new Lifted(this);
            thrownAction = new Thrown(this);
            deadAction = new Dead(this);
        }
    }
}
