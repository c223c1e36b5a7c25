/*
 * Param is an immutable effect definition: a type, five float slots and a bit-flag set. It is read
 * from binary data or built from values. EffectInfo bundles a Param with a name, an optional item
 * and skill, and a level. Its save constructor rebuilds one from a saved buff, and an item or
 * skill ID of 0 or less yields null.
 */
using RogueLive.Save;

namespace RogueLive.Effects
{
	using Buff = Save.Buffs.Effect;

	public struct Param
	{
		public readonly Type type;

		public static readonly int paramMax = 5;

		// パラメータの添字 (全エフェクト共通)
		public const int Param0 = 0, Param1 = 1, Param2 = 2, Param3 = 3, Param4 = 4;
		public const int Value = 0, ID = 0, Reduce = 0, DamageMin = 0;	// [0] 基礎値・ID
		public const int RunTurn = 1, AbsorbType = 1;	// [1] ターン数・吸収の種類
		public const int Lottery = 2, Rate = 2;	// [2] 成功確率
		public const int Command = 3;	// [3] フラグ
		public const int Attack = 4;	// [4] 影響係数

		readonly float[] param;

		public readonly Flag flag;

		/// <summary>
		/// The binary order is an int32 type, then five floats, then int32 flags.
		/// </summary>
		public Param (Carving.ByteReader br)
		{
			this.type = (Type)br.ReadInt32 ();
			// paramMax sets how many float slots are read.
			this.param = new float [paramMax];
			for (int i = 0, max = this.param.Length; i < max; i++) {
				this.param [i] = br.ReadFloat ();
			}
			this.flag = (Flag)br.ReadInt32 ();
		}

		public Param (Type type, Flag flag, float p0, float p1, float p2, float p3, float p4)
		{
			this.type = type;
			this.flag = flag;
			this.param = new float [5] { p0, p1, p2, p3, p4 };
		}

		/// <summary>
		/// Valid indexes are 0 to 4. A default-constructed Param has no array.
		/// </summary>
		public float this [int index] {
			get {
				return param [index];
			}
		}

		public bool this [Flag flag] {
			get {
				// True only when every bit of the argument is set. For example, asking for A|B
				// needs both bits.
				return (this.flag & flag) == flag;
			}
		}

		public bool Valid ()
		{
			return type != Type.None;
		}

		public bool Match (System.Predicate <Param> pred)
		{
			return pred.Invoke (this);
		}
	}

	public struct EffectInfo
	{
		public EffectInfo (string name, Buff save)
		{
			this.name = name;
			// Exactly five saved values are copied into the new Param.
			this.param = new Param (save.type, save.flag, save.param [0], save.param [1], save.param [2], save.param [3], save.param [4]);
			this.itemParam = save.itemID > 0 ? CommonObjects.itemTable [save.itemID] : null;
			this.skillParam = save.skillID > 0 ? CommonObjects.skillTable [save.skillID] : null;
			this.level = save.level;
		}

		public string name { get; set; }

		public Param param { get; set; }

		public ItemTable.Param itemParam { get; set; }

		public SkillTable.Param skillParam { get; set; }

		public int level { get; set; }
	}
}
