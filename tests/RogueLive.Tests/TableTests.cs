/*
 * Starts the game once so every table is read the way the game reads it, then compares chosen
 * entries against known values from the source files under assets/tables. Entries are fetched by
 * id through each table's indexer, and flags, parameters, effects, materials and drop lists
 * through their own indexers and getters. A last block rereads the raw parameter table bytes under
 * a culture whose decimal separator is a comma, showing float parsing does not follow the current
 * culture.
 */
using System.Globalization;
using System.IO;
using Xunit;

namespace RogueLive.Tests
{
	// 表の読み込み: assets/tables の各表がゲームの読み込みで元の値のとおりに読める
	public class TableTests
	{
		[Fact]
		public void TablesReadBackTheirSources()
		{
			Game.Start();
			Assert.Equal(1, ParamTable.PlayerID);
			Assert.Equal("ななし", ParamTable.NameInit);
			Assert.Equal(20f, ParamTable.AvoidMax);
			Assert.Equal("101;102", ParamTable.ReplenishItems);

			var goblin = CommonObjects.mapObjectTable[10];
			Assert.Equal(("ゴブリン", "Goblin"), (goblin.name, goblin.resource));
			// Flags are combined bits, so the enemy and strike bits are checked separately and
			// both must be set.
			Assert.True(goblin.flag.HasFlag(MapObjectTable.Flag.Enemy) && goblin.flag.HasFlag(MapObjectTable.Flag.Strike));
			Assert.Equal(3, goblin[Status.BasicParameters.LifeBase]);
			Assert.Equal(0.5f, goblin.lifeRecover);
			// The int casts compare the movement and throw values of id 1 as whole numbers.
			Assert.Equal((1, 2, 4), ((int)CommonObjects.mapObjectTable[1].moveUp, (int)CommonObjects.mapObjectTable[1].moveDown, (int)CommonObjects.mapObjectTable[1].throwDistance));

			var bread = CommonObjects.itemTable[101];
			Assert.True(bread[ItemTable.Flag.Food]);
			Assert.Equal((10, 10, 5), ((int)bread.stack, bread.buyPrice, bread.sellPrice));
			// GetEffect(0) is the first effect slot; indexing that effect with 0 reads its first
			// parameter, here 50.
			Assert.Equal(Effects.Type.RecoveryStamina, bread.GetEffect(0).type);
			Assert.Equal(50f, bread.GetEffect(0)[0]);
			Assert.Equal(Effects.Type.KeyObject, CommonObjects.itemTable[112].GetEffect(0).type);

			var club = CommonObjects.equipTable[104];
			Assert.True(club[Status.EquipParts.Weapon]);
			Assert.Equal(5, club[Status.ExtendParameters.StrikeAttack]);

			var skill = CommonObjects.skillTable[2];
			Assert.True(skill[SkillTable.Flag.ZeroStep]);
			Assert.Equal(20, skill.needSpirit);
			Assert.Equal(Effects.Type.LifeUp, CommonObjects.skillTable[3].GetEffect(0).type);

			var recipe = CommonObjects.recipeTable[1];
			Assert.Equal((104, 108, 2), (recipe.itemID, recipe.GetMaterial(0).id, (int)recipe.GetMaterial(0).num));

			var action = CommonObjects.actionTable[10];
			Assert.Equal((10, 6), ((int)action.activateRange, (int)action.eyesight));
			Assert.Equal(1, action.GetSkill(0).id);

			Assert.Equal(108, CommonObjects.itemSetTable[1][0].itemID);
			var drop = CommonObjects.dropTable[10];
			Assert.Equal((10, 20, 108), ((int)drop.exp, drop.money, drop.GetDropItem(0).id));

			// SearchLevel maps an experience total to a level; 35 must fall in level 3.
			Assert.Equal(3, CommonObjects.levelTable.SearchLevel(35));
			Assert.Equal(110, CommonObjects.levelTable[2].GetDropItem(0).id);
			Assert.Equal(2, CommonObjects.levelTable[2].GetLearnSkill(0).id);

			Assert.Equal(("map", 1), (CommonObjects.mapTable[2].bundle, CommonObjects.mapTable[1].GetItemSetID(0)));
			// Camp 2 leads to map 2 at a cost of 50.
			Assert.Equal((2, 50), (CommonObjects.campTable[2].mapID, CommonObjects.campTable[2].cost));
			Assert.Equal(101, CommonObjects.shopTable[1][0].id);
			var quest = CommonObjects.questTable[100];
			Assert.Equal(("きんかをとどける", 20, 50, 3), (quest.name, quest.client, quest.money, quest.learnData.learnID));
			Assert.Equal("キャンプでは体力が回復する", CommonObjects.hintTable[0].text);
			Assert.Equal("CB", CommonObjects.wordTable[1].text);
			Assert.Equal(("seed", 110), (CommonObjects.chargesTable[0].groupID, CommonObjects.chargesTable[0].itemID));
			Assert.Equal(("むずかしい", 1.5f), (CommonObjects.challengeTable[1].name, CommonObjects.challengeTable[1][Status.BasicParameters.LifeBase]));

			// 小数点がコンマの地域の端末でも同じ値に読める
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				// ReadTable reparses the bundle's raw bytes and overwrites the static values
				// Game.Start had loaded.
				ParamTable.ReadTable(File.ReadAllBytes(Path.Combine(System.AppContext.BaseDirectory, "assets/AssetBundles/common/ParamTable.bytes")));
				// Under de-DE the dot is not the decimal separator, so getting exactly 0.5 shows
				// the reader parses independently of culture.
				Assert.Equal(0.5f, ParamTable.ThrownDamageCoef);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
