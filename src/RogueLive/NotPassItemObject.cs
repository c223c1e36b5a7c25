using Carving;

namespace RogueLive
{
    /// <summary>
    /// 通り抜けが出来ない消失可能なアイテムクラス
    /// </summary>
    public class NotPassItemObject : ItemObject
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NotPassItemObject()
        {

        }
    }
}
