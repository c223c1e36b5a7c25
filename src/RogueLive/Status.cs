/*
 * Keeps the numbers that describe a map object: nine basic stats from the object's table entry,
 * and 21 extended stats derived from them by fixed formulas. For objects flagged Enemy, both
 * stages are scaled by the challenge-table row for the saved challenge level.
 * ExtendStatus.UpdateStatus rebuilds the extended stats from the basics, adds equipment bonuses
 * from the EquipItems slots, then applies buffs and passive effects and clamps the results. Life,
 * stamina, spirit, resistance and mental defence are also kept as clamped FloatParameter gauges
 * whose maxima follow the recalculated stats. NodeTypes holds fixed sets of map node types.
 */
using UnityEngine;
using RogueLive.Effects;

namespace RogueLive {
    public static class Status {
        /// <summary>
        /// Each name lookup indexes its array by the enum's integer value, so the name arrays must
        /// list entries in the same order as their enums.
        /// </summary>
        public static string GetParamName(BasicParameters p) { return basicParamName[(int)p]; }
        public static string GetParamName(ExtendParameters p) { return extendParamName[(int)p]; }
        public static string GetEquipPartsName(EquipParts p) { return equipPartsName[(int)p]; }

        public enum BasicParameters { LifeBase, StaminaBase, SpiritBase, Strength, Vitality, Dexterity, Agility, Intelligence, Mentality }
        /// <summary>
        /// Enum.GetValues returns the values sorted by underlying value, which here is declaration
        /// order (0 to 8), so loops over this list visit stats in index order.
        /// </summary>
        public static readonly BasicParameters[] BasicParametersList = System.Enum.GetValues(typeof(BasicParameters)) as BasicParameters[];
        private static readonly string[] basicParamName = new string[] { "ライフベース", "スタミナベース", "スピリットベース", "筋力", "頑強", "器用", "俊敏", "知力", "精神" };

        public enum ExtendParameters { Life, Stamina, Spirit, Resistance, MentalDefence, SlashAttack, StingAttack, StrikeAttack, HeatAttack, ColdAttack, PoisonAttack, MentalAttack, SlashDefence, StingDefence, StrikeDefence, HeatDefence, ColdDefence, Accuracy, Dodge, Technical, Intellect }
        public static readonly ExtendParameters[] ExtendParametersList = System.Enum.GetValues(typeof(ExtendParameters)) as ExtendParameters[];
        private static readonly string[] extendParamName = new string[] { "ライフ", "スタミナ", "スピリット", "抵抗力", "精神防御", "切り攻撃", "刺し攻撃", "打撃", "高熱攻撃", "冷気攻撃", "毒攻撃", "精神攻撃", "切り防御", "刺し防御", "打撃防御", "高熱防御", "冷気防御", "命中", "回避", "技術力", "知識" };

        /// <summary>
        /// Max is not a real slot. It equals the number of parts (5) and marks "no part selected".
        /// </summary>
        public enum EquipParts { Weapon, Head, Body, Accessory1, Accessory2, Max };  // Max は部位数 (未選択)
        /// <summary>
        /// Max is filtered out, so this list has five entries, Weapon through Accessory2. It sizes
        /// the item array and drives the equipment loops.
        /// </summary>
        public static readonly EquipParts[] EquipPartsList = System.Array.FindAll(System.Enum.GetValues(typeof(EquipParts)) as EquipParts[], p => p != EquipParts.Max);
        /// <summary>
        /// Both accessory slots share one display name. Max has no entry here, so only parts from
        /// EquipPartsList may be passed to GetEquipPartsName.
        /// </summary>
        private static readonly string[] equipPartsName = new string[] { "武器", "頭", "胴", "アクセサリ", "アクセサリ" };

        /// <summary>
        /// Holds the item equipped in each part and writes that item's effects into an effects
        /// array the caller supplies. Each part owns effectMax consecutive slots in that array.
        /// With an effectMax of 3, Head (1) would fill slots 3 to 5.
        /// </summary>
        public class EquipItems {
            /// <summary>
            /// Shared with the caller and written in place. It needs at least EquipPartsList.Length
            /// * ItemTable.effectMax entries.
            /// </summary>
            private readonly Base[] effects;
            private readonly MapObjectState[] items;

            public EquipItems(Base[] effects) {
                this.effects = effects;
                this.items = new MapObjectState[EquipPartsList.Length];
            }
            /// <summary>
            /// Setting a part stores the item and then rebuilds that part's effect slots. Assigning
            /// an item that fails Valid() builds nothing and leaves the slots as they were; Clear
            /// is what nulls them.
            /// </summary>
            public MapObjectState this[EquipParts parts] {
                get { return this.items[(int)parts]; }
                set {
                    this.items[(int)parts] = value;
                    this.CreateEffects(parts);
                }
            }
            /// <summary>
            /// Looks up the equip table by the part's item id without checking Valid(), so the part
            /// must hold an equipped item.
            /// </summary>
            public EquipTable.Param GetParam(EquipParts parts) {
                return CommonObjects.equipTable[this[parts].id];
            }
            /// <summary>
            /// Resets the stored item state, then nulls that part's effect slots so its effects no
            /// longer appear in the shared array.
            /// </summary>
            public void Clear(EquipParts parts) {
                this.items[(int)parts].Clear();
                this.ClearEffects(parts);
            }
            /// <summary>
            /// Creates one effect per effect index of the item's ItemTable entry through
            /// Manager.Create. The item's parameters are passed along with each effect's own
            /// parameters.
            /// </summary>
            private void CreateEffects(EquipParts parts) {
                MapObjectState item = this[parts];
                if (!item.Valid())
                    return;
                ItemTable.Param param = CommonObjects.itemTable[item.id];
                MapObjectTable.Param p = CommonObjects.mapObjectTable[item.id];
                for (int i = 0; i < ItemTable.effectMax; i++) {
                    this.effects[(int)parts * ItemTable.effectMax + i] = Manager.Create(new EffectInfo() { param = param.GetEffect(i), itemParam = param });
                }
            }
            private void ClearEffects(EquipParts parts) {
                for (int i = 0; i < ItemTable.effectMax; i++) {
                    this.effects[(int)parts * ItemTable.effectMax + i] = null;
                }
            }
            /// <summary>
            /// Changes only the stored power value. The effects already created for the part are
            /// not rebuilt.
            /// </summary>
            public void SetPower(EquipParts parts, float power) { this.items[(int)parts].power = power; }
            /// <summary>
            /// Sets the Organized flag on every valid equipped item. Empty parts are left
            /// untouched.
            /// </summary>
            public void Organize() {
                for (int i = 0, size = this.items.Length; i < size; i++) {
                    if (this.items[i].Valid())
                        this.items[i].SetFlag(MapObjectState.Flag.Organized, true);
                }
            }
        }
        /// <summary>
        /// Nine basic stats stored as shorts and indexed by BasicParameters. They are filled once,
        /// at construction, from a table entry.
        /// </summary>
        public class BasicStatus {
            protected readonly MapObjectTable.Param param;
            private readonly short[] parameters = new short[System.Enum.GetValues(typeof(BasicParameters)).Length];

            /// <summary>
            /// A null object, or one without the Enemy flag, copies the table values as they are.
            /// Enemies multiply each value by the challenge row's factor and round up; for example,
            /// Strength 7 with a factor of 1.5 gives ceil(10.5) = 11.
            /// </summary>
            public BasicStatus(MapObject obj, MapObjectTable.Param param) {
                this.param = param;
                // プレイヤー、もしくは仲間として登録済みの個体のステータス
                if (obj == null || !obj.param[MapObjectTable.Flag.Enemy]) {
                    for (int i = 0, size = BasicParametersList.Length; i < size; i++) {
                        BasicParameters p = BasicParametersList[i];
                        this[p] = param[p];
                    }
                }
                // 敵
                else {
                    ChallengeTable.Param challenge = CommonObjects.challengeTable[CommonObjects.saveManager.saveData.challengeLevel];
                    for (int i = 0, size = BasicParametersList.Length; i < size; i++) {
                        BasicParameters p = BasicParametersList[i];
                        this[p] = (short)Mathf.CeilToInt(param[p] * challenge[p]);
                    }
                }
            }

            public short this[BasicParameters p] {
                get { return parameters[(int)p]; }
                set { this.parameters[(int)p] = value; }
            }

            /// <summary>
            /// Piecewise scale: 30 per point up to 10 (10 gives 300), then 7.8539324 per point
            /// above 10, rounded up. For example, 12 gives ceil(315.71) = 316. Both branches meet
            /// at 300 when the input is 10.
            /// </summary>
            protected short ParamToConsumeParam(short param) {
                return param <= 10 ? (short)(param * 30) : (short)Mathf.CeilToInt((param - 10) * 7.8539324f + 300);
            }
            /// <summary>
            /// Most attack and defence values take a weighted sum whose weights add to 100 and
            /// divide it by 34, rounding up. For example, Strength 10 and Dexterity 10 give
            /// SlashAttack ceil(1000 / 34) = 30. Life, Stamina, Spirit, Resistance and
            /// MentalDefence instead go through ParamToConsumeParam.
            /// </summary>
            protected short CalcExtendParam(ExtendParameters p) {
                switch (p) {
                    case ExtendParameters.Life: return ParamToConsumeParam(this[BasicParameters.LifeBase]);
                    case ExtendParameters.Stamina: return ParamToConsumeParam(this[BasicParameters.StaminaBase]);
                    case ExtendParameters.Spirit: return ParamToConsumeParam(this[BasicParameters.SpiritBase]);

                    // 筋力 + 器用
                    case ExtendParameters.SlashAttack: return (short)Mathf.CeilToInt((this[BasicParameters.Strength] * 50 + this[BasicParameters.Dexterity] * 50) / 34f);
                    // Sting leans on Dexterity (10/90) and Strike on Strength (90/10). Slash above
                    // splits the two evenly.
                    case ExtendParameters.StingAttack: return (short)Mathf.CeilToInt((this[BasicParameters.Strength] * 10 + this[BasicParameters.Dexterity] * 90) / 34f);
                    case ExtendParameters.StrikeAttack: return (short)Mathf.CeilToInt((this[BasicParameters.Strength] * 90 + this[BasicParameters.Dexterity] * 10) / 34f);
                    // 俊敏
                    case ExtendParameters.HeatAttack: return (short)Mathf.CeilToInt((this[BasicParameters.Agility] * 50 + this[BasicParameters.Mentality] * 50) / 34f);
                    // Like Heat, Cold and Poison weight Agility 50 against a second stat at 50:
                    // Strength for Cold, Intelligence for Poison.
                    case ExtendParameters.ColdAttack: return (short)Mathf.CeilToInt((this[BasicParameters.Agility] * 50 + this[BasicParameters.Strength] * 50) / 34f);
                    case ExtendParameters.PoisonAttack: return (short)Mathf.CeilToInt((this[BasicParameters.Agility] * 50 + this[BasicParameters.Intelligence] * 50) / 34f);
                    // 頑強 + 筋力
                    case ExtendParameters.SlashDefence: case ExtendParameters.StingDefence: case ExtendParameters.StrikeDefence:
                        // All three physical defences get the same value, weighted 90 toward
                        // Vitality.
                        return (short)Mathf.CeilToInt((this[BasicParameters.Strength] * 10 + this[BasicParameters.Vitality] * 90) / 34f);
                    // 知力 + 精神
                    case ExtendParameters.HeatDefence: case ExtendParameters.ColdDefence:
                        return (short)Mathf.CeilToInt((this[BasicParameters.Intelligence] * 50 + this[BasicParameters.Mentality] * 50) / 34f);
                    // 頑強 + 精神
                    case ExtendParameters.Resistance:
                        // The weighted average over 100 is rounded up and then scaled. For
                        // example, Vitality 10 and Mentality 10 give 10, then 300.
                        short resist = (short)Mathf.CeilToInt((this[BasicParameters.Vitality] * 90 + this[BasicParameters.Mentality] * 10) / 100f);
                        return ParamToConsumeParam(resist);
                    // 器用 + 俊敏
                    case ExtendParameters.Accuracy: return (short)Mathf.CeilToInt((this[BasicParameters.Dexterity] * 70 + this[BasicParameters.Agility] * 30) / 34f);
                    case ExtendParameters.Dodge: return (short)Mathf.CeilToInt((this[BasicParameters.Dexterity] * 30 + this[BasicParameters.Agility] * 70) / 34f);
                    // 知力 + 精神
                    case ExtendParameters.MentalAttack: return (short)Mathf.CeilToInt((this[BasicParameters.Intelligence] * 80 + this[BasicParameters.Mentality] * 20) / 34f);
                    case ExtendParameters.MentalDefence:
                        // Here the weighted average is truncated by the cast rather than rounded
                        // up as for Resistance. For example, Intelligence 12 and Mentality 12 give
                        // 12, then 316.
                        short defence = (short)((this[BasicParameters.Intelligence] * 20 + this[BasicParameters.Mentality] * 80) / 100f);
                        return ParamToConsumeParam(defence);
                    // 器用
                    case ExtendParameters.Technical: return (short)Mathf.CeilToInt(this[BasicParameters.Dexterity] * 100 / 34f);
                    // 知力
                    case ExtendParameters.Intellect: return (short)Mathf.CeilToInt(this[BasicParameters.Intelligence] * 100 / 34f);

                    // Every ExtendParameters member has a case above, so -1 comes back only for
                    // values outside the enum.
                    default: return -1;
                }
            }
            /// <summary>
            /// Same formula as SlashAttack, but it reads the basic stats directly, so equipment and
            /// buffs do not affect it.
            /// </summary>
            public short GetThrowDamage() {
                return (short)Mathf.CeilToInt((this[BasicParameters.Strength] * 50 + this[BasicParameters.Dexterity] * 50) / 34f);
            }
        }
        /// <summary>
        /// Adds the 21 extended stats, the five gauges, and movement, throw and recovery values.
        /// All of them are rebuilt from the basic stats on every UpdateStatus.
        /// </summary>
        public class ExtendStatus : BasicStatus {
            public Status.FloatParameter life;
            public Status.FloatParameter stamina;
            public Status.FloatParameter spirit;
            public Status.FloatParameter resistance;
            public Status.FloatParameter mentalDefence;
            /// <summary>
            /// Separate from the base class's private array. The this[ExtendParameters] indexer
            /// below reads it, while this[BasicParameters] still reaches the base array.
            /// </summary>
            private readonly short[] parameters = new short[System.Enum.GetValues(typeof(ExtendParameters)).Length];

            /// <summary>
            /// SetParameters must run before the gauges are built, because each gauge starts full
            /// at its extended stat. Stamina's floor is ParamTable.StaminaMinimum; the other gauges
            /// floor at 0. moveUp and moveDown stay 0 when the object is null or has PlaneMove set.
            /// </summary>
            public ExtendStatus(MapObject obj, MapObjectTable.Param param) : base(obj, param) {
                SetParameters(obj);
                this.life = new Status.FloatParameter(this[ExtendParameters.Life], 0, this[ExtendParameters.Life]);
                this.stamina = new Status.FloatParameter(this[ExtendParameters.Stamina], ParamTable.StaminaMinimum, this[ExtendParameters.Stamina]);
                this.spirit = new Status.FloatParameter(this[ExtendParameters.Spirit], 0, this[ExtendParameters.Spirit]);
                this.resistance = new Status.FloatParameter(this[ExtendParameters.Resistance], 0, this[ExtendParameters.Resistance]);
                this.mentalDefence = new Status.FloatParameter(this[ExtendParameters.MentalDefence], 0, this[ExtendParameters.MentalDefence]);
                if (obj != null && !obj.info.state[MapObjectState.Flag.PlaneMove]) {
                    this.moveUp = param.moveUp;
                    this.moveDown = param.moveDown;
                }
                this.throwDistance = param.throwDistance;
                this.lifeRecover = param.lifeRecover;
                this.staminaRecover = param.staminaRecover;
                this.spiritRecover = param.spiritRecover;
                this.attackRange = 1;
            }
            /// <summary>
            /// The base constructor first computes basics from other's table entry, then they are
            /// overwritten with other's current basic values before the extended stats are derived.
            /// The gauges start full; they are not copied from other.
            /// </summary>
            public ExtendStatus(MapObject obj, ExtendStatus other) : base(obj, other.param) {
                for (int i = 0, size = BasicParametersList.Length; i < size; i++) {
                    BasicParameters p = BasicParametersList[i];
                    this[p] = other[p];
                }
                SetParameters(obj);
                this.life = new Status.FloatParameter(this[ExtendParameters.Life], 0, this[ExtendParameters.Life]);
                this.stamina = new Status.FloatParameter(this[ExtendParameters.Stamina], ParamTable.StaminaMinimum, this[ExtendParameters.Stamina]);
                this.spirit = new Status.FloatParameter(this[ExtendParameters.Spirit], 0, this[ExtendParameters.Spirit]);
                this.resistance = new Status.FloatParameter(this[ExtendParameters.Resistance], 0, this[ExtendParameters.Resistance]);
                this.mentalDefence = new Status.FloatParameter(this[ExtendParameters.MentalDefence], 0, this[ExtendParameters.MentalDefence]);
                if (obj != null && !obj.info.state[MapObjectState.Flag.PlaneMove]) {
                    this.moveUp = param.moveUp;
                    this.moveDown = param.moveDown;
                }
                this.throwDistance = param.throwDistance;
                this.lifeRecover = param.lifeRecover;
                this.staminaRecover = param.staminaRecover;
                this.spiritRecover = param.spiritRecover;
                this.attackRange = 1;
            }

            public sbyte moveUp { get; set; }
            public sbyte moveDown { get; set; }
            public sbyte throwDistance { get; private set; }
            public float lifeRecover { get; private set; }
            public float staminaRecover { get; private set; }
            public float spiritRecover { get; private set; }
            public int attackRange { get; private set; }

            /// <summary>
            /// Order matters. Values are reset to table values first, then equipment bonuses are
            /// added, then buffs and passive effects apply, and only after that are the floors
            /// enforced. This way stacked penalties never leave a stat below 1 or a move or throw
            /// distance below 0.
            /// </summary>
            public void UpdateStatus(MapObject obj, Status.EquipItems items, BuffManager buffs) {
                SetParameters(obj);
                moveUp = this.param.moveUp;
                moveDown = this.param.moveDown;
                throwDistance = this.param.throwDistance;
                lifeRecover = this.param.lifeRecover;
                staminaRecover = this.param.staminaRecover;
                spiritRecover = this.param.spiritRecover;

                for (int j = 0, size = EquipPartsList.Length; j < size; j++) {
                    EquipParts parts = EquipPartsList[j];
                    // Parts holding an item id of 0 or less count as empty and add nothing.
                    if (items[parts].id <= 0)
                        continue;
                    EquipTable.Param equip = CommonObjects.equipTable[items[parts].id];
                    for (int i = 0, max = ExtendParametersList.Length; i < max; i++) {
                        ExtendParameters p = ExtendParametersList[i];
                        this[p] = (short)(this[p] + equip[p]);
                    }
                    moveUp += equip.moveUp;
                    moveDown += equip.moveDown;
                    throwDistance += equip.throwDistance;
                    lifeRecover += equip.lifeRecover;
                    staminaRecover += equip.staminaRecover;
                    spiritRecover += equip.spiritRecover;
                }
                // Buffs adjust the totals after equipment, so they see values that already include
                // equipment bonuses.
                buffs.StatusAjustment(this);
                obj.ActivatePassiveEffect();
                for (int i = 0, max = ExtendParametersList.Length; i < max; i++) {
                    ExtendParameters p = ExtendParametersList[i];
                    // Every extended stat is floored at 1 after all adjustments.
                    this[p] = (short)Mathf.Max(1, this[p]);
                }
                // PlaneMove forces both vertical move values to 0, whatever equipment or buffs
                // added.
                if (obj != null && obj.info.state[MapObjectState.Flag.PlaneMove]) {
                    this.moveUp = 0;
                    this.moveDown = 0;
                } else {
                    this.moveUp = (sbyte)Mathf.Max(0, this.moveUp);
                    this.moveDown = (sbyte)Mathf.Max(0, this.moveDown);
                }
                this.throwDistance = (sbyte)Mathf.Max(0, this.throwDistance);
                // Changing Max re-clamps Now downward but never raises it. A life of 280/300
                // falling to a maximum of 250 becomes 250/250, while 200/300 rising to 350 stays
                // at 200.
                life.Max = this[ExtendParameters.Life];
                this.stamina.Max = this[ExtendParameters.Stamina];
                this.spirit.Max = this[ExtendParameters.Spirit];
                this.resistance.Max = this[ExtendParameters.Resistance];
                this.mentalDefence.Max = this[ExtendParameters.MentalDefence];
                // Weapon range comes from the equip table. With no valid weapon, the range falls
                // back to 1.
                MapObjectState weapon = items[Status.EquipParts.Weapon];
                if (weapon.Valid())
                    this.attackRange = CommonObjects.equipTable[weapon.id].range;
                else
                    this.attackRange = 1;
            }

            /// <summary>
            /// Same sequence without equipment bonuses. The attack range comes from the given
            /// action entry instead of a weapon.
            /// </summary>
            public void UpdateStatus(MapObject obj, BuffManager buffs, ActionTable.Param actionParam) {
                SetParameters(obj);
                moveUp = this.param.moveUp;
                moveDown = this.param.moveDown;
                throwDistance = this.param.throwDistance;
                lifeRecover = this.param.lifeRecover;
                staminaRecover = this.param.staminaRecover;
                spiritRecover = this.param.spiritRecover;
                buffs.StatusAjustment(this);
                obj.ActivatePassiveEffect();
                for (int i = 0, max = ExtendParametersList.Length; i < max; i++) {
                    ExtendParameters p = ExtendParametersList[i];
                    this[p] = (short)Mathf.Max(1, this[p]);
                }
                if (obj != null && obj.info.state[MapObjectState.Flag.PlaneMove]) {
                    this.moveUp = 0;
                    this.moveDown = 0;
                } else {
                    this.moveUp = (sbyte)Mathf.Max(0, this.moveUp);
                    this.moveDown = (sbyte)Mathf.Max(0, this.moveDown);
                }
                throwDistance = (sbyte)Mathf.Max(0, throwDistance);
                life.Max = this[ExtendParameters.Life];
                this.stamina.Max = this[ExtendParameters.Stamina];
                this.spirit.Max = this[ExtendParameters.Spirit];
                this.resistance.Max = this[ExtendParameters.Resistance];
                this.mentalDefence.Max = this[ExtendParameters.MentalDefence];
                this.attackRange = actionParam.attackRange;
            }

            /// <summary>
            /// Non-enemies get the formula value plus the table's flat bonus. Enemies get the
            /// formula value times the challenge factor, rounded up, plus the bonus. For example,
            /// 300 × 1.2 + 20 = 380. Both results are floored at 1.
            /// </summary>
            void SetParameters(MapObject obj) {
                // プレイヤー、もしくは仲間として登録済みの個体のステータス
                if (obj == null || !obj.param[MapObjectTable.Flag.Enemy]) {
                    for (int i = 0, size = ExtendParametersList.Length; i < size; i++) {
                        ExtendParameters p = ExtendParametersList[i];
                        this[p] = (short)Mathf.Max(1, CalcExtendParam(p) + param[p]);
                    }
                }
                // 敵
                else {
                    ChallengeTable.Param challenge = CommonObjects.challengeTable[CommonObjects.saveManager.saveData.challengeLevel];
                    for (int i = 0, size = ExtendParametersList.Length; i < size; i++) {
                        ExtendParameters p = ExtendParametersList[i];
                        this[p] = (short)Mathf.Max(1, Mathf.CeilToInt(CalcExtendParam(p) * challenge[p]) + param[p]);
                    }
                }
            }
            public short this[ExtendParameters p] {
                get { return parameters[(int)p]; }
                set { this.parameters[(int)p] = value; }
            }
            /// <summary>
            /// Fills all five gauges to their current maximum. For example, after UpdateStatus
            /// raises Life to 350, Reset sets life.Now to 350.
            /// </summary>
            public void Reset() {
                this.life.Now = this.life.Max;
                this.stamina.Now = this.stamina.Max;
                this.spirit.Now = this.spirit.Max;
                this.resistance.Now = this.resistance.Max;
                this.mentalDefence.Now = this.mentalDefence.Max;
            }
            /// <summary>
            /// Shows the gauges as now/max, then three comma-separated groups: attacks, defences,
            /// then accuracy, dodge, technical and intellect.
            /// </summary>
            public override string ToString() {
                return "(" + life + "," + stamina + "," + spirit + "," + resistance + "," + mentalDefence + ")(" + this[ExtendParameters.SlashAttack] + "," + this[ExtendParameters.StingAttack] + "," + this[ExtendParameters.StrikeAttack] + "," + this[ExtendParameters.HeatAttack] + "," + this[ExtendParameters.ColdAttack] + "," + this[ExtendParameters.PoisonAttack] + "," + this[ExtendParameters.MentalAttack] + ")(" + this[ExtendParameters.SlashDefence] + "," + this[ExtendParameters.StingDefence] + "," + this[ExtendParameters.StrikeDefence] + "," + this[ExtendParameters.HeatDefence] + "," + this[ExtendParameters.ColdDefence] + ")(" + this[ExtendParameters.Accuracy] + "," + this[ExtendParameters.Dodge] + "," + this[ExtendParameters.Technical] + "," + this[ExtendParameters.Intellect] + ")";
            }
        }


        /// <summary>
        /// A value kept between min and max by every setter. Changing either bound re-clamps the
        /// current value.
        /// </summary>
        public struct FloatParameter {
            float now, min, max;

            /// <summary>
            /// The bounds are assigned before the clamp, so the starting value is limited by the
            /// new range.
            /// </summary>
            public FloatParameter(float now, float min, float max) {
                this.min = min;
                this.max = max;
                this.now = Mathf.Clamp(now, this.min, this.max);
            }
            public float Now {
                get { return now; }
                set { now = Mathf.Clamp(value, this.min, this.max); }
            }
            public float Min {
                get { return min; }
                set {
                    this.min = value;
                    this.now = Mathf.Clamp(this.now, this.min, this.max);
                }
            }
            public float Max {
                get { return max; }
                set {
                    this.max = value;
                    this.now = Mathf.Clamp(this.now, this.min, this.max);
                }
            }
            /// <summary>
            /// Divides the current value by the span. With min 0 this is Now / Max, for example 150
            /// / 300 = 0.5. If max equals min, the division by zero gives infinity or NaN.
            /// </summary>
            public float Ratio { get { return this.now / (this.max - this.min); } }
            public override string ToString() {
                return this.now + "/" + this.max;
            }
        }
    }
    /// <summary>
    /// Fixed sets of MapNode types, each named after its members in order, ready to pass wherever a
    /// list of node types is expected.
    /// </summary>
    public static class NodeTypes {
        public static readonly MapNode.Type[] Character = new MapNode.Type[] { MapNode.Type.Character };
        public static readonly MapNode.Type[] GroundNotPassItem = new MapNode.Type[] { MapNode.Type.Ground, MapNode.Type.NotPassItem };
        public static readonly MapNode.Type[] GroundWallNotPassItem = new MapNode.Type[] { MapNode.Type.Ground, MapNode.Type.Wall, MapNode.Type.NotPassItem };
        public static readonly MapNode.Type[] GroundNotPassItemPassItem = new MapNode.Type[] { MapNode.Type.Ground, MapNode.Type.NotPassItem, MapNode.Type.PassItem };
        public static readonly MapNode.Type[] CharacterNotPassItemPassItem = new MapNode.Type[] { MapNode.Type.Character, MapNode.Type.NotPassItem, MapNode.Type.PassItem };
        public static readonly MapNode.Type[] GroundNotPassItemPassItemCharacter = new MapNode.Type[] { MapNode.Type.Ground, MapNode.Type.NotPassItem, MapNode.Type.PassItem, MapNode.Type.Character };
    }
}
