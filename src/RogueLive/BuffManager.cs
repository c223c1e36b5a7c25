/*
 * Keeps a character's active buffs and debuffs in one slot per Type, each slot holding a display
 * name and a list of timed effects. PushBuff routes an effect into every slot whose flag it
 * carries, and BuffProcess ages each entry and drops expired ones. Attack, Damage and Avoid let
 * every stored effect react during combat. Timing is measured against the global
 * CommonObjects.Step, so the stored start step and duration are enough to restore remaining time
 * through Serialize and Deserialize. Slot i matches Type value i, and effectBuffFlags follows the
 * same order.
 */
using RogueLive.Effects;
using RogueLive.Save;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RogueLive
{
	public class BuffManager
	{
		/// <summary>
		/// One applied effect together with the step it started at and its duration in steps; a
		/// duration of -1 means it never expires.
		/// </summary>
		private struct Element
		{
			public readonly Effects.Base effect;

			private readonly int step;

			private readonly int duration;

			/// <summary>
			/// Steps left; for example, an effect applied at step 10 with duration 5 gives 3 at
			/// step 12.
			/// </summary>
			public int RemainStep
			{
				get
				{
					if (duration == -1)
					{
						return -1;
					}
					return duration - (CommonObjects.Step - step);
				}
			}

			public Element(Effects.Base effect, int duration)
			{
				this.effect = effect;
				this.duration = duration;
				step = CommonObjects.Step;
			}

			/// <summary>
			/// Rebuilds an entry from save data and keeps the original start step, so remaining
			/// time continues from where it was.
			/// </summary>
			public Element(string name, Buffs.Effect save)
			{
				step = save.step;
				duration = save.duration;
				Effects.EffectInfo info = new Effects.EffectInfo(name, save);
				effect = Effects.Manager.Create(info);
				effect.Deserialize(name, save.json);
			}

			/// <summary>
			/// Takes one step off a positive remainder, passes the result to the effect, and
			/// reports whether to keep the entry. A remainder of 1 becomes 0 and the entry is
			/// dropped, while -1 is kept indefinitely.
			/// </summary>
			public bool BuffProcess(MapObject obj)
			{
				int num = RemainStep;
				if (num > 0)
				{
					num--;
				}
				effect.BuffProcess(obj, num);
				if (num == -1)
				{
					return true;
				}
				return num > 0;
			}

			public Buffs.Effect Serialize()
			{
				Buffs.Effect effect = new Buffs.Effect
				{
					step = step,
					duration = duration
				};
				this.effect.Serialize(effect);
				return effect;
			}
		}

		/// <summary>
		/// A slot's name is set only when an InitBuff effect starts it; it is cleared when the slot
		/// empties during BuffProcess or on Clear.
		/// </summary>
		private class Param
		{
			public readonly List<Element> elements;

			public string name { get; set; }

			public Param()
			{
				elements = new List<Element>(Effects.Param.paramMax);
			}

			public void Clear()
			{
				elements.Clear();
				name = null;
			}
		}

		public enum Type
		{
			Food,
			Drug,
			AttackBuff,
			DefenseBuff,
			RecoveryBuff,
			WeaponBuff,
			ArmorBuff,
			SurvivalBuff,
			AttackDebuff,
			DefenseDebuff,
			RecoveryDebuff
		}

		private readonly Param[] buffs;

		/// <summary>
		/// Type values in declaration order; ClearDebuff uses position i here as the slot index.
		/// </summary>
		public static readonly Type[] types = Enum.GetValues(typeof(Type)) as Type[];

		/// <summary>
		/// Index-parallel to Type: entry i selects slot buffs[i] in PushBuff.
		/// </summary>
		private static readonly Effects.Flag[] effectBuffFlags = new Effects.Flag[11]
		{
			Effects.Flag.Food,
			Effects.Flag.Drug,
			Effects.Flag.AttackBuff,
			Effects.Flag.DefenseBuff,
			Effects.Flag.RecoveryBuff,
			Effects.Flag.WeaponBuff,
			Effects.Flag.ArmorBuff,
			Effects.Flag.SurvivalBuff,
			Effects.Flag.AttackDebuff,
			Effects.Flag.DefenseDebuff,
			Effects.Flag.RecoveryDebuff
		};

		public BuffManager()
		{
			buffs = new Param[Enum.GetValues(typeof(Type)).Length];
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				buffs[i] = new Param();
			}
		}

		/// <summary>
		/// saves needs at least one entry per slot, in Type order, and each entry's element list is
		/// replaced, not appended to.
		/// </summary>
		public void Serialize(Buffs[] saves)
		{
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				Buffs save = saves[i];
				save.name = param.name;
				save.elements.Clear();
				int j = 0;
				int count = param.elements.Count;
				while (j < count)
				{
					save.elements.Add(param.elements[j].Serialize());
					j++;
				}
			}
		}

		/// <summary>
		/// Loops over saves, so saves must not be longer than the slot array. Each effect is
		/// recreated using its slot's saved name.
		/// </summary>
		public void Deserialize(Buffs[] saves)
		{
			int i = 0;
			for (int num = saves.Length; i < num; i++)
			{
				Param param = buffs[i];
				Buffs save = saves[i];
				param.name = save.name;
				param.elements.Clear();
				int j = 0;
				int count = save.elements.Count;
				while (j < count)
				{
					param.elements.Add(new Element(save.name, save.elements[j]));
					j++;
				}
			}
		}

		private bool IsDebuff(Type type)
		{
			switch (type)
			{
			case Type.AttackDebuff:
			case Type.DefenseDebuff:
			case Type.RecoveryDebuff:
				return true;
			default:
				return false;
			}
		}

		public void BuffProcess(MapObject obj)
		{
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				BuffProcess(buffs[i], obj);
			}
		}

		public void StatusAjustment(Status.ExtendStatus status)
		{
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				int j = 0;
				int count = param.elements.Count;
				while (j < count)
				{
					param.elements[j].effect.StatusAjustment(status);
					j++;
				}
			}
		}

		/// <summary>
		/// An effect carrying several buff flags is added to each matching slot. With InitBuff, a
		/// slot is emptied first and renamed to name, or to the effect's BuffName when name is
		/// null; without it, the entry joins the existing stack and the name stays as it was.
		/// </summary>
		public void PushBuff(string name, Effects.Base effect, int duration = -1)
		{
			int i = 0;
			for (int num = effectBuffFlags.Length; i < num; i++)
			{
				if (!effect.param[effectBuffFlags[i]])
				{
					continue;
				}
				Param param = buffs[i];
				if (effect.param[Effects.Flag.InitBuff])
				{
					param.elements.Clear();
					param.name = name ?? effect.BuffName();
				}
				param.elements.Add(new Element(effect, duration));
			}
		}

		/// <summary>
		/// Walks backwards so that removing an entry does not skip the next one; an emptied slot
		/// also loses its name.
		/// </summary>
		private void BuffProcess(Param buff, MapObject obj)
		{
			for (int num = buff.elements.Count - 1; num >= 0; num--)
			{
				Element item = buff.elements[num];
				if (!item.BuffProcess(obj))
				{
					buff.elements.Remove(item);
				}
			}
			if (buff.elements.Count == 0)
			{
				buff.Clear();
			}
		}

		/// <summary>
		/// Every entry in every slot may react, in slot order. chain tells each effect whether the
		/// one just before it fired, and it is reset after each effect so it reaches only the next
		/// one. Any firing effect with UpdateStatus makes both objects recompute their status.
		/// </summary>
		public bool Attack(MapObject attackObj, MapObject damageObj, float damage)
		{
			bool result = false;
			bool flag = false;
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				int j = 0;
				for (int count = param.elements.Count; j < count; j++)
				{
					Effects.Base effect = param.elements[j].effect;
					effect.chain = flag;
					flag = false;
					if (effect.AttackSelfBuff(attackObj, damageObj, damage))
					{
						if (effect.param[Effects.Flag.UpdateStatus])
						{
							attackObj.StatusAjustment();
							damageObj.StatusAjustment();
						}
						result = true;
						flag = true;
					}
					if (effect.AttackOtherBuff(attackObj, damageObj, damage))
					{
						if (effect.param[Effects.Flag.UpdateStatus])
						{
							attackObj.StatusAjustment();
							damageObj.StatusAjustment();
						}
						result = true;
						flag = true;
					}
				}
			}
			return result;
		}

		public bool Damage(MapObject attackObj, MapObject damageObj, float damage)
		{
			bool result = false;
			bool flag = false;
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				int j = 0;
				for (int count = param.elements.Count; j < count; j++)
				{
					Effects.Base effect = param.elements[j].effect;
					effect.chain = flag;
					flag = false;
					// Once the attacker is marked Damaged, only ForceActivate effects react; a
					// skipped effect also breaks the chain, because flag was reset before the
					// skip.
					if (attackObj != null && attackObj.info.state[MapObjectState.Flag.Damaged] && !effect.param[Effects.Flag.ForceActivate])
					{
						continue;
					}
					if (effect.DamageSelfBuff(attackObj, damageObj, damage))
					{
						if (effect.param[Effects.Flag.UpdateStatus])
						{
							attackObj.StatusAjustment();
							damageObj.StatusAjustment();
						}
						result = true;
						flag = true;
					}
					if (effect.DamageOtherBuff(attackObj, damageObj, damage))
					{
						if (effect.param[Effects.Flag.UpdateStatus])
						{
							attackObj.StatusAjustment();
							damageObj.StatusAjustment();
						}
						result = true;
						flag = true;
					}
				}
			}
			return result;
		}

		public bool Avoid(MapObject attackObj, MapObject damageObj)
		{
			bool result = false;
			bool flag = false;
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				int j = 0;
				for (int count = param.elements.Count; j < count; j++)
				{
					Effects.Base effect = param.elements[j].effect;
					effect.chain = flag;
					flag = false;
					if (effect.AvoidBuff(attackObj, damageObj))
					{
						if (effect.param[Effects.Flag.UpdateStatus])
						{
							attackObj.StatusAjustment();
							damageObj.StatusAjustment();
						}
						result = true;
						flag = true;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Combines the attack flags of all active effects with bitwise OR, giving None when
		/// nothing is active.
		/// </summary>
		public MapObjectTable.Flag GetAttackFlag()
		{
			MapObjectTable.Flag flag = MapObjectTable.Flag.None;
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				int j = 0;
				for (int count = param.elements.Count; j < count; j++)
				{
					flag |= param.elements[j].effect.GetAttackFlag();
				}
			}
			return flag;
		}

		public void GetBuffInfo(Type type, StringBuilder text)
		{
			BuffInfo(type, buffs[(int)type], text);
		}

		/// <summary>
		/// Writes one line for a non-empty slot: its name, then the largest RemainStep among its
		/// entries, shown as -- when that largest value is -1. Debuff slots use a different color
		/// tag from buff slots.
		/// </summary>
		private void BuffInfo(Type type, Param param, StringBuilder text)
		{
			if (param.elements.Count <= 0)
			{
				return;
			}
			int num = int.MinValue;
			int i = 0;
			for (int count = param.elements.Count; i < count; i++)
			{
				num = Mathf.Max(num, param.elements[i].RemainStep);
			}
			if (IsDebuff(type))
			{
				text.Append("<mspace=1.8em><color=#ffcccc>");
			}
			else
			{
				text.Append("<mspace=1.8em><color=#ddddff>");
			}
			text.Append(param.name);
			text.Append(":");
			if (num == -1)
			{
				text.Append("--");
			}
			else
			{
				text.Append(num);
			}
			text.Append("</color></mspace>");
			text.Append("\n");
		}

		/// <summary>
		/// Removes every entry in any slot that matches pred and calls action on its effect just
		/// before removal; returns whether anything was removed.
		/// </summary>
		public bool Erase(Predicate<Effects.Param> pred, Action<Effects.Base> action)
		{
			bool result = false;
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				for (int num2 = param.elements.Count - 1; num2 >= 0; num2--)
				{
					Element item = param.elements[num2];
					if (item.effect.Match(pred))
					{
						action(item.effect);
						param.elements.Remove(item);
						result = true;
					}
				}
			}
			return result;
		}

		public void Clear()
		{
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				buffs[i].Clear();
			}
		}

		public void ClearDebuff()
		{
			int i = 0;
			for (int num = types.Length; i < num; i++)
			{
				if (IsDebuff(types[i]))
				{
					buffs[i].Clear();
				}
			}
		}

		/// <summary>
		/// Clears every slot except Food and Drug.
		/// </summary>
		public void ClearCampIn()
		{
			buffs[(int)Type.AttackBuff].Clear();
			buffs[(int)Type.DefenseBuff].Clear();
			buffs[(int)Type.RecoveryBuff].Clear();
			buffs[(int)Type.WeaponBuff].Clear();
			buffs[(int)Type.ArmorBuff].Clear();
			buffs[(int)Type.SurvivalBuff].Clear();
			buffs[(int)Type.AttackDebuff].Clear();
			buffs[(int)Type.DefenseDebuff].Clear();
			buffs[(int)Type.RecoveryDebuff].Clear();
		}

		public void ClearWeapon()
		{
			buffs[(int)Type.WeaponBuff].Clear();
		}

		public void ClearArmor()
		{
			buffs[(int)Type.ArmorBuff].Clear();
		}

		/// <summary>
		/// Returns true as soon as any entry matches pred.
		/// </summary>
		public bool CheckEffect(Predicate<Effects.Param> pred)
		{
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				for (int num2 = param.elements.Count - 1; num2 >= 0; num2--)
				{
					if (param.elements[num2].effect.Match(pred))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The first entry that compares equal to itself becomes the pick. After that, an entry
		/// replaces the pick when compare(pick, entry) is positive, so the smallest entry by
		/// compare wins and ties keep the one found first. Returns null when there are no entries
		/// or none compares equal to itself.
		/// </summary>
		public Effects.Base GetEffect(Comparison<Effects.Base> compare)
		{
			Effects.Base result = null;
			int i = 0;
			for (int num = buffs.Length; i < num; i++)
			{
				Param param = buffs[i];
				for (int num2 = param.elements.Count - 1; num2 >= 0; num2--)
				{
					Element element = param.elements[num2];
					if (result == null)
					{
						if (compare(element.effect, element.effect) == 0)
						{
							result = element.effect;
						}
					}
					else if (compare(result, element.effect) > 0)
					{
						result = element.effect;
					}
				}
			}
			return result;
		}
	}
}
