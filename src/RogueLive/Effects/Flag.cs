namespace RogueLive.Effects
{
	// エフェクトのフラグ (テーブルの値)
	[System.Flags]
	public enum Flag
	{
		/// <summary>
		/// One bit per value, so a table entry ORs triggers and options together; bit 29 is the
		/// highest in use.
		/// </summary>
		Use = 1 << 0,	// 使用時
		UseOther = 1 << 1,	// 使用時 (相手)
		Attack = 1 << 2,	// 攻撃時
		AttackOther = 1 << 3,	// 攻撃時 (相手)
		Damage = 1 << 4,	// 被ダメージ時
		DamageOther = 1 << 5,	// 被ダメージ時 (相手)
		Dead = 1 << 6,	// 死亡時
		DeadOther = 1 << 7,	// 死亡時 (相手)
		Thrown = 1 << 8,	// 投げた時
		ThrownHit = 1 << 9,	// 投げて当たった時
		Ridden = 1 << 10,	// 乗られた時
		RiddenOther = 1 << 11,	// 乗られた時 (相手)
		StepEnd = 1 << 12,	// ステップ終了時
		Passive = 1 << 13,	// 常時
		Motion = 1 << 14,	// 発動モーション
		Chain = 1 << 15,	// 前の効果が発動したら発動
		UpdateStatus = 1 << 16,	// 発動後にステータス更新
		ForceActivate = 1 << 17,	// 強制発動
		InitBuff = 1 << 18,	// バフ枠を初期化
		/// <summary>
		/// Food through RecoveryDebuff follow BuffManager.Type slot order, so keep that order when
		/// adding values.
		/// </summary>
		Food = 1 << 19,	// 食べ物 (バフ枠: BuffManager.Type の順)
		Drug = 1 << 20,	// 薬
		AttackBuff = 1 << 21,	// 攻撃バフ
		DefenseBuff = 1 << 22,	// 防御バフ
		RecoveryBuff = 1 << 23,	// 回復バフ
		WeaponBuff = 1 << 24,	// 武器バフ
		ArmorBuff = 1 << 25,	// 防具バフ
		SurvivalBuff = 1 << 26,	// サバイバルバフ
		AttackDebuff = 1 << 27,	// 攻撃デバフ
		DefenseDebuff = 1 << 28,	// 防御デバフ
		RecoveryDebuff = 1 << 29,	// 回復デバフ
	}
}
