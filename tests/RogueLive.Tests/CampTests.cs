/*
 * Tests the camp tabs (box, skill set, growth, move, paid items) and the shop. The camp and shop
 * entry points are called directly, then buttons found by path under the menu window are pressed,
 * and bag counts, save data, records and log lines are checked. OpenCamp and LeaveCamp repeat the
 * camp-in and camp-out sequence the game runs. xUnit calls Dispose after each test; it reopens the
 * camp on Box and leaves it, because the menu keeps its last tab.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace RogueLive.Tests
{
	// キャンプのタブ、課金アイテム、お店
	public class CampTests : System.IDisposable
	{
		static Transform Menu(string path) => CommonObjects.menuWindow.transform.Find(path);
		/// <summary>
		/// Reads the TMP text at a path under the menu window; the expected values include the
		/// mspace tags the game writes.
		/// </summary>
		static string Text(string path) => Menu(path).GetComponent<TMP_Text>().text;
		static string Cell(string list, int row, string col) => Text(list + "/Row" + row + "/" + col);
		static void Choose(int i) => Game.Press(CommonObjects.choicesSelecter.transform.Find("Choices/Choice" + i));
		static void Number(params string[] buttons) { foreach (var b in buttons) Game.Press(CommonObjects.numberSelecter.transform.Find(b)); }
		static string NumberTitle() => CommonObjects.numberSelecter.transform.Find("Title").GetComponent<TMP_Text>().text;
		static Save.SaveData Save => CommonObjects.saveManager.saveData;
		/// <summary>
		/// Counts by an id-only state, in any of the three bags passed in.
		/// </summary>
		static int Count(ItemBag bag, int id) => bag.CountNum(new MapObjectState { id = id }, null);

		// キャンプのイベントのように村のキャンプに入って (CampEvent と GameManager.JobStartCamp) タブを選ぶ
		internal static void OpenCamp(string tab)
		{
			// The camp id is set in both the save data and the map backup before the menu opens.
			Save.campID = CommonObjects.mapBackupData.campID = 1;
			CommonObjects.menuWindow.OpenCamp();
			CommonObjects.bagWindow.CampIn();
			// One frame passes before a tab can be pressed.
			Game.Step();
			Game.Press(Menu("CampSelecter/" + tab));
		}

		// かばんのボタンでキャンプを出た時の GameManager.JobCamp と同じ
		internal static void LeaveCamp()
		{
			CommonObjects.menuWindow.CloseMenu();
			CommonObjects.bagWindow.CloseBag();
			// Organizing the bag and then adjusting status makes newly set passives take effect,
			// as SkillSetStaysWithinCost checks.
			CommonObjects.itemBag.OrganizeItems();
			GameManager.Player.StatusAjustment();
		}

		// スクリプトの shop(1) のように店を開く
		static void OpenShop()
		{
			CommonObjects.bagWindow.ShopIn();
			CommonObjects.menuWindow.OpenShop(1);
			Game.Step();
		}

		// 行を選ぶ (選ばれている行を押すと二度目のタップになるので, 選ばれていなければ押す)
		internal static void Select(string list, int row)
		{
			// Rows are taken by child index, not by name; a selected row is not interactable, so
			// it is not pressed a second time.
			var button = Menu(list).GetChild(row).GetComponent<UnityEngine.UI.Button>();
			if (button.interactable) Game.Press(button);
		}

		// キャンプのメニューは最後のタブを覚えているので、ほかのテストのために箱のタブに戻して閉じる
		public void Dispose()
		{
			// A test may leave the game uninitialized, so the map is entered again before the camp
			// is reset.
			if (!GameManager.Initialized) Game.EnterMap();
			OpenCamp("Box");
			LeaveCamp();
		}

		[Fact]
		public void StorageBoxPutInTakeOutAndReplenish()
		{
			Game.EnterMap();
			// 3 bread go in the bag and 5 herbs in the box.
			CommonObjects.itemBag.Push(new MapObjectState { id = 101 }, 3, null);
			CommonObjects.itemBox.Push(new MapObjectState { id = 102 }, 5, null);
			OpenCamp("Box");
			Assert.Equal(("パン", "<mspace=1.3em> 3/10</mspace>"), (Cell("BoxWindow/List", 0, "Name"), Cell("BoxWindow/List", 0, "Bag")));
			Assert.Equal("<mspace=1.3em>  5</mspace>", Cell("BoxWindow/List", 1, "Box"));
			Select("BoxWindow/List", 0);
			Game.Press(Menu("BoxWindow/PutIn"));
			Assert.Equal("パンを入れる個数", NumberTitle());
			// The count starts at 1; Step+1 makes it 2, so the bag has 3 - 2 = 1 and the box has
			// 2.
			Number("Step+1", "Decide");
			Assert.Equal((1, 2), (Count(CommonObjects.itemBag, 101), Count(CommonObjects.itemBox, 101)));
			Game.Press(Menu("BoxWindow/TakeOut"));
			Assert.Equal("パンを出す個数", NumberTitle());
			// The default count of 1 takes one back: bag 2, box 1.
			Number("Decide");
			Assert.Equal((2, 1), (Count(CommonObjects.itemBag, 101), Count(CommonObjects.itemBox, 101)));
			// 補充: ParamTable.ReplenishItems (101;102) を箱からかばんへ
			Game.Press(Menu("BoxWindow/Replenish"));
			Assert.Equal((3, 0, 5, 0), (Count(CommonObjects.itemBag, 101), Count(CommonObjects.itemBox, 101),
				Count(CommonObjects.itemBag, 102), Count(CommonObjects.itemBox, 102)));
			Assert.Equal(("<mspace=1.3em> 5/10</mspace>", "<mspace=1.3em>  0</mspace>"), (Cell("BoxWindow/List", 1, "Bag"), Cell("BoxWindow/List", 1, "Box")));
			Game.Press(Menu("BoxWindow/Replenish"));
			// The last five log lines are compared with their color tags removed.
			Assert.Equal(new[] { "パンを2個入れた", "パンを1個出した", "パンを1個かばんに入れた", "やくそうを5個かばんに入れた", "補充できない" },
				Game.Lines().TakeLast(5).Select(l => l.Replace("<color=#ccffcc>", "").Replace("</color>", "")));
		}

		[Fact]
		public void SkillSetStaysWithinCost()
		{
			Game.EnterMap();
			foreach (var id in new[] { 1, 2, 3 }) CommonObjects.skillBag.Push(new SkillState { id = id }, CommonObjects.skillTable[id]);
			int lifeMax = GameManager.Player.status[Status.ExtendParameters.Life];
			OpenCamp("SkillSet");
			const string list = "SkillSetWindow/List";
			Assert.Equal(("たいりょく", "<mspace=1.3em>  0/  3</mspace>"), (Cell(list, 0, "Name"), Text("SkillSetWindow/Cost")));
			Select(list, 0);
			// Costs of 2 plus 1 fill the 3 available.
			Game.Press(Menu("SkillSetWindow/Set"));       // たいりょく コスト2
			Select(list, 2);
			Game.Press(Menu("SkillSetWindow/Set"));       // つよいいちげき コスト1
			Assert.Equal("<mspace=1.3em>  3/  3</mspace>", Text("SkillSetWindow/Cost"));
			Game.Press(Menu(list + "/Row1"));             // いやし: 一度目のタップは選ぶだけ
			Assert.False(Menu(list + "/Row1").GetComponent<UnityEngine.UI.Button>().interactable);
			Assert.DoesNotContain("スキルコストが足りない", Game.Log());
			// The second tap on the selected row tries to set the heal, which is over the cost
			// limit.
			Game.Press(Menu(list + "/Row1"));             // 二度目のタップでセット、コストが足りない
			Assert.EndsWith("スキルコストが足りない</color>", Game.Log());
			// Rows 0 to 2 are skill ids 3, 2 and 1, in that order.
			Assert.Equal(new[] { true, false, true }, new[] { 3, 2, 1 }.Select(id => CommonObjects.skillBag.GetState(id).set));
			Assert.Equal(("ON", "", "ON"), (Cell(list, 0, "Set"), Cell(list, 1, "Set"), Cell(list, 2, "Set")));
			Assert.Equal(2, CommonObjects.Records.SetSkill);
			// キャンプを出るとパッシブが効く (たいりょく: ライフの最大値が上がる)
			LeaveCamp();
			Assert.True(GameManager.Player.status[Status.ExtendParameters.Life] > lifeMax);
		}

		[Fact]
		public void GrowthRaisesParameterAndSkillLevel()
		{
			Game.EnterMap();
			CommonObjects.rareBag.Push(new MapObjectState { id = 110 }, 2, null);   // ちからのたね
			CommonObjects.rareBag.Push(new MapObjectState { id = 120 }, 1, null);   // わざのしょ
			CommonObjects.skillBag.Push(new SkillState { id = 1 }, CommonObjects.skillTable[1]);
			int strength = GameManager.Player.status[Status.BasicParameters.Strength];
			OpenCamp("Growth");
			Assert.Equal(("たね", "しょ"), (Cell("Growth/GrowthWindow/List", 0, "Name"), Cell("Growth/GrowthWindow/List", 1, "Name")));
			Select("Growth/GrowthWindow/List", 0);
			Game.Press(Menu("Growth/GrowthWindow/Use"));
			// The strength row is picked and confirmed with Choice0 (yes); one of the two seeds is
			// used.
			Game.Press(Menu("Growth/GrowParamWindow/List/Strength"));
			Game.Press(Menu("Growth/GrowParamWindow/Growth"));
			Choose(0);
			Assert.Equal(strength + 1, GameManager.Player.status[Status.BasicParameters.Strength]);
			Assert.Equal(1, Count(CommonObjects.rareBag, 110));
			// After growing, the growth list is shown again, so a second item can be used.
			Assert.True(Menu("Growth/GrowthWindow").gameObject.activeSelf);
			Select("Growth/GrowthWindow/List", 1);
			Game.Press(Menu("Growth/GrowthWindow/Use"));
			Assert.Equal("つよいいちげき", Cell("Growth/GrowSkillWindow/List", 0, "Name"));
			Select("Growth/GrowSkillWindow/List", 0);
			Game.Press(Menu("Growth/GrowSkillWindow/Growth"));
			Choose(0);
			Assert.Equal(2, CommonObjects.skillBag.GetState(1).level);
			Assert.Equal(0, Count(CommonObjects.rareBag, 120));
			Assert.Contains("筋力が1アップした", Game.Log());
			Assert.Contains("つよいいちげきが1アップした", Game.Log());
		}

		[Fact]
		public void MoveToAnotherCampPaysAndLoadsItsMap()
		{
			Game.EnterMap();
			Save.camps.Add(2);
			// 70 CB minus the 50 CB fee leaves 20.
			Save.player.Money = 70;
			OpenCamp("Move");
			Assert.Equal(("ちかどうのキャンプ", "<mspace=1.3em>   50</mspace>"), (Cell("MoveWindow/List", 1, "Name"), Cell("MoveWindow/List", 1, "Cost")));
			Select("MoveWindow/List", 1);
			Game.Press(Menu("MoveWindow/Move"));
			Assert.Equal("50CB支払って\nちかどうのキャンプに移動しますか？", CommonObjects.choicesSelecter.transform.Find("Title").GetComponent<TMP_Text>().text);
			var old = GameManager.Map;
			Choose(0);
			// Waits for a new, initialized map that is idle before reading the save data.
			Game.Until(() => GameManager.Initialized && GameManager.Map != old && Game.Idle());
			Assert.Equal((2, 2, 20, 1), (Save.mapID, Save.campID, Save.player.Money, CommonObjects.Records.MoveCamp));
			Assert.Equal(new MapPosition(2, 2, 3), GameManager.Player.pos);   // キャンプ (1,3) のとなり
			// Moving saves to slot 0.
			Assert.Contains("No.0にセーブをしました", Game.Log());
		}

		[Fact]
		public void MoveRefusedWithoutMoney()
		{
			Game.EnterMap();
			Save.camps.Add(2);
			OpenCamp("Move");
			Select("MoveWindow/List", 1);
			Game.Press(Menu("MoveWindow/Move"));
			// The move is refused before any question is shown.
			Assert.EndsWith("お金が足りない</color>", Game.Log());
			Assert.False(CommonObjects.choicesSelecter.gameObject.activeSelf);
		}

		[Fact]
		public void PaidItemsDownloadOnlyWhatTheStoreCounts()
		{
			Game.EnterMap();
			OpenCamp("Charges");
			Assert.Equal(("たね", "<mspace=1.3em>0</mspace>"), (Cell("ChargesWindow/List", 0, "Name"), Cell("ChargesWindow/List", 0, "Num")));
			Select("ChargesWindow/List", 0);
			Game.Press(Menu("ChargesWindow/Download"));
			// With no purchased count in the store, Download is refused.
			Assert.EndsWith("購入していません。購入画面を開き購入してください。</color>", Game.Log());
			// ストアは開いて、何も買わずに閉じる
			Game.Press(Menu("ChargesWindow/Buy"));
			Assert.Equal(ParamTable.ChargesMessage, CommonObjects.choicesSelecter.transform.Find("Title").GetComponent<TMP_Text>().text);
			Choose(0);
			Assert.EndsWith("ダウンロードボタンを押して購入したアイテムをダウンロードしてください</color>", Game.Log());
			Assert.Equal("<mspace=1.3em>0</mspace>", Cell("ChargesWindow/List", 0, "Num"));
			// テスト自身が数を立てる
			AppC.ItemStore.AddItemCount("seed", 2);
			Game.Press(Menu("CampSelecter/Box"));
			Game.Press(Menu("CampSelecter/Charges"));
			Game.Press(Menu("ChargesWindow/Download"));
			Assert.StartsWith("たねをダウンロードする個数", NumberTitle());
			Number("Decide");
			Game.Until(() => Cell("ChargesWindow/List", 0, "Num") == "<mspace=1.3em>1</mspace>");   // 保存が済んで一覧を更新
			// One seed moves into the rare bag and the store count falls from 2 to 1.
			Assert.Equal((1, 1, 1), (Count(CommonObjects.rareBag, 110), AppC.ItemStore.GetItemCount("seed"), CommonObjects.Records.ChargesDownloadNum));
			Assert.Contains("たねを1個貴重品袋に入れた</color>\n<color=#ffff00>No.0にセーブをしました", Game.Log());
			// The count is set back to 0 so that later runs start from zero.
			AppC.ItemStore.AddItemCount("seed", -1);
		}

		[Fact]
		public void ShopBuyTakesMoneyAndRefusesTooLittle()
		{
			Game.EnterMap();
			Save.player.Money = 25;
			OpenShop();
			Assert.Equal(("パン", "<mspace=1.3em>       10</mspace>"), (Cell("ShopBuyWindow/List", 0, "Name"), Cell("ShopBuyWindow/List", 0, "Price")));
			Select("ShopBuyWindow/List", 0);
			Game.Press(Menu("ShopBuyWindow/Buy"));
			// At 10 CB each, 25 CB buys at most 2, so Step+10 is clamped to 2.
			Number("Step+10");                            // 2個まで (25CB)
			Assert.Equal("パンを買う個数\n<mspace=1.3em>       20/25</mspace>CB", NumberTitle());
			Number("Decide");
			Assert.Equal((5, 2, 2, 20), (Save.player.Money, Count(CommonObjects.itemBag, 101), CommonObjects.Records.BuyNum, CommonObjects.Records.BuyMoney));
			Assert.Equal("<mspace=1.3em>        5</mspace>CB", Text("ShopBuyWindow/Money"));
			Select("ShopBuyWindow/List", 1);
			// The herb costs 20 CB with only 5 CB left, so it is refused before the count window
			// opens.
			Game.Press(Menu("ShopBuyWindow/Buy"));        // やくそう 20CB
			Assert.False(CommonObjects.numberSelecter.gameObject.activeSelf);
			Assert.Equal(new[] { "パンを2個買った", "お金が足りない" }, Game.Lines().TakeLast(2).Select(l => l.Replace("<color=#ccffcc>", "").Replace("</color>", "")));
		}

		[Fact]
		public void ShopSellsFromBagAndBox()
		{
			Game.EnterMap();
			CommonObjects.itemBag.Push(new MapObjectState { id = 101 }, 3, null);
			// The coin cannot be sold, so the bag's sell list shows only the bread.
			CommonObjects.itemBag.Push(new MapObjectState { id = 109 }, 1, null);   // きんか: 売れない
			CommonObjects.itemBox.Push(new MapObjectState { id = 104 }, 1, null);
			OpenShop();
			Game.Press(Menu("ShopSelecter/BagSell"));
			Assert.Equal(("かばん売却", "パン", "----"), (Text("ShopSellWindow/Head"), Cell("ShopSellWindow/List", 0, "Name"), Cell("ShopSellWindow/List", 1, "Name")));
			// 選んでいるタブのボタンは押せない: 開き直さないので詳細は送ったまま
			var detail = Menu("ShopSellWindow/Detail").GetComponent<UnityEngine.UI.ScrollRect>();
			// The detail is scrolled to the bottom; pressing the current tab does not reopen the
			// window, so the position stays 0.
			detail.verticalNormalizedPosition = 0;
			Game.Press(Menu("ShopSelecter/BagSell"));
			Assert.Equal(0, detail.verticalNormalizedPosition);
			Select("ShopSellWindow/List", 0);
			Game.Press(Menu("ShopSellWindow/Sell"));
			Number("Step+1");
			// Step+1 makes 2 bread; the title shows the current money 0 plus the 10 they fetch, 5
			// each.
			Assert.Equal("パンを売る個数\n<mspace=1.3em>0+10</mspace>CB", NumberTitle());
			Number("Decide");
			Assert.Equal((10, 1), (Save.player.Money, Count(CommonObjects.itemBag, 101)));
			Game.Press(Menu("ShopSelecter/BoxSell"));
			Assert.Equal(("箱売却", "こんぼう"), (Text("ShopSellWindow/Head"), Cell("ShopSellWindow/List", 0, "Name")));
			Select("ShopSellWindow/List", 0);
			Game.Press(Menu("ShopSellWindow/List/Row0"));   // 二度目のタップで売る
			Number("Decide");
			// The club sells for 25 CB: 10 + 25 = 35.
			Assert.Equal((35, 0), (Save.player.Money, Count(CommonObjects.itemBox, 104)));
			// Three items were sold (2 bread and 1 club) for 35 CB in all.
			Assert.Equal((3, 35), (CommonObjects.Records.SellNum, CommonObjects.Records.SellMoney));
			Assert.EndsWith("こんぼうを1個売った</color>", Game.Log());
		}
	}
}
