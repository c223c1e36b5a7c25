using Carving;

namespace RogueLive
{
    /// <summary>
    /// 通り抜けが出来る消失可能なアイテムクラス
    /// </summary>
    public class PassItemObject : ItemObject
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PassItemObject()
        {

        }
    }
}
