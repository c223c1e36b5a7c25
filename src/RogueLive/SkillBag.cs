/*
 * SkillState records a learned skill's id, level, set flag and a use step, and SkillBag keeps
 * these states newest first, one per id. Push adds a new skill or raises the level of a known one.
 * The comparers sort by skill category from the skill table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
	[System.Serializable]
	public class SkillState
	{
		public int id;
		public int level = 1;
		public bool set;
		/// <summary>
		/// Step value that Push sets one cool time before the current step for a new skill.
		/// </summary>
		public int useStep;

		public override string ToString()
		{
			// Ids of 0 or below print as Invalid and are not looked up.
			return id > 0 ? CommonObjects.skillTable[ id ].name + ",Lv" + level + "," + useStep : "Invalid";
		}

		/// <summary>
		/// Level 1 gives an empty string; level 3 gives "+3".
		/// </summary>
		public string LevelString()
		{
			return level > 1 ? "+" + level : string.Empty;
		}
	}

	[System.Serializable]
	public class SkillBag
	{
		[SerializeField]
		private List<SkillState> nodes;

		public SkillBag()
		{
			nodes = new List<SkillState>( CommonObjects.skillTable.Count );
		}

		public void Deserialize( SkillBag bag )
		{
			if ( bag != null )
			{
				nodes = bag.nodes;
			}
		}

		[System.Diagnostics.Conditional( "RLDEBUG" ) ]
		public void Test()
		{
		}

		public bool Push( SkillState state, SkillTable.Param param )
		{
			if ( param == null )
			{
				param = CommonObjects.skillTable[ state.id ];
			}

			// The passed state object itself is stored when the id is new.
			SkillState haveState = nodes.Find( x => { return x.id == state.id; } );
			if ( haveState == null )
			{
				// Skills with the Lock flag are always set when learned.
				if ( param[ SkillTable.Flag.Lock ] )
				{
					state.set = true;
				}
				state.useStep = CommonObjects.Step - param.coolTime;
				nodes.Insert( 0, state );
				return true;
			}

			// A known skill can only gain level. An equal or lower level returns false and changes
			// nothing.
			if ( haveState.level < state.level )
			{
				haveState.level = state.level;
				return true;
			}

			return false;
		}

		public void Pop( int id )
		{
			SkillState state = nodes.Find( x => { return x.id == id; } );
			if ( state != null )
			{
				nodes.Remove( state );
			}
		}

		/// <summary>
		/// Moves the stored state with the same id to the front; the stored object is moved, not
		/// the argument.
		/// </summary>
		public void MoveTop( SkillState state )
		{
			SkillState node = nodes.Find( x => { return x.id == state.id; } );
			nodes.Remove( node );
			nodes.Insert( 0, node );
		}

		public int Count
		{
			get { return nodes.Count; }
		}

		public SkillState this[ int index ]
		{
			get { return nodes[ index ]; }
		}

		public SkillState GetState( int id )
		{
			return nodes.Find( x => { return x.id == id; } );
		}

		public void Sort( System.Comparison<SkillState> comparer )
		{
			nodes.Sort( comparer );
		}

		public static int CompareBattle( SkillState a, SkillState b )
		{
			return SkillTable.Compare( CommonObjects.skillTable[ a.id ], CommonObjects.skillTable[ b.id ], SkillTable.Flag.Battle );
		}

		public static int CompareMagic( SkillState a, SkillState b )
		{
			return SkillTable.Compare( CommonObjects.skillTable[ a.id ], CommonObjects.skillTable[ b.id ], SkillTable.Flag.Magic );
		}

		public static int CompareCraft( SkillState a, SkillState b )
		{
			return SkillTable.Compare( CommonObjects.skillTable[ a.id ], CommonObjects.skillTable[ b.id ], SkillTable.Flag.Craft );
		}

		public static int CompareSurvival( SkillState a, SkillState b )
		{
			return SkillTable.Compare( CommonObjects.skillTable[ a.id ], CommonObjects.skillTable[ b.id ], SkillTable.Flag.Survival );
		}

		public static int CompareBasic( SkillState a, SkillState b )
		{
			return SkillTable.Compare( CommonObjects.skillTable[ a.id ], CommonObjects.skillTable[ b.id ], SkillTable.Flag.Basic );
		}
	}
}
