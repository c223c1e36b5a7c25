/*
 * Drives the bag menu, the shortcut bar and the items and skills started from them, entirely
 * through the game's own UI. Each test enters a map with Game.EnterMap and seeds the bags. It then
 * presses buttons found by transform path and advances frames with Game.Step, Game.Until or
 * Game.Advance. Finally it checks log text, bag counts, save data, records and the step counter.
 * The menu keeps its state between tests: it remembers the last tab, and several tests end with
 * Bag() so the menu is left closed. Select and Pick press a row only while its button is
 * interactable, because pressing the selected row again uses it.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RogueLive.Tests
{
	// かばんのメニューとそこから始まる行動
	public class BagTests
	{
		/// <summary>
		/// Static accessors, so each call reads the current player and menu rather than one
		/// captured when a test started.
		/// </summary>
		static PlayerObject Player => GameManager.Player;
		static MenuWindow Menu => CommonObjects.menuWindow;
		/// <summary>
		/// Searches inactive children too (the true argument), so a tab's window can be fetched
		/// before or after it is shown; First throws if no such component exists.
		/// </summary>
		static T Window<T>() where T : Component => Menu.GetComponentsInChildren<T>(true).First();
		/// <summary>
		/// Tab buttons are direct children of "MenuSelecter", found by name; a wrong name makes
		/// GetComponent run on a null transform and throw.
		/// </summary>
		static Button Tab(string name) => Menu.transform.Find("MenuSelecter/" + name).GetComponent<Button>();

		/// <summary>
		/// Item ids used as test data; the expected names in the assertions below (Bread listed as
		/// パン, Club as こんぼう) tie each constant to its entry.
		/// </summary>
		const int Bread = 101, Herb = 102, Bait = 103, Club = 104, Hat = 105, Cloth = 106, Ring = 107, Branch = 108,
			Coin = 109, Seed = 110, Whistle = 111, Key = 112,
			Loupe = 121, Glasses = 122, Bell = 123, Shovel = 124, Wand = 125, Recipe = 126, Scroll = 127, Gong = 128, Broom = 129,
			PickBook = 131, LockPick = 134;
		/// <summary>
		/// A state carrying only an id; it is used both to push items and as the lookup key for
		/// CountNum.
		/// </summary>
		static MapObjectState S(int id) => new MapObjectState { id = id };
		/// <summary>
		/// AutoPush chooses the bag, so rare items end up in the rare bag;
		/// RareWindowListsSortsAndRefusesUse relies on this.
		/// </summary>
		static void Put(params (int id, int num)[] items) { foreach (var (id, num) in items) ItemBag.AutoPush(S(id), num, null); }
		/// <summary>
		/// The path is relative to root, for example "Trash" under an item window or "Right" under
		/// the page selecter.
		/// </summary>
		static void Click(Component root, string path) => Game.Press(root.transform.Find(path));
		// 一覧の行を選ぶ (選んでいる行をもう一度押すと使うので, 選ばれていなければ押す)
		static void Select(Component w, int row) => Pick(w, "List/Row" + row);
		static void Pick(Component w, string path)
		{
			// A selected row's button is not interactable, so skipping the press avoids a second
			// tap that would use the row.
			var button = w.transform.Find(path).GetComponent<Button>();
			if (button.interactable) Game.Press(button);
		}

		// スキルを覚えてセットする (id: 1 つよいいちげき 1ステップ, 2 いやし 0ステップ, 3 たいりょく パッシブ)
		static void Learn(params int[] ids)
		{
			// Skills are pushed already set, which is what lets them be used from the skill window
			// and the shortcut bar.
			foreach (var id in ids) CommonObjects.skillBag.Push(new SkillState { id = id, set = true }, null);
			// Effects are reset before the status is recomputed, so passives such as id 3 affect
			// the numbers read afterwards.
			Player.ResetSkillEffect();
			Player.StatusAjustment();
		}

		// かばんのボタンを押し, メニューが開く (閉じる) まで進める
		static void Bag()
		{
			// The state is read before pressing and the wait lasts until it flips, so one helper
			// both opens and closes the menu.
			bool open = Menu.operating;
			Game.PressTrigger(CommonObjects.bagWindow);
			Game.Until(() => Menu.operating != open);
		}

		[Fact]
		public void BagButtonOpensMenuAndTabsSwitchWindows()
		{
			Game.EnterMap();
			// OpenBag is a cumulative record, so the check compares against the value read before
			// opening.
			var opened = CommonObjects.Records.OpenBag;
			Bag();
			Assert.True(Menu.operating);
			Assert.Equal(opened + 1, CommonObjects.Records.OpenBag);
			Assert.Equal("かばんをとじる", CommonObjects.bagWindow.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
			Game.Press(Tab("Item"));
			Assert.True(Window<ItemWindow>().gameObject.activeSelf);
			// The active tab's button becomes non-interactable, and it becomes pressable again
			// once another tab is chosen, as checked below.
			Assert.False(Tab("Item").interactable);
			Assert.False(Tab("Debug").gameObject.activeSelf);

			Game.Press(Tab("Skill"));
			Assert.False(Window<ItemWindow>().gameObject.activeSelf);
			Assert.True(Window<SkillWindow>().gameObject.activeSelf);
			Assert.True(Tab("Item").interactable);
			Game.Press(Tab("Equip"));
			Assert.True(Window<EquipWindow>().gameObject.activeSelf);
			Assert.False(CommonObjects.pageSelecter.gameObject.activeSelf);   // タブを替えるとページ選択は隠れる

			Bag();
			Assert.False(Menu.operating);
			Assert.Equal("かばんをひらく", CommonObjects.bagWindow.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
			// Wait until the game is idle after closing before reopening, so the next toggle is
			// not pressed while the close is still running.
			Game.Until(Game.Idle);
			// 次に開くと最後のタブ
			Bag();
			// The Equip tab was the last one chosen before closing, so it is what reopens; the
			// Bag() that follows leaves the menu closed.
			Assert.True(Window<EquipWindow>().gameObject.activeSelf);
			Bag();
		}

		[Fact]
		public void ItemWindowShowsPagesTrashesSortsBindsUsesAndTakesOut()
		{
			Game.EnterMap();
			// Six kinds of item give "6/ 20" stacks; with five rows per page the sixth (Branch,
			// listed last) goes alone onto page 2, hence "1/ 2".
			Put((Branch, 3), (Hat, 1), (Club, 1), (Bait, 1), (Herb, 2), (Bread, 3));
			Bag();
			Game.Press(Tab("Item"));
			var w = Window<ItemWindow>();
			// Selecting row 0 first fills the detail text and the stock line that are read next.
			Select(w, 0);
			Assert.Contains("  6/ 20", Game.Text(w, "Stock"));
			Assert.Equal("パン", Game.Text(w, "List/Row0/Name"));
			Assert.Contains(" 3/10", Game.Text(w, "List/Row0/Bag"));
			Assert.Equal("食べるとスタミナが回復する", Game.Text(w, "Detail/Text"));
			Assert.Contains("  1/  2", Game.Text(CommonObjects.pageSelecter, "Number"));

			// 2ページ目: 6つめのきのえだ
			Click(CommonObjects.pageSelecter, "Right");
			Game.Step();
			Assert.Equal("きのえだ", Game.Text(w, "List/Row0/Name"));
			Assert.Equal("----", Game.Text(w, "List/Row1/Name"));
			// 捨てる: 個数を選んで決定
			Click(w, "Trash");
			var number = CommonObjects.numberSelecter;
			Assert.True(number.operating);
			Assert.Equal("きのえだを捨てる個数", Game.Text(number, "Title"));
			// The trash count starts at 1; Step+1 raises it to 2, so the 3 branches drop to 1.
			Click(number, "Step+1");
			Click(number, "Decide");
			Game.Step();
			Assert.Contains("きのえだを2個すてた", Game.Log());
			Assert.Equal(1, CommonObjects.itemBag.CountNum(S(Branch), null));

			// 並べ替え (食べ物の次は薬)
			Click(CommonObjects.pageSelecter, "Top");
			Game.Step();
			Click(w, "Sort");
			Assert.Equal("やくそう", Game.Text(w, "List/Row0/Name"));

			// ひらいている間にショートカットを押すと選んだアイテムを設定, 長押しで解除
			var slot = CommonObjects.shortcut.transform.Find("Slot0");
			// A slot pressed while the bag is open binds the selected item (the herb at row 0
			// after sorting) instead of using the slot.
			Game.PressTrigger(slot);
			Assert.EndsWith("やくそうをショートカット1に設定", Game.Log());
			Assert.Equal(Save.Shortcut.Type.Item, CommonObjects.saveManager.saveData.shortcut[0].type);
			Assert.Equal("やくそ", Game.Text(slot, "Label"));
			var trigger = slot.GetComponent<UnityEngine.EventSystems.EventTrigger>();
			// The press stays down until the log reports the binding cleared, which makes it a
			// long press; only then is it released.
			trigger.OnPointerDown(new UnityEngine.EventSystems.PointerEventData());
			Game.Until(() => Game.Log().EndsWith("ショートカットを解除"));
			trigger.OnPointerUp(new UnityEngine.EventSystems.PointerEventData());
			Assert.Equal(Save.Shortcut.Type.None, CommonObjects.saveManager.saveData.shortcut[0].type);

			// つかう: メニューが閉じて1ステップ進む
			var step = CommonObjects.Step;
			// The herb is still selected, so Use consumes it: 2 become 1, the menu closes and
			// exactly one step passes.
			Click(w, "Use");
			Game.Until(() => !Menu.operating);
			Game.Until(Game.Idle);
			Assert.Contains("テストはやくそうを使った", Game.Log());
			Assert.Equal(1, CommonObjects.itemBag.CountNum(S(Herb), null));
			Assert.Equal(step + 1, CommonObjects.Step);

			// もつ: かばんから出して持ち上げる (ステップは進まない)
			Bag();
			Assert.Equal("パン", Game.Text(w, "List/Row1/Name"));     // 並びは やくそう, パン, ...
			Select(w, 1);
			Click(w, "Lift");
			Game.Until(() => !Menu.operating);
			Game.Until(() => Game.Idle() && Player.liftUpObject != null);
			Assert.Equal(Bread, Player.liftUpObject.ID);
			// Lift takes one bread out of the bag (3 to 2), and the step count stays at step + 1
			// from the earlier use.
			Assert.Equal(2, CommonObjects.itemBag.CountNum(S(Bread), null));
			Assert.Equal(step + 1, CommonObjects.Step);
		}

		[Fact]
		public void RareWindowListsSortsAndRefusesUse()
		{
			Game.EnterMap();
			Put((Key, 1), (Whistle, 1), (Coin, 5), (Seed, 2), (Bread, 1));
			// Count is the number of entries in the item bag; only the bread stays, as the key,
			// whistle, coins and seeds all go to the rare bag.
			Assert.Equal(1, CommonObjects.itemBag.Count);          // 貴重品は貴重品袋へ
			Bag();
			Game.Press(Tab("Rare"));
			var w = Window<RareWindow>();
			Select(w, 0);
			Assert.Equal("たね", Game.Text(w, "List/Row0/Name"));
			Assert.Contains("  2/ 10", Game.Text(w, "List/Row0/Stack"));
			Assert.Equal("能力をひとつ上げる", Game.Text(w, "Detail/Text"));
			// A gray Use label marks the selected seed as not usable here, and pressing Use only
			// logs a refusal.
			Assert.Equal(Color.gray, w.transform.Find("Use/Label").GetComponent<TMPro.TMP_Text>().color);
			Click(w, "Use");
			Assert.EndsWith("たねを使えなかった</color>", Game.Log());
			// Ids 109 to 112 sort as coin, seed, whistle, key, and row 4 is empty.
			Click(w, "Sort");                                        // 貴重品は ID 順
			Assert.Equal(new[] { "きんか", "たね", "ふえ", "カギ", "----" },
				Enumerable.Range(0, 5).Select(i => Game.Text(w, "List/Row" + i + "/Name")));

			// 持ち上げている間は使えない
			Game.Press(Tab("Item"));
			// Lift the bread so that the player is holding something when the rare tab is used
			// again.
			Select(Window<ItemWindow>(), 0);
			Click(Window<ItemWindow>(), "Lift");
			Game.Until(() => Game.Idle() && Player.liftUpObject != null);
			Bag();
			Game.Press(Tab("Rare"));
			// Row 2 after the sort is the whistle; its label is white (usable), yet holding an
			// item blocks it and the menu stays open.
			Select(w, 2);
			Assert.Equal(Color.white, w.transform.Find("Use/Label").GetComponent<TMPro.TMP_Text>().color);
			Click(w, "Use");
			Assert.EndsWith("もちあげている時は使えない</color>", Game.Log());
			Assert.True(Menu.operating);
			Bag();
		}

		[Fact]
		public void RescueWhistleAsksAndReturnsToCamp()
		{
			Game.EnterMap();
			Put((Whistle, 1));
			CommonObjects.saveManager.saveData.player.Money = 1000;
			Bag();
			Game.Press(Tab("Rare"));
			var w = Window<RareWindow>();
			Select(w, 0);
			// Row 0 is already selected, so this press is the second tap and uses the whistle.
			Game.Press(w.transform.Find("List/Row0"));               // 選んでいる行をもう一度押すと使う
			Game.Until(() => CommonObjects.choicesSelecter.gameObject.activeSelf);
			// The menu closes while the yes/no question is shown.
			Assert.False(Menu.operating);
			Assert.Equal("300CB払ってキャンプに戻りますか？", Game.Text(CommonObjects.choicesSelecter, "Title"));
			// いいえ: そのまま
			Click(CommonObjects.choicesSelecter, "Choices/Choice1");
			Game.Until(Game.Idle);
			Assert.Equal(1, CommonObjects.rareBag.CountNum(S(Whistle), null));
			Assert.Equal(1000, CommonObjects.saveManager.saveData.player.Money);

			// はい: お金を払ってキャンプのマップへ
			var rescued = CommonObjects.Records.Rescue;
			Bag();
			Game.Press(w.transform.Find("List/Row0"));
			Game.Until(() => CommonObjects.choicesSelecter.gameObject.activeSelf);
			Click(CommonObjects.choicesSelecter, "Choices/Choice0");
			Game.Until(() => CommonObjects.Records.Rescue == rescued + 1);
			Game.Advance();
			// The fee is 300 out of 1000, leaving 700.
			Assert.Equal(700, CommonObjects.saveManager.saveData.player.Money);
			Assert.Contains("300CB失った……", Game.Log());
			Assert.True(CommonObjects.saveManager.saveData.startCamp);
			Assert.Equal(1, CommonObjects.rareBag.CountNum(S(Whistle), null));   // なくならない笛
		}

		[Fact]
		public void EquipmentSlotsChooseGearAndRaiseStatus()
		{
			Game.EnterMap();
			Put((Ring, 2), (Cloth, 1), (Hat, 1), (Club, 1), (Bread, 1));
			// The base strike and life are read before equipping, so the later checks are relative
			// to them.
			var strike = Player.status[Status.ExtendParameters.StrikeAttack];
			var life = Player.status[Status.ExtendParameters.Life];
			Bag();
			Game.Press(Tab("Equip"));
			var w = Window<EquipWindow>();
			var parts = Window<EquipPartsWindow>();
			Assert.Equal("----", Game.Text(w, "List/Weapon/Name"));
			Assert.Equal("打撃:", Game.Text(w, "Params/Param7/Name"));

			// 部位を選んで「かえる」, 一覧から選んで「そうび」
			void Choose(string slot, int row)
			{
				Pick(w, "List/" + slot);
				Click(w, "Change");
				Select(parts, row);
				Click(parts, "Equip");
			}
			void Equip(string slot, int row) { Choose(slot, row); Game.Until(() => w.gameObject.activeSelf); }
			// The parts list is opened once to check its prompt and its contents (one club and
			// then an empty row), and then closed with Back.
			Pick(w, "List/Weapon");
			Click(w, "Change");
			Assert.Equal("武器を選んでください", Game.Text(parts, "Parts"));
			Assert.Equal(new[] { "こんぼう", "----" }, new[] { Game.Text(parts, "List/Row0/Name"), Game.Text(parts, "List/Row1/Name") });
			Click(parts, "Back");
			Equip("Weapon", 0);
			Assert.Equal("こんぼう", Game.Text(w, "List/Weapon/Name"));
			// Equipping the weapon also attaches the club's model to the avatar's right hand.
			Assert.NotNull(Player.gameObject.transform.Find("Avatar/Armature/body/chest/shoulder_R/upper_arm_R/forearm_R/hand_R/Club(Clone)"));
			Equip("Head", 0);
			Equip("Body", 0);
			Equip("Accessory1", 0);
			// The first ring is taken from the bag: 2 become 1.
			Assert.Equal(1, CommonObjects.itemBag.CountNum(S(Ring), null));
			Choose("Accessory2", 0);                                    // 同じゆびわは二つ目に着けられない
			Assert.EndsWith("同じアクセサリーは装備できない</color>", Game.Log());
			Click(parts, "Back");
			Assert.Equal(new[] { "こんぼう", "ぼうし", "ぬののふく", "ゆびわ", "----" },
				new[] { "Weapon", "Head", "Body", "Accessory1", "Accessory2" }.Select(n => Game.Text(w, "List/" + n + "/Name")));
			// Two entries are left in the item bag: the second ring and the bread.
			Assert.Equal(2, CommonObjects.itemBag.Count);               // ゆびわとパン
			Assert.Equal(1, CommonObjects.Records.ChangeWeaponNum);
			Assert.Equal(strike + 5, Player.status[Status.ExtendParameters.StrikeAttack]);
			Assert.Equal(life + 20, Player.status[Status.ExtendParameters.Life]);
			Pick(w, "List/Weapon");
			// With the weapon slot selected, the strike row shows the weapon's own +5.
			Assert.Contains("(  +5)", Game.Text(w, "Params/Param7/Num"));   // 武器を選ぶと武器の分

			// はずすと かばんに戻る
			Pick(w, "List/Accessory1");
			Click(w, "Remove");
			Assert.Equal("----", Game.Text(w, "List/Accessory1/Name"));
			Assert.Equal(2, CommonObjects.itemBag.CountNum(S(Ring), null));
			// Life returns exactly to its base value after the ring comes off, so the +20 checked
			// above came from the ring.
			Assert.Equal(life, Player.status[Status.ExtendParameters.Life]);
			Bag();
		}

		[Fact]
		public void SkillWindowUsesOneStepAndZeroStepSkills()
		{
			Game.EnterMap();
			// Learns skill ids 3, 2 and 1 (by the comment on Learn: a passive, a 0-step skill and
			// a 1-step skill), all already set.
			Learn(3, 2, 1);
			CommonObjects.skillBag.Push(new SkillState { id = 4 }, null);    // セットしていないスキルは出ない
			Bag();
			Game.Press(Tab("Skill"));
			var w = Window<SkillWindow>();
			// Sort advances from the stored order, so it is set first to make the resulting order
			// known.
			CommonObjects.saveManager.saveData.skillSort = 4;               // 次の並びは戦闘から
			Click(w, "Sort");
			Assert.Equal(new[] { "つよいいちげき", "いやし", "たいりょく", "----" }, Enumerable.Range(0, 4).Select(i => Game.Text(w, "List/Row" + i + "/Name")));
			Select(w, 2);
			// Row 2 is the passive skill; its Use label is grey and pressing Use leaves the menu
			// open.
			Assert.Equal(Color.grey, w.transform.Find("Use/Label").GetComponent<TMPro.TMP_Text>().color);   // パッシブは使えない
			Click(w, "Use");
			Assert.True(Menu.operating);

			// 0ステップ: メニューが閉じてもステップは進まない
			var step = CommonObjects.Step;
			Select(w, 1);
			// The heal detail shows its spirit cost of 20; SkillUseCostsCoolsDownAndHits refuses
			// it at 10 spirit.
			Assert.Contains("スピリット:</mspace><mspace=1.3em> 20/", Game.Text(w, "Detail/Text"));
			Click(w, "Use");
			Game.Until(() => !Menu.operating);
			Game.Until(Game.Idle);
			Assert.Contains("テストはいやしを発動", Game.Log());
			Assert.Equal(step, CommonObjects.Step);

			// 1ステップ: 二度押しで使い, ステップが進む
			Bag();
			Select(w, 0);
			// Row 0 is already selected, so this press is the second tap and uses the skill.
			Game.Press(w.transform.Find("List/Row0"));
			Game.Until(() => !Menu.operating);
			Game.Until(Game.Idle);
			Assert.Contains("テストはつよいいちげきを発動", Game.Log());
			Assert.Equal(step + 1, CommonObjects.Step);
			Bag();
			// After a 1-step skill the list shows a cooldown of 3; the closing Bag() leaves the
			// menu shut.
			Assert.Contains("  3", Game.Text(w, "List/Row0/CoolTime"));
			Bag();
		}

		[Fact]
		public void CraftPicksNumberTakesMaterialsAndGivesProduct()
		{
			Game.EnterMap();
			// Recipe 1 needs 2 branches, as the detail text checked below shows (2 needed, 1
			// owned).
			CommonObjects.recipeBag.Push(1);                                // こんぼう = きのえだ 2
			Put((Branch, 1));
			Bag();
			Game.Press(Tab("Craft"));
			var w = Window<CraftWindow>();
			Select(w, 0);
			Assert.Equal("こんぼう", Game.Text(w, "List/Row0/Name"));
			Assert.Contains("きのえだ</mspace> <mspace=1.3em> 2/ 1", Game.Text(w, "Detail/Text"));
			Click(w, "Craft");
			// With too few materials the craft is refused before any count is asked for.
			Assert.EndsWith("材料がたりない</color>", Game.Log());
			Assert.False(CommonObjects.numberSelecter.operating);

			// 5本で2回分: 個数を選んで決定すると1ステップでつくる
			Put((Branch, 4));
			var step = CommonObjects.Step;
			var stamina = Player.Stamina;
			Game.Press(w.transform.Find("List/Row0"));                      // 選んでいる行をもう一度押す
			var number = CommonObjects.numberSelecter;
			Assert.Equal("こんぼうの生産個数", Game.Text(number, "Title"));
			// Step+10 is clamped to the maximum that can be made, 2.
			Click(number, "Step+10");
			Assert.Contains("  2/  2", Game.Text(number, "Number"));
			Click(number, "Decide");
			Game.Until(() => !Menu.operating);
			Game.Until(Game.Idle);
			Assert.Contains("こんぼうを2個かばんに入れた", Game.Log());
			Assert.Equal(2, CommonObjects.itemBag.CountNum(S(Club), null));
			Assert.Equal(1, CommonObjects.itemBag.CountNum(S(Branch), null));
			// Crafting costs 5 stamina, and the step it takes adds one step of recovery; the
			// comparison is to 3 decimal places.
			Assert.Equal(stamina - 5 + Player.status.staminaRecover, Player.Stamina, 3);   // 使った分とステップの回復
			Assert.Equal(step + 1, CommonObjects.Step);

			// 力が足りないとつくれない
			Put((Branch, 1));
			// The added branch makes 2 again, so materials are enough, and only the stamina of 1
			// blocks the craft.
			Player.Stamina = 1;
			Bag();
			// Row 0 is still selected, so the Craft button goes straight to the count.
			Click(w, "Craft");
			Click(CommonObjects.numberSelecter, "Decide");
			Assert.EndsWith("こんぼうをつくれなかった</color>", Game.Log());
			Assert.True(Menu.operating);
			Bag();
		}

		// ショートカットの枠を押す (hold: 長押し) と, その行動が終わるまで進める
		static void Slot(string name, bool hold = false, System.Func<bool> until = null)
		{
			// A tap is 1 frame down and a hold is 30 frames down; after release, 2 frames pass
			// before waiting on the condition, which defaults to Game.Idle.
			var trigger = CommonObjects.shortcut.transform.Find(name).GetComponent<UnityEngine.EventSystems.EventTrigger>();
			trigger.OnPointerDown(new UnityEngine.EventSystems.PointerEventData());
			Game.Step(hold ? 30 : 1);
			trigger.OnPointerUp(new UnityEngine.EventSystems.PointerEventData());
			Game.Step(2);
			Game.Until(until ?? Game.Idle);
		}

		[Fact]
		public void ShortcutBarUsesItemsAndSkills()
		{
			Game.EnterMap();
			Put((Bread, 2));
			Learn(2);
			var shortcuts = CommonObjects.saveManager.saveData.shortcut;
			shortcuts[0] = new Save.Shortcut { type = Save.Shortcut.Type.Item, id = Bread };
			shortcuts[1] = new Save.Shortcut { type = Save.Shortcut.Type.Skill, id = 2 };
			shortcuts[5] = new Save.Shortcut { type = Save.Shortcut.Type.Skill, id = 1 };
			// Editing the save data alone does not update the bar; SetShortcut redraws each slot
			// from it.
			for (int i = 0; i < CommonObjects.shortcut.ShortcutCount; i++) CommonObjects.shortcut.SetShortcut(i);
			Assert.Equal("パン", Game.Text(CommonObjects.shortcut, "Slot0/Label"));

			var step = CommonObjects.Step;
			// The bread shortcut uses one bread (2 become 1) and takes one step.
			Slot("Slot0");
			Assert.Contains("テストはパンを使った", Game.Log());
			Assert.Equal(1, CommonObjects.itemBag.CountNum(S(Bread), null));
			Assert.Equal(step + 1, CommonObjects.Step);

			// 0ステップのスキルはキャンプのメニューを開かず, ステップも進まない
			Slot("Slot1");
			Assert.Contains("テストはいやしを発動", Game.Log());
			Assert.False(Menu.operating);
			Assert.Equal(step + 1, CommonObjects.Step);
			// Holding the heal slot right after using it is refused because of its 6-step
			// cooldown.
			Slot("Slot1", true);
			Assert.EndsWith("いやしは6ステップのクールダウンが必要</color>", Game.Log());
			Slot("Slot2");
			Assert.EndsWith("ショートカットが設定されていない", Game.Log());

			// 次のページ: セットしていないスキル
			Slot("Page");
			// After Page, Slot1 shows shortcut[5], the strike skill, which Learn(2) did not set.
			Assert.Equal("つよい", Game.Text(CommonObjects.shortcut, "Slot1/Label"));
			Slot("Slot1");
			Assert.EndsWith("つよいいちげきはセットされていない", Game.Log());
			Slot("Page");

			// 長押しでアイテムを手に持つ
			Slot("Slot0", true);
			Game.Until(() => Player.liftUpObject != null);
			Assert.Equal(Bread, Player.liftUpObject.ID);
			Slot("Slot0");
			Assert.EndsWith("パンを持っていない", Game.Log());
		}

		// ショートカットの 1 枠目にアイテムを置いて使う
		static void UseByShortcut(int id, System.Func<bool> until = null, Save.Shortcut.Type type = Save.Shortcut.Type.Item)
		{
			// Slot 0 is overwritten in the save data and redrawn, then tapped; type defaults to
			// Item.
			CommonObjects.saveManager.saveData.shortcut[0] = new Save.Shortcut { type = type, id = id };
			CommonObjects.shortcut.SetShortcut(0);
			Slot("Slot0", false, until);
		}

		[Fact]
		public void FieldToolsAppraiseAnalyseSearchDigTransformLearnAndWake()
		{
			Game.EnterMap(1, "Bag");
			Put((Loupe, 1), (Glasses, 1), (Bell, 1), (Shovel, 1), (Wand, 1), (Recipe, 1), (Scroll, 1), (Gong, 1));
			// The character with ID 11 is the slime that starts asleep on this map.
			var slime = GameManager.Map.characters.First(c => c.ID == 11);
			Assert.True(slime.buffs.CheckEffect(x => x.type == Effects.Type.Sleep));

			// 正面 (北) の眠っているスライムを分析
			UseByShortcut(Glasses);
			Assert.Contains("Lv1 スライム\n手懐けられるおとなしい魔物", Game.Log());
			Assert.Contains("アイテム:0CB 5EXP", Game.Log());

			// コンパスで東を向き, なぞのくさを鑑定してから パンに変える
			Slot("Compass");
			Slot("Compass");
			Assert.Equal(MapDirection.Type.East, Player.dir);
			UseByShortcut(Loupe);
			Assert.Contains("なぞのくさはやくそうだった", Game.Log());
			Assert.Equal(1, CommonObjects.Records.JudgeNum);
			// Appraisal turns the item into a known herb, and the wand then changes the same item
			// into bread.
			var herb = GameManager.Map.items.Single(i => !i.Destroyed && i.pos == new MapPosition(2, 2, 1));
			Assert.Equal(Herb, herb.ID);
			UseByShortcut(Wand);
			Assert.Equal(Bread, GameManager.Map.items.Single(i => !i.Destroyed && i.pos == new MapPosition(2, 2, 1)).ID);

			// 隠れたきんかを見つけ, 足元を掘る
			UseByShortcut(Bell);
			Assert.Contains("きんかを発見した", Game.Log());
			Assert.True(GameManager.Map.items.Single(i => i.gameObject.name == "Hidden").gameObject.activeSelf);
			UseByShortcut(Shovel);
			// The dug item comes from item set 1 and is random, so either name is accepted.
			Assert.Matches("(きのえだ|パン)を発掘した", Game.Log());              // アイテムセット 1 のどちらか
			Assert.Equal(1, CommonObjects.Records.DigNum);

			// レシピとスキルを覚える (スキルのレベルで覚えるレシピはもう持っている)
			UseByShortcut(Recipe);
			Assert.Contains("レシピ：こんぼうを手に入れた", Game.Log());
			UseByShortcut(Scroll);
			Assert.Contains("スキル:つよいいちげき+1を習得した", Game.Log());
			// The scroll raises the strike skill to a level that teaches the club recipe, which
			// the recipe item already gave, so the count stays 1.
			Assert.EndsWith("レシピ:こんぼうは既に持っている", Game.Log());
			Assert.Equal(1, CommonObjects.recipeBag.Count);
			Assert.NotNull(CommonObjects.skillBag.GetState(1));

			// まわりの眠っているものを起こす
			UseByShortcut(Gong);
			Assert.Contains("スライムは目を覚ました", Game.Log());
			Assert.False(slime.buffs.CheckEffect(x => x.type == Effects.Type.Sleep));
			// Every tool used above was consumed.
			Assert.Equal(0, CommonObjects.itemBag.Count);              // 道具はどれも使うとなくなる
		}

		// かばんのアイテムの窓で一つ目のアイテムを使い, 入力待ちまで進める
		static void UseFirstItem()
		{
			Bag();
			Game.Press(Tab("Item"));
			var w = Window<ItemWindow>();
			Select(w, 0);
			Click(w, "Use");
			Game.Until(() => !Menu.operating);
			// After the menu closes, Advance runs the item's action until input is awaited.
			Game.Advance();
		}

		// 本でかぎあけを覚え, キャンプでセットして カギ(Lv2)の扉をこじ開ける
		[Fact]
		public void BookTeachesLockPickingThatOpensTheLockedDoor()
		{
			Game.EnterMap(1, 4, "Events/Basic");                          // キャンプ (5,6) の南どなり
			Put((PickBook, 1));
			UseFirstItem();
			Assert.Contains("スキル:かぎあけ+1を習得した", Game.Log());
			Assert.Contains("レシピ:かぎあけのはりを手に入れた", Game.Log());   // かぎあけ Lv1 で覚えるレシピ
			Assert.Equal(0, CommonObjects.itemBag.Count);

			// キャンプのスキルセットでセットしてから出発
			Game.Tap(new Vector3(5, 1.25f, 6));
			Game.Until(() => Menu.operating);
			Click(Menu, "CampSelecter/SkillSet");
			var set = Window<SkillSetWindow>();
			Select(set, 0);
			Click(set, "Set");
			Assert.True(CommonObjects.skillBag.GetState(4).set);
			// The camp menu remembers its tab, so it is set back to Box before leaving; pressing
			// the bag button then leaves the camp.
			Click(Menu, "CampSelecter/Box");                              // ほかのテストのためにキャンプのタブを箱に戻す
			Game.PressTrigger(CommonObjects.bagWindow);
			Game.Until(Game.Idle);

			Game.Tap(new Vector3(6, 1.25f, 4));
			Game.Until(Game.Idle);
			Assert.EndsWith("扉をピッキングでこじ開けた", Game.Log());
		}

		// カギ(Lv1)の宝箱は かぎあけのはりを使うと開く
		[Fact]
		public void LockPickOpensTheLockedTreasureBox()
		{
			Game.EnterMap(1, 3, "Events/Basic");                          // 北どなりにカギの宝箱
			Put((LockPick, 1));
			// Tapping the chest without using the pick is refused and reports the lock level.
			Game.Tap(new Vector3(2, 1.25f, 7));
			Game.Until(Game.Idle);
			Assert.EndsWith("宝箱にはカギ(Lv1)がかかっている", Game.Log());

			UseFirstItem();
			Assert.Contains("かぎあけのはりで宝箱のカギを開けた", Game.Log());
			// The chest's contents go straight into the bag, and the pick is consumed.
			Assert.EndsWith("パンを1個かばんに入れた</color>", Game.Log());
			Assert.Equal(1, CommonObjects.itemBag.CountNum(S(Bread), null));
			Assert.Equal(0, CommonObjects.itemBag.CountNum(S(LockPick), null));
		}

		[Fact]
		public void BroomClearsPlacedItemsAfterAsking()
		{
			Game.EnterMap(1, "Bag");
			Put((Broom, 2));
			var choices = CommonObjects.choicesSelecter;
			bool Asking() => choices.gameObject.activeSelf;
			bool Placed(string name) => GameManager.Map.items.Any(i => !i.Destroyed && i.gameObject.name == name);
			// Waiting for the dialog instead of for idle makes Slot return while the question is
			// shown.
			UseByShortcut(Broom, Asking);
			Assert.Equal("マップ上に設置したアイテムを全て消去しますか？", Game.Text(choices, "Title"));
			// Choice1 answers no, so the placed bread stays.
			Click(choices, "Choices/Choice1");
			Game.Until(Game.Idle);
			Assert.True(Placed("Placed"));

			UseByShortcut(Broom, Asking);
			Click(choices, "Choices/Choice0");
			Game.Until(Game.Idle);
			// Only items placed on the map that are not rare are removed.
			Assert.False(Placed("Placed"));                            // 置いたパンは消える
			Assert.True(Placed("PlacedRare"));                         // 貴重品は残る
			Assert.True(Placed("Hidden"));                             // 置いたものでなければ残る
			Assert.Equal(0, CommonObjects.itemBag.Count);
		}

		[Fact]
		public void UsingFoodDrugAndToolAppliesTheirEffects()
		{
			Game.EnterMap(1, "Bag");
			Put((Club, 1), (Bait, 1), (Herb, 1), (Bread, 2));
			var player = CommonObjects.saveManager.saveData.player;
			var records = CommonObjects.Records;

			// 食べ物: スタミナが戻り, お腹がふくれる
			player.Stomach = 0;
			Player.Stamina -= 100;
			var stamina = Player.Stamina;
			UseByShortcut(Bread);
			Assert.Contains("テストのスタミナが50回復した", Game.Log());
			Assert.True(Player.Stamina >= stamina + 50);
			Assert.Equal(ParamTable.StomachDelta, player.Stomach);
			// お腹がいっぱいなら効かない
			player.Stomach = ParamTable.StomachMax;
			stamina = Player.Stamina;
			UseByShortcut(Bread);
			Assert.EndsWith("お腹がいっぱいだ</color>", Game.Log());
			Assert.True(Player.Stamina < stamina + 50);
			Assert.Equal(2, records.UseFood);

			// 薬: ライフが戻る
			Player.Life -= 60;
			UseByShortcut(Herb);
			Assert.Contains("テストのライフが50回復した", Game.Log());
			Assert.Equal(1, records.UseDrug);

			// 道具: 正面のスライムを手懐ける
			UseByShortcut(Bait);
			Assert.Contains("スライムを手懐けた", Game.Log());
			Assert.True(GameManager.Map.characters.First(c => c.ID == 11).info.state[MapObjectState.Flag.Fellow]);
			Assert.Equal(1, records.UseTool);

			// 使えないもの
			var step = CommonObjects.Step;
			// An item that cannot be used takes no step.
			UseByShortcut(Club);
			Assert.EndsWith("こんぼうは使えない", Game.Log());
			Assert.Equal(step, CommonObjects.Step);
			// The remaining entries are the club and the bread that was not eaten.
			Assert.Equal(2, CommonObjects.itemBag.Count);              // 満腹で食べなかったパンは残る
		}

		[Fact]
		public void SkillUseCostsCoolsDownAndHits()
		{
			Game.EnterMap(1, "Bag");
			Learn(1, 2);
			var slime = GameManager.Map.characters.First(c => c.ID == 11);
			var life = slime.Life;
			var stamina = Player.Stamina;
			var step = CommonObjects.Step;
			// Skill sends a skill id through the same shortcut helper with the type set to Skill.
			void Skill(int id) => UseByShortcut(id, null, Save.Shortcut.Type.Skill);

			Skill(1);
			Assert.Contains("テストはつよいいちげきを発動", Game.Log());
			// The slime loses more than 30 life: the skill's 30 plus the player's strike.
			Assert.True(slime.Life < life - 30);                       // 30 と打撃の分
			// The skill costs 10 stamina and takes one step, which adds one step of recovery.
			Assert.Equal(stamina - 10 + Player.status.staminaRecover, Player.Stamina, 3);
			Assert.Equal(step + 1, CommonObjects.Step);
			Assert.Equal(1, CommonObjects.Records.UseSkill);
			// すぐには使えない
			Skill(1);
			Assert.EndsWith("つよいいちげきは3ステップのクールダウンが必要</color>", Game.Log());
			Assert.Equal(step + 1, CommonObjects.Step);
			// スピリットが足りない
			Player.Spirit = 10;
			Skill(2);
			Assert.EndsWith("スピリットが足りない</color>", Game.Log());
			Assert.Equal(1, CommonObjects.Records.UseSkill);
		}
	}
}
