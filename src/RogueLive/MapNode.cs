namespace RogueLive
{
    /// <summary>
    /// マップ上に格納されるノード
    /// </summary>
    public class MapNode
    {
        /// <summary>
        /// 座標
        /// </summary>
        public MapPosition pos;
        /// <summary>
        /// ノードの種類
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// 何も無い
            /// </summary>
            None = 0,
            /// <summary>
            /// 地面(マップ物の無い空き地)
            /// </summary>
            Ground = 1,
            /// <summary>
            /// 壁(マップ物の無い不可侵区域)
            /// </summary>
            Wall = 2,
            /// <summary>
            /// 通り抜け可能なアイテム
            /// </summary>
            PassItem = 3,
            /// <summary>
            /// 通り抜け不可能なアイテム
            /// </summary>
            NotPassItem = 4,
            /// <summary>
            /// キャラクター
            /// </summary>
            Character = 5
        }

        /// <summary>
        /// ノードの種類
        /// </summary>
        public Type type
        {
            // Set independently of obj and passItem; nothing in this class keeps the three in
            // step.
            get;
            set;
        }

        /// <summary>
        /// ノードに入っているマップ物
        /// </summary>
        public MapObject obj
        {
            get;
            set;
        }

        /// <summary>
        /// ノードに入っている通り抜け可能なマップ物
        /// </summary>
        public PassItemObject passItem
        {
            // Kept apart from obj, so one node can hold a pass-through item and another map object
            // together.
            get;
            set;
        }

        /// <summary>
        /// 親ノード
        /// </summary>
        public MapNode parentNode
        {
            get;
            set;
        }

        /// <summary>
        /// トストリング
        /// </summary>
        /// <returns>文字列表現</returns>
        public override string ToString()
        {
            // Null obj or passItem become empty text here, so the result always keeps four
            // comma-separated slots, with type shown by its enum name.
            return type + "," + pos + "," + obj + "," + passItem;
        }
    }
}
