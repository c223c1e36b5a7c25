/*
 * Uses an item from a bag. Check validates and stores the item, and Execute announces it and runs
 * its effect slots in order. After each effect that applies, the remaining slots wait on
 * motherFlow until the object's effectFlow is idle. The last step updates the stomach, removes the
 * consumed item and clears the stored item.
 */
using UnityEngine;
using Carving;
using RogueLive.Effects;

namespace RogueLive.Actions
{
	public class UseItem
	{
		private readonly MapObject obj;

		private ItemBag.Node itemNode;

		private int effectNum;
		private bool wasEffect;
		private bool isFood;
		private bool chain;

		public UseItem( MapObject obj )
		{
			this.obj = obj;
		}

		public ItemTable.Param itemParam
		{
			get;
			private set;
		}

		public MapObjectController.Decide GetAction()
		{
			return MapObjectController.Decide.UseItem;
		}

		/// <summary>
		/// ForceUse items skip the lift, ride and item-jam checks. Every rejection clears the
		/// stored item.
		/// </summary>
		public bool Check( ItemBag.Node itemNode, ItemTable.Param param )
		{
			if ( !param[ ItemTable.Flag.Use ] )
			{
				this.itemNode = null;
				this.itemParam = null;
				return false;
			}

			if ( param[ ItemTable.Flag.ForceUse ] )
			{
				this.itemNode = itemNode;
				this.itemParam = param;
				return true;
			}

			if ( obj.liftUpObject != null || obj.underObject != null )
			{
				this.itemNode = null;
				this.itemParam = null;
				return false;
			}

			if ( ( obj as CharacterObject ).buffs.CheckEffect( x => { return x.type == Type.JamItem; } ) )
			{
				if ( obj.IsPlayer )
				{
					CommonObjects.messageWindow.PushPlayer( "アイテム使用が封じられている" );
				}

				this.itemNode = null;
				this.itemParam = null;
				return false;
			}

			this.itemNode = itemNode;
			this.itemParam = param;
			return true;
		}

		public bool Execute()
		{
			MapObjectTable.Param mparam = CommonObjects.mapObjectTable[ itemNode.state.id ];
			CommonObjects.messageWindow.Push( obj.Name + "は" + mparam.Name + "を使った", obj );
			chain = false;
			wasEffect = false;
			isFood = false;
			effectNum = 0;
			ItemEffect();

			return true;
		}

		/// <summary>
		/// Resumes from effectNum, so JobNextEffect can continue with the slot after a paused
		/// effect.
		/// </summary>
		private bool ItemEffect()
		{
			bool full = false;
			for ( ; effectNum < ItemTable.effectMax; effectNum++ )
			{
				Param param = CommonObjects.itemTable[ itemNode.state.id ].GetEffect( effectNum );
				if ( param.Valid() )
				{
					// For the player, a food slot on a full stomach stops all remaining slots.
					if ( obj.IsPlayer && param[ Flag.Food ] )
					{
						isFood = true;
						if ( CommonObjects.saveManager.saveData.player.Stomach >= ParamTable.StomachMax )
						{
							CommonObjects.messageWindow.PushPlayer( "お腹がいっぱいだ" );
							full = true;
							break;
						}
					}

					MapObjectTable.Param mparam = CommonObjects.mapObjectTable[ itemNode.state.id ];
					Base effect = Manager.Create( new EffectInfo() { name = mparam.Name, param = param, itemParam = itemParam } );
					if ( effect != null )
					{
						// Only the effect right after an applied one is marked as chained, since
						// chain is reset on each created effect.
						effect.chain = chain;
						chain = false;
						if ( ( effect.param[ Flag.Use ] && effect.UseSelf( obj ) ) ||
						     ( effect.param[ Flag.UseOther ] && effect.UseOther( obj ) ) )
						{
							if ( effect.param[ Flag.UpdateStatus ] )
							{
								obj.StatusAjustment();
							}

							chain = true;
							wasEffect = true;

							// Skips past the applied slot, then parks JobNextEffect on motherFlow
							// and returns until effects finish.
							effectNum++;
							obj.motherFlow.Clear();
							obj.motherFlow.PushBack( JobNextEffect );
							return true;
						}
					}
				}
			}

			if ( isFood )
			{
				CommonObjects.saveManager.saveData.player.Stomach += ParamTable.StomachDelta;
			}

			if ( !itemParam[ ItemTable.Flag.Infinity ] )
			{
				// A non-infinite item is used up if any effect applied. If none applied, it is
				// used up unless the stomach was full or the item is Reuse; for example, a Reuse
				// item whose effects all failed stays in the bag.
				if ( wasEffect || ( !full && !itemParam[ ItemTable.Flag.Reuse ] ) )
				{
					ItemBag.AutoPop( itemNode.state, 1, itemParam );
				}
			}

			itemNode = null;
			itemParam = null;

			obj.StatusAjustment();
			obj.motherFlow.Clear();
			return false;
		}

		/// <summary>
		/// Always returns true. ItemEffect clears motherFlow when it runs out of slots, which ends
		/// this job.
		/// </summary>
		private bool JobNextEffect()
		{
			if ( !obj.effectFlow.Running() )
			{
				ItemEffect();
			}

			return true;
		}
	}
}
