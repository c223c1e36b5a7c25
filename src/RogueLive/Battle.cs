/*
 * Computes combat results for map objects: weapon-hit damage, damage from a thrown object hitting
 * a target, damage from a collision with a thrown object, and whether a hit is dodged. Each damage
 * path first checks no-damage states. It then runs every flagged attack type through the shared
 * Damage formula, keeps the largest physical result and the largest heat or cold result, and adds
 * the two. The sum is scaled by one plus a height term and a facing term. The throw paths also
 * multiply by their own ParamTable factor. Avoid compares accuracy against a dodge value divided
 * by similar height and facing terms.
 */
using System;

using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// バトル
    /// </summary>
    public static class Battle
    {
        #region ダメージ

        /// <summary>
        /// ダメージ計算
        /// </summary>
        /// <param name="at">攻撃値</param>
        /// <param name="def">防御値</param>
        /// <returns>ダメージ</returns>
        public static float Damage(float at, float def)
        {
            // A zero attack always yields zero, even against zero or negative defence.
            if (at == 0f)
                return 0f;

            float delta = at - def;

            // The result falls into three bands. Defence above twice the attack gives 0, defence
            // from the attack up to twice it inclusive gives a minimum of 1, and lower defence
            // gives the plain difference. With attack 10: defence 25 gives 0, 20 or 15 gives 1,
            // and 4 gives 6.
            if (delta < -at)
                return 0f;
            else if (delta <= 0f)
                return 1f;

            return delta;
        }

        /// <summary>
        /// ダメージ計算
        /// </summary>
        /// <param name="at">攻撃値</param>
        /// <param name="def">防御値</param>
        /// <param name="defObj">防御側</param>
        /// <param name="reduce">軽減する効果</param>
        /// <param name="increase">増加する効果</param>
        /// <returns>ダメージ</returns>
        public static float Damage(float at, float def, MapObject defObj, RogueLive.Effects.Type reduce, RogueLive.Effects.Type increase)
        {
            // The base value is multiplied by a rate the defender supplies for the given reduce
            // and increase effect types, so a zero base stays zero whatever the rate.
            return Damage(at, def) * defObj.GetDamageCollectionRate(reduce, increase);
        }

        /// <summary>
        /// 高低差によるダメージ補正率
        /// </summary>
        /// <param name="at">前提はmapObject側</param>
        /// <param name="def">前提はcharacter側</param>
        /// <returns>ダメージ補正率</returns>
        private static float HeightDamageCoef(MapObject at, MapObject def)
        {
            // The height gap is taken as attacker minus defender, scaled, then clamped to the
            // ParamTable bounds before it is added to a damage rate.
            return Mathf.Clamp((at.pos.y - def.pos.y) * ParamTable.HeightDamageCoef, ParamTable.HeightDamageCoefMin, ParamTable.HeightDamageCoefMax);
        }

        /// <summary>
        /// 方向による攻撃力補正
        /// </summary>
        /// <param name="at">前提はmapObject側</param>
        /// <param name="def">前提はcharacter側</param>
        /// <returns>ダメージ補正率</returns>
        private static float DirectionDamageCoef(MapObject at, MapObject def)
        {
            // The direction runs from the defender's position toward the attacker and is compared
            // with the defender's facing.
            MapDirection.Type attackDirection = MapDirection.GetHorizontalDirection(def.pos, at.pos);

            int difDir = Mathf.Abs(MapDirection.DirDiff(attackDirection, def.dir));
            // A difference below 2 adds nothing. From 2 upward the term grows linearly, so a
            // difference of 3 adds three times DirectionDamageCoef.
            if (difDir >= 2)
            {
                return difDir * ParamTable.DirectionDamageCoef;
            }
            return 0f;
        }

        /// <summary>
        /// 武器攻撃（物理）
        /// </summary>
        /// <param name="at">攻撃側</param>
        /// <param name="def">防御側</param>
        /// <param name="attackAdjust">攻撃値加算値</param>
        /// <param name="defenceAdjust">防御値加算値</param>
        public static float WeaponAttack(MapObject at, MapObject def, float attackAdjust = 0f, float defenceAdjust = 0f)
        {
            // A defender flagged NoDamage takes zero before any attack flag is read.
            if (def.info.state[MapObjectState.Flag.NoDamage])
                return 0f;


            // Attack types come from the attacker. Several may be set at once, and each is
            // computed separately.
            MapObjectTable.Flag flag = at.GetAttackFlag();

            float physicalDamageMax = 0f;

            // Both adjustments apply to the attack and defence of every flagged type, heat and
            // cold included.
            if ((flag & MapObjectTable.Flag.Slash) != 0)
            {
                float damage = Damage(at.status[Status.ExtendParameters.SlashAttack] + attackAdjust, def.status[Status.ExtendParameters.SlashDefence] + defenceAdjust, def,
                    RogueLive.Effects.Type.ReduceSlash, RogueLive.Effects.Type.IncreaseSlash);
                // Only the strongest physical type counts, so types don't stack: slash 8 and
                // strike 5 give 8.
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Sting) != 0)
            {
                float damage = Damage(at.status[Status.ExtendParameters.StingAttack] + attackAdjust, def.status[Status.ExtendParameters.StingDefence] + defenceAdjust, def,
                    RogueLive.Effects.Type.ReduceSting, RogueLive.Effects.Type.IncreaseSting);
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Strike) != 0)
            {
                float damage = Damage(at.status[Status.ExtendParameters.StrikeAttack] + attackAdjust, def.status[Status.ExtendParameters.StrikeDefence] + defenceAdjust, def,
                    RogueLive.Effects.Type.ReduceStrike, RogueLive.Effects.Type.IncreaseStrike);
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            // Heat and cold form a separate group. Its best value is added to the physical best,
            // so one physical and one magic type both land.
            float magicDamageMax = 0f;

            if ((flag & MapObjectTable.Flag.Heat) != 0)
            {
                float damage = Damage(at.status[Status.ExtendParameters.HeatAttack] + attackAdjust, def.status[Status.ExtendParameters.HeatDefence] + defenceAdjust, def,
                    RogueLive.Effects.Type.ReduceHeat, RogueLive.Effects.Type.IncreaseHeat);
                magicDamageMax = Mathf.Max(magicDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Cold) != 0)
            {
                float damage = Damage(at.status[Status.ExtendParameters.ColdAttack] + attackAdjust, def.status[Status.ExtendParameters.ColdDefence] + defenceAdjust, def,
                    RogueLive.Effects.Type.ReduceCold, RogueLive.Effects.Type.IncreaseCold);
                magicDamageMax = Mathf.Max(magicDamageMax, damage);
            }

            // The rate starts at 1 and each term adds to it, so height 0.1 and direction 0.2 give
            // 1.3.
            float otherDamageRate = 1f;
            otherDamageRate += HeightDamageCoef(at, def);
            otherDamageRate += DirectionDamageCoef(at, def);

            // Physical 8, magic 3 and rate 1.3 give (8 + 3) × 1.3 = 14.3.
            float damageMax = (physicalDamageMax + magicDamageMax) * otherDamageRate;

            return damageMax;
        }

        /// <summary>
        /// 投げたオブジェクトによるダメージ
        /// </summary>
        /// <param name="throwObj">投げた側</param>
        /// <param name="thrownObj">投げられたオブジェクト</param>
        /// <param name="def">防御側</param>
        /// <returns>ダメージ</returns>
        public static float ThrowDamage(MapObject throwObj, MapObject thrownObj, MapObject def)
        {
            // The result is zero if the thrown object or the target is flagged NoDamage, or the
            // thrown object's table entry has NoThrowDamage.
            if (thrownObj.info.state[MapObjectState.Flag.NoDamage] || def.info.state[MapObjectState.Flag.NoDamage] || thrownObj.param[MapObjectTable.Flag.NoThrowDamage])
            {
                return 0f;
            }

            // Attack types come from the object being thrown, while the throw strength comes from
            // the thrower's status.
            MapObjectTable.Flag flag = thrownObj.GetAttackFlag();
            short throwDamage = throwObj.status.GetThrowDamage();

            float physicalDamageMax = 0f;

            if ((flag & MapObjectTable.Flag.Slash) != 0)
            {
                // Each physical type adds the thrower's throw damage to the thrown object's attack
                // for that type.
                float damage = Damage(throwDamage + (float)thrownObj.status[Status.ExtendParameters.SlashAttack], def.status[Status.ExtendParameters.SlashDefence], def,
                    RogueLive.Effects.Type.ReduceSlash, RogueLive.Effects.Type.IncreaseSlash);
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Sting) != 0)
            {
                float damage = Damage(throwDamage + (float)thrownObj.status[Status.ExtendParameters.StingAttack], def.status[Status.ExtendParameters.StingDefence], def,
                    RogueLive.Effects.Type.ReduceSting, RogueLive.Effects.Type.IncreaseSting);
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Strike) != 0)
            {
                float damage = Damage(throwDamage + (float)thrownObj.status[Status.ExtendParameters.StrikeAttack], def.status[Status.ExtendParameters.StrikeDefence], def,
                    RogueLive.Effects.Type.ReduceStrike, RogueLive.Effects.Type.IncreaseStrike);
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            float magicDamageMax = 0f;

            if ((flag & MapObjectTable.Flag.Heat) != 0)
            {
                // Heat and cold use only the thrown object's own attack, without throw damage.
                float damage = Damage(thrownObj.status[Status.ExtendParameters.HeatAttack], def.status[Status.ExtendParameters.HeatDefence], def,
                    RogueLive.Effects.Type.ReduceHeat, RogueLive.Effects.Type.IncreaseHeat);
                magicDamageMax = Mathf.Max(magicDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Cold) != 0)
            {
                float damage = Damage(thrownObj.status[Status.ExtendParameters.ColdAttack], def.status[Status.ExtendParameters.ColdDefence], def,
                    RogueLive.Effects.Type.ReduceCold, RogueLive.Effects.Type.IncreaseCold);
                magicDamageMax = Mathf.Max(magicDamageMax, damage);
            }

            float otherDamageRate = 1f;
            // Height and facing are measured from the thrower, not from the thrown object.
            otherDamageRate += HeightDamageCoef(throwObj, def);
            otherDamageRate += DirectionDamageCoef(throwObj, def);

            // ThrowDamageCoef scales the whole result after the situational rate.
            float damageMax = (physicalDamageMax + magicDamageMax) * otherDamageRate * ParamTable.ThrowDamageCoef;

            return damageMax;
        }

        /// <summary>
        /// 投げられたオブジェクトとの衝突によるダメージ
        /// </summary>
        /// <param name="throwObj">投げた側</param>
        /// <param name="thrownObj">投げられたオブジェクト</param>
        /// <param name="def">衝突した側</param>
        /// <returns>ダメージ</returns>
        public static float ThrownDamage(MapObject throwObj, MapObject thrownObj, MapObject def)
        {
            // Unlike ThrowDamage, this path has no NoThrowDamage check.
            if (thrownObj.info.state[MapObjectState.Flag.NoDamage] || def.info.state[MapObjectState.Flag.NoDamage])
            {
                return 0f;
            }

            // The roles differ from ThrowDamage. Attack types and the damage rate come from def,
            // and def's defence values plus the throw damage act as the physical attack. The
            // thrown object's defence is what resists.
            MapObjectTable.Flag flag = def.GetAttackFlag();
            short throwDamage = throwObj.status.GetThrowDamage();

            float physicalDamageMax = 0f;

            if ((flag & MapObjectTable.Flag.Slash) != 0)
            {
                float damage = Damage(throwDamage + (float)def.status[Status.ExtendParameters.SlashDefence], thrownObj.status[Status.ExtendParameters.SlashDefence], def,
                    RogueLive.Effects.Type.ReduceSlash, RogueLive.Effects.Type.IncreaseSlash);
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Sting) != 0)
            {
                float damage = Damage(throwDamage + (float)def.status[Status.ExtendParameters.StingDefence], thrownObj.status[Status.ExtendParameters.StingDefence], def,
                    RogueLive.Effects.Type.ReduceSting, RogueLive.Effects.Type.IncreaseSting);
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Strike) != 0)
            {
                float damage = Damage(throwDamage + (float)def.status[Status.ExtendParameters.StrikeDefence], thrownObj.status[Status.ExtendParameters.StrikeDefence], def,
                    RogueLive.Effects.Type.ReduceStrike, RogueLive.Effects.Type.IncreaseStrike);
                physicalDamageMax = Mathf.Max(physicalDamageMax, damage);
            }

            float magicDamageMax = 0f;

            if ((flag & MapObjectTable.Flag.Heat) != 0)
            {
                // Magic types use def's own heat or cold attack against the thrown object's
                // matching defence.
                float damage = Damage(def.status[Status.ExtendParameters.HeatAttack], thrownObj.status[Status.ExtendParameters.HeatDefence], def,
                    RogueLive.Effects.Type.ReduceHeat, RogueLive.Effects.Type.IncreaseHeat);
                magicDamageMax = Mathf.Max(magicDamageMax, damage);
            }

            if ((flag & MapObjectTable.Flag.Cold) != 0)
            {
                float damage = Damage(def.status[Status.ExtendParameters.ColdAttack], thrownObj.status[Status.ExtendParameters.ColdDefence], def,
                    RogueLive.Effects.Type.ReduceCold, RogueLive.Effects.Type.IncreaseCold);
                magicDamageMax = Mathf.Max(magicDamageMax, damage);
            }

            float otherDamageRate = 1f;
            otherDamageRate += HeightDamageCoef(throwObj, def);
            otherDamageRate += DirectionDamageCoef(throwObj, def);

            // ThrownDamageCoef takes the place of the ThrowDamageCoef used in ThrowDamage.
            float damageMax = (physicalDamageMax + magicDamageMax) * otherDamageRate * ParamTable.ThrownDamageCoef;


            return damageMax;
        }

        #endregion ダメージ
        #region 回避

        /// <summary>
        /// 高低差による回避度補正
        /// </summary>
        /// <param name="at">前提はmapObject側</param>
        /// <param name="def">前提はcharacter側</param>
        /// <returns>回避補正率</returns>
        private static float HeightAvoidCoef(MapObject at, MapObject def)
        {
            // This is the same height gap as the damage term, with its own scale and clamp. The
            // result is added to the divisor applied to dodge.
            return Mathf.Clamp((at.pos.y - def.pos.y) * ParamTable.HeightAvoidCoef, ParamTable.HeightAvoidCoefMin, ParamTable.HeightAvoidCoefMax);
        }

        /// <summary>
        /// 方向による防御度補正
        /// </summary>
        /// <param name="at">前提はmapObject側</param>
        /// <param name="def">前提はcharacter側</param>
        /// <returns>回避補正率</returns>
        private static float DirectionAvoidCoef(MapObject at, MapObject def)
        {
            MapDirection.Type attackDirection = MapDirection.GetHorizontalDirection(def.pos, at.pos);

            int difDir = Mathf.Abs(MapDirection.DirDiff(attackDirection, def.dir));
            // The threshold matches DirectionDamageCoef: differences below 2 give 0, and larger
            // ones scale linearly with DirectionAvoidCoef.
            if (difDir >= 2)
            {
                return difDir * ParamTable.DirectionAvoidCoef;
            }
            return 0f;
        }

        /// <summary>
        /// 回避するかを判定する
        /// </summary>
        /// <param name="at">攻撃者</param>
        /// <param name="def">防御者</param>
        /// <param name="thrown">投げられたオブジェクト</param>
        /// <returns>回避に成功した場合はtrue</returns>
        public static bool Avoid(MapObject at, MapObject def, MapObject thrown)
        {
            // A thrown object flagged Hitting can't be dodged. This is checked before the
            // attacker's own flags.
            if (thrown.param[MapObjectTable.Flag.Hitting])
                return false;

            return Avoid(at, def);
        }

        /// <summary>
        /// These effects take away the right to dodge. Any one of them on a character defender
        /// makes Avoid return false.
        /// </summary>
        static readonly RogueLive.Effects.Type[] jamAvoidEffects = new Effects.Type[] { Effects.Type.Sleep, Effects.Type.JamMove };
        /// <summary>
        /// 回避するかを判定する
        /// </summary>
        /// <param name="at">攻撃者</param>
        /// <param name="def">防御者</param>
        /// <returns>回避に成功した場合はtrue</returns>
        public static bool Avoid(MapObject at, MapObject def)
        {
            // A defender with no stamina left, or an attacker flagged Hitting, never produces a
            // dodge.
            if ((def.Stamina <= 0f) || at.param[MapObjectTable.Flag.Hitting])
                return false;

            if (def.IsCharacter)
            {
                // 行動不能状態だったら回避権はない
                if ((def as CharacterObject).buffs.CheckEffect(x => Array.IndexOf(jamAvoidEffects, x.type) >= 0))
                    return false;
            }
            else
            {
                // Only characters can dodge; every other map object is always hit.
                return false;
            }

            short accuracy = at.status[Status.ExtendParameters.Accuracy];
            float avoidCoef = 1f;
            avoidCoef += HeightAvoidCoef(at, def);
            avoidCoef += DirectionAvoidCoef(at, def);

            // The situational coefficient divides dodge, so a coefficient of 1.5 turns dodge 30
            // into 20.
            float dodge = def.status[Status.ExtendParameters.Dodge] / avoidCoef;

            // If accuracy reaches the adjusted dodge, the attack always hits.
            if (accuracy >= dodge)
                return false;

            // The gap is capped at AvoidMax, so the ratio below never exceeds 1.
            float delta = Mathf.Min(dodge - accuracy, ParamTable.AvoidMax);

            // The dodge chance is that ratio times AvoidCoef. Dodge 20 against accuracy 12 with
            // AvoidMax 16 gives a gap of 8, so the chance is 0.5 × AvoidCoef.
            return Utility.RandomValue <= (delta / ParamTable.AvoidMax * ParamTable.AvoidCoef);
        }

        #endregion 回避
    }
}
