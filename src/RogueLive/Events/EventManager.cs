/*
 * Builds a grid lookup of the map's event objects and drives their activation. CreateEvents must
 * run first: it sizes a flat node array from the cell bounds of every object tagged "Event" and
 * registers each non-debug EventInfo, and until then GetNode returns null. ActivateEvent runs tile
 * events, then item and character events, yielding each nested coroutine so they run one after
 * another. StartEvent and CreateEvent turn an EventParam into a concrete EventBase executor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace RogueLive.Events
{
	public class EventManager
	{
		/// <summary>
		/// Flat grid with one slot per cell of the bounding box; cells without an event stay null.
		/// </summary>
		private EventInfo[] nodes;
		private MapPosition mapSize;
		/// <summary>
		/// Lowest cell found by CreateEvents; it starts as InvalidPos, which GetNode treats as a
		/// grid not yet built.
		/// </summary>
		private MapPosition mapOffset;
		private readonly List<EventInfo> events;
		/// <summary>
		/// Reused raycast buffer, so GetMapNodeByScreen allocates nothing and looks at no more than
		/// 8 hits.
		/// </summary>
		private readonly RaycastHit[] hits;
		private readonly Dictionary<int, RogueLive.Save.EventData> tempEventData;

		public EventManager()
		{
			hits = new RaycastHit[8];
			mapOffset = MapPosition.InvalidPos;
			events = new List<EventInfo>();
			tempEventData = new Dictionary<int, RogueLive.Save.EventData>();
		}

		public bool ForceMoving
		{ get; set; }

		/// <summary>
		/// Returns the same EventData instance for an id on every call, creating and storing an
		/// empty one the first time.
		/// </summary>
		public RogueLive.Save.EventData GetTempEventData(int id)
		{
			if (!tempEventData.TryGetValue(id, out RogueLive.Save.EventData ret))
			{
				ret = new RogueLive.Save.EventData();
				tempEventData.Add(id, ret);
			}
			return ret;
		}

		/// <summary>
		/// Editor-only check that logs an error for an object off the grid: whole x and z, y a
		/// multiple of 0.5, rotation only about y in 90-degree steps, x and z scale 1.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		private void CheckJustice(GameObject obj)
		{
			var pos = obj.transform.position;
			var angle = obj.transform.eulerAngles;
			var scale = obj.transform.localScale;
			if (!Mathf.Approximately(pos.x % 1, 0) ||
				!Mathf.Approximately(pos.y % 0.5f, 0) ||
				!Mathf.Approximately(pos.z % 1, 0) ||
				!Mathf.Approximately(angle.x, 0) ||
				!Mathf.Approximately(angle.y % 90, 0) ||
				!Mathf.Approximately(angle.z, 0) ||
				!Mathf.Approximately(scale.x, 1) ||
				!Mathf.Approximately(scale.y % 0.5f, 0) ||
				!Mathf.Approximately(scale.z, 1)
			)
			{
				UnityEngine.Debug.LogError("不正な配置:" + obj + pos + angle + scale);
			}
		}

		/// <summary>
		/// The first pass finds the min and max cell over all tagged objects and the second fills
		/// the grid. Size is max - min + 1 per axis, e.g. x from -2 to 3 gives 6 columns.
		/// Debug-flagged objects still widen the bounds but are destroyed and get no node.
		/// </summary>
		public void CreateEvents()
		{
			var eventObjs = GameObject.FindGameObjectsWithTag("Event");
			MapPosition max = new MapPosition(int.MinValue, int.MinValue, int.MinValue);
			MapPosition min = new MapPosition(int.MaxValue, int.MaxValue, int.MaxValue);
			for (int i = 0, count = eventObjs.Length; i < count; ++i)
			{
				MapPosition pos = new MapPosition(eventObjs[i].transform.position);
				max.x = Mathf.Max(pos.x, max.x);
				max.y = Mathf.Max(pos.y, max.y);
				max.z = Mathf.Max(pos.z, max.z);
				min.x = Mathf.Min(pos.x, min.x);
				min.y = Mathf.Min(pos.y, min.y);
				min.z = Mathf.Min(pos.z, min.z);
			}
			mapOffset = min;
			mapSize.x = max.x - min.x + 1;
			mapSize.y = max.y - min.y + 1;
			mapSize.z = max.z - min.z + 1;

			nodes = new EventInfo[mapSize.x * mapSize.y * mapSize.z];

			for (int i = 0, count = eventObjs.Length; i < count; ++i)
			{
				var obj = eventObjs[i];
				EventInfo info = obj.GetComponent<EventInfo>();
				if (info.Debug)
				{
					Object.Destroy(obj);
					continue;
				}
				MapPosition pos = new MapPosition(obj.transform.position);
				// Two objects in one cell: the later one overwrites the node, while both stay in
				// events.
				SetNode(pos, info);
				events.Add(info);
				info.Init();
			}
		}

		/// <summary>
		/// Each count is read once before its loop, so entries appended while events run are not
		/// visited in this pass.
		/// </summary>
		public IEnumerator ActivateEvent(ActivateFlag activate)
		{
			int i = 0;
			int last = events.Count;
			while (i < last)
			{
				yield return ActivateEvent(events[i], null, GameManager.Player, activate);
				++i;
			}

			i = 0;
			last = GameManager.Map.items.Count;
			while (i < last)
			{
				ItemObject obj = GameManager.Map.items[i];
				EventInfo eventInfo = obj.eventInfo;
				if (eventInfo != null)
				{
					yield return ActivateEvent(eventInfo, obj, GameManager.Player, activate);
				}
				++i;
			}

			i = 0;
			last = GameManager.Map.characters.Count;
			while (i < last)
			{
				CharacterObject obj = GameManager.Map.characters[i];
				EventInfo eventInfo = obj.eventInfo;
				if (eventInfo != null)
				{
					yield return ActivateEvent(eventInfo, obj, GameManager.Player, activate);
                }
				++i;
			}
		}

		/// <summary>
		/// StartEvent is reached only for an enabled param whose Activated check passes. The first
		/// param that starts (Decide not None) pushes an update, and the coroutine waits until
		/// GameManager.Running turns false, so at most one param per EventInfo fires per call.
		/// </summary>
		private IEnumerator ActivateEvent(EventInfo eventInfo, MapObject obj, MapObject triggerObj, ActivateFlag activate)
		{
			int i = 0;
			int last = eventInfo.Count;
			while (i < last)
			{
				EventParam eventParam = eventInfo[i];
				if (eventParam.enable && eventParam.Activated(obj, activate) && MapObjectController.Decide.None != StartEvent(eventParam, triggerObj, activate))
				{
					GameManager.PushUpdate();
					while (true)
					{
						if (!GameManager.Running())
						{
							break;
						}
						yield return null;
					}
					yield break; //ブレークしても同じだが、一応
				}
				++i;
			}
		}

		/// <summary>
		/// Indices are relative to mapOffset, and the layout is y-major: index = (y * sizeZ + z) *
		/// sizeX + x, e.g. size (3,2,4) and local (1,1,2) give 12 + 6 + 1 = 19.
		/// </summary>
		public EventInfo GetNode(MapPosition pos)
		{
			if (mapOffset.InValid())
			{
				return null;
			}
			pos -= mapOffset;
			if (pos.x < 0 || pos.y < 0 || pos.z < 0 || pos.x >= mapSize.x || pos.y >= mapSize.y || pos.z >= mapSize.z)
			{
				return null;
			}
			return nodes[mapSize.z * mapSize.x * pos.y + mapSize.x * pos.z + pos.x];
		}

		/// <summary>
		/// Same indexing as GetNode but with no bounds check, so pos must lie inside the box from
		/// CreateEvents.
		/// </summary>
		private void SetNode(MapPosition pos, EventInfo info)
		{
			pos = pos - mapOffset;
			nodes[mapSize.z * mapSize.x * pos.y + mapSize.x * pos.z + pos.x] = info;
		}

		/// <summary>
		/// The returned Decide is what ActivateEvent checks; None there means no event started.
		/// </summary>
		public MapObjectController.Decide StartEvent(EventParam param, MapObject triggerObj, ActivateFlag activate)
		{
			param.Execute();
			return param.executor.Start(triggerObj, activate);
		}

		/// <summary>
		/// Any type not listed, such as MapIn or Marker, yields null.
		/// </summary>
		public EventBase CreateEvent(EventParam param, MapObject obj)
		{
			switch (param.type)
			{
				case Type.Message:
					return new MessageEvent(param, obj);
				case Type.Fishing:
					return new FishingEvent(param, obj);
				case Type.Script:
					return new ScriptEvent(param, obj);
				case Type.Door:
					return new DoorEvent(param, obj);
				case Type.Camp:
					return new CampEvent(param, obj);
				case Type.MapOut:
					return new MapOutEvent(param, obj);
				case Type.Destroy:
					return new DestroyEvent(param, obj);
				case Type.TreasureBox:
					return new TreasureBoxEvent(param, obj);
				case Type.Activate:
					return new ActivateEvent(param, obj);
				case Type.Respawn:
					return new RespawnEvent(param, obj);
				case Type.Light:
					return new LightEvent(param, obj);
				case Type.DropSet:
					return new DropSetEvent(param, obj);
				default:
					return null;
			}
		}

		/// <summary>
		/// Rays go up to the far clip plane against the 1024 layer mask. Only the first num entries
		/// of the buffer are sorted and read, and the first hit standing on an event cell wins.
		/// </summary>
		public EventInfo GetMapNodeByScreen(Vector3 screenPos)
		{
			Ray ray = CommonObjects.cameraController.mainCamera.ScreenPointToRay(screenPos);
			var num = Physics.RaycastNonAlloc(ray, hits, CommonObjects.cameraController.mainCamera.farClipPlane, 1024);
			System.Array.Sort(hits, 0, num, Carving.Utility.RayDistanceComparer);
			for (int i = 0; i < num; ++i)
			{
				var node = GetNode(new MapPosition(hits[i].transform.position));
				if (node != null)
				{
					return node;
				}
			}
			return null;
		}

		/// <summary>
		/// Only tile events are searched, in registration order; item and character events are
		/// skipped.
		/// </summary>
		public EventParam SearchEvent(System.Predicate<EventParam> match)
		{
			for (int i = 0, n = events.Count; i < n; ++i)
			{
				var e = events[i];
				for (int k = 0, num = e.Count; k < num; ++k)
				{
					EventParam eventParam = e[k];
					if (eventParam.enable && match(eventParam))
					{
						return eventParam;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The four sets are shared across tile, item and character events, so each value is
		/// tracked once for the whole map.
		/// </summary>
		[Conditional("RLDEBUG")]
		private void CheckEvent()
		{
			HashSet<int> ids = new HashSet<int>();
			HashSet<int> entries = new HashSet<int>();
			HashSet<int> markers = new HashSet<int>();
			HashSet<int> camps = new HashSet<int>();

			for (int i = 0, n = events.Count; i < n; ++i)
			{
				var e = events[i];
				CheckEvent(e, ids, entries, markers, camps);
			}

			for (int i = 0, n = GameManager.Map.items.Count; i < n; ++i)
			{
				var e = GameManager.Map.items[i].eventInfo;
				if (e != null)
				{
					CheckEvent(e, ids, entries, markers, camps);
				}
			}
			for (int i = 0, n = GameManager.Map.characters.Count; i < n; ++i)
			{
				var e = GameManager.Map.characters[i].eventInfo;
				if (e != null)
				{
					CheckEvent(e, ids, entries, markers, camps);
				}
			}
		}

		[Conditional("RLDEBUG")]
		private void CheckEvent(EventInfo eventInfo, HashSet<int> ids, HashSet<int> entries, HashSet<int> markers, HashSet<int> camps)
		{
			for (int k = 0, num = eventInfo.Count; k < num; ++k)
			{
				var eventParam = eventInfo[k];
				var eventID = eventParam.evendID;
				if (eventID > 0)
				{
					if (ids.Contains(eventID))
					{
					}
					else
					{
						ids.Add(eventID);
					}
				}
				if (eventParam.type == Type.MapIn)
				{
					var entry = (int)eventParam.GetParam(0);
					if (entries.Contains(entry))
					{
					}
					else
					{
						entries.Add(entry);
					}
				}
				else if (eventParam.type == Type.Marker)
				{
					int v = (int)eventParam.GetParam(0);
					if (markers.Contains(v))
					{
					}
					else
					{
						markers.Add(v);
					}
				}
				else if (eventParam.type == Type.Camp)
				{
					int v = (int)eventParam.GetParam(0);
					if (!camps.Contains(v))
					{
						camps.Add(v);
						continue;
					}
				}
			}
		}
	}
}
