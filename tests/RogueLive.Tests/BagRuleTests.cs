/*
 * Checks the game's rules for bags, skills and effects through its public classes: how ItemBag
 * stacks, fills, removes and sorts entries; how SkillBag learns skills and raises their levels;
 * that Manager.Create builds each effect in the item and skill tables; and how buffs, equipment
 * and passive skills change the player's status. Each test begins with Game.Start or Game.EnterMap
 * because the code under test reads shared static state, such as CommonObjects.Step, the item and
 * skill tables, CommonObjects.skillBag and GameManager.Player. S wraps a bare item id in a
 * MapObjectState.
 */
using System.Linq;
using RogueLive.Effects;
using Xunit;

namespace RogueLive.Tests
{
	// かばん・スキル・効果の決まり
	public class BagRuleTests
	{
		/// <summary>
		/// Item ids used below; the expected numbers, such as the stack limit of 10 or Club's +5 to
		/// strike, depend on what the item table holds for these ids.
		/// </summary>
		const int Bread = 101, Herb = 102, Club = 104, Hat = 105, Branch = 108;

		static MapObjectState S(int id) => new MapObjectState { id = id };

		[Fact]
		public void ItemBagStacksUpToTheItemsLimit()
		{
			Game.Start();
			var bag = new ItemBag(20, ItemBag.Type.ItemBag);
			Assert.NotNull(bag.Push(S(Bread), 6, null));
			// Pushing 6 and then 4 more fills the one Bread entry to 10; Push returns the entry it
			// added to.
			Assert.Equal(10, bag.Push(S(Bread), 4, null).num);
			Assert.Null(bag.Push(S(Bread), 1, null));          // スタック 10 を超える
			// PutInNum gives 0 once the Bread stack is full, even with free slots, so the bag
			// never starts a second entry for the same item.
			Assert.Equal(0, bag.PutInNum(S(Bread), null));
			// 倉庫は ItemBoxStackMax まで重なる
			var box = new ItemBag(50, ItemBag.Type.ItemBox);
			box.Push(S(Bread), 10, null);
			// 10 + 89 = 99, all in one entry of the box.
			Assert.Equal(99, box.Push(S(Bread), 89, null).num);
			// スタックしない装備は 1 つずつ並ぶ
			bag.Push(S(Club), 2, null);
			// One Bread entry plus one entry for each Club gives 3.
			Assert.Equal(3, bag.Count);
			// CountNum adds up the Clubs across their separate entries.
			Assert.Equal(2, bag.CountNum(S(Club), null));
		}

		[Fact]
		public void FullItemBagRefusesNewEntriesButFillsStacks()
		{
			Game.Start();
			var bag = new ItemBag(2, ItemBag.Type.ItemBag);
			bag.Push(S(Club), 1, null);
			bag.Push(S(Bread), 1, null);
			// Both of the 2 slots are taken, so any item without an entry of its own is refused.
			Assert.Null(bag.Push(S(Herb), 1, null));
			Assert.Null(bag.Push(S(Hat), 1, null));
			Assert.Equal(0, bag.PutInNum(S(Herb), null));
			Assert.Equal(0, bag.PutInNum(S(Hat), null));
			// The existing Bread entry can still grow, from 1 to 2, and PutInNum then gives the 8
			// still left under its limit of 10.
			Assert.Equal(2, bag.Push(S(Bread), 1, null).num);
			Assert.Equal(8, bag.PutInNum(S(Bread), null));
		}

		[Fact]
		public void ItemBagPopRemovesEmptiedEntries()
		{
			Game.Start();
			var bag = new ItemBag(20, ItemBag.Type.ItemBag);
			bag.Push(S(Bread), 5, null);
			// Popping 2 of 5 leaves 3 in the returned entry.
			Assert.Equal(3, bag.Pop(S(Bread), 2).num);
			// Popping the last 3 through the node itself empties the entry, so it is removed and
			// null comes back.
			Assert.Null(bag.Pop(bag.GetNode(S(Bread)), 3));
			Assert.Equal(0, bag.Count);
			Assert.Equal(0, bag.StackNum(S(Bread)));
		}

		[Fact]
		public void ItemBagSortPutsTheChosenKindFirst()
		{
			Game.Start();
			var bag = new ItemBag(20, ItemBag.Type.ItemBag);
			foreach (var id in new[] { Branch, Club, Herb, Bread }) bag.Push(S(id), 1, null);
			bag.Sort(ItemBag.CompareFood);
			// Each comparer puts its own kind first: food gives Bread, equipment gives Club,
			// material gives Branch.
			Assert.Equal(Bread, bag[0].state.id);
			bag.Sort(ItemBag.CompareEquip);
			Assert.Equal(Club, bag[0].state.id);
			bag.Sort(ItemBag.CompareMaterial);
			Assert.Equal(Branch, bag[0].state.id);
			// ほかは ID 順
			Assert.Equal(new[] { Branch, Bread, Herb, Club }, Enumerable.Range(0, 4).Select(i => bag[i].state.id));
		}

		[Fact]
		public void SkillBagLearnsOnceAndRaisesLevel()
		{
			Game.Start();
			var bag = new SkillBag();
			var state = new SkillState { id = 1 };
			// The first Push of an id learns the skill and returns true.
			Assert.True(bag.Push(state, null));
			Assert.False(state.set);                           // Lock でないスキルはセットされない
			// 覚えてすぐクールダウンなしで使える
			Assert.Equal(CommonObjects.Step - CommonObjects.skillTable[1].coolTime, state.useStep);
			// The same id at the same level is refused. A higher level (3) is accepted and raises
			// the stored state's level without adding a second entry.
			Assert.False(bag.Push(new SkillState { id = 1 }, null));
			Assert.True(bag.Push(new SkillState { id = 1, level = 3 }, null));
			Assert.Equal(3, bag.GetState(1).level);
			Assert.Equal(1, bag.Count);
		}

		[Fact]
		public void TableEffectsAreCreatedByTheManager()
		{
			Game.Start();
			var made = 0;
			// Item ids from 1 to 999 are scanned, and empty slots (null) are skipped.
			for (int id = 1; id < 1000; id++)
			{
				var item = CommonObjects.itemTable[id];
				for (int i = 0; item != null && i < ItemTable.effectMax; i++) Check(item.GetEffect(i));
			}
			// The skill table throws for missing ids, so the loop walks the ids until it has found
			// as many skills as the table counts.
			for (int id = 1, found = 0; found < CommonObjects.skillTable.Count; id++)
			{
				SkillTable.Param skill;
				try { skill = CommonObjects.skillTable[id]; } catch (System.Collections.Generic.KeyNotFoundException) { continue; }
				found++;
				for (int i = 0; i < SkillTable.effectMax; i++) Check(skill.GetEffect(i));
			}
			// More than 5 effects must actually be built, so the test cannot pass by finding
			// nothing.
			Assert.True(made > 5);

			void Check(Param p)
			{
				if (!p.Valid()) return;
				var effect = Manager.Create(new EffectInfo { param = p });
				// 成長用の種類はウィンドウが読むだけ
				if (p.type == Type.GrowParam || p.type == Type.GrowSkill || p.type == Type.GrowSkillType) Assert.Null(effect);
				else { Assert.NotNull(effect); made++; }
			}
		}

		// 自分に使う能力変化 (StatusUp) を作る
		static Base Up(Type type, float value, int turns, Flag slot) =>
			Manager.Create(new EffectInfo { name = "ちから", param = new Param(type, Flag.Use | slot, value, turns, 1, 0, 0) });

		[Fact]
		public void BuffsStackReplaceExpireAndErase()
		{
			Game.EnterMap();
			var player = GameManager.Player;
			var buffs = player.buffs;
			var strike = player.status[Status.ExtendParameters.StrikeAttack];
			int Strike() { player.StatusAjustment(); return player.status[Status.ExtendParameters.StrikeAttack]; }

			// A 5 lasting 3 turns with InitBuff and a 2 with no limit (-1) both go into the Drug
			// slot and add up, giving strike + 7.
			Assert.True(Up(Type.StrikeAttackUp, 5, 3, Flag.Drug | Flag.InitBuff).UseSelf(player));
			Assert.True(Up(Type.StrikeAttackUp, 2, -1, Flag.Drug).UseSelf(player));        // 同じ枠に重なる (期限なし)
			Assert.Equal(strike + 7, Strike());
			var info = new System.Text.StringBuilder();
			buffs.GetBuffInfo(BuffManager.Type.Drug, info);
			Assert.Equal("<mspace=1.8em><color=#ddddff>ちから:3</color></mspace>\n", info.ToString());
			// InitBuff は枠を入れ替える
			Assert.True(Up(Type.StrikeAttackUp, 4, 3, Flag.Drug | Flag.InitBuff).UseSelf(player));
			Assert.Equal(strike + 4, Strike());

			// 期限: 3 ステップ目の終わりで消える
			var step = CommonObjects.Step;
			// Added at step with 3 turns, the buff still counts after BuffProcess at step + 1 and
			// is gone after the call at step + 2, the end of its third step.
			CommonObjects.Step = step + 1;
			buffs.BuffProcess(player);
			Assert.Equal(strike + 4, Strike());
			CommonObjects.Step = step + 2;
			buffs.BuffProcess(player);
			Assert.Equal(strike, Strike());

			// 消す: 合う効果だけ
			Up(Type.StrikeAttackUp, 3, -1, Flag.AttackBuff).UseSelf(player);
			Up(Type.SlashAttackUp, 3, -1, Flag.WeaponBuff).UseSelf(player);
			var erased = 0;
			// Erase removes only the StrikeAttackUp buff, calls the callback once for it and
			// returns true; the second Erase finds nothing and returns false.
			Assert.True(buffs.Erase(p => p.type == Type.StrikeAttackUp, e => erased++));
			Assert.Equal(1, erased);
			Assert.False(buffs.CheckEffect(p => p.type == Type.StrikeAttackUp));
			Assert.False(buffs.Erase(p => p.type == Type.StrikeAttackUp, e => erased++));
			// ClearWeapon drops the SlashAttackUp that was added with the WeaponBuff flag.
			buffs.ClearWeapon();
			Assert.False(buffs.CheckEffect(p => p.type == Type.SlashAttackUp));
		}

		[Fact]
		public void StatusAddsEquipmentPassiveSkillsAndBuffsWithFloorOfOne()
		{
			Game.EnterMap();
			var player = GameManager.Player;
			var status = player.status;
			var strike = status[Status.ExtendParameters.StrikeAttack];
			var life = status[Status.ExtendParameters.Life];

			player.equipItems[Status.EquipParts.Weapon] = S(Club);
			player.equipItems[Status.EquipParts.Accessory1] = S(107);        // ゆびわ: ライフ+20
			player.StatusAjustment();
			// Club as the weapon adds 5 to strike, and the ring in Accessory1 adds 20 to maximum
			// life.
			Assert.Equal(strike + 5, status[Status.ExtendParameters.StrikeAttack]);
			Assert.Equal(life + 20, status.life.Max);

			// パッシブスキル (たいりょく: 20 + レベル) はセットしたときだけ効く
			var skill = new SkillState { id = 3 };
			CommonObjects.skillBag.Push(skill, null);
			player.ResetSkillEffect();
			player.StatusAjustment();
			// Learned but not set, the passive skill adds nothing, so life stays at life + 20.
			Assert.Equal(life + 20, status[Status.ExtendParameters.Life]);
			skill.set = true;
			player.ResetSkillEffect();
			player.StatusAjustment();
			// Once the skill is set it adds 21 on top (20 plus its level, which is 1 here), giving
			// life + 41.
			Assert.Equal(life + 41, status[Status.ExtendParameters.Life]);

			// 下げる効果でも 1 より下にはならない
			Up(Type.StrikeAttackUp, -999, -1, Flag.AttackDebuff).UseSelf(player);
			player.StatusAjustment();
			// The change of −999 is clamped, so strike stays at 1.
			Assert.Equal(1, status[Status.ExtendParameters.StrikeAttack]);

			// 外すと元へ
			player.buffs.Clear();
			player.equipItems.Clear(Status.EquipParts.Weapon);
			player.StatusAjustment();
			Assert.Equal(strike, status[Status.ExtendParameters.StrikeAttack]);
		}
	}
}
