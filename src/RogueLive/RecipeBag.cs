/*
 * Keeps the set of known recipe ids, newest first, with no duplicates. Push refuses an id already
 * present and Pop removes one. The comparers sort recipes by the category of the item each one
 * produces, looked up through the recipe table.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace RogueLive
{
	[System.Serializable]
	public class RecipeBag
	{
		[SerializeField]
		private List<int> nodes;

		public RecipeBag()
		{
			// Pre-sized to the recipe table's count, so recipeTable must be loaded before
			// construction.
			nodes = new List<int>( CommonObjects.recipeTable.Count );
		}

		/// <summary>
		/// Takes over the loaded list by reference; null keeps the current list.
		/// </summary>
		public void Deserialize( RecipeBag bag )
		{
			if ( bag != null )
			{
				nodes = bag.nodes;
			}
		}

		[ Conditional( "RLDEBUG" ) ]
		public void Test()
		{
		}

		/// <summary>
		/// Returns false without change for a known id, so each id appears at most once.
		/// </summary>
		public bool Push( int id )
		{
			if ( nodes.Contains( id ) )
			{
				return false;
			}

			nodes.Insert( 0, id );
			return true;
		}

		public void Pop( int id )
		{
			nodes.Remove( id );
		}

		public int Count
		{
			get { return nodes.Count; }
		}

		public int this[ int index ]
		{
			get { return nodes[ index ]; }
		}

		public void Sort( System.Comparison<int> comparer )
		{
			nodes.Sort( comparer );
		}

		/// <summary>
		/// Looks up each recipe's produced item id and compares those under the Food flag. The
		/// other comparers differ only in the flag.
		/// </summary>
		public static int CompareFood( int a, int b )
		{
			RecipeTable.Param pa = CommonObjects.recipeTable[ a ];
			RecipeTable.Param pb = CommonObjects.recipeTable[ b ];
			return ItemTable.Compare( pa.itemID, pb.itemID, ItemTable.Flag.Food );
		}

		public static int CompareDrug( int a, int b )
		{
			RecipeTable.Param pa = CommonObjects.recipeTable[ a ];
			RecipeTable.Param pb = CommonObjects.recipeTable[ b ];
			return ItemTable.Compare( pa.itemID, pb.itemID, ItemTable.Flag.Drug );
		}

		public static int CompareEquip( int a, int b )
		{
			RecipeTable.Param pa = CommonObjects.recipeTable[ a ];
			RecipeTable.Param pb = CommonObjects.recipeTable[ b ];
			return ItemTable.Compare( pa.itemID, pb.itemID, ItemTable.Flag.Equip );
		}

		public static int CompareTool( int a, int b )
		{
			RecipeTable.Param pa = CommonObjects.recipeTable[ a ];
			RecipeTable.Param pb = CommonObjects.recipeTable[ b ];
			return ItemTable.Compare( pa.itemID, pb.itemID, ItemTable.Flag.Tool );
		}

		public static int CompareMaterial( int a, int b )
		{
			RecipeTable.Param pa = CommonObjects.recipeTable[ a ];
			RecipeTable.Param pb = CommonObjects.recipeTable[ b ];
			return ItemTable.Compare( pa.itemID, pb.itemID, ItemTable.Flag.Material );
		}
	}
}
