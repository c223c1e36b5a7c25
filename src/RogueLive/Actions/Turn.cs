/*
 * Drives a map object's turning and sliding as jobs on its subActionFlow. Turning goes through
 * Check, which chooses and validates a target direction, then Execute, which moves the object's
 * occupancy box to the turned shape and calls StartRotate. JobRotate then eases the visible angle
 * and fires a turn space event at the end. SlideMove queues wait, slide-start, slide-motion and
 * fall jobs that push the object up to a given number of cells. The fields targetDir, goalAngle
 * and lerp are shared between the turn and slide paths.
 */
using UnityEngine;
using Carving;
using RogueLive.Events;

namespace RogueLive.Actions
{
	public class Turn
	{
		/// <summary>
		/// Progress per second for the 0-1 rotation lerp, so a turn takes 1/8 = 0.125 s.
		/// </summary>
		private static readonly float rotateSpeed = 8.0f;

		private readonly MapObject obj;

		private float startAngle;
		private float goalAngle;
		private float lerp;

		/// <summary>
		/// None means no pending turn. During SlideMove it holds the slide direction instead.
		/// </summary>
		private MapDirection.Type targetDir;

		/// <summary>
		/// Set to Turn by Execute. JobRotate fires the turn event only when this is not Move or
		/// None, then resets it.
		/// </summary>
		private MapObjectController.Decide decide;

		public Turn( MapObject obj )
		{
			this.obj = obj;
		}

		public MapObjectController.Decide GetAction()
		{
			return MapObjectController.Decide.Turn;
		}

		public bool Running()
		{
			return obj.subActionFlow.Running();
		}

		/// <summary>
		/// Returns whether the object may act for dir and remembers the accepted direction. A
		/// direction equal to the one already accepted passes without another stand check.
		/// </summary>
		public bool Check( MapDirection.Type dir )
		{
			// 何かに乗っていると旋回できない.
			if ( obj.underObject != null )
			{
				targetDir = MapDirection.Type.None;
				return false;
			}

			// 方向がない(条件には含まれないが移動条件を満たしている).
			if ( dir == MapDirection.Type.None )
			{
				targetDir = MapDirection.Type.None;
				return true;
			}

			// すでに旋回が実行されている.
			if ( dir == targetDir )
			{
				return true;
			}

			// 新しく旋回できるか.
			if ( GameManager.Map.CheckStand( obj, obj.pos, obj.GetTurnBox( dir ), false ) )
			{
				targetDir = dir;
				return true;
			}

			targetDir = MapDirection.Type.None;
			return false;
		}

		public bool Execute()
		{
			if ( targetDir == MapDirection.Type.None )
			{
				return true;
			}

			MapNodeBox turnBox = obj.GetTurnBox( targetDir );
			// Stand is checked again because the map may have changed since Check. A failure
			// leaves targetDir set and returns false.
			if ( GameManager.Map.CheckStand( obj, obj.pos, turnBox, false ) )
			{
				GameManager.Map.MoveMapObject( obj, obj.pos, obj.pos, obj.GetTurnBox( obj.dir ), turnBox );

				decide = GetAction(); // その場の旋回は旋回イベントを起こす
				StartRotate( targetDir );
				return true;
			}

			return false;
		}

		public bool IsTurn()
		{
			// True only when a direction is accepted and differs from the current facing.
			return targetDir != MapDirection.Type.None && obj.dir != targetDir;
		}

		// 旋回を実行しなければならないとき.
		public void StartRotate( MapDirection.Type dir )
		{
			// The logical direction changes immediately while the visible angle catches up in
			// JobRotate. Clearing the flow drops any job still running there.
			startAngle = MapDirection.GetAngle( obj.dir );
			goalAngle = MapDirection.GetAngle( dir );
			lerp = 0.0f;

			obj.dir = dir;
			obj.subActionFlow.Clear();
			obj.subActionFlow.PushBack( JobRotate );
		}

		/// <summary>
		/// Always returns true, so it stays at the front until it clears the flow itself after lerp
		/// reaches 1.
		/// </summary>
		private bool JobRotate()
		{
			lerp = Mathf.MoveTowards( lerp, 1.0f, rotateSpeed * Time.deltaTime );
			obj.Angle = Mathf.LerpAngle( startAngle, goalAngle, lerp );

			if ( lerp >= 1.0f )
			{
				lerp = 0.0f;
				startAngle = 0.0f;
				goalAngle = 0.0f;

				obj.subActionFlow.Clear();

				switch ( decide )
				{
				case MapObjectController.Decide.Move:
				case MapObjectController.Decide.None:
					break;
				default:
					obj.ActivateSpaceEvent( ActivateFlag.Turn );
					break;
				}

				decide = MapObjectController.Decide.None;
			}

			return true;
		}

		private static readonly float moveSpeed = 9.0f;

		/// <summary>
		/// The slide distance is kept in goalAngle, which JobStartSlide reads as a cell count. The
		/// four jobs run in order, each starting only after the previous one returns false or
		/// removes itself.
		/// </summary>
		public bool SlideMove( MapDirection.Type dir, int distance )
		{
			obj.StopMove();

			targetDir = dir;
			goalAngle = distance;

			obj.subActionFlow.Clear();
			obj.subActionFlow.PushBack( JobWaitAction );
			obj.subActionFlow.PushBack( JobStartSlide );
			obj.subActionFlow.PushBack( JobUpdateSlide );
			obj.subActionFlow.PushBack( JobFall );
			return true;
		}

		private bool JobWaitAction()
		{
			return obj.actionFlow.Running();
		}

		/// <summary>
		/// Steps one cell at a time up to the distance, keeping the last cell that is both
		/// reachable and has a landing spot. With distance 3 and the third step blocked, the goal
		/// is two cells out. If even the first step fails, the slide is cancelled and the flow
		/// cleared.
		/// </summary>
		private bool JobStartSlide()
		{
			if ( obj.Destroyed )
			{
				obj.subActionFlow.Clear();
				return true;
			}

			// スライド条件.
			MapNodeBox forwardBox = obj.GetForwardBox();
			MapPosition goal = obj.pos;
			for ( int i = 0; i < goalAngle; i++ )
			{
				MapPosition stay = GameManager.Map.GetMoveExistPosition( obj, targetDir, goal, 1, 0, forwardBox );
				if ( stay.InValid() )
				{
					if ( i == 0 )
					{
						targetDir = MapDirection.Type.None;
						obj.subActionFlow.Clear();
						return true;
					}

					break;
				}

				MapPosition place = GameManager.Map.GetLandingPosition( obj, stay, forwardBox );
				if ( place.InValid() )
				{
					if ( i == 0 )
					{
						targetDir = MapDirection.Type.None;
						obj.subActionFlow.Clear();
						return true;
					}

					break;
				}

				goal = stay;
			}

			obj.ActivateSpaceEvent( ActivateFlag.GoOut );

			GameManager.Map.MoveMapObject( obj, obj.pos, goal, forwardBox, forwardBox );
			obj.SetPosLiftObject();
			// Returning false hands over to JobUpdateSlide once the logical position has moved.
			return false;
		}

		private bool JobUpdateSlide()
		{
			Vector3 pos = obj.pos.ToWorldPosition();
			obj.gameObject.transform.position = Vector3.MoveTowards( obj.gameObject.transform.position, pos, moveSpeed * Time.deltaTime );

			obj.MoveLiftObject();

			// 移動終了.
			if ( obj.gameObject.transform.position == pos )
			{
				// Removes itself and returns true, so JobFall runs from the next Update.
				obj.subActionFlow.PopFront();

				if ( obj.IsPlayer )
				{
					GameManager.Map.ForEachMapObjects( x => x.SetDrawDistance() );
				}

				obj.Ride();
				if ( obj.IsCharacter )
				{
					( obj as CharacterObject ).FallGround( true );
				}
			}

			return true;
		}

		private bool JobFall()
		{
			// Waits for actionFlow to go idle before clearing the slide direction.
			if ( obj.actionFlow.Running() )
			{
				return true;
			}

			targetDir = MapDirection.Type.None;
			return false;
		}

		/// <summary>
		/// Job-shaped helpers. The first waits until subActionFlow is idle and triggers the Use
		/// animation; the second then lasts about 1/2.2 ≈ 0.45 s. Both share lerp with JobRotate.
		/// </summary>
		public bool JobStartActivateMotion()
		{
			if ( obj.subActionFlow.Running() )
			{
				return true;
			}

			lerp = 0.0f;
			( obj as CharacterObject ).TriggerAnimation( "Use" );
			return false;
		}

		public bool JobUpdateActivateMotion()
		{
			lerp = Mathf.MoveTowards( lerp, 1.0f, Time.deltaTime * 2.2f );
			if ( lerp >= 1.0f )
			{
				lerp = 0.0f;
				return false;
			}

			return true;
		}
	}
}
