/*
 * Common base for every effect: it stores the name, parameters, level and the item or skill row an
 * effect came from, and offers virtual trigger hooks that return false by default, with Passive
 * returning true, so a subclass overrides only the triggers it reacts to. Shared helpers find
 * targets in front of or around an object on the map, scale buff durations by level, and roll
 * chance checks that a chained effect carrying Flag.Chain passes without rolling. Nested effects
 * are saved as JSON inside a save record and rebuilt through Manager.Create.
 */
using System.Collections.Generic;
using UnityEngine;
using static RogueLive.Save.Buffs;

using Effect = RogueLive.Save.Buffs.Effect;

namespace RogueLive.Effects
{
	/// <summary>
	/// Manager.Create builds this class directly for Type.KeyObject, which then keeps every default
	/// hook.
	/// </summary>
	public class Base
	{
		public readonly string name;
		public readonly Param param;
		public readonly int level;
		/// <summary>
		/// Either row may be null; Serialize saves id 0 for a missing one.
		/// </summary>
		protected readonly ItemTable.Param itemParam;
		protected readonly SkillTable.Param skillParam;

		public Base(EffectInfo info)
		{
			name = info.name;
			param = info.param;
			level = info.level;
			itemParam = info.itemParam;
			skillParam = info.skillParam;
		}

		// 連鎖
		public bool chain { get; set; } = false;

		public override string ToString()
		{
			return name + "," + "Lv" + level + "," + param.type;
		}
		// バフ状態の名前を返す
		public virtual string BuffName() { return null; }
		// エフェクトを使用者自身に使用
		public virtual bool UseSelf(MapObject useObj) { return false; }
		// エフェクトを相手に使用
		public virtual bool UseOther(MapObject useObj) { return false; }
		// エフェクトを使用した方が攻撃をした場合
		public virtual bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用した相手の攻撃を受けた場合
		public virtual bool AttackOther(MapObject attackObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用した方の攻撃が、攻撃のバフ状態だった
		public virtual bool AttackSelfBuff(MapObject attackObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用した相手の攻撃をしたのが、攻撃のバフ状態だった
		public virtual bool AttackOtherBuff(MapObject attackObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用したのが、ダメージを受けた
		public virtual bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用した相手が、ダメージを与えた
		public virtual bool DamageOther(MapObject attackObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用した方がダメージを受けたのが、防御のバフ状態だった
		public virtual bool DamageSelfBuff(MapObject attackObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用した相手が受けたダメージが、防御のバフ状態だった
		public virtual bool DamageOtherBuff(MapObject attackObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用したのが、死亡した
		public virtual bool DeadSelf(MapObject attackObj, MapObject damageObj) { return false; }
		// エフェクトを使用した相手が、死亡した
		public virtual bool DeadOther(MapObject attackObj, MapObject damageObj) { return false; }
		// エフェクトを使用した方に攻撃を回避された
		public virtual bool Avoid(MapObject attackObj, MapObject damageObj) { return false; }
		// エフェクトを使用した方に攻撃を回避された、回避のバフ状態
		public virtual bool AvoidBuff(MapObject attackObj, MapObject damageObj) { return false; }
		// エフェクトを使用した方が投げられた
		public virtual bool Thrown(MapObject throwObj, MapObject thrownObj) { return false; }
		// エフェクトを使用した方が投げられてぶつかった
		public virtual bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage) { return false; }
		// エフェクトを使用した側が騎乗した
		public virtual bool RiddenSelf(MapObject rideObj, MapObject riddenObj) { return false; }
		// エフェクトを使用したが騎乗された
		public virtual bool RiddenOther(MapObject rideObj, MapObject riddenObj) { return false; }
		// エフェクトを使用した人のみ、ステップ終了
		public virtual bool StepEndProcess(MapObject obj) { return false; }
		// エフェクトを使用した人のみ、状態設定ごとに処理
		public virtual bool BuffProcess(MapObject obj, int remainStep) { return false; }
		// エフェクトを使用した人のみ、ステータスを調整
		public virtual bool StatusAjustment(Status.ExtendStatus status) { return false; }
		// 装備したり携帯したとき常に発動する
		public virtual bool Passive(MapObject obj) { return true; }
		// 効果のフラグを返す
		public virtual MapObjectTable.Flag GetAttackFlag() { return new MapObjectTable.Flag(); }

		// シリアルデータ変換
		public virtual void Serialize(Effect save)
		{
			save.itemID = itemParam != null ? itemParam.id : 0;
			save.skillID = skillParam != null ? skillParam.id : 0;
			save.level = level;
			save.type = param.type;
			save.flag = param.flag;
			// The length of the save's param array, not the size of param, decides how many values
			// are copied.
			for (int i = 0, n = save.param.Length; i < n; i++)
			{
				save.param[i] = param[i];
			}
		}
		public virtual void Deserialize(string name, string json)
		{
		}
		// エフェクトクラスをシリアルデータ変換
		protected void SerializeEffect(Effect save, Effects.Base effect)
		{
			// A null effect leaves save.json as it was; otherwise the nested effect is written
			// into its own fresh Effect and stored as a JSON string inside the outer save.
			if (effect != null)
			{
				var data = new Effect();
				effect.Serialize(data);
				save.json = JsonUtility.ToJson(data);
			}
		}
		// エフェクトクラスを復元
		protected Effects.Base DeserializeEffect(string name, string json)
		{
			var data = JsonUtility.FromJson<Effect>(json);
			// Parses the JSON, lets Manager.Create pick the class from the saved type, then hands
			// that level's own json to the new effect's Deserialize, so nesting unwinds as deep as
			// it was saved.
			var info = new EffectInfo(name, data);
			var effect = Effects.Manager.Create(info);
			effect.Deserialize(name, data.json);
			return effect;
		}
		// 効果の種類を判別
		protected AffectType GetAffectType(float resist = 0f)
		{
			// A negative resist returns None at once. Item flags are read before skill flags, and
			// Physical before Mental, so a row with both flags reports Physical; an item row with
			// neither flag returns None without the skill row being checked.
			if (resist < 0f) return AffectType.None;
			if (itemParam != null)
			{
				if (itemParam[ItemTable.Flag.Physical]) return AffectType.Physical;
				if (itemParam[ItemTable.Flag.Mental]) return AffectType.Mental;
			}
			else if (skillParam != null)
			{
				if (skillParam[SkillTable.Flag.Physical]) return AffectType.Physical;
				if (skillParam[SkillTable.Flag.Mental]) return AffectType.Mental;
			}
			return AffectType.None;
		}
		// 相手を取得
		protected MapObject GetTargetObject(MapObject obj, int range = 1)
		{
			var box = obj.GetForwardBox();
			var objs = GameManager.Map.GetNeighborMapObjects(obj.pos, box, obj.dir, range, range, NodeTypes.CharacterNotPassItemPassItem);
			if (objs.Count > 0)
			{
				// The candidates are sorted relative to obj and its box, so the first entry is
				// SortCharacter's pick rather than the query's order.
				Utility.SortCharacter(objs, obj, box);
				var targetObj = objs[0];
				objs.Clear();
				return targetObj;
			}

			return null;
		}
		// キャラクターを取得
		protected CharacterObject GetTargetCharacter(MapObject obj, int range = 1)
		{
			var objs = GameManager.Map.GetNeighborMapObjects(obj.pos, obj.GetForwardBox(), obj.dir, range, range, NodeTypes.Character);
			if (objs.Count > 0)
			{
				// Unlike GetTargetObject there is no sort here, and the first result is switched
				// to its attack decision before it is returned.
				var targetCharacter = objs[0] as CharacterObject;
				objs.Clear();
				targetCharacter.ActivateAction(MapObjectController.Decide.Attack);
				return targetCharacter;
			}

			return null;
		}
		// 効果内を検査できるメソッド
		public bool Match(System.Predicate<Param> pred)
		{
			return param.Match(pred);
		}
		// 生物のみ上下左右を判定で下の関数で呼び出す
		protected void PushRoundObject(MapObject targetObj, MapDirection.Type dir, MapNodeBox box, List<MapObject> objList)
		{
			var objs = GameManager.Map.GetNeighborMapObjects(targetObj.pos, box, dir, 1, 1, NodeTypes.CharacterNotPassItemPassItem);
			for (int i = 0, n = objs.Count; i < n; i++)
			{
				var inObj = objs[i];
				if (!objList.Contains(inObj))
				{
					objList.Add(inObj);
				}
			}
			objs.Clear();
		}
		// 生物の上下左右にいるキャラクターを配列で返す
		protected List<MapObject> GetRoundObjects(MapObject obj)
		{
			if (obj.IsPassItem)
			{
				var node = GameManager.Map.GetMapNodeRange(obj.pos);
				if (node != null && node.obj != null)
				{
					objs.Add(node.obj);
				}
			}
			var box = obj.GetForwardBox();
			PushRoundObject(obj, MapDirection.Type.Up, box, objs);
			PushRoundObject(obj, MapDirection.Type.Down, box, objs);
			for (int i = 0, n = MapDirection.dirs.Length; i < n; i++)
			{
				PushRoundObject(obj, MapDirection.dirs[i], box, objs);
			}
			// The list returned is the static objs field, the same instance on every call.
			return objs;
		}
		// 状態系のレベルに合わせた設定値を返す
		protected int GetBuffStep(int step,float coef=0)
		{
			if (step < 0) return -1;
			if (level == 0) return step;
			// A negative step gives -1 and level 0 keeps step unchanged. Example: step 10, level 3
			// and coef 1.5 give 10 + 2 × 1.5 = 13; coef 0.4 gives 10.8, rounded up to 11; a coef
			// of 0 uses ParamTable.BuffStepLevelCoef instead.
			return Mathf.CeilToInt(step + ((level - 1) * (coef!=0?coef: ParamTable.BuffStepLevelCoef)));
		}
		// くじ引き
		protected bool Lottery(float rate)
		{
			if (chain)
			{
				// A chained effect whose param has Flag.Chain succeeds without a roll; otherwise
				// rate 0.3 passes when Utility.RandomValue is 0.3 or less. ZeroResistance and
				// ZeroMentalDefence below use the same shortcut.
				if (param[Flag.Chain]) return true;
			}
			return Utility.RandomValue <= rate;
		}

		protected bool ZeroResistance(MapObject obj, float value)
		{
			if (chain)
			{
				if (param[Flag.Chain]) return true;
			}
			return obj.ZeroResistance(value);
		}

		protected bool ZeroMentalDefence(MapObject obj, float value)
		{
			if (chain)
			{
				if (param[Flag.Chain]) return true;
			}
			return obj.ZeroMentalDefence(value);
		}

		/// <summary>
		/// One scratch list shared by all effect instances, with starting capacity 8, filled by
		/// GetRoundObjects.
		/// </summary>
		private static readonly List<MapObject> objs = new List<MapObject>(8);
	}
}
