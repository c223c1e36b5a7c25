namespace RogueLive.Events
{
    // イベントの種類
    public enum Type
    {
        /// <summary>
        /// Values are explicit, so adding a new kind anywhere in the list leaves the existing
        /// numbers unchanged.
        /// </summary>
        None = 0,
        Unkown = 1, // 謎の箱
        Message = 2, // メッセージ
        Fishing = 3, // 釣り
        Script = 4, // スクリプト
        Door = 5, // 扉
        Camp = 6, // キャンプ
        MapOut = 7, // マップアウト
        MapIn = 8, // マップイン
        Marker = 9, // マーカー
        Destroy = 10, // 破壊
        TreasureBox = 11, // 宝箱
        Activate = 12, // 起動
        Respawn = 13, // リスポーン
        Light = 14, // ライト
        DropSet = 15, // ドロップセット
        Action = 16, // 行動スクリプト
    }
}
