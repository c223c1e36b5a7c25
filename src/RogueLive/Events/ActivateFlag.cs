using System;

namespace RogueLive.Events
{
    // イベントの起動フラグ
    [Flags]
    public enum ActivateFlag
    {
        /// <summary>
        /// Each trigger is its own bit so triggers can be combined; EventParam.Activated tests them
        /// in declaration order.
        /// </summary>
        None = 0,
        Into = 1 << 0, // 侵入時
        GoOut = 1 << 1, // 退出時
        Turn = 1 << 2, // 向き変更時
        Touch = 1 << 3, // タッチ
        Damage = 1 << 4, // ダメージ時
        Attack = 1 << 5, // 攻撃時
        Dead = 1 << 6, // 死亡時
        DeadEnd = 1 << 7, // 死亡（行動完了）時
        MapIn = 1 << 8, // マップイン時
        FadeIn = 1 << 9, // マップインフェード時
        MapOut = 1 << 10, // マップアウト時
        StepEnd = 1 << 11, // ステップ終了時
    }
}
