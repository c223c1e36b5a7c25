/*
 * Turns an EffectInfo into the effect object that implements it by switching on info.param.type.
 * Many types share one class and differ only by a constructor argument, such as the stat a status
 * change touches or the element of a bomb, breath or weapon buff; a few groups share a class with
 * no argument and leave the type in param. Base.DeserializeEffect routes saved nested effects
 * through Create as well. A debug-only Test collects the enum's values into a set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static RogueLive.Save.Buffs;

namespace RogueLive.Effects
{
	/// <summary>
	/// All members are static and the class holds no state, so Create can be called from anywhere,
	/// including from inside an effect while it is being restored from a save.
	/// </summary>
	public class Manager
	{
		// エフェクトの作成
		public static Base Create(EffectInfo info)
		{
			// Sub-kind names do not always match the Type names: BombHeat builds Bomb.Type.Fire,
			// BombCold Bomb.Type.Ice, HeatWeapon WeaponBuff.Type.Fire, HeatBreath Breath.Type.Fire
			// and PoisonArmor ArmorBuff.Type.Poson. For StatusUp and StatusDown, the Weapon,
			// Defence, Base and Move change kinds are given Status.ExtendParameters.Accuracy as
			// the stat, while the Other kind carries the stat the type names, for example LifeUp
			// with Life.
			switch (info.param.type)
			{
				// 多重攻撃
				case Type.MultiAttack: return new MultiAttack(info);
				// 物や魔物を召喚
				case Type.MakeObject: return new MakeObject(info);
				// 最大体力回復値に回復
				case Type.RecoveryLife: return new RecoverStatus(info, Status.ExtendParameters.Life);
				// 最大気力に回復
				case Type.RecoveryStamina: return new RecoverStatus(info, Status.ExtendParameters.Stamina);
				// 最大霊力に回復
				case Type.RecoverySpirit: return new RecoverStatus(info, Status.ExtendParameters.Spirit);
				// 最大抵抗力に回復
				case Type.RecoveryResistance: return new RecoverStatus(info, Status.ExtendParameters.Resistance);
				// 最大魔法防御に回復
				case Type.RecoveryMentalDefence: return new RecoverStatus(info, Status.ExtendParameters.MentalDefence);
				// 体力回復
				case Type.RegenerateLife: return new RegenerateStatus(info, Status.ExtendParameters.Life);
				// 気力回復
				case Type.RegenerateStamina: return new RegenerateStatus(info, Status.ExtendParameters.Stamina);
				// 霊力回復
				case Type.RegenerateSpirit: return new RegenerateStatus(info, Status.ExtendParameters.Spirit);
				// 魔抗力回復
				case Type.RegenerateResistance: return new RegenerateStatus(info, Status.ExtendParameters.Resistance);
				// 魔法防御力回復
				case Type.RegenerateMentalDefence: return new RegenerateStatus(info, Status.ExtendParameters.MentalDefence);
				// 【状態系】斬撃ダメージから持ち物か体を爆発 足元は爆発しない
				case Type.BombSlash: return new Bomb(info, Bomb.Type.Slash);
				// 【状態系】刺突ダメージから持ち物か体を爆発 足元は爆発しない
				case Type.BombSting: return new Bomb(info, Bomb.Type.Sting);
				// 【状態系】打撃ダメージから持ち物か体を爆発 足元は爆発しない
				case Type.BombStrike: return new Bomb(info, Bomb.Type.Strike);
				// 【状態系】火炎ダメージから持ち物か体を爆発 足元は爆発しない
				case Type.BombHeat: return new Bomb(info, Bomb.Type.Fire);
				// 【状態系】冷凍ダメージから持ち物か体を爆発 足元は爆発しない
				case Type.BombCold: return new Bomb(info, Bomb.Type.Ice);
				// 【状態系】毒ダメージから持ち物か体を爆発 足元は爆発しない
				case Type.BombPoison: return new Bomb(info, Bomb.Type.Poison);
				// 【状態系】体力が回復から持ち物か体を爆発 足元は爆発しない
				case Type.BombRecoverLife: return new Bomb(info, Bomb.Type.RecoverLife);
				// 【状態系】武器攻撃力が+か-される
				case Type.AttackUp: return new StatusUp(info, StatusChange.Type.Weapon, Status.ExtendParameters.Accuracy);
				// 【状態系】防具防御力が+か-される
				case Type.DefenceUp: return new StatusUp(info, StatusChange.Type.Defence, Status.ExtendParameters.Accuracy);
				// 【状態系】武器攻撃力・防具防御力が+か-される
				case Type.BaseUp: return new StatusUp(info, StatusChange.Type.Base, Status.ExtendParameters.Accuracy);
				// 【状態系】行動速度が+か-される
				case Type.MoveUp: return new StatusUp(info, StatusChange.Type.Move, Status.ExtendParameters.Accuracy);
				// 【状態系】体力が+か-される
				case Type.LifeUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.Life);
				// 【状態系】気力が+か-される
				case Type.StaminaUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.Stamina);
				// 【状態系】霊力が+か-される
				case Type.SpiritUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.Spirit);
				// 【状態系】抵抗力が+か-される
				case Type.ResistanceUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.Resistance);
				// 【状態系】魔法防御が+か-される
				case Type.MentalDefenceUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.MentalDefence);
				// 【状態系】斬撃攻撃が+か-される
				case Type.SlashAttackUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.SlashAttack);
				// 【状態系】刺突攻撃が+か-される
				case Type.StingAttackUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.StingAttack);
				// 【状態系】打撃攻撃が+か-される
				case Type.StrikeAttackUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.StrikeAttack);
				// 【状態系】火炎攻撃が+か-される
				case Type.HeatAttackUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.HeatAttack);
				// 【状態系】冷凍攻撃が+か-される
				case Type.ColdAttackUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.ColdAttack);
				// 【状態系】毒攻撃が+か-される
				case Type.PoisonAttackUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.PoisonAttack);
				// 【状態系】魔法攻撃が+か-される
				case Type.MentalAttackUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.MentalAttack);
				// 【状態系】斬撃防御が+か-される
				case Type.SlashDefenceUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.SlashDefence);
				// 【状態系】刺突防御が+か-される
				case Type.StingDefenceUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.StingDefence);
				// 【状態系】打撃防御が+か-される
				case Type.StrikeDefenceUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.StrikeDefence);
				// 【状態系】火炎防御が+か-される
				case Type.HeatDefenceUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.HeatDefence);
				// 【状態系】冷凍防御が+か-される
				case Type.ColdDefenceUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.ColdDefence);
				// 【状態系】命中が+か-される
				case Type.AccuracyUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.Accuracy);
				// 【状態系】回避が+か-される
				case Type.DodgeUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.Dodge);
				// 【状態系】体術が+か-される
				case Type.TechnicalUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.Technical);
				// 【状態系】知力が+か-される
				case Type.IntellectUp: return new StatusUp(info, StatusChange.Type.Other, Status.ExtendParameters.Intellect);
				// 【状態系】武器攻撃力が+か-される
				case Type.AttackDown: return new StatusDown(info, StatusChange.Type.Weapon, Status.ExtendParameters.Accuracy);
				// 【状態系】防具防御力が+か-される
				case Type.DefenceDown: return new StatusDown(info, StatusChange.Type.Defence, Status.ExtendParameters.Accuracy);
				// 【状態系】武器攻撃力・防具防御力が+か-される
				case Type.BaseDown: return new StatusDown(info, StatusChange.Type.Base, Status.ExtendParameters.Accuracy);
				// 【状態系】体力が+か-される
				case Type.LifeDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.Life);
				// 【状態系】気力が+か-される
				case Type.StaminaDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.Stamina);
				// 【状態系】霊力が+か-される
				case Type.SpiritDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.Spirit);
				// 【状態系】抵抗力が+か-される
				case Type.ResistanceDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.Resistance);
				// 【状態系】魔法防御が+か-される
				case Type.MentalDefenceDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.MentalDefence);
				// 【状態系】斬撃攻撃が+か-される
				case Type.SlashAttackDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.SlashAttack);
				// 【状態系】刺突攻撃が+か-される
				case Type.StingAttackDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.StingAttack);
				// 【状態系】打撃攻撃が+か-される
				case Type.StrikeAttackDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.StrikeAttack);
				// 【状態系】火炎攻撃が+か-される
				case Type.HeatAttackDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.HeatAttack);
				// 【状態系】冷凍攻撃が+か-される
				case Type.ColdAttackDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.ColdAttack);
				// 【状態系】毒攻撃が+か-される
				case Type.PoisonAttackDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.PoisonAttack);
				// 【状態系】魔法攻撃が+か-される
				case Type.MentalAttackDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.MentalAttack);
				// 【状態系】斬撃防御が+か-される
				case Type.SlashDefenceDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.SlashDefence);
				// 【状態系】刺突防御が+か-される
				case Type.StingDefenceDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.StingDefence);
				// 【状態系】打撃防御が+か-される
				case Type.StrikeDefenceDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.StrikeDefence);
				// 【状態系】火炎防御が+か-される
				case Type.HeatDefenceDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.HeatDefence);
				// 【状態系】冷凍防御が+か-される
				case Type.ColdDefenceDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.ColdDefence);
				// 【状態系】命中が+か-される
				case Type.AccuracyDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.Accuracy);
				// 【状態系】回避が+か-される
				case Type.DodgeDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.Dodge);
				// 【状態系】体術が+か-される
				case Type.TechnicalDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.Technical);
				// 【状態系】知力が+か-される
				case Type.IntellectDown: return new StatusDown(info, StatusChange.Type.Other, Status.ExtendParameters.Intellect);
				// 【状態系】状態回復
				case Type.EraseBuff: return new EraseBuff(info);
				// 【状態系】毒状態
				case Type.Poison: return new DegenerateStatus(info, DegenerateStatus.Type.Poison);
				// 【状態系】火傷状態
				case Type.Fire: return new DegenerateStatus(info, DegenerateStatus.Type.Fire);
				// 【状態系】病状態
				case Type.Sick: return new DegenerateStatus(info, DegenerateStatus.Type.Sick);
				// 【状態系】衰弱状態
				case Type.Weakness: return new DegenerateStatus(info, DegenerateStatus.Type.Weakness);
				// オブジェクトを変化させる
				case Type.ObjectChange: return new ObjectChange(info);
				// テイム状態になる
				case Type.Tame: return new Tame(info);
				// テイム状態を解除
				case Type.Feral: return new Feral(info);
				// 救出
				case Type.Rescue: return new Rescue(info);
				// 対象を吹き飛ばす
				case Type.Blow: return new Blow(info);
				// 広範囲攻撃
				case Type.WideAttack: return new WideAttack(info);
				// 釣りをする
				case Type.Fishing: return new Fishing(info);
				// 物を吸い込む
				case Type.Absorb: return new Absorb(info);
				// 分析をする
				case Type.Analyze: return new Analyze(info);
				// 召喚
				case Type.Summon: return new Summon(info);
				// Death takes no sub-kind, so one Death effect differs from another only through
				// its param values and level.
				case Type.Death: return new Death(info);
				// 動きを邪魔
				case Type.JamAttack: return new JamAction(info, JamAction.Type.Attack);
				// 動きを邪魔
				case Type.JamItem: return new JamAction(info, JamAction.Type.Item);
				// 動きを邪魔
				case Type.JamSkill: return new JamAction(info, JamAction.Type.Skill);
				// 動きを邪魔
				case Type.JamMove: return new JamAction(info, JamAction.Type.Move);
				// 動きを邪魔
				case Type.JamLift: return new JamAction(info, JamAction.Type.Lift);
				// 動きを邪魔
				case Type.Sleep: return new JamAction(info, JamAction.Type.Sleep);
				// 判定
				case Type.Judge: return new Judge(info);
				// 武器の攻撃効果を追加
				case Type.HeatWeapon: return new WeaponBuff(info, WeaponBuff.Type.Fire);
				// 武器の攻撃効果を追加
				case Type.ColdWeapon: return new WeaponBuff(info, WeaponBuff.Type.Ice);
				// 武器の攻撃効果を追加
				case Type.PoisonWeapon: return new WeaponBuff(info, WeaponBuff.Type.Poison);
				// 武器の攻撃効果を追加
				case Type.AbsorbWeapon: return new WeaponBuff(info, WeaponBuff.Type.Absorb);
				// 防具の被ダメ効果を追加
				case Type.HeatArmor: return new ArmorBuff(info, ArmorBuff.Type.Fire);
				// 防具の被ダメ効果を追加
				case Type.ColdArmor: return new ArmorBuff(info, ArmorBuff.Type.Ice);
				// 防具の被ダメ効果を追加
				case Type.PoisonArmor: return new ArmorBuff(info, ArmorBuff.Type.Poson);
				// 防具の被ダメ効果を追加
				case Type.SpikeArmor: return new ArmorBuff(info, ArmorBuff.Type.Sting);
				// ブレスを吐くバフ
				case Type.HeatBreath: return new Breath(info, Breath.Type.Fire);
				// ブレスを吐くバフ
				case Type.ColdBreath: return new Breath(info, Breath.Type.Ice);
				// ブレスを吐くバフ
				case Type.PoisonBreath: return new Breath(info, Breath.Type.Poison);
				// 物を検索して持ってくる
				case Type.Search: return new Search(info);
				// レシピをリストに登録
				case Type.LearnRecipe: return new LearnRecipe(info);
				// スキルを習得
				case Type.LearnSkill: return new LearnSkill(info);
				// 【状態系】表示上の攻撃力と体力を低下
				case Type.ReduceSlash:
				// Labels stacked with no statement between them fall through to the next label, so
				// all seven Reduce types reach the single return on the last one.
				case Type.ReduceSting:
				case Type.ReduceStrike:
				case Type.ReduceHeat:
				case Type.ReduceCold:
				case Type.ReducePoison:
				// Redece gets only info, so which of the seven damage or recovery kinds applies is
				// available to it only through param.type, not through a constructor argument.
				case Type.ReduceRecovery: return new Redece(info);
				// 【状態系】表示上の攻撃力と体力を上昇
				case Type.IncreaseSlash:
				// Same fall-through grouping as the Reduce types, here for the seven Increase
				// types.
				case Type.IncreaseSting:
				case Type.IncreaseStrike:
				case Type.IncreaseHeat:
				case Type.IncreaseCold:
				case Type.IncreasePoison:
				// Increase receives the same info shape for all seven, so any difference between
				// them can only come from param.type.
				case Type.IncreaseRecovery: return new Increase(info);
				// 【状態系】材料をドロップ
				case Type.DropWood:
				// DropWood, DropPlant, Butchery and DropOre form one group, and the material kind
				// again stays in param.type.
				case Type.DropPlant:
				case Type.Butchery:
				// All four end in a plain DropItem built from info.
				case Type.DropOre: return new DropItem(info);
				// 【状態系】着地した時に効果が発動する
				case Type.Landing: return new Landing(info);
				// 【状態系】設定値で敵を召喚
				case Type.Spawn: return new Spawn(info);
				// 【状態系】設定値で召喚魔法召喚
				case Type.SummonMagic: return new SummonMagic(info);
				// 【状態系】設定値で素材を配置
				case Type.Picking: return new Picking(info);
				// ダメージを与える
				case Type.Damage: return new Damage(info);
				// 周囲の生物にエフェクト
				case Type.RoundSleep: return new RoundEffect(info, RoundEffect.Type.Sleep);
				// From RoundSleep to RoundCold each type passes the RoundEffect.Type with the same
				// suffix; RoundStamina below follows the same pattern.
				case Type.RoundPoison: return new RoundEffect(info, RoundEffect.Type.Poison);
				case Type.RoundSick: return new RoundEffect(info, RoundEffect.Type.Sick);
				case Type.RoundSlash: return new RoundEffect(info, RoundEffect.Type.Slash);
				case Type.RoundSting: return new RoundEffect(info, RoundEffect.Type.Sting);
				case Type.RoundStrike: return new RoundEffect(info, RoundEffect.Type.Strike);
				case Type.RoundHeat: return new RoundEffect(info, RoundEffect.Type.Heat);
				// RoundHeat and RoundCold keep the Heat and Cold names here, unlike Bomb, which
				// maps them to Fire and Ice.
				case Type.RoundCold: return new RoundEffect(info, RoundEffect.Type.Cold);
				// 周囲の生物の気力に作用
				case Type.RoundStamina: return new RoundEffect(info, RoundEffect.Type.Stamina);
				// 設定した名前の効果音を鳴らす
				case Type.PlaySE: return new PlaySE(info);
				// 主人を起こす
				case Type.Awake: return new Awake(info);
				// 清掃する
				case Type.Cleaner: return new Cleaner(info);
				// 何もしない。持ち物上げエフェクト属性を引っ張ってくるために使用
				case Type.KeyObject: return new Base(info);
				// 【状態系】堀る
				case Type.Dig: return new Dig(info);
				// GetExp is the last listed case; the experience amount it grants comes from its
				// param, not from anything passed here.
				case Type.GetExp: return new GetExp(info);
			}
			// Any type without a case returns null rather than a plain Base; KeyObject is the only
			// type mapped to Base explicitly.
			return null;
		}

		// 作成エフェクト確認
		[System.Diagnostics.Conditional("RLDEBUG")]
		public static void Test()
		{
			// Marked Conditional on RLDEBUG, so calls to Test are removed at compile time in
			// builds without that symbol, while the method body itself is still compiled.
			var hashSet = new HashSet<int>();
			// Enum.GetValues returns an array whose element type is the enum, so the as cast to
			// Type[] yields that array rather than null.
			var values = System.Enum.GetValues(typeof(Type)) as Type[];
			// Walks every declared member of Type, including members that share a number with
			// another.
			for (int i = 0, n = values.Length; i < n; i++)
			{
				// A HashSet keeps each integer once; Add returns false for a repeated value, so
				// two members sharing a number leave one entry and the set's Count equals the
				// number of distinct values.
				hashSet.Add((int)values[i]);
			}
		}
	}
}
