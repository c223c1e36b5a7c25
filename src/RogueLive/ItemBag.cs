/*
 * Holds items as nodes of state and count, newest first, with itemMax limiting the node count.
 * Stackable items share one node up to the table stack size, or up to ParamTable.ItemBoxStackMax
 * in item boxes. Items with stack 0 take one node per unit. Static Auto helpers route by the Rare
 * flag to the shared rare or normal bag. Push, PutInNum and CountNum follow the same stacking
 * rules, so callers can check space before adding.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace RogueLive
{
	[System.Serializable]
	public class ItemBag
	{
		[SerializeField]
		private List<Node> nodes;

		/// <summary>
		/// Kind of bag; only ItemBox changes the stack limit.
		/// </summary>
		private readonly Type type;

		public ItemBag( int itemMax, Type type )
		{
			this.itemMax = itemMax;
			this.type = type;
			nodes = new List<Node>( 32 );
		}

		public int itemMax
		{
			set;
			get;
		}

		/// <summary>
		/// Adopts the loaded bag's node list by reference; a null bag keeps the current nodes.
		/// </summary>
		public void Deserialize( ItemBag bag )
		{
			if ( bag != null )
			{
				nodes = bag.nodes;
			}
		}

		/// <summary>
		/// Calls to these debug hooks are compiled out unless RLDEBUG is defined.
		/// </summary>
		[ Conditional( "RLDEBUG" ) ]
		public void Test()
		{
		}

		[Conditional( "RLDEBUG" ) ]
		public void RareTest()
		{
		}

		[Conditional( "RLDEBUG" ) ]
		public void BoxTest()
		{
		}

		/// <summary>
		/// The param argument lets callers skip the table lookup. The Rare flag picks rareBag,
		/// otherwise itemBag.
		/// </summary>
		public static Node AutoPush( MapObjectState state, int num, ItemTable.Param param )
		{
			if ( param == null ) // 何度も呼ぶので、もっとも軽くなるように引数で调整してる.
			{
				param = CommonObjects.itemTable[ state.id ];
			}

			if ( param[ ItemTable.Flag.Rare ] )
			{
				return CommonObjects.rareBag.Push( state, num, param );
			}
			else
			{
				return CommonObjects.itemBag.Push( state, num, param );
			}
		}

		public static int AutoPutInNum( MapObjectState state, ItemTable.Param param )
		{
			if ( param == null ) // 何度も呼ぶので、もっとも軽くなるように引数で调整してる.
			{
				param = CommonObjects.itemTable[ state.id ];
			}

			if ( param[ ItemTable.Flag.Rare ] )
			{
				return CommonObjects.rareBag.PutInNum( state, param );
			}
			else
			{
				return CommonObjects.itemBag.PutInNum( state, param );
			}
		}

		public static int AutoCountNum( MapObjectState state, ItemTable.Param param )
		{
			if ( param == null ) // 何度も呼ぶので、もっとも軽くなるように引数で调整してる.
			{
				param = CommonObjects.itemTable[ state.id ];
			}

			if ( param[ ItemTable.Flag.Rare ] )
			{
				return CommonObjects.rareBag.CountNum( state, param );
			}
			else
			{
				return CommonObjects.itemBag.CountNum( state, param );
			}
		}

		/// <summary>
		/// Pops from the bag chosen by the Rare flag; param is used only for that choice.
		/// </summary>
		public static Node AutoPop( MapObjectState state, int num, ItemTable.Param param )
		{
			if ( param == null ) // 何度も呼ぶので、もっとも軽くなるように引数で调整してる.
			{
				param = CommonObjects.itemTable[ state.id ];
			}

			if ( param[ ItemTable.Flag.Rare ] )
			{
				return CommonObjects.rareBag.Pop( state, num );
			}
			else
			{
				return CommonObjects.itemBag.Pop( state, num );
			}
		}

		/// <summary>
		/// Adds all num units or nothing, returning the affected node, or null when there is no
		/// room.
		/// </summary>
		public Node Push( MapObjectState state, int num, ItemTable.Param param )
		{
			Node node = GetNode( state );

			if ( param == null )
			{
				param = CommonObjects.itemTable[ state.id ];
			}
			short stack = param.stack;

			// スタックなし（＝レアアイテム）
			if ( stack == 0 )
			{
				// Each unstacked unit needs its own slot: with 18 nodes and itemMax 20, pushing 3
				// fails.
				if ( nodes.Count + num > itemMax )
				{
					return null;
				}

				for ( int i = 0; i < num; i++ )
				{
					node = new Node() { state = state, num = 1 };
					nodes.Insert( 0, node );
				}

				CommonObjects.Records.PutInItem += num;
				// Returns the last node inserted, which is now at the front.
				return node;
			}

			// スタックあり.
			if ( node != null )
			{
				if ( type == Type.ItemBox )
				{
					stack = (short)ParamTable.ItemBoxStackMax;
				}

				// Merging keeps the incoming state. With stack 9 and 7 held, pushing 2 makes 9,
				// while pushing 3 returns null.
				if ( node.num + num <= stack )
				{
					node.num += num;
					node.state = state;

					CommonObjects.Records.PutInItem += num;
					return node;
				}
			}
			else
			{
				if ( nodes.Count < itemMax )
				{
					if ( type == Type.ItemBox )
					{
						stack = (short)ParamTable.ItemBoxStackMax;
					}

					if ( num <= stack )
					{
						node = new Node() { state = state, num = num };
						nodes.Insert( 0, node );

						CommonObjects.Records.PutInItem += num;
						return node;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Takes from the first node with the same id and returns null once that node empties and
		/// is removed. The item must be present, since the found node is dereferenced.
		/// </summary>
		public Node Pop( MapObjectState state, int num = 1 )
		{
			Node node = GetNode( state );
			node.num -= num;
			if ( node.num <= 0 )
			{
				nodes.Remove( node );
				return null;
			}

			return node;
		}

		public Node Pop( Node node, int num )
		{
			node.num -= num;
			if ( node.num <= 0 )
			{
				nodes.Remove( node );
				return null;
			}

			return node;
		}

		public int StackNum( MapObjectState state )
		{
			Node node = GetNode( state );
			if ( node != null )
			{
				return node.num;
			}

			return 0;
		}

		/// <summary>
		/// Unstacked items are counted by node; stacked ones by the first matching node's count.
		/// </summary>
		public int CountNum( MapObjectState state, ItemTable.Param param )
		{
			if ( param == null ) // 何度も呼ぶので、もっとも軽くなるように引数で调整してる.
			{
				param = CommonObjects.itemTable[ state.id ];
			}

			// スタックなし（＝レアアイテム）
			if ( param.stack == 0 )
			{
				int num = 0;
				for ( int i = 0, max = nodes.Count; i < max; i++ )
				{
					if ( nodes[ i ].state.id == state.id )
					{
						num++;
					}
				}

				return num;
			}

			return StackNum( state );
		}

		/// <summary>
		/// Returns how many more units fit. For unstacked items that is the free slots. It is 0
		/// when the item is absent and the bag is full; otherwise it is the stack limit minus the
		/// held count, e.g. 9 - 4 = 5.
		/// </summary>
		public int PutInNum( MapObjectState state, ItemTable.Param param )
		{
			if ( param == null ) // 何度も呼ぶので、もっとも軽くなるように引数で调整してる.
			{
				param = CommonObjects.itemTable[ state.id ];
			}

			// スタックなし（＝レアアイテム）
			if ( param.stack == 0 )
			{
				return itemMax - Count;
			}

			int stackNum = StackNum( state );
			if ( stackNum == 0 && itemMax == Count )
			{
				return 0;
			}

			int stack = param.stack;
			if ( type == Type.ItemBox )
			{
				stack = ParamTable.ItemBoxStackMax;
			}

			return stack - stackNum;
		}

		/// <summary>
		/// Matches by id only, returning the first match or null.
		/// </summary>
		public Node GetNode( MapObjectState state )
		{
			for ( int i = 0, max = nodes.Count; i < max; i++ )
			{
				Node node = nodes[ i ];
				if ( node.state.id == state.id )
				{
					return node;
				}
			}

			return null;
		}

		public int Count
		{
			get { return nodes.Count; }
		}

		public Node this[ int index ]
		{
			get { return nodes[ index ]; }
		}

		public void Sort( System.Comparison<Node> comparer )
		{
			nodes.Sort( comparer );
		}

		/// <summary>
		/// Comparers for Sort, each ordering by one ItemTable category flag.
		/// </summary>
		public static int CompareFood( Node a, Node b )
		{
			return ItemTable.Compare( a.state.id, b.state.id, ItemTable.Flag.Food );
		}

		public static int CompareDrug( Node a, Node b )
		{
			return ItemTable.Compare( a.state.id, b.state.id, ItemTable.Flag.Drug );
		}

		public static int CompareEquip( Node a, Node b )
		{
			return ItemTable.Compare( a.state.id, b.state.id, ItemTable.Flag.Equip );
		}

		public static int CompareTool( Node a, Node b )
		{
			return ItemTable.Compare( a.state.id, b.state.id, ItemTable.Flag.Tool );
		}

		public static int CompareMaterial( Node a, Node b )
		{
			return ItemTable.Compare( a.state.id, b.state.id, ItemTable.Flag.Material );
		}

		/// <summary>
		/// Marks each valid item state as organized, then organizes the player's equipped items.
		/// </summary>
		public void OrganizeItems()
		{
			for ( int i = Count - 1; i >= 0; i-- )
			{
				Node node = this[ i ];

				if ( node.state.Valid() )
				{
					node.state.SetFlag( MapObjectState.Flag.Organized, true );
				}
			}

			GameManager.Player.equipItems.Organize();
		}

		[System.Serializable]
		public class Node
		{
			public MapObjectState state;
			public int num;
		}

		public enum Type
		{
			ItemBag,
			RareBag,
			ItemBox,
		}
	}
}
