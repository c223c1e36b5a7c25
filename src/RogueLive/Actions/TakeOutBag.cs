/*
 * Takes one item out of the bag and puts it in the character's hands as a newly spawned map
 * object. Check stores the chosen bag node and liftAll flag for Execute. Execute pops one unit and
 * queues jobs while the Run coroutine loads the prefab, spawns the object and makes it the lifted
 * object. OnceExecute repeats this one item at a time while liftAll stays set, and
 * CancelOnceTakeOut drops the stored selection.
 */
using System.Collections;

using UnityEngine;

namespace RogueLive.Actions
{
public class TakeOutBag
{
	private readonly MapObject			obj;
	private ItemBag.Node				itemNode;
	private bool						liftAll;

	public TakeOutBag(MapObject obj)
	{
		this.obj			= obj;
	}

	public MapObjectController.Decide GetAction()
	{
		return MapObjectController.Decide.Lift;
	}

	/// <summary>
	/// Rejects the request and clears the stored selection when hands are full, the character is
	/// under something, the node is empty, stamina is zero or below, or a JamLift buff is active.
	/// </summary>
	public bool	Check(ItemBag.Node itemNode, bool liftAll)
	{
		if(obj.liftUpObject != null || obj.underObject != null || itemNode.num <= 0 || obj.Stamina <= 0.0f)
		{
			this.itemNode	= null;
			this.liftAll	= false;

			return false;
		}
		else if((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.JamLift))
		{
			if(obj.IsPlayer == true)
			{
				CommonObjects.messageWindow.PushPlayer("もちあげが封じられている");
			}
			this.itemNode	= null;
			this.liftAll	= false;

			return false;
		}

		this.itemNode		= itemNode;
		this.liftAll		= liftAll;

		return true;
	}

	public bool	Execute()
	{
		if(obj.liftUpObject != null || obj.underObject != null && obj.Stamina <= 0f)
		{
			return false;
		}
		else if((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.JamLift))
		{
			return false;
		}

		MapObjectTable.Param	mapObjectParam	= CommonObjects.mapObjectTable[itemNode.state.id];

		CommonObjects.messageWindow.PushPlayer(mapObjectParam.Name + "をとりだした");
		// The bag count drops before the object exists; the object only appears when Run
		// completes.
		CommonObjects.itemBag.Pop(itemNode, 1);

		obj.actionFlow.Clear();
		// This wait job holds the queue until Run's PopFront removes the front job after spawning.
		obj.actionFlow.PushBack(Utility.JobWait);
		obj.actionFlow.PushBack(JobUpdateLiftFromBag);

		obj.actionFlow.PushBack(JobPlaySE);
		GameManager.CallStartCoroutine(Run());

		return true;
	}

	/// <summary>
	/// Loads the prefab named by the item's resource, waits for it, and spawns the object at the
	/// character's position and facing with its Organized flag cleared.
	/// </summary>
	private IEnumerator	Run()
	{
		MapObjectTable.Param	mapObjectParam	= CommonObjects.mapObjectTable[itemNode.state.id];

		AssetBundles.AssetBundleLoadAssetOperation	req	= AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
		yield return AssetCache.WaitRequest(req);

		MapObject				item			= GameManager.Map.InstantiateMapObject(itemNode.state, obj.pos, obj.dir, req.GetAsset<GameObject>());
		item.LiftedFromBag(obj as CharacterObject);
		item.info.state.SetFlag(MapObjectState.Flag.Organized, false);

		(obj as CharacterObject).BoolAnimation("Lift", true);

		obj.liftUpObject				= item;

		obj.actionFlow.PopFront();
	}

	/// <summary>
	/// While liftAll is set and Check passes again, pops another unit and queues a 0.2 second wait
	/// before JobStartLiftFromBag. Otherwise it forgets the selection, warning only when stamina is
	/// zero or below. Returns true either way.
	/// </summary>
	public bool	OnceExecute()
	{
		if(liftAll == true && Check(itemNode, liftAll) == true && itemNode.num > 0)
		{
			CommonObjects.itemBag.Pop(itemNode, 1);

			obj.actionFlow.Clear();
			obj.actionFlow.PushBackWait(0.2f);
			obj.actionFlow.PushBack(JobStartLiftFromBag);
		}
		else
		{
			if(obj.Stamina <= 0.0f)
			{
				CommonObjects.messageWindow.PushPlayer("スタミナが足りない");
			}

			itemNode			= null;
			liftAll				= false;
		}

		return true;
	}

	/// <summary>
	/// Starts the spawn only when the hands are free and nothing is above; otherwise it just clears
	/// the queue. No sound job is queued on this path.
	/// </summary>
	private bool	JobStartLiftFromBag()
	{
		if(obj.liftUpObject != null || obj.underObject != null)
		{
			obj.actionFlow.Clear();
		}
		else
		{
			obj.actionFlow.Clear();
			obj.actionFlow.PushBack(Utility.JobWait);
			obj.actionFlow.PushBack(JobUpdateLiftFromBag);

			GameManager.CallStartCoroutine(Run());
		}

		return true;
	}

	private bool	JobUpdateLiftFromBag()
	{
		return false;
	}

	private bool	JobPlaySE()
	{
		CommonObjects.soundManager.PlaySE(SoundManager.SE.Lift);

		return false;
	}

	public void		CancelOnceTakeOut()
	{
		itemNode	= null;
		liftAll		= false;
	}
}
}
