/*
 * Crafts items from a recipe. Check tests the life, stamina and spirit costs and whether the bag
 * or valuables bag holds enough materials for the needed number of recipe runs, and on success
 * stores the recipe and count. Execute reads that stored pair, so Check must succeed first.
 * Execute removes the materials, deducts the costs, records the craft and puts a wait job on the
 * action flow. The Run coroutine then delivers the items, clears the stored state and pops that
 * wait job.
 */
using System.Collections;

namespace RogueLive.Actions
{
	public class Craft
	{
		private readonly MapObject obj;

		private RecipeTable.Param recipeParam;
		private int craftNum;

		public Craft( MapObject obj )
		{
			this.obj = obj;
		}

		public MapObjectController.Decide GetAction()
		{
			return MapObjectController.Decide.Craft;
		}

		// craftNumは生成する個数(レシピのあたり生産個数単位で素材を使う)
		public bool Check( RecipeTable.Param param, int craftNum )
		{
			// Life must stay strictly above needLife. Life 10 with needLife 10 fails, while
			// stamina and spirit only need to be at least equal to their cost.
			if ( param.needLife > 0 && obj.Life <= param.needLife )
			{
				recipeParam = null;
				this.craftNum = 0;
				return false;
			}

			if ( param.needStamina > 0 && obj.Stamina < param.needStamina )
			{
				recipeParam = null;
				this.craftNum = 0;
				return false;
			}

			if ( param.needSpirit > 0 && obj.Spirit < param.needSpirit )
			{
				recipeParam = null;
				this.craftNum = 0;
				return false;
			}

			// 素材が足りるか(かばんか貴重品袋)
			int times = CraftTimes( param, craftNum );
			for ( int i = 0; i < RecipeTable.materialMax; i++ )
			{
				RecipeTable.MaterialItem material = param.GetMaterial( i );
				if ( !material.Valid() )
				{
					continue;
				}

				if ( ItemBag.AutoCountNum( new MapObjectState { id = material.id }, null ) < material.num * times )
				{
					recipeParam = null;
					this.craftNum = 0;
					return false;
				}
			}

			recipeParam = param;
			this.craftNum = craftNum;
			return true;
		}

		public bool Execute()
		{
			// 素材を使う
			int times = CraftTimes( recipeParam, craftNum );
			for ( int i = 0; i < RecipeTable.materialMax; i++ )
			{
				RecipeTable.MaterialItem material = recipeParam.GetMaterial( i );
				if ( !material.Valid() )
				{
					continue;
				}

				MapObjectState state = new MapObjectState { id = material.id };
				ItemTable.Param itemParam = CommonObjects.itemTable[ material.id ];
				int num = material.num * times;

				// スタックしないアイテムは1個ずつ
				if ( itemParam.stack == 0 )
				{
					for ( int n = 0; n < num; n++ )
					{
						ItemBag.AutoPop( state, 1, itemParam );
					}
				}
				else
				{
					ItemBag.AutoPop( state, num, itemParam );
				}
			}

			obj.Life -= recipeParam.needLife;
			obj.Stamina -= recipeParam.needStamina;
			obj.Spirit -= recipeParam.needSpirit;

			CommonObjects.Records.CraftNum += craftNum;
			CommonObjects.soundManager.PlaySE( SoundManager.SE.Craft );

			// アイテムを受け取るまで待つ
			obj.actionFlow.Clear();
			// JobWait keeps the flow busy until Run pops it after the items are delivered.
			obj.actionFlow.PushBack( Utility.JobWait );
			GameManager.CallStartCoroutine( Run() );

			return true;
		}

		private IEnumerator Run()
		{
			// The crafted item is stamped with the current step.
			MapObjectState state = new MapObjectState { id = recipeParam.itemID, step = CommonObjects.Step };

			yield return Utility.GetItem( state, craftNum, obj
				, ( name, num ) => CommonObjects.messageWindow.PushPlayer( name + "を" + num + "個かばんに入れた" )
				, ( name, num ) => CommonObjects.messageWindow.PushPlayer( name + "を" + num + "個貴重品袋に入れた" )
				, ( name ) => CommonObjects.messageWindow.Push( name + "を落とした" ) );

			recipeParam = null;
			craftNum = 0;

			obj.actionFlow.PopFront();
		}

		// レシピを実行する回数
		private static int CraftTimes( RecipeTable.Param param, int craftNum )
		{
			// Rounds up. A request for 5 items from a recipe that yields 2 per run gives (5+1)/2 =
			// 3 runs, so materials for 6 are used while Run delivers craftNum = 5.
			return ( craftNum + param.craftNum - 1 ) / param.craftNum;
		}
	}
}
