/*
 * Walks a map object along a list of grid steps. MakeRandomRoute and MakeRouteOneStep each store a
 * single adjacent step, and MakeRoute asks the map to fill in a whole path. Each MoveNextRoute
 * call then validates the next step, commits it to the map, and queues jobs on the object's
 * actionFlow that tween the transform from startPos to goalPos. The public calls and those jobs
 * share routeIndex, routeList, startPos, goalPos and lerp, so building a new route or calling
 * StopMove resets the walk. ForceMoveNextRoute and ForceSlide set obj.pos directly without asking
 * the map for a move position.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace RogueLive.Actions
{
	public class Move
	{
		private readonly MapObject						obj;
		/// <summary>
		/// Steps still to walk. routeIndex points at the next entry, and an entry is passed only
		/// when JobMoveNextRoute finishes its tween.
		/// </summary>
		private readonly List<MapPosition>				routeList;
		private int										routeIndex;

		/// <summary>
		/// World-space endpoints of the current tween; lerp runs from 0 to 1 between them.
		/// </summary>
		private Vector3									startPos;
		private Vector3									goalPos;
		private float									lerp;

		/// <summary>
		/// Units of lerp per second, so one step takes 1 / 5.0 = 0.2 seconds, about 12 frames at 60
		/// frames per second.
		/// </summary>
		private static readonly float					moveSpeed	= 5.0f;
		/// <summary>
		/// World units per second for JobSlide, which moves by distance rather than by lerp
		/// fraction.
		/// </summary>
		private static readonly float					slideSpeed	= 9.0f;
		/// <summary>
		/// Turn amounts MakeRouteOneStep tries in order: straight at the goal, then one turn either
		/// way, then two turns either way.
		/// </summary>
		private static readonly int[]					dirOffsets	= new int[] { 0, -1, 1, -2, 2 };

//---------------------------------------------------------------------------------------------------
//	Object.
//---------------------------------------------------------------------------------------------------

	public Move(MapObject obj)
	{
		this.obj			= obj;
		this.routeList		= new List<MapPosition>(ParamTable.MakeRouteRangeEnemy);
																				// ルート作成最大量はデフォルト.
	}

//---------------------------------------------------------------------------------------------------
//	Interface.
//---------------------------------------------------------------------------------------------------

	public MapObjectController.Decide GetAction()
	{
		return MapObjectController.Decide.Move;
	}

	/// <summary>
	/// Builds a one-step route starting from a random direction, turning one step per pass for
	/// dirs.Length passes until the map gives a valid position. Returns false under NoMove or when
	/// no pass finds an open position.
	/// </summary>
	public bool		MakeRandomRoute()
	{
		if(obj.info.state[MapObjectState.Flag.NoMove] == true)	return false;	// CheckFlagをinline化.

		routeIndex			= 0;
		routeList.Clear();

		MapDirection.Type	randomDir	= MapDirection.dirs[Random.Range(0, MapDirection.dirs.Length)];

		for(int i = 0, max = MapDirection.dirs.Length;i < max;i++)
		{
			// The turn box is taken for the direction being tried, so the footprint matches that
			// facing.
			MapPosition			newPos	= GameManager.Map.GetMovePosition(obj, randomDir, obj.pos, obj.status.moveUp, obj.status.moveDown, obj.GetTurnBox(randomDir));

			if(!newPos.InValid())
			{
				routeList.Add(newPos);
				return true;
			}

			randomDir		= MapDirection.Turn(randomDir, 1);
		}

		return false;
	}

	/// <summary>
	/// Tests the next route step without moving. It refuses while the object is under something,
	/// when the route is empty or used up, under NoMove, or under a JamMove buff, telling only the
	/// player why. Otherwise it asks the map again for the step in that direction. It also
	/// overwrites startPos and goalPos.
	/// </summary>
	public bool		CheckMoveNextRoute()
	{
		if(obj.underObject != null)								return false;
		else if(routeList.Count == 0)							return false;
		else if(routeIndex >= routeList.Count)					return false;
		else if(obj.info.state[MapObjectState.Flag.NoMove] == true)
																return false;
		else if((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.JamMove))
		{
			if(obj.IsPlayer == true)
			{
				CommonObjects.messageWindow.PushPlayer("移動が封じられている");
			}

			return false;
		}

		startPos				= obj.pos.ToWorldPosition();

		MapPosition newPos		= routeList[routeIndex];
		goalPos					= newPos.ToWorldPosition();

		MapDirection.Type	dir	= MapDirection.GetHorizontalDirection(obj.pos, newPos);
		MapNodeBox				box	= obj.GetTurnBox(dir);

		// If the map now returns a different or invalid position for this direction, the stored
		// step is rejected.
		if(GameManager.Map.GetMovePosition(obj, dir, obj.pos, obj.status.moveUp, obj.status.moveDown, box) != newPos)
																return false;

		return true;
	}

	/// <summary>
	/// Commits the next route step and queues its animation. It moves to whatever position the map
	/// returns now for that direction, not the stored one. On an invalid result it stops the walk
	/// and clears actionFlow.
	/// </summary>
	public bool		MoveNextRoute()
	{
		if(routeList.Count <= routeIndex)						return false;
		else if(obj.info.state[MapObjectState.Flag.NoMove] == true)
																return false;
		else if((obj as CharacterObject).buffs.CheckEffect(x => x.type == Effects.Type.JamMove))
																return false;

		var			newPos			= routeList[routeIndex];
		MapDirection.Type
					dir				= MapDirection.GetHorizontalDirection(obj.pos, newPos);
		MapNodeBox	box				= obj.GetTurnBox(dir);

		newPos						= GameManager.Map.GetMovePosition(obj, dir, obj.pos, obj.status.moveUp, obj.status.moveDown, box);
		if(newPos.InValid())
		{
			StopMove();
			obj.actionFlow.Clear();
			return false;
		}

		startPos					= obj.pos.ToWorldPosition();
		goalPos						= newPos.ToWorldPosition();

		// GoOut fires while obj.pos still holds the old cell, before MoveMapObject changes it.
		obj.ActivateSpaceEvent(Events.ActivateFlag.GoOut);

		// The map's occupancy changes at once; the tween queued below only catches the transform
		// up.
		GameManager.Map.MoveMapObject(obj, obj.pos, newPos, obj.GetForwardBox(), box);
		obj.SetPosLiftObject();

		if(obj.IsPlayer == true)			CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
		((obj as CharacterObject)).BoolAnimation("Walk", true);

		obj.StartRotate(dir);

		lerp						= 0.0f;
		obj.actionFlow.Clear();
		obj.actionFlow.PushBack(JobMoveNextRoute);
		obj.actionFlow.PushBack(JobRide);

		return true;
	}

	/// <summary>
	/// Advances lerp by moveSpeed * deltaTime and places the transform between startPos and
	/// goalPos, carrying any lifted object. Returns true while tweening. On finishing it advances
	/// routeIndex, calls StopMove after the last step, and returns false.
	/// </summary>
	private bool	JobMoveNextRoute()
	{
		lerp						= Mathf.MoveTowards(lerp, 1.0f, moveSpeed * Time.deltaTime);
		obj.gameObject.transform.position
									= Vector3.Lerp(startPos, goalPos, lerp);
		obj.MoveLiftObject();

		if(lerp >= 1.0f)
		{
			routeIndex++;
			if(routeIndex == routeList.Count)
			{
				StopMove();
			}
			return false;
		}

		return true;
	}

	/// <summary>
	/// Clears the queue before calling Ride, so no job of this move is left after it.
	/// </summary>
	private bool	JobRide()
	{
		obj.actionFlow.Clear();
		obj.Ride();

		return true;
	}

	/// <summary>
	/// Takes the next stored step with no flag, buff or map check and no MoveMapObject call, only
	/// setting obj.pos. routeIndex must be below routeList.Count, or the list indexer throws. No
	/// JobRide is queued.
	/// </summary>
	public bool		ForceMoveNextRoute()
	{
		startPos				= obj.pos.ToWorldPosition();

		MapPosition newPos		= routeList[routeIndex];
		goalPos					= newPos.ToWorldPosition();

		MapDirection.Type	dir	= MapDirection.GetHorizontalDirection(obj.pos, newPos);
		
		obj.pos					= newPos;
		obj.SetPosLiftObject();

		if(obj.IsPlayer == true)		CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
		(obj as CharacterObject).BoolAnimation("Walk", true);

		obj.StartRotate(dir);

		lerp					= 0.0f;
		obj.actionFlow.Clear();
		obj.actionFlow.PushBack(JobMoveNextRoute);

		return true;
	}

	/// <summary>
	/// True while a route is stored; only StopMove or building a new route empties routeList.
	/// </summary>
	public bool		RouteMoving()
	{
		return routeList.Count > 0;
	}

	/// <summary>
	/// Replaces the route with whatever CreateMapRoute writes into routeList from obj.pos towards
	/// goalPos or goalObj, and reports whether any step was produced.
	/// </summary>
	public bool		MakeRoute(MapPosition goalPos, MapObject goalObj, int range, int searchMax, MapManager.SearchType searchType)
	{
		routeIndex				= 0;
		routeList.Clear();

		GameManager.Map.CreateMapRoute(obj, obj.status.moveUp, obj.status.moveDown, searchMax, range, obj.pos, goalPos, goalObj, routeList, searchType);

		return routeList.Count > 0;
	}

	/// <summary>
	/// Stores the first valid step among the dirOffsets turns from the direct direction. Returns
	/// false when goalPos gives no horizontal direction (None) or every try is blocked.
	/// </summary>
	public bool		MakeRouteOneStep(MapPosition goalPos)
	{
		routeIndex				= 0;
		routeList.Clear();

		MapDirection.Type
						dir		= MapDirection.GetHorizontalDirection(obj.pos, goalPos);
		if(dir == MapDirection.Type.None)				return false;

		// This box is taken once for the direct direction and reused for every turned try.
		MapNodeBox		box		= obj.GetTurnBox(dir);

		for(int i = 0, max = dirOffsets.Length;i < max;i++)
		{
			MapPosition		newPos
									= GameManager.Map.GetMovePosition(obj, MapDirection.Turn(dir, dirOffsets[i]), obj.pos, obj.status.moveUp, obj.status.moveDown, box);

			if(!newPos.InValid())
			{
				routeList.Add(newPos);
				return true;
			}
		}

		return false;
	}
	
	public void		StopMove()
	{
		routeIndex				= 0;
		routeList.Clear();

		(obj as CharacterObject).BoolAnimation("Walk", false);
	}

	/// <summary>
	/// Places the object at goalPos at once and queues JobSlide to move the transform there. The
	/// route is left untouched.
	/// </summary>
	public bool		ForceSlide(MapPosition goalPos)
	{
		startPos					= obj.pos.ToWorldPosition();

		this.goalPos				= goalPos.ToWorldPosition();
		obj.pos						= goalPos;
		obj.SetPosLiftObject();

		lerp						= 0.0f;
		obj.actionFlow.Clear();
		obj.actionFlow.PushBack(JobSlide);

		return true;
	}

	/// <summary>
	/// Moves the transform towards the world position of obj.pos, which ForceSlide has set, and
	/// returns true until it arrives.
	/// </summary>
	private bool	JobSlide()
	{
		Vector3		pos				= obj.pos.ToWorldPosition();

		obj.gameObject.transform.position
									= Vector3.MoveTowards(obj.gameObject.transform.position, pos, slideSpeed * Time.deltaTime);
		obj.MoveLiftObject();

		return obj.gameObject.transform.position != pos;
	}
}
}
