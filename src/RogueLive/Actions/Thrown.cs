/*
 * Flies a thrown map object to its landing spot and resolves what it strikes; obj is the flying
 * object and throwObj the thrower. CheckThrown works out the outcome for both Check, which passes
 * no callbacks and only tests, and Execute. Execute's callbacks place obj on its landing node at
 * once and queue the flight jobs. JobFly tweens the transform, JobHitAndDrop damages a struck
 * object, and JobEnd waits for the thrower before applying self-damage, Drop and Dead. These steps
 * share goalPos and hitObj.
 */
using UnityEngine;

namespace RogueLive.Actions
{
	public class Thrown
	{
		private readonly MapObject					obj;

		private Vector3								goalPos;
		/// <summary>
		/// Object being struck; cleared when it avoids, so only a landed hit reaches JobEnd's
		/// damage.
		/// </summary>
		private MapObject							hitObj;

		public MapObject							throwObj						{ get; private set; }

		private static readonly int					outerRange						= 3;		// 外周探索の範囲は3.
		private static readonly float				throwSpeed						= 15.0f;	// なげるスピード.

		private delegate void						DelegateThrownHitAndDrop(MapObject throwObj, MapObject hitObj, MapPosition throwPos, MapPosition dropPos, MapNodeBox box);
		private delegate void						DelegateThrownDrop(MapObject throwObj, MapPosition pos, MapNodeBox box);

		public Thrown(MapObject obj)
		{
			this.obj						= obj;
		}

		/// <summary>
		/// Commits obj to dropPos and aims the first flight at throwPos. If the thrower's top is
		/// not below the target's base, the hit height is the lower of that top and the target's
		/// top cell. For example, a thrower at y 0 with height 2 gives 2, and a target at y 0 with
		/// height 1 gives 0, so the flight aims at y 0.
		/// </summary>
		private void	ThrownHitAndDrop(MapObject throwObj, MapObject hitObj, MapPosition throwPos, MapPosition dropPos, MapNodeBox box)
		{
			this.throwObj					= throwObj;
			this.hitObj						= hitObj;

			GameManager.Map.SetMapObjectToNode(obj, dropPos, box);
			obj.SetPosLiftObject();

			if(hitObj != null)
			{
				int		beginHeight			= throwObj.pos.y + throwObj.Box.YLength;
				int		endHeight			= hitObj.pos.y + hitObj.Box.YLength - 1;
				if(beginHeight >= hitObj.pos.y)
				{
					if(beginHeight > endHeight)		throwPos.y					= endHeight;
					else							throwPos.y					= beginHeight;
				}
			}

			StartHitAndDrop(throwPos.ToWorldPosition());
		}

		private void	ThrownDrop(MapObject throwObj, MapPosition pos, MapNodeBox box)
		{
			this.throwObj					= throwObj;

			GameManager.Map.SetMapObjectToNode(obj, pos, box);
			obj.SetPosLiftObject();

			StartThrown(pos.ToWorldPosition());
		}

		/// <summary>
		/// Handles a throw onto the thrower's own cell, which characters refuse. Otherwise obj
		/// stays on pos if it can stand there over ground. Failing that, two searches step along
		/// the thrower's facing, one from the cell below pos and one from pos, each looking for an
		/// existing cell over ground. Each search takes at least one step and stops when the box
		/// distance from its start reaches 1.
		/// </summary>
		private bool	CheckPlacedGround(MapObject throwObj, MapPosition pos, MapNodeBox box, DelegateThrownDrop drop)
		{
			// Characterならばキャンセル.
			if(obj.IsCharacter == true)			return false;

			MapManager		mapManager			= GameManager.Map;

			// そのまま置けるならば.
			if(mapManager.CheckStand(obj, pos, box, false) == true && mapManager.OverGround(obj, pos, box) == true)
			{
				if(drop != null)				drop(throwObj, pos, box);
				return true;
			}

			// 壁沿いを沿いながら下を探す.
			MapPosition		basePos				= pos.GetDown();
			MapPosition		downPos				= basePos;
			do
			{
				downPos						= MapDirection.GetMovePosition(downPos, throwObj.dir);

				if(mapManager.CheckExist(obj, downPos, box) == true && mapManager.OverGround(obj, downPos, box) == true)
				{
					if(drop != null)			drop(throwObj, downPos, box);

					return true;
				}
			} while(box.GetDistance(downPos, basePos) < 1);

			// 壁沿い探索.
			downPos							= pos;
			do
			{
				downPos						= MapDirection.GetMovePosition(downPos, throwObj.dir);

				if(mapManager.CheckExist(obj, downPos, box) == true && mapManager.OverGround(obj, downPos, box) == true)
				{
					if(drop != null)			drop(throwObj, downPos, box);

					return true;
				}
			} while(box.GetDistance(downPos, pos) < 1);

			return false;
		}

		private bool	CheckThrown(MapObject throwObj, MapPosition pos, DelegateThrownHitAndDrop hitAndDrop, DelegateThrownDrop drop)
		{
			MapManager		mapManager			= GameManager.Map;
			MapNodeBox		box					= obj.GetForwardBox();

			// 自分が置いたのならば.
			if(throwObj.pos == pos)
			{
				return CheckPlacedGround(throwObj, pos, box, drop);
			}

			// The target becomes the point PassRoutePos returns along the path from obj's current
			// world position, using GroundWallNotPassItem node types.
			pos									= mapManager.PassRoutePos(new MapPosition(obj.gameObject.transform.position), pos, NodeTypes.GroundWallNotPassItem);
			MapNode			node				= mapManager.GetMapNodeRange(pos);

			// パスアイテムかつ投げ対象がCharacterならば投げ対象に当たる.
			if(node != null && node.type == MapNode.Type.PassItem && obj.IsCharacter == true)
			{
				// Hit cell and landing cell are the same here. A Filter object makes the throw
				// fail, and a thrower that is the pass item gets a plain drop instead.
				MapObject	passObj				= node.passItem;

				if(passObj.param[MapObjectTable.Flag.Filter] == true)	return false;

				if(throwObj == passObj && drop != null)		drop(throwObj, pos, box);
				else if(hitAndDrop != null)					hitAndDrop(throwObj, passObj, pos, pos, box);

				return true;
			}

			// Objectかパスアイテムならば.
			else if(node != null && (node.obj != null || node.passItem != null))
			{
				MapObject	targetObj			= node.obj != null ? node.obj : node.passItem;

				if(targetObj.param[MapObjectTable.Flag.Filter] == true)	return false;

				// The landing search begins one turn from the direction of the hit cell towards
				// obj, or North when they share a column, and covers outerRange cells. If it finds
				// nothing, the chain ends and the throw fails.
				MapDirection.Type
							dir					= MapDirection.GetHorizontalDirection(pos, obj.pos);
				if(dir == MapDirection.Type.None)							dir					= MapDirection.Type.North;
				else														dir					= MapDirection.Turn(dir, -1);

				MapPosition	dropPos				= mapManager.GetStandNodeRound(obj, pos, box, outerRange, dir);

				if(dropPos.InValid() == false)
				{
					if(throwObj == targetObj && drop != null)	drop(throwObj, dropPos, box);
					else if(hitAndDrop != null)				hitAndDrop(throwObj, targetObj, pos, dropPos, box);

					return true;
				}
			}

			// GroundかWallならば.
			else if(node != null && (node.type == MapNode.Type.Ground || node.type == MapNode.Type.Wall))
			{
				MapDirection.Type
							dir					= MapDirection.GetHorizontalDirection(pos, obj.pos);
				if(dir == MapDirection.Type.None)							dir					= MapDirection.Type.North;
				else														dir					= MapDirection.Turn(dir, -1);

				MapPosition	dropPos				= mapManager.GetStandNodeRound(obj, pos, box, outerRange, dir);

				if(dropPos.InValid() == false)
				{
					// Ground or wall still takes the hit path with no target, so the bounce and
					// hit sound play.
					if(hitAndDrop != null)		hitAndDrop(throwObj, null, pos, dropPos, box);

					return true;
				}
			}
			// そのまま置けるならば.
			else if(mapManager.CheckStand(obj, pos, box, false) == true && (obj.IsCharacter == true || mapManager.OverGround(obj, pos, box) == true))
			{
				if(drop != null)			drop(throwObj, pos, box);

				return true;
			}

			return false;
		}

		public bool	Check(MapObject throwObj, MapPosition pos)
		{
			// With no callbacks, nothing moves and nothing is queued.
			return CheckThrown(throwObj, pos, null, null);
		}

		public bool	Execute(MapObject throwObj, MapPosition pos)
		{
			if(CheckThrown(throwObj, pos, ThrownHitAndDrop, ThrownDrop) == true)
			{
				obj.underObject					= null;
				return true;
			}

			hitObj								= null;
			this.throwObj						= null;

			return false;
		}

		/// <summary>
		/// Queues the hit sequence: fly to the hit point, pause 0.05 seconds, resolve the hit and
		/// retarget, fly to the landing node, then finish.
		/// </summary>
		private void	StartHitAndDrop(Vector3 pos)
		{
			goalPos								= pos;

			obj.actionFlow.Clear();
			obj.actionFlow.PushBack(JobFly);
			obj.actionFlow.PushBackWait(0.05f);
			obj.actionFlow.PushBack(JobHitAndDrop);
			obj.actionFlow.PushBack(JobFly);
			obj.actionFlow.PushBack(JobEnd);
		}

		private void	StartThrown(Vector3 pos)
		{
			goalPos								= pos;

			obj.actionFlow.Clear();
			obj.actionFlow.PushBack(JobFly);
			obj.actionFlow.PushBack(JobEnd);
		}

		/// <summary>
		/// Moves at throwSpeed units per second towards goalPos and returns true until arrival.
		/// </summary>
		private bool	JobFly()
		{
			obj.gameObject.transform.position
												= Vector3.MoveTowards(obj.gameObject.transform.position, goalPos, throwSpeed * Time.deltaTime);
			obj.MoveLiftObject();

			if(obj.gameObject.transform.position == goalPos)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The struck object escapes through an avoid effect or Battle.Avoid, which clears hitObj.
		/// Otherwise it takes ThrowDamage, and both sides get a status adjustment if a thrown-hit
		/// effect fires. In every case obj then performs an Attack action, and goalPos switches to
		/// the landing node already held in obj.pos.
		/// </summary>
		private bool	JobHitAndDrop()
		{
			if(hitObj != null)
			{
				if(hitObj.ActivateAvoidEffect(obj, hitObj) == true)
				{
					hitObj.Avoid(throwObj);
					hitObj							= null;

					CommonObjects.soundManager.PlaySE(SoundManager.SE.Swing);
				}
				// 回避したら.
				else if(Battle.Avoid(throwObj, hitObj, obj) == true)
				{
					hitObj.Avoid(throwObj);
					hitObj							= null;

					CommonObjects.soundManager.PlaySE(SoundManager.SE.Swing);
				}
				else
				{
					float		damage				= Battle.ThrowDamage(throwObj, obj, hitObj);

					hitObj.Damaged(obj, damage, ParticleManager.Type.Hit);

					if(obj.ActivateThrownHitEffect(throwObj, obj, hitObj, damage) == true)
					{
						obj.StatusAjustment();
						hitObj.StatusAjustment();
					}

					Utility.PlayAttackSE(obj);
				}
			}
			else
			{
				Utility.PlayAttackSE(obj);
			}

			obj.ActivateAction(MapObjectController.Decide.Attack);

			goalPos									= obj.pos.ToWorldPosition();

			return false;
		}

		/// <summary>
		/// Holds while the thrower is still running. After a landed hit, the thrown object also
		/// takes ThrownDamage, shown rounded up, so 3.2 becomes 4. Drop and Dead then run. The
		/// result is false when the front job compares equal to a new Job wrapping JobEnd, and true
		/// otherwise.
		/// </summary>
		private bool	JobEnd()
		{
			if(throwObj.Running() == true)		return true;

			if(hitObj != null)
			{
				float		damage					= Battle.ThrownDamage(throwObj, obj, hitObj);
				obj.Life							-= damage;
				int			damageInt				= Mathf.CeilToInt(damage);
				CommonObjects.effectDisplay.Damage(damageInt, obj);

				if(Utility.DamageFilter(obj) == false)
					CommonObjects.messageWindow.Push(obj.Name + "は" + damageInt + "のダメージ", obj);
			}

			obj.Drop(throwObj, hitObj);
			obj.Dead(hitObj);

			if(obj.actionFlow.Count > 0 && obj.actionFlow[0] == new Carving.JobFlow.Job(JobEnd))	return false;

			return true;
		}
	}
}
