/*
 * Keeps a three-dimensional grid of cells for the current map and answers placement, movement,
 * picking, line-of-sight and path-search queries against it. CreateMap builds the grid in a fixed
 * order: ground colliders size the array and fill Ground cells, scene-placed objects become
 * player, character and item instances that occupy one or more cells, and then saved objects are
 * restored, with any that do not fit shifted or destroyed. Each cell holds one MapNode or null,
 * and that node's obj and passItem fields let a character and a pass-through item share a cell.
 * The non-origin cells of a multi-cell object point back to its origin through parentNode. Moving
 * code removes an object's cells before writing the new ones, and many queries reuse the single
 * objList scratch list and hand it back to the caller. Path search copies a window around the
 * start into a second MapManager held by route and passes it to MapRoute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using RogueLive.Save;
using Carving;
using RogueLive.Events;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace RogueLive
{
    /// <summary>
    /// Has no base class. CreateMap is a coroutine that the caller must run. A second MapManager
    /// inside route serves as the path-search window and is filled by the CopyMapNode methods, so
    /// its mapSize and mapOffset describe that window rather than the whole map.
    /// </summary>
    public class MapManager
    {
        /// <summary>
        /// Side length of the preallocated route grid. CreateMapRoute covers start ± range on each
        /// axis, so a window is at most 2 × range + 1 cells wide. With range at most 10 that is 21,
        /// and InitRoute allocates 21 × 21 × 21 = 9261 nodes once.
        /// </summary>
        private const int routeRange = 21;

        /// <summary>
        /// Assigned only in CreateMapObject, when a Character placement's table row has the Player
        /// flag. InitMapObjects, the Find methods and the ForEach methods use it without a null
        /// check, so the scene must contain such a placement.
        /// </summary>
        public PlayerObject player { get; private set; }

        /// <summary>
        /// Fellow, NPC and enemy characters in creation order; the player is not in this list.
        /// Entries can be marked Destroyed while still listed, and the Find and ForEach methods
        /// skip those.
        /// </summary>
        public List<CharacterObject> characters { get; private set; }

        /// <summary>
        /// NotPassItem and PassItem objects in creation order. Destroyed entries are filtered out
        /// by the Find and ForEach methods in the same way as characters.
        /// </summary>
        public List<ItemObject> items { get; private set; }

        /// <summary>
        /// Flat cell array laid out with y outermost, then z, then x; GetMapNode shows the index
        /// formula. A null entry is an empty cell.
        /// </summary>
        private MapNode[] mapNodes;

        /// <summary>
        /// Number of cells per axis. It is set in CreateGroundNodes for the map and in
        /// CreateMapRoute for the route window. CheckRange tests positions against it after
        /// subtracting mapOffset.
        /// </summary>
        private MapPosition mapSize;

        /// <summary>
        /// The map position that lands on array index 0. CreateMapRoute sets it on the route
        /// window, so a small window array can still be addressed with full-map positions.
        /// </summary>
        private MapPosition mapOffset;

        /// <summary>
        /// Path finder holding its own MapManager window (route.map). It is created by InitRoute
        /// and refilled on every CreateMapRoute call.
        /// </summary>
        private MapRoute route;

        /// <summary>
        /// Shared scratch list. GetNeighborMapObjects and GetRoundMapObjects clear it and return
        /// it, and the Find methods append to it. DeserializeMapObjects and ForceMove use it as a
        /// work queue and clear it when they finish. A list returned from here is valid only until
        /// the next of these calls.
        /// </summary>
        private List<MapObject> objList;

        /// <summary>
        /// Passed unchanged as the layer mask to Physics.RaycastNonAlloc in both GetMapNodeByScreen
        /// overloads, so only colliders on the layers it selects are hit.
        /// </summary>
        private const int layerMask = 15104;

        /// <summary>
        /// Instantiated player model from LoadPlayerPrefab. CreateMapObject takes it for the first
        /// Player-flagged placement and then sets this field to null, so it is handed out once.
        /// </summary>
        private GameObject playerPrefab;

        /// <summary>
        /// Each step builds on the one before it. Reordering breaks placement, because later steps
        /// index the array sized here and use the player model loaded first.
        /// </summary>
        public IEnumerator CreateMap()
        {
            //前のマップから引き継いだSE音量を設定
            InitSoundVolume();

            //初期化
            characters = new List<CharacterObject>();
            items = new List<ItemObject>();
            objList = new List<MapObject>(8);
            // Fixed buffer for RaycastNonAlloc. A pick records at most 64 hits, and any further
            // colliders along the ray are dropped.
            hits = new RaycastHit[64];

            // Must finish before CreateMapObjectNodes, which swaps the loaded player model in for
            // the player placement.
            yield return LoadPlayerPrefab();

            // Runs first among the node builders because it sets mapSize and allocates mapNodes.
            // CheckRange and every node write below depend on both.
            CreateGroundNodes();
            CreateMapObjectNodes();

            // Needs player and the character and item lists that CreateMapObjectNodes has just
            // filled.
            InitMapObjects();

            InitRoute();

            // Saved objects are restored last, so their fit is checked against the ground and
            // every placement already written.
            yield return DeserializeMapObjects();
        }

        /// <summary>
        /// Picks "PlayerMale" or "PlayerFemale" from the "prefabs" bundle by the saved player's
        /// male flag and waits for the request. It keeps an instantiated copy rather than the
        /// asset, so CreateMapObject can move that copy and use it as the player's scene object.
        /// </summary>
        private IEnumerator LoadPlayerPrefab()
        {
            var req = AssetCache.LoadAssetAsync
                ("prefabs",
                 CommonObjects.saveManager.saveData.player.male ? "PlayerMale" : "PlayerFemale",
                 typeof(GameObject));
            yield return AssetCache.WaitRequest(req);

            playerPrefab = UnityEngine.Object.Instantiate(req.GetAsset<GameObject>());
        }

        /// <summary>
        /// Restores the current map's saved objects in two passes. Pass one instantiates each
        /// object at its saved cell and writes it into the grid if its box fits; otherwise the
        /// object goes into objList. Pass two relocates the queued objects only after every fitting
        /// one is in place, so relocation sees the final occupancy.
        /// </summary>
        private IEnumerator DeserializeMapObjects()
        {
            //セーブされていたオブジェクトを復元する
            var objs = CommonObjects.saveManager.saveData.GetMapObjects(CommonObjects.saveManager.saveData.mapID);
            for (int i = 0, last = objs.Count; i < last; i++)
            {
                var status = objs[i];
                // The saved state id selects the table row, and that row's resource names the
                // prefab to load.
                var mapObjectParam = CommonObjects.mapObjectTable[status.state.id];

                var req = AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
                // Each load is awaited before the next starts, so objects are restored one at a
                // time in list order.
                yield return AssetCache.WaitRequest(req);

                var newObj = InstantiateMapObject(status.state, status.pos, status.dir, req.GetAsset<GameObject>());
                // The forward box is used both for the fit test and for the placement, so the two
                // agree on which cells the object takes.
                var box = newObj.GetForwardBox();

                // CheckExist is true when every cell of the box can take the object, so the
                // negated test queues blocked objects instead of overlapping them.
                if (!CheckExist(newObj, newObj.pos, box))
                {
                    objList.Add(newObj);
                }
                else
                {
                    SetMapObjectToNode(newObj, newObj.pos, box);
                }
            }

            for (int i = 0, last = objList.Count; i < last; i++)
            {
                var newObj = objList[i];
                // set is false because queued objects were never written into mapNodes, so there
                // is nothing to remove. origin is false, so GetStandNodeRound skips the first
                // entry of the round positions and tries the rest.
                MoveRoundOrDestroy(newObj, newObj.dir, false, false);
            }

            // objList is shared, so it is emptied before other methods use it.
            objList.Clear();
        }

        /// <summary>
        /// Allocates the route window once. CreateMapRoute reuses the array and clears only the
        /// part it indexes.
        /// </summary>
        private void InitRoute()
        {
            route = new MapRoute(new MapPosition(routeRange, routeRange, routeRange));
            route.map.mapNodes = new MapNode[routeRange * routeRange * routeRange];
        }

        /// <summary>
        /// Applies the saved SE volume to the AudioSource of every object tagged "SE". The setting
        /// is divided by 100, so a stored 80 becomes a volume of 0.8.
        /// </summary>
        private void InitSoundVolume()
        {
            GameObject[] seObjects = GameObject.FindGameObjectsWithTag("SE");
            for (int z = 0, last = seObjects.Length; z < last; z++)
            {
                seObjects[z].GetComponent<AudioSource>().volume = CommonObjects.saveManager.commonData.settings.seVolume / 100f;
            }
        }

        /// <summary>
        /// Inside means each coordinate, after mapOffset is removed, lies in [0, size). With size
        /// (10,8,12) and no offset, (9,7,11) is inside, while (10,0,0) and (0,-1,0) are not.
        /// </summary>
        private bool CheckRange(MapPosition pos)
        {
            pos -= mapOffset;

            return pos.x >= 0 && pos.y >= 0 && pos.z >= 0 &&
                   pos.x < mapSize.x && pos.y < mapSize.y && pos.z < mapSize.z;
        }

        /// <summary>
        /// Converts a position to an array index without any bounds check, so callers must pass a
        /// position that CheckRange accepts; GetMapNodeRange is the checked form. With size
        /// (10,8,12) and no offset, (3,2,4) maps to 12 × 10 × 2 + 10 × 4 + 3 = 283.
        /// </summary>
        private MapNode GetMapNode(MapPosition pos)
        {
            pos -= mapOffset;

            return mapNodes[mapSize.z * mapSize.x * pos.y + mapSize.x * pos.z + pos.x];
        }

        /// <summary>
        /// Returns null both for an empty cell and for a position outside the grid, so callers
        /// cannot tell the two apart.
        /// </summary>
        public MapNode GetMapNodeRange(MapPosition pos)
        {
            return CheckRange(pos) ? GetMapNode(pos) : null;
        }

        /// <summary>
        /// Same unchecked index as GetMapNode. Passing null empties the cell.
        /// </summary>
        private void SetMapNode(MapPosition pos, MapNode node)
        {
            pos -= mapOffset;

            mapNodes[mapSize.z * mapSize.x * pos.y + mapSize.x * pos.z + pos.x] = node;
        }

        /// <summary>
        /// The Conditional attribute removes calls to this method unless UNITY_EDITOR is defined.
        /// It logs an error when a placed object is off the grid. x and z must be whole numbers and
        /// y a multiple of 0.5. Rotation is allowed only around y, in steps of 90 degrees. x and z
        /// scale must be 1 and y scale a multiple of 0.5.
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
                !Mathf.Approximately(angle.y % 90.0f, 0) ||
                !Mathf.Approximately(angle.z, 0) ||
                !Mathf.Approximately(scale.x, 1) ||
                !Mathf.Approximately(scale.y % 0.5f, 0) ||
                !Mathf.Approximately(scale.z, 1))
            {
                Debug.LogError("不正な配置:" + obj + pos + angle + scale);
            }
        }

        /// <summary>
        /// Sizes the grid from the Ground-tagged objects and then fills their cells. The first pass
        /// finds the highest and lowest coordinates, but only the highest sets the size. The array
        /// therefore runs from mapOffset to three cells past the highest ground on each axis. The
        /// second pass creates one Ground node per box collider.
        /// </summary>
        private void CreateGroundNodes()
        {
            // Each extreme starts at the opposite int limit, so the first ground object sets both.
            var max = new MapPosition(int.MinValue, int.MinValue, int.MinValue);
            var min = new MapPosition(int.MaxValue, int.MaxValue, int.MaxValue);

            var grounds = GameObject.FindGameObjectsWithTag("Ground");
            for (int i = 0, last = grounds.Length; i < last; i++)
            {
                var gameObject = grounds[i];
                var pos = new MapPosition(gameObject.transform.position);

                max.x = Mathf.Max(pos.x, max.x);
                max.y = Mathf.Max(pos.y, max.y);
                max.z = Mathf.Max(pos.z, max.z);

                min.x = Mathf.Min(pos.x, min.x);
                min.y = Mathf.Min(pos.y, min.y);
                min.z = Mathf.Min(pos.z, min.z);
            }

            // The minimum is used only for this check. It reports ground at or below coordinate 0
            // on any axis and does not stop the build.
            if (min.x < 1 || min.y < 1 || min.z < 1)
            // マップ編集で0に追加しない限り負値にならない！
            {
                Debug.LogError("Minus Ground:" + min);
            }

            // With the highest ground at x = 20, mapSize.x = 20 + 1 + 3 = 24, so cells 0 to 23
            // exist. The + 1 turns the highest index into a count, and the + 3 leaves spare cells
            // past it.
            mapSize.x = max.x + 1 + 3;
            mapSize.y = max.y + 1 + 3;
            mapSize.z = max.z + 1 + 3;

            mapNodes = new MapNode[mapSize.x * mapSize.y * mapSize.z];

            for (int i = 0, last = grounds.Length; i < last; i++)
            {
                CreateGroundNode(grounds[i]);
            }
        }

        /// <summary>
        /// Running total of box colliders that CreateGroundNode has turned into ground cells,
        /// summed over all ground objects.
        /// </summary>
        private int colliderNum;

        /// <summary>
        /// Each BoxCollider becomes one Ground node at the MapPosition built from its bounds
        /// centre, so an object with several colliders fills several cells. The write is unchecked,
        /// so collider centres must fall inside the grid that CreateGroundNodes sized.
        /// </summary>
        private void CreateGroundNode(GameObject obj)
        {
            CheckJustice(obj);

            var cols = obj.GetComponents<BoxCollider>();

            colliderNum += cols.Length;

            for (int i = 0, last = cols.Length; i < last; i++)
            {
                var pos = new MapPosition(cols[i].bounds.center);

                var newNode = GetMapNode(pos);
                // An overlap is only logged. The new Ground node below still replaces the earlier
                // one.
                if (newNode != null)
                {
                    Debug.LogError("Overlap Ground:" + obj.name + obj.transform.position 
                                                     + pos + cols[i].bounds.center);
                }

                newNode = new MapNode{
                    type = MapNode.Type.Ground,
                    pos = pos
                };

                SetMapNode(pos, newNode);
            }
        }

        /// <summary>
        /// Turns every MapObject-tagged scene object into a map object and the cells it occupies.
        /// The origin cell is created at the object's position with no parent. For any box type
        /// except SingleBox, every other cell of the forward box, from -Minus to Plus - 1 on each
        /// axis, is created with the origin node as its parent.
        /// </summary>
        private void CreateMapObjectNodes()
        {
            GameObject[] objs = GameObject.FindGameObjectsWithTag("MapObject");
            for (int i = 0, last = objs.Length; i < last; i++)
            {
                GameObject obj = objs[i];

                var info = obj.GetComponent<MapObjectInfo>();

                //Debug用のオブジェクトは消去
                if (info.state[MapObjectState.Flag.Debug])
                {
                    // Debug-flagged placements are removed before any node is made, so they never
                    // occupy cells.
                    UnityEngine.Object.Destroy(obj);
                    continue;
                }

                CheckJustice(obj);

                var pos = new MapPosition(obj.transform.position);

                info.state.step = CommonObjects.Step;

                var dir = MapDirection.GetDirByAngle(obj.transform.eulerAngles.y);

                // Must run before any node is made. It builds the box, and for the player it swaps
                // in the loaded model, so mapObj.gameObject rather than obj is the live scene
                // object from here on.
                var mapObj = CreateMapObject(info, pos, dir, obj);
                // The origin node has a null parent, which marks it as the root that the object's
                // other cells link to.
                var newNode = CreateNodeByMapObject(mapObj, info.type, pos, null);

                var box = mapObj.GetForwardBox();
                // A SingleBox occupies only the origin cell just created.
                if (box.type == MapNodeBox.Type.SingleBox)
                {
                    continue;
                }

                // Here SingleWidth and Other boxes both get the full three-axis loop, whereas
                // SetMapObjectToNode fills a SingleWidth box as a single column.
                for (int y = -box.MinusY; y < box.PlusY; y++)
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            // Skips offset (0,0,0), the origin already created. The single &
                            // evaluates both operands but gives the same result as &&.
                            if (x == 0 && y == 0 & z == 0)
                                continue;

                            var node = CreateNodeByMapObject(mapObj, info.type, pos.GetMovedPos(x, y, z), newNode);
                            // A null result comes only from CheckRange failing. Overlaps are
                            // logged inside CreateNodeByMapObject, which returns the existing node
                            // instead.
                            if (node == null)
                            {
                                Debug.LogError(mapObj.gameObject.name + pos.GetMovedPos(x, y, z));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs Init and then StatusAjustment on the player first, then on each character and each
        /// item in list order.
        /// </summary>
        private void InitMapObjects()
        {
            player.Init();
            player.StatusAjustment();

            for (int i = 0, last = characters.Count; i < last; i++)
            {
                var character = characters[i];
                character.Init();
                character.StatusAjustment();
            }

            for (int i = 0, last = items.Count; i < last; i++)
            {
                var item = items[i];
                item.Init();
                item.StatusAjustment();
            }
        }

        [Conditional("UNITY_EDITOR")]
        private void CheckMapObjects()
        {
            for (int i = 0, last = characters.Count; i < last; i++)
            {
                var character = characters[i];
            }

            for (int i = 0, last = items.Count; i < last; i++)
            {
                var item = items[i];
            }
        }

        //nodeがJust位置にない場合は無効
        private MapNode CreateNodeByMapObject(MapObject obj, MapNode.Type type, MapPosition mapPos, MapNode parent)
        {
            // Writes one cell for obj and returns its node, or returns null when mapPos is outside
            // the grid. A free cell gets a new node, with a PassItem stored in passItem and any
            // other type in obj. An occupied cell can be shared only by one character and one
            // pass-item: a character entering a PassItem cell takes over its node, and a pass-item
            // entering a character cell that has no pass-item attaches to it. Any other overlap is
            // logged, and the existing node is returned unchanged.
            if (!CheckRange(mapPos))
            {
                return null;
            }

            var oldNode = GetMapNode(mapPos);
            if (oldNode != null)
            {
                // The takeover changes the type to Character but leaves passItem holding the item.
                // That is what lets RemoveMapObjectFromNode hand the cell back to the item when
                // the character leaves.
                if (oldNode.type == MapNode.Type.PassItem && type == MapNode.Type.Character)
                {
                    oldNode.type = type;
                    oldNode.obj = obj;
                    oldNode.parentNode = parent;
                }
                //キャラクターと接触可能アイテムの組み合わせは特別扱い
                else if (oldNode.type == MapNode.Type.Character && type == MapNode.Type.PassItem &&
                         oldNode.passItem == null)
                {
                    oldNode.passItem = obj as PassItemObject;
                    // parentNode is overwritten with the newcomer's parent, so a shared cell's
                    // parent link follows whichever object was written last.
                    oldNode.parentNode = parent;
                }
                else
                {
                    Debug.LogError("Overlap Object:" + obj);
                }
            }
            else
            {
                oldNode = new MapNode {
                    type = type,
                    pos = mapPos,
                    parentNode = parent
                };

                if (type == MapNode.Type.PassItem)
                {
                    oldNode.passItem = obj as PassItemObject;
                }
                else
                {
                    oldNode.obj = obj;
                }

                SetMapNode(mapPos, oldNode);
            }

            return oldNode;
        }

        /// <summary>
        /// Creates the MapObject subclass that matches the placement's node type and registers it
        /// in player, characters or items. A Character row is checked for the Player, Fellow, NPC
        /// and Enemy flags in that order. An unhandled node type returns null before anything else
        /// is set. The shared tail copies info, pos, dir and the GameObject into the new object,
        /// sets Angle from dir and builds its box with InitBox.
        /// </summary>
        private MapObject CreateMapObject(MapObjectInfo info, MapPosition pos, MapDirection.Type dir, GameObject gameObject)
        {
            MapObject mapObj = null;

            switch (info.type)
            {
                case MapNode.Type.Character:
                {
                    var param = CommonObjects.mapObjectTable[info.state.id];
                    if (param[MapObjectTable.Flag.Player])
                    {
                        // The placed scene object is destroyed and replaced by the preloaded
                        // player instance, which is moved to the cell's world position.
                        mapObj = player = new PlayerObject();

                        UnityEngine.Object.Destroy(gameObject);
                        gameObject = playerPrefab;
                        // Cleared so the instance is handed out only once.
                        playerPrefab = null;

                        gameObject.transform.position = pos.ToWorldPosition();

                        var tmpState = info.state;
                        // info now refers to the player instance's MapObjectInfo, which receives
                        // the placement's state. mapObj.info is set from it below, so the player
                        // keeps the state that was set on the placement.
                        info = gameObject.GetComponent<MapObjectInfo>();
                        info.state = tmpState;
                    }
                    else if (param[MapObjectTable.Flag.Fellow])
                    {
                        var fellow = new FellowObject();

                        characters.Add(fellow);
                        mapObj = fellow;
                    }
                    else if (param[MapObjectTable.Flag.NPC])
                    {
                        var npc = new NPCObject();

                        characters.Add(npc);
                        mapObj = npc;
                    }
                    else if (param[MapObjectTable.Flag.Enemy])
                    {
                        var enemy = new EnemyObject();

                        characters.Add(enemy);
                        mapObj = enemy;
                    }

                    break;
                }
                case MapNode.Type.NotPassItem:
                {
                    var item = new NotPassItemObject();

                    items.Add(item);
                    mapObj = item;
                    break;
                }
                case MapNode.Type.PassItem:
                {
                    var item = new PassItemObject();

                    items.Add(item);
                    mapObj = item;
                    break;
                }
                default:
                    return null;
            }

            // The facing is held in dir and Angle, so the transform's own rotation is reset to
            // zero.
            gameObject.transform.eulerAngles = Vector3.zero;

            mapObj.info = info;
            mapObj.pos = pos;
            mapObj.dir = dir;
            mapObj.gameObject = gameObject;
            mapObj.Angle = MapDirection.GetAngle(dir);

            mapObj.InitBox();

            return mapObj;
        }

        private RaycastHit[] hits;

        /// <summary>
        /// Instantiates asset, copies state into the instance's MapObjectInfo, builds the MapObject
        /// through CreateMapObject, runs Init and moves the GameObject to pos. It does not write
        /// mapNodes. The caller places the object with SetMapObjectToNode, as DeserializeMapObjects
        /// does after CheckExist.
        /// </summary>
        public MapObject InstantiateMapObject(MapObjectState state, MapPosition pos, MapDirection.Type dir, GameObject asset)
        {
            var gameObject = UnityEngine.Object.Instantiate(asset);

            var info = gameObject.GetComponent<MapObjectInfo>();
            info.state.Copy(state);

            var mapObj = CreateMapObject(info, pos, dir, gameObject);
            // Init runs here because objects created this way, such as restored saves, miss the
            // InitMapObjects pass.
            mapObj.Init();

            mapObj.gameObject.transform.position = pos.ToWorldPosition();

            return mapObj;
        }

        /// <summary>
        /// Writes obj into the cells of box around mapPos and updates obj.pos. The origin cell is
        /// created without a parent, and the other cells link to it. SingleBox and other unlisted
        /// box types write only the origin. It does not check for room: call CheckExist first,
        /// otherwise overlaps are only logged.
        /// </summary>
        public void SetMapObjectToNode(MapObject obj, MapPosition mapPos, MapNodeBox box)
        {
            obj.pos = mapPos;

            var parentNode = CreateNodeByMapObject(obj, obj.info.type, mapPos, null);

            switch (box.type)
            {
                case MapNodeBox.Type.SingleWidth:
                {
                    // The column runs from -MinusY + 1 to PlusY - 1 at x = z = 0. With MinusY 0
                    // and PlusY 3, this writes y = 1 and 2 above the origin.
                    for (int y = -box.MinusY + 1; y < box.PlusY; y++)
                    {
                        CreateNodeByMapObject(obj, obj.info.type, mapPos.GetMovedPos(0, y, 0), parentNode);
                    }
                    break;
                }
                case MapNodeBox.Type.Other:
                {
                    for (int y = -box.MinusY; y < box.PlusY; y++)
                    {
                        for (int z = -box.MinusZ; z < box.PlusZ; z++)
                        {
                            for (int x = -box.MinusX; x < box.PlusX; x++)
                            {
                                // Offset (0,0,0) is the origin already written above.
                                if (x == 0 && y == 0 & z == 0)
                                    continue;

                                CreateNodeByMapObject(obj, obj.info.type, mapPos.GetMovedPos(x, y, z), parentNode);
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Clears obj's share of one cell. A character leaving a cell that also holds a pass-item
        /// turns the node back into a parentless PassItem node. A pass-item leaving a character's
        /// cell detaches only itself. In every other case the cell is emptied. The node is read
        /// without a null check, so the cell must be occupied.
        /// </summary>
        private void RemoveMapObjectFromNode(MapPosition mapPos, MapNode.Type type)
        {
            var node = GetMapNode(mapPos);

            //キャラクターの場合
            if (type == MapNode.Type.Character && node.passItem != null)
            {
                node.obj = null;
                node.type = MapNode.Type.PassItem;
                node.parentNode = null;
            }
            //接近可能アイテムの場合
            else if (type == MapNode.Type.PassItem && node.type == MapNode.Type.Character)
            {
                node.passItem = null;
            }
            else
            {
                SetMapNode(mapPos, null);
            }
        }

        /// <summary>
        /// Removes an object's cells for box around mapPos. SingleBox removes only the origin,
        /// SingleWidth the column from -MinusY to PlusY - 1, and any other type the whole box. type
        /// must be the type the object was written with, so that a shared character/pass-item cell
        /// is split correctly.
        /// </summary>
        public void RemoveMapObjectFromNode(MapPosition mapPos, MapNode.Type type, MapNodeBox box)
        {
            var node = GetMapNode(mapPos);
            // An empty origin cell is reported with its position and type before the removal loop
            // runs.
            if (node == null)
            {
                Debug.LogError(mapPos + " " + type);
            }

            switch (box.type)
            {
                case MapNodeBox.Type.SingleBox:
                {
                    RemoveMapObjectFromNode(mapPos, type);
                    break;
                }
                case MapNodeBox.Type.SingleWidth:
                {
                    for (int y = -box.MinusY; y < box.PlusY; y++)
                    {
                        RemoveMapObjectFromNode(mapPos.GetMovedPos(0, y, 0), type);
                    }

                    break;
                }
                default:
                {
                    for (int y = -box.MinusY; y < box.PlusY; y++)
                    {
                        for (int z = -box.MinusZ; z < box.PlusZ; z++)
                        {
                            for (int x = -box.MinusX; x < box.PlusX; x++)
                            {
                                RemoveMapObjectFromNode(mapPos.GetMovedPos(x, y, z), type);
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Removal comes first. If the new cells were written first, cells shared by the old and
        /// new footprints would be logged as overlaps, and the removal would then empty cells the
        /// new placement had just written.
        /// </summary>
        public void MoveMapObject(MapObject obj, MapPosition startPos, MapPosition endPos, MapNodeBox startBox, MapNodeBox endBox)
        {
            RemoveMapObjectFromNode(startPos, obj.info.type, startBox);
            SetMapObjectToNode(obj, endPos, endBox);
        }

        /// <summary>
        /// Compiled in only when RLDEBUG is defined. Logs one block per y layer, with rows from the
        /// highest z down to 0 and two characters per cell: " ." empty, " G" ground, C character, W
        /// wall, P pass-item, N not-pass-item. A character that shares its cell with a pass-item is
        /// printed with a leading P. Lowercase marks a cell whose parentNode is set, i.e. a
        /// non-origin cell of a larger object. It reads raw array positions, so mapOffset is not
        /// applied.
        /// </summary>
        [Conditional("RLDEBUG")]
        public void PrintMapNodes()
        {
            for (int y = 0, hieghtMax = mapSize.y; y < hieghtMax; y++)
            {
                string buf = string.Empty;
                for (int z = mapSize.z - 1; z >= 0; z--)
                {
                    for (int x = 0, widthMax = mapSize.x; x < widthMax; x++)
                    {
                        var node = mapNodes[mapSize.z * mapSize.x * y + mapSize.x * z + x];

                        if (node == null)
                        {
                            buf += " .";
                        }
                        else if (node.type == MapNode.Type.Ground)
                        {
                            buf += " G";
                        }
                        else if (node.type == MapNode.Type.Character)
                        {
                            if (node.passItem != null)
                            {
                                if (node.parentNode != null)
                                {
                                    buf += "Pc";
                                }
                                else
                                {
                                    buf += "PC";
                                }
                            }
                            else
                            {
                                if (node.parentNode != null)
                                {
                                    buf += " c";
                                }
                                else
                                {
                                    buf += " C";
                                }
                            }
                        }
                        else if (node.type == MapNode.Type.Wall)
                        {
                            if (node.parentNode != null)
                            {
                                buf += " w";
                            }
                            else
                            {
                                buf += " W";
                            }
                        }
                        else if (node.type == MapNode.Type.PassItem)
                        {
                            if (node.parentNode != null)
                            {
                                buf += " p";
                            }
                            else
                            {
                                buf += " P";
                            }
                        }
                        else if (node.type == MapNode.Type.NotPassItem)
                        {
                            if (node.parentNode != null)
                            {
                                buf += " n";
                            }
                            else
                            {
                                buf += " N";
                            }
                        }
                    }

                    buf += "\n";
                }

                Debug.Log(buf);
            }
        }

        /// <summary>
        /// Picks a cell under a screen point. It casts a ray from the main camera out to its far
        /// clip plane against layerMask and sorts the hits. It returns null when the first sorted
        /// hit is on layer 13. Otherwise it returns the node of the first sorted hit whose collider
        /// centre maps to a cell matching types. Hits on empty or out-of-range cells are passed
        /// over.
        /// </summary>
        public MapNode GetMapNodeByScreen(Vector3 screenPos, MapNode.Type[] types)
        {
            var ray = CommonObjects.cameraController.mainCamera.ScreenPointToRay(screenPos);

            var num = Physics.RaycastNonAlloc(ray, hits, CommonObjects.cameraController.mainCamera.farClipPlane, layerMask);
            // A ray that hits nothing returns null here.
            if (num <= 0)
            {
                return null;
            }

            // RaycastNonAlloc does not order its results, so only the first num entries are sorted
            // with RayDistanceComparer. The rest of the buffer holds hits from earlier casts and
            // is left out.
            Array.Sort(hits, 0, num, Carving.Utility.RayDistanceComparer);
            if (hits[0].transform.gameObject.layer == 13)
            {
                return null;
            }

            for (int i = 0; i < num; i++)
            {
                // The collider's bounds centre, not the hit point, selects the cell, so any face
                // of the same collider yields the same cell.
                MapNode node = GetMapNodeRange(new MapPosition(hits[i].collider.bounds.center));
                if (node == null)
                    continue;

                if (MatchTypeByMapNode(node, types))
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Same pick as the other overload, and it also returns the EventInfo found on the first
        /// sorted hit's transform. eventInfo is set even when no node matches types. It is null
        /// when nothing is hit or when that hit is on layer 13.
        /// </summary>
        public MapNode GetMapNodeByScreen(Vector3 screenPos, MapNode.Type[] types, out EventInfo eventInfo)
        {
            var ray = CommonObjects.cameraController.mainCamera.ScreenPointToRay(screenPos);

            var num = Physics.RaycastNonAlloc(ray, hits, CommonObjects.cameraController.mainCamera.farClipPlane, layerMask);
            if (num <= 0)
            {
                eventInfo = null;
                return null;
            }

            Array.Sort(hits, 0, num, Carving.Utility.RayDistanceComparer);
            if (hits[0].transform.gameObject.layer == 13)
            {
                eventInfo = null;
                return null;
            }

            // GetComponent returns null when the transform has no EventInfo.
            eventInfo = hits[0].transform.GetComponent<EventInfo>();

            for (int i = 0; i < num; i++)
            {
                MapNode node = GetMapNodeRange(new MapPosition(hits[i].collider.bounds.center));
                if (node == null)
                    continue;

                if (MatchTypeByMapNode(node, types))
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Tells whether obj may occupy the cell at pos, ignoring support from below. The checks
        /// run in order: out of range fails and an empty cell passes. A Filter pass-item refuses
        /// objects whose state has the Enemy flag. A character may join a PassItem cell, and a
        /// pass-item may join a character cell that has none yet. A cell already holding obj itself
        /// passes, so an object's current cells do not block its own move. Anything else fails.
        /// </summary>
        private bool CheckExistMono(MapObject obj, MapPosition pos)
        {
            if (!CheckRange(pos))
            {
                return false;
            }

            MapNode node = GetMapNode(pos);
            if (node == null)
            {
                return true;
            }

            // This test comes before the sharing rules. An Enemy-flagged character therefore
            // cannot enter a Filter item's cell, even though characters may otherwise join
            // PassItem cells.
            if (node.passItem != null && node.passItem.param[MapObjectTable.Flag.Filter] &&
                obj.info.state[MapObjectState.Flag.Enemy])
            {
                return false;
            }

            //キャラクターが衝突できるアイテムがある場合は置ける
            if (obj.IsCharacter && node.type == MapNode.Type.PassItem)
            {
                return true;
            }

            //アイテムが衝突できるキャラクターがいる場合は置ける
            if (obj.IsPassItem && node.type == MapNode.Type.Character && node.passItem == null)
            {
                return true;
            }



            if (obj == node.obj || obj == node.passItem)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when every cell of the footprint passes CheckExistMono. The footprint is the origin
        /// for SingleBox, the column at x = z = 0 from -MinusY to PlusY - 1 for SingleWidth, and
        /// the whole box otherwise. It returns false at the first failing cell.
        /// </summary>
        public bool CheckExist(MapObject obj, MapPosition pos, MapNodeBox box)
        {
            switch (box.type)
            {
                case MapNodeBox.Type.SingleBox:
                {
                    if (!CheckExistMono(obj, pos))
                    {
                        return false;
                    }
                    break;
                }
                case MapNodeBox.Type.SingleWidth:
                {
                    for (int y = -box.MinusY; y < box.PlusY; y++)
                    {
                        if (!CheckExistMono(obj, pos.GetMovedPos(0, y, 0)))
                        {
                            return false;
                        }
                    }

                    break;
                }
                default:
                {
                    for (int y = -box.MinusY; y < box.PlusY; y++)
                    {
                        for (int z = -box.MinusZ; z < box.PlusZ; z++)
                        {
                            for (int x = -box.MinusX; x < box.PlusX; x++)
                            {
                                if (!CheckExistMono(obj, pos.GetMovedPos(x, y, z)))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Tells whether obj can stand at pos. The cell itself must pass CheckExistMono, and the
        /// cell directly below must support it. Ground always supports. With fall set, any node
        /// with an obj supports; otherwise only a Stand-flagged object other than obj does. Empty
        /// cells, out-of-range cells and PassItem-only nodes, whose obj is null, give no support.
        /// </summary>
        private bool CheckStandMono(MapObject obj, MapPosition pos, bool fall)
        {
            if (!CheckExistMono(obj, pos))
            {
                return false;
            }

            pos.y--;

            if (!CheckRange(pos))
            {
                return false;
            }

            var node = GetMapNode(pos);
            if (node == null)
            {
                return false;
            }

            if (node.type == MapNode.Type.Ground)
            {
                return true;
            }

            if (fall && node.obj != null) // 落下時の処理だからGroundがObjectより優先度高い
            {
                return true;
            }

            if (node.obj != null && node.obj.param[MapObjectTable.Flag.Stand] && node.obj != obj) //自オブジェクト以外で立つことができるオブジェクトがある時
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the object's full height. Cells pos.y + 1 up to pos.y + YLength - 1 must pass
        /// CheckExistMono before CheckStandMono tests pos and its support. With YLength 3 at y = 4,
        /// it checks y = 5 and 6, then y = 4 with y = 3 as the floor. With YLength 1 the loop is
        /// skipped.
        /// </summary>
        private bool CheckStandMonoHeight(MapObject obj, MapPosition pos, bool fall)
        {
            var pos2 = pos;
            pos2.y++;

            for (int i = 1, last = obj.Box.YLength; i < last; i++) //キャラクターの身長分だけ
            {
                if (!CheckExistMono(obj, pos2))
                {
                    return false;
                }

                pos2.y++;
            }

            return CheckStandMono(obj, pos, fall);
        }

        /// <summary>
        /// For non-Other boxes, the single column at pos must be standable. For Other boxes, one
        /// standable column anywhere in the footprint's x/z area at pos.y is enough, so a wide
        /// object can overhang. In both cases the whole box must then pass CheckExist. The height
        /// check uses obj.Box, not the box argument.
        /// </summary>
        public bool CheckStand(MapObject obj, MapPosition pos, MapNodeBox box, bool fall)
        {
            switch (box.type)
            {
                default:
                {
                    if (CheckStandMonoHeight(obj, pos, fall))
                    {
                        return CheckExist(obj, pos, box);
                    }
                    break;
                }
                case MapNodeBox.Type.Other:
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            if (CheckStandMonoHeight(obj, pos.GetMovedPos(x, 0, z), fall))
                            {
                                return CheckExist(obj, pos, box);
                            }
                        }
                    }
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches one column for a height where obj can stand. It goes upward first, from pos.y
        /// through pos.y + up, then downward from pos.y - 1 through pos.y - down, and the first hit
        /// wins, so climbing is preferred over dropping. With up 4 and down 4 from y = 5, it tries
        /// 5, 6, 7, 8, 9, then 4, 3, 2, 1.
        /// </summary>
        private MapPosition GetStandPositionMono(MapObject obj, MapPosition pos, int up, int down)
        {
            var pos2 = pos;
            for (int i = 0; i <= up; i++)
            {
                if (CheckStandMonoHeight(obj, pos2, false))
                {
                    return pos2;
                }

                pos2.y++;
            }

            pos.y--;
            for (int i = 0; i < down; i++)
            {
                if (CheckStandMonoHeight(obj, pos, false))
                {
                    return pos;
                }

                pos.y--;
            }

            return MapPosition.InvalidPos;
        }

        /// <summary>
        /// Same search order as GetStandPositionMono, but the cell only has to pass CheckExistMono,
        /// with no support below and no height check.
        /// </summary>
        private MapPosition GetExistPositionMono(MapObject obj, MapPosition pos, int up, int down)
        {
            var pos2 = pos;
            for (int i = 0; i <= up; i++)
            {
                if (CheckExistMono(obj, pos2))
                {
                    return pos2;
                }

                pos2.y++;
            }

            pos.y--;
            for (int i = 0; i < down; i++)
            {
                if (CheckExistMono(obj, pos))
                {
                    return pos;
                }

                pos.y--;
            }

            return MapPosition.InvalidPos;
        }

        /// <summary>
        /// Finds a height at pos where the whole box fits and stands. Each footprint column is
        /// searched with GetStandPositionMono. Only the highest and lowest heights found are then
        /// tried with CheckExist, highest first; heights in between are never tried. If columns
        /// find 5 and 3, y = 5 is tried and then y = 3.
        /// </summary>
        private MapPosition GetStandPosition(MapObject obj, MapPosition pos, int up, int down, MapNodeBox box)
        {
            // 地面上に立てないオブジェクトなら、移動可能な地面上上かどうかを最初にチェック
            if (!obj.IsCharacter && !OverGround(obj, pos, box))
            {
                // Non-characters need Ground somewhere below in their columns, so positions with
                // no ground beneath are rejected before any height search.
                return MapPosition.InvalidPos;
            }

            int max = int.MinValue;
            int min = int.MaxValue;
            switch (box.type)
            {
                default:
                {
                    var p = GetStandPositionMono(obj, pos, up, down);
                    if (!p.InValid())
                    {
                        max = Mathf.Max(max, p.y);
                        min = Mathf.Min(min, p.y);
                    }
                    break;
                }
                case MapNodeBox.Type.Other:
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            var p = GetStandPositionMono(obj, pos.GetMovedPos(x, 0, z), up, down);
                            if (!p.InValid())
                            {
                                max = Mathf.Max(max, p.y);
                                min = Mathf.Min(min, p.y);
                            }
                        }
                    }
                    break;
                }
            }

            // Both sentinels unchanged means no column found a height.
            if (max == int.MinValue && min == int.MaxValue)
            {
                return MapPosition.InvalidPos;
            }

            var resMax = pos;
            resMax.y = max;
            if (CheckExist(obj, resMax, box))
            {
                return resMax;
            }

            var resMin = pos;
            resMin.y = min;
            if (CheckExist(obj, resMin, box))
            {
                return resMin;
            }

            return MapPosition.InvalidPos;
        }

        /// <summary>
        /// Runs the stand search for one step from pos in dir. A straight move searches the target
        /// column directly. A diagonal move also requires at least one of its two side neighbours
        /// to have a stand height, so the step cannot pass between two blocked sides; the final
        /// search still happens at the diagonal target. Direction values without a case return
        /// InvalidPos.
        /// </summary>
        private MapPosition GetMovePositionMono(MapObject obj, MapDirection.Type dir, MapPosition pos, int up, int down)
        {
            var res = MapDirection.GetMovePosition(pos, dir);

            switch (dir)
            {
                case MapDirection.Type.North:
                case MapDirection.Type.East:
                case MapDirection.Type.South:
                case MapDirection.Type.West:
                {
                    return GetStandPositionMono(obj, res, up, down);
                }
                case MapDirection.Type.Northeast:
                case MapDirection.Type.Northwest:
                case MapDirection.Type.Southeast:
                case MapDirection.Type.Southwest:
                case MapDirection.Type.None:
                {
                    switch (dir)
                    {
                        case MapDirection.Type.Northeast:
                        {
                            var p0 = GetStandPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.East), up, down);
                            var p1 = GetStandPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.North), up, down);
                            // The diagonal is refused only when neither the East nor the North
                            // column has a stand height; one open side is enough.
                            if(p0.InValid() && p1.InValid()) return MapPosition.InvalidPos;
                            break;
                        }
                        case MapDirection.Type.Northwest:
                        {
                            var p0 = GetStandPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.West), up, down);
                            var p1 = GetStandPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.North), up, down);
                            if(p0.InValid() && p1.InValid()) return MapPosition.InvalidPos;
                            break;
                        }
                        case MapDirection.Type.Southeast:
                        {
                            var p0 = GetStandPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.East), up, down);
                            var p1 = GetStandPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.South), up, down);
                            if(p0.InValid() && p1.InValid()) return MapPosition.InvalidPos;
                            break;
                        }
                        case MapDirection.Type.Southwest:
                        {
                            var p0 = GetStandPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.West), up, down);
                            var p1 = GetStandPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.South), up, down);
                            if(p0.InValid() && p1.InValid()) return MapPosition.InvalidPos;
                            break;
                        }
                        case MapDirection.Type.None:
                        {
                            // For None, the only extra test is that pos itself is valid.
                            if (pos.InValid()) return MapPosition.InvalidPos;
                        }
                        break;

                    }

                    //失敗した場合も上下の座標を返す
                    return GetStandPositionMono(obj, res, up, down);
                }
                default:
                {
                    return MapPosition.InvalidPos;
                }
            }
        }

        /// <summary>
        /// Footprint version of GetMovePositionMono. Every column of an Other box is stepped and
        /// searched, and the highest and lowest heights found are kept. The stepped position is
        /// then checked with CheckExist at the highest height, then at the lowest. Unlike
        /// GetStandPosition, there is no OverGround test.
        /// </summary>
        public MapPosition GetMovePosition(MapObject obj, MapDirection.Type dir, MapPosition pos, int up, int down, MapNodeBox box)
        {
            int max = int.MinValue;
            int min = int.MaxValue;
            switch (box.type)
            {
                default:
                {
                    var p = GetMovePositionMono(obj, dir, pos, up, down);
                    if (!p.InValid())
                    {
                        max = Mathf.Max(max, p.y);
                        min = Mathf.Min(min, p.y);
                    }
                    break;
                }
                case MapNodeBox.Type.Other:
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            var p = GetMovePositionMono(obj, dir, pos.GetMovedPos(x, 0, z), up, down);
                            if (!p.InValid())
                            {
                                max = Mathf.Max(max, p.y);
                                min = Mathf.Min(min, p.y);
                            }
                        }
                    }
                    break;
                }
            }

            if (max == int.MinValue && min == int.MaxValue)
            {
                return MapPosition.InvalidPos;
            }

            // x and z come from stepping pos itself; the per-column results only supply y.
            var resMax = MapDirection.GetMovePosition(pos, dir);
            resMax.y = max;
            // CheckExist on the whole box decides between the two extremes, so a height reached by
            // only some columns can still be rejected here.
            if (CheckExist(obj, resMax, box))
            {
                return resMax;
            }

            var resMin = MapDirection.GetMovePosition(pos, dir);
            resMin.y = min;
            if (CheckExist(obj, resMin, box))
            {
                return resMin;
            }

            return MapPosition.InvalidPos;
        }

        /// <summary>
        /// Same as GetMovePositionMono, including the diagonal side check, but built on
        /// GetExistPositionMono. The target only needs free cells, with no support beneath.
        /// </summary>
        private MapPosition GetMoveExistPositionMono(MapObject obj, MapDirection.Type dir, MapPosition pos, int up, int down)
        {
            var res = MapDirection.GetMovePosition(pos, dir);

            switch (dir)
            {
                case MapDirection.Type.North:
                case MapDirection.Type.East:
                case MapDirection.Type.South:
                case MapDirection.Type.West:
                {
                    return GetExistPositionMono(obj, res, up, down);
                }
                case MapDirection.Type.Northeast:
                case MapDirection.Type.Northwest:
                case MapDirection.Type.Southeast:
                case MapDirection.Type.Southwest:
                case MapDirection.Type.None:
                {
                    switch (dir)
                    {
                        case MapDirection.Type.Northeast:
                        {
                            var p0 = GetExistPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.East), up, down);
                            var p1 = GetExistPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.North), up, down);
                            if(p0.InValid() && p1.InValid()) return MapPosition.InvalidPos;
                            break;
                        }
                        case MapDirection.Type.Northwest:
                        {
                            var p0 = GetExistPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.West), up, down);
                            var p1 = GetExistPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.North), up, down);
                            if(p0.InValid() && p1.InValid()) return MapPosition.InvalidPos;
                            break;
                        }
                        case MapDirection.Type.Southeast:
                        {
                            var p0 = GetExistPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.East), up, down);
                            var p1 = GetExistPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.South), up, down);
                            if(p0.InValid() && p1.InValid()) return MapPosition.InvalidPos;
                            break;
                        }
                        case MapDirection.Type.Southwest:
                        {
                            var p0 = GetExistPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.West), up, down);
                            var p1 = GetExistPositionMono(obj, MapDirection.GetMovePosition(pos, MapDirection.Type.South), up, down);
                            if(p0.InValid() && p1.InValid()) return MapPosition.InvalidPos;
                            break;
                        }
                        case MapDirection.Type.None:
                        {
                            // For None, the only extra test is that pos itself is valid.
                            if (pos.InValid()) return MapPosition.InvalidPos;
                        }
                        break;

                    }

                    return GetExistPositionMono(obj, res, up, down);
                }
                default:
                {
                    return MapPosition.InvalidPos;
                }
            }
        }

        /// <summary>
        /// Footprint version of GetMoveExistPositionMono, combined as in GetMovePosition: the
        /// highest height found is tried first, then the lowest, each checked against the whole
        /// box.
        /// </summary>
        public MapPosition GetMoveExistPosition(MapObject obj, MapDirection.Type dir, MapPosition pos, int up, int down, MapNodeBox box)
        {
            int max = int.MinValue;
            int min = int.MaxValue;
            switch (box.type)
            {
                default:
                {
                    var p = GetMoveExistPositionMono(obj, dir, pos, up, down);
                    if (!p.InValid())
                    {
                        max = Mathf.Max(max, p.y);
                        min = Mathf.Min(min, p.y);
                    }
                    break;
                }
                case MapNodeBox.Type.Other:
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            var p = GetMoveExistPositionMono(obj, dir, pos.GetMovedPos(x, 0, z), up, down);
                            if (!p.InValid())
                            {
                                max = Mathf.Max(max, p.y);
                                min = Mathf.Min(min, p.y);
                            }
                        }
                    }
                    break;
                }
            }

            if (max == int.MinValue && min == int.MaxValue)
            {
                return MapPosition.InvalidPos;
            }

            var resMax = MapDirection.GetMovePosition(pos, dir);
            resMax.y = max;
            if (CheckExist(obj, resMax, box))
            {
                return resMax;
            }

            var resMin = MapDirection.GetMovePosition(pos, dir);
            resMin.y = min;
            if (CheckExist(obj, resMin, box))
            {
                return resMin;
            }

            return MapPosition.InvalidPos;
        }

        /// <summary>
        /// Drops straight down from pos and returns the first height where CheckStand passes with
        /// fall set, so any object below counts as a floor. pos itself is tried first, so an object
        /// that already stands stays where it is. The search goes down to y = 0 inclusive and
        /// returns InvalidPos if no height qualifies.
        /// </summary>
        public MapPosition GetLandingPosition(MapObject obj, MapPosition pos, MapNodeBox box)
        {
            while (pos.y >= 0)
            {
                if (CheckStand(obj, pos, box, true))
                {
                    return pos;
                }

                pos.y--;
            }

            return MapPosition.InvalidPos;
        }

        /// <summary>
        /// Tells whether a Ground node lies at or below pos in the footprint's columns, scanning
        /// down to y = 0; out-of-range cells read as empty. Non-Other boxes check only the column
        /// at pos. For Other boxes every column must find Ground, and pos.y is not reset between
        /// columns, so each scan starts at the height where the previous one stopped.
        /// </summary>
        public bool OverGround(MapObject obj, MapPosition pos, MapNodeBox box)
        {
            switch (box.type)
            {
                default:
                {
                    while (pos.y >= 0)
                    {
                        var node = GetMapNodeRange(pos);
                        if (node != null && node.type == MapNode.Type.Ground)
                        {
                            return true;
                        }

                        pos.y--;
                    }
                    break;
                }
                case MapNodeBox.Type.Other:
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            // found is reset for each column, so one column without ground makes
                            // the whole test fail.
                            bool found = false;
                            while (pos.y >= 0)
                            {
                                var node = GetMapNodeRange(pos.GetMovedPos(x, 0, z));
                                if (node != null && node.type == MapNode.Type.Ground)
                                {
                                    found = true;
                                    break;
                                }

                                pos.y--;
                            }

                            if (!found)
                            {
                                return false;
                            }
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the object that liftObj can pick up at pos, or null. A pass-item without NoLift
        /// is preferred; otherwise the cell's obj is chosen, and the choice itself must lack
        /// NoLift. The player may lift any such object, while other lifters only get objects whose
        /// table row has EnemyLift.
        /// </summary>
        public MapObject GetCanLiftMapObject(MapPosition pos, MapObject liftObj)
        {
            var node = GetMapNodeRange(pos);
            if (node == null)
            {
                return null;
            }

            if (node.type == MapNode.Type.Ground)
            {
                // Ground nodes made by CreateGroundNode hold no object, so whatever rests on the
                // ground is looked up in the cell above.
                node = GetMapNodeRange(pos.GetUp());
                if (node == null)
                {
                    return null;
                }
            }

            // With a NoLift pass-item and a liftable obj in the same cell, obj is chosen.
            var liftUp = node.passItem != null && !node.passItem.info.state[MapObjectState.Flag.NoLift] ? node.passItem : node.obj;

            if (liftUp != null && !liftUp.info.state[MapObjectState.Flag.NoLift])
            {
                if (liftObj.IsPlayer)
                {
                    return liftUp;
                }

                if (liftUp.param[MapObjectTable.Flag.EnemyLift])
                {
                    return liftUp;
                }
            }

            return null;
        }

        /// <summary>
        /// Line-of-sight test between two cells. The step count is the largest axis distance, and
        /// each axis advances by its share per step, rounded with Mathf.RoundToInt, which sends .5
        /// to the even integer. Only the cells strictly between start and goal are tested. Empty or
        /// out-of-range cells never block. From (0,0,0) to (4,0,2), max is 4 and dz is 0.5, and the
        /// cells tested are (1,0,0), (2,0,1) and (3,0,2).
        /// </summary>
        public bool PassRoute(MapPosition start, MapPosition goal, MapNode.Type[] types)
        {
            // When start equals goal, max is 0 and the float divisions give NaN rather than
            // throwing. The loop then does not run, so the result is true.
            int max = Mathf.Max(Mathf.Abs(start.x - goal.x), Mathf.Abs(start.y - goal.y), Mathf.Abs(start.z - goal.z));

            float dx = (goal.x - start.x) / (float) max;
            float dy = (goal.y - start.y) / (float) max;
            float dz = (goal.z - start.z) / (float) max;

            for (int i = 1; i < max; i++)
            {
                var _pos = start.GetMovedPos(Mathf.RoundToInt(i * dx), Mathf.RoundToInt(i * dy), Mathf.RoundToInt(i * dz));

                MapNode node = GetMapNodeRange(_pos);
                if (node == null)
                    continue;

                // Tested before types, so a Filter pass-item blocks the line even when PassItem is
                // not in types.
                if (node.passItem != null && node.passItem.param[MapObjectTable.Flag.Filter])
                    return false;

                if (MatchTypeByMapNode(node, types))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same walk as PassRoute, but it returns the first blocking cell instead of false, or goal
        /// when nothing blocks. Equal or adjacent cells always return goal because no cell lies
        /// between them.
        /// </summary>
        public MapPosition PassRoutePos(MapPosition start, MapPosition goal, MapNode.Type[] types)
        {
            int max = Mathf.Max(Mathf.Abs(start.x - goal.x), Mathf.Abs(start.y - goal.y), Mathf.Abs(start.z - goal.z));

            float dx = (goal.x - start.x) / (float) max;
            float dy = (goal.y - start.y) / (float) max;
            float dz = (goal.z - start.z) / (float) max;

            for (int i = 1; i < max; i++)
            {
                var _pos = start.GetMovedPos(Mathf.RoundToInt(i * dx), Mathf.RoundToInt(i * dy), Mathf.RoundToInt(i * dz));

                MapNode node = GetMapNodeRange(_pos);
                if (node == null)
                    continue;

                if (node.passItem != null && node.passItem.param[MapObjectTable.Flag.Filter])
                    return _pos;

                if (MatchTypeByMapNode(node, types))
                {
                    return _pos;
                }
            }

            return goal;
        }

        /// <summary>
        /// True when the node's type is in types, or when types asks for PassItem and the node
        /// carries a pass-item. The second rule also matches a Character cell that shares one. An
        /// empty array never matches.
        /// </summary>
        private bool MatchTypeByMapNode(MapNode node, MapNode.Type[] types)
        {
            for (int i = 0, last = types.Length; i < last; i++)
            {
                var type = types[i];
                if (type == node.type)
                {
                    return true;
                }

                if (type == MapNode.Type.PassItem && node.passItem != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When the cell matches types, adds its obj and its pass-item to objList, skipping entries
        /// already present so a multi-cell object appears once. Filter pass-items still make the
        /// cell match but are never added.
        /// </summary>
        private void AddListMapObject(List<MapObject> objList, MapPosition pos, MapNode.Type[] types)
        {
            var node = GetMapNodeRange(pos);
            if (node != null && MatchTypeByMapNode(node, types))
            {
                if (node.obj != null)
                {
                    if (!objList.Contains(node.obj))
                    {
                        objList.Add(node.obj);
                    }
                }

                if (node.passItem != null && !node.passItem.param[MapObjectTable.Flag.Filter])
                {
                    if (!objList.Contains(node.passItem))
                    {
                        objList.Add(node.passItem);
                    }
                }
            }
        }

        // 攻撃判定用なのでNodeTypeで検索
        public List<MapObject> GetNeighborMapObjects(MapPosition pos, MapNodeBox box, MapDirection.Type dir, int distance, int height, MapNode.Type[] types)
        {
            // Collects the objects an attack in dir would reach, relative to a footprint spanning
            // -Minus to Plus - 1 on each axis around pos. Straight directions scan distance layers
            // just past the matching face. Every horizontal direction widens the footprint's
            // height by height cells above and below. The shared objList is cleared, filled and
            // returned, so its contents last only until its next user.
            objList.Clear();

            switch (dir)
            {
                case MapDirection.Type.North:
                {
                    // For a one-cell box (Minus 0, Plus 1) facing North with distance 2 and height
                    // 1, the scan covers z = 1 and 2, x = 0, and y from 1 down to -1: six cells.
                    for (int z = box.PlusZ; z < box.PlusZ + distance; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x, y, z), types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.East:
                {
                    for (int x = box.PlusX; x < box.PlusX + distance; x++)
                    {
                        for (int z = -box.MinusZ; z < box.PlusZ; z++)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x, y, z), types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.South:
                {
                    for (int z = -box.MinusZ - 1; z >= -box.MinusZ - distance; z--)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x, y, z), types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.West:
                {
                    for (int x = -box.MinusX - 1; x >= -box.MinusX - distance; x--)
                    {
                        for (int z = -box.MinusZ; z < box.PlusZ; z++)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x, y, z), types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Northeast:
                {
                    // Step i shifts the band i cells diagonally. It is a row along the front face
                    // at z = PlusZ + i with x from -MinusX + 1 + i to PlusX + i, plus a column
                    // along the east face at x = PlusX + i with z from -MinusZ + 1 + i to PlusZ -
                    // 1 + i. For a one-cell box the column is empty, and distance 2 reaches (1,1)
                    // and (2,2).
                    for (int i = 0; i < distance; i++)
                    {
                        var _z = box.PlusZ;
                        for (int x = box.PlusX - 1; x >= -box.MinusX; x--)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x + 1 + i, y, _z + i), types);
                            }
                        }

                        var _x = box.PlusX;
                        for (int z = box.PlusZ - 2; z >= -box.MinusZ; z--)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(_x + i, y, z + 1 + i), types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Northwest:
                {
                    // Mirror of the Northeast band toward negative x: the row is shifted left by 1
                    // + i, and the column sits at x = -MinusX - 1 - i.
                    for (int i = 0; i < distance; i++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            var _z = box.PlusZ;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x - 1 - i, y, _z + i), types);
                            }
                        }

                        for (int z = box.PlusZ - 2; z >= -box.MinusZ; z--)
                        {
                            var _x = -box.MinusX;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(_x - 1 - i, y, z + 1 + i), types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Southeast:
                {
                    // Mirror of the Northeast band toward negative z: the row sits at z = -MinusZ
                    // - 1 - i, and the column is shifted down by 1 + i.
                    for (int i = 0; i < distance; i++)
                    {
                        for (int x = box.PlusX - 1; x >= -box.MinusX; x--)
                        {
                            var _z = -box.MinusZ;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x + 1 + i, y, _z - 1 - i), types);
                            }
                        }

                        for (int z = -box.MinusZ + 1; z < box.PlusZ; z++)
                        {
                            var _x = box.PlusX;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(_x + i, y, z - 1 - i), types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Southwest:
                {
                    // Mirror of the Northeast band toward negative x and negative z.
                    for (int i = 0; i < distance; i++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            var _z = -box.MinusZ;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x - 1 - i, y, _z - 1 - i), types);
                            }
                        }

                        for (int z = -box.MinusZ + 1; z < box.PlusZ; z++)
                        {
                            var _x = -box.MinusX;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(_x - 1 - i, y, z - 1 - i), types);
                            }
                        }
                    }

                    break;
                }
                // 上下方向は向きを無視して検索
                case MapDirection.Type.Up:
                {
                    // Up and Down scan distance layers directly above or below the footprint,
                    // without the height margin.
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            for (int y = box.PlusY; y < box.PlusY + distance; y++)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x, y, z), types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Down:
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            for (int y = -box.MinusY - 1; y >= -box.MinusY - distance; y--)
                            {
                                AddListMapObject(objList, pos.GetMovedPos(x, y, z), types);
                            }
                        }
                    }

                    break;
                }
            }

            // A direction without a case, such as None, returns the cleared, empty list.
            return objList;
        }

        // 攻撃判定用なのでNodeTypeで検索
        public List<MapObject> GetNeighborMapObjects(MapPosition pos, MapNodeBox box, MapDirection.Type dir, int distance, int height, MapNode.Type[] types, Predicate<MapPosition> pred)
        {
            // Same scan as the overload without pred. Each candidate position goes to pred first,
            // and only accepted cells are looked up. pred is called once per scanned cell and must
            // not be null.
            objList.Clear();
            switch (dir)
            {
                case MapDirection.Type.North:
                {
                    for (int z = box.PlusZ; z < box.PlusZ + distance; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(x, y, z);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);

                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.East:
                {
                    for (int x = box.PlusX; x < box.PlusX + distance; x++)
                    {
                        for (int z = -box.MinusZ; z < box.PlusZ; z++)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(x, y, z);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.South:
                {
                    for (int z = -box.MinusZ - 1; z >= -box.MinusZ - distance; z--)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(x, y, z);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.West:
                {
                    for (int x = -box.MinusX - 1; x >= -box.MinusX - distance; x--)
                    {
                        for (int z = -box.MinusZ; z < box.PlusZ; z++)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(x, y, z);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Northeast:
                {
                    for (int i = 0; i < distance; i++)
                    {
                        var _z = box.PlusZ;
                        for (int x = box.PlusX - 1; x >= -box.MinusX; x--)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(x + 1 + i, y, _z + i);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }

                        var _x = box.PlusX;
                        for (int z = box.PlusZ - 2; z >= -box.MinusZ; z--)
                        {
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(_x + i, y, z + 1 + i);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Northwest:
                {
                    for (int i = 0; i < distance; i++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            var _z = box.PlusZ;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(x - 1 - i, y, _z + i);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }

                        for (int z = box.PlusZ - 2; z >= -box.MinusZ; z--)
                        {
                            var _x = -box.MinusX;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(_x - 1 - i, y, z + 1 + i);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Southeast:
                {
                    for (int i = 0; i < distance; i++)
                    {
                        for (int x = box.PlusX - 1; x >= -box.MinusX; x--)
                        {
                            var _z = -box.MinusZ;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(x + 1 + i, y, _z - 1 - i);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }

                        for (int z = -box.MinusZ + 1; z < box.PlusZ; z++)
                        {
                            var _x = box.PlusX;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(_x + i, y, z - 1 - i);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Southwest:
                {
                    for (int i = 0; i < distance; i++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            var _z = -box.MinusZ;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(x - 1 - i, y, _z - 1 - i);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }

                        for (int z = -box.MinusZ + 1; z < box.PlusZ; z++)
                        {
                            var _x = -box.MinusX;
                            for (int y = box.PlusY + height - 1; y >= -box.MinusY - height; y--)
                            {
                                var mapPos = pos.GetMovedPos(_x - 1 - i, y, z - 1 - i);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
                // 上下方向は向きを無視して検索
                case MapDirection.Type.Up:
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            for (int y = box.PlusY; y < box.PlusY + distance; y++)
                            {
                                var mapPos = pos.GetMovedPos(x, y, z);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
                case MapDirection.Type.Down:
                {
                    for (int z = -box.MinusZ; z < box.PlusZ; z++)
                    {
                        for (int x = -box.MinusX; x < box.PlusX; x++)
                        {
                            for (int y = -box.MinusY - 1; y >= -box.MinusY - distance; y--)
                            {
                                var mapPos = pos.GetMovedPos(x, y, z);
                                if (pred.Invoke(mapPos))
                                    AddListMapObject(objList, mapPos, types);
                            }
                        }
                    }

                    break;
                }
            }

            return objList;
        }

        /// <summary>
        /// Collects objects on the positions GetRoundPositions returns around pos for outerNum and
        /// dir, repeated on every layer from pos.y - height to pos.y + height, into the shared
        /// objList. With height 1 that is three layers.
        /// </summary>
        public List<MapObject> GetRoundMapObjects(MapPosition pos, MapDirection.Type dir, int outerNum, int height, MapNode.Type[] types)
        {
            objList.Clear();

            for (int i = -height; i <= height; i++)
            {
                var posList = pos.GetMovedPos(0, i, 0).GetRoundPositions(outerNum, dir);

                for (int j = 0, last = posList.Count; j < last; j++)
                {
                    AddListMapObject(objList, posList[j], types);
                }

                // The position list is emptied after each layer has been read.
                posList.Clear();
            }

            return objList;
        }

        /// <summary>
        /// Returns the first position from pos.GetRoundPositions(outerNum, dir) whose cell is empty
        /// and where GetStandPosition finds a height within moveUp and moveDown. Entry 0 is skipped
        /// unless origin is set. Candidates holding any node, including a lone pass-item, are
        /// passed over. The list is emptied on both the success and the failure path.
        /// </summary>
        public MapPosition GetStandNodeRound(MapObject obj, MapPosition pos, MapNodeBox box, int outerNum, MapDirection.Type dir, int moveUp = 4, int moveDown = 4, bool origin = false)
        {
            var posList = pos.GetRoundPositions(outerNum, dir);

            for (int i = origin ? 0 : 1, last = posList.Count; i < last; i++)
            {
                pos = posList[i];
                if (GetMapNodeRange(pos) == null)
                {
                    // GetStandPosition may move the height, so the result can differ in y from the
                    // candidate.
                    var standPos = GetStandPosition(obj, pos, moveUp, moveDown, box);
                    if (!standPos.InValid())
                    {
                        posList.Clear();

                        return standPos;
                    }
                }
            }

            posList.Clear();

            return MapPosition.InvalidPos;
        }

        /// <summary>
        /// Appends the player when pred accepts it, then each non-destroyed character and item that
        /// pred accepts, to the shared objList. This method does not clear the list first. The
        /// player is passed to pred without a Destroyed check.
        /// </summary>
        public List<MapObject> FindMapObjects(Predicate<MapObject> pred)
        {
            if (pred(player))
            {
                objList.Add(player);
            }

            for (int i = 0, last = characters.Count; i < last; i++)
            {
                var character = characters[i];
                if (!character.Destroyed && pred(character))
                {
                    objList.Add(character);
                }
            }

            for (int i = 0, last = items.Count; i < last; i++)
            {
                var item = items[i];
                if (!item.Destroyed && pred(item))
                {
                    objList.Add(item);
                }
            }

            return objList;
        }

        /// <summary>
        /// Same as FindMapObjects, restricted to the player and the characters list.
        /// </summary>
        public List<MapObject> FindCharacters(Predicate<MapObject> pred)
        {
            if (pred(player))
            {
                objList.Add(player);
            }

            for (int i = 0, last = characters.Count; i < last; i++)
            {
                var character = characters[i];
                if (!character.Destroyed && pred(character))
                {
                    objList.Add(character);
                }
            }

            return objList;
        }

        /// <summary>
        /// Same as FindMapObjects, restricted to the items list; appends without clearing.
        /// </summary>
        public List<MapObject> FindItems(Predicate<MapObject> pred)
        {
            for (int i = 0, last = items.Count; i < last; i++)
            {
                var item = items[i];
                if (!item.Destroyed && pred(item))
                {
                    objList.Add(item);
                }
            }

            return objList;
        }

        /// <summary>
        /// Calls action on the player unconditionally, then on each character and each item not
        /// marked Destroyed, in list order.
        /// </summary>
        public void ForEachMapObjects(Action<MapObject> action)
        {
            action(player);

            for (int i = 0, last = characters.Count; i < last; i++)
            {
                var character = characters[i];
                if (!character.Destroyed)
                {
                    action(character);
                }
            }

            for (int i = 0, last = items.Count; i < last; i++)
            {
                var item = items[i];
                if (!item.Destroyed)
                {
                    action(item);
                }
            }
        }

        /// <summary>
        /// Player first without a Destroyed check, then the non-destroyed characters.
        /// </summary>
        public void ForEachCharacters(Action<CharacterObject> action)
        {
            action(player);

            for (int i = 0, last = characters.Count; i < last; i++)
            {
                var character = characters[i];
                if (!character.Destroyed)
                {
                    action(character);
                }
            }
        }

        /// <summary>
        /// Only non-destroyed items, in list order.
        /// </summary>
        public void ForEachItems(Action<ItemObject> action)
        {
            for (int i = 0, last = items.Count; i < last; i++)
            {
                var item = items[i];
                if (!item.Destroyed)
                {
                    action(item);
                }
            }
        }

        /// <summary>
        /// Puts obj at endPos facing dir even when those cells are occupied. Objects in the turned
        /// footprint at endPos are taken out of the grid and queued in objList. Pass-items are
        /// displaced only when obj is not a character, because a character can share their cells.
        /// After obj is written and its transform, angle and lifted object are updated, each
        /// displaced object is re-seated nearby or destroyed by MoveRoundOrDestroy.
        /// </summary>
        public void ForceMove(MapObject obj, MapPosition startPos, MapPosition endPos, MapDirection.Type dir, bool @set = false)
        {
            // The box for the new facing, used both for the clearance scan and for the placement.
            var box = obj.GetTurnBox(dir);

            for (int y = -box.MinusY; y < box.PlusY; y++)
            {
                for (int z = -box.MinusZ; z < box.PlusZ; z++)
                {
                    for (int x = -box.MinusX; x < box.PlusX; x++)
                    {
                        var node = GetMapNodeRange(endPos.GetMovedPos(x, y, z));
                        if (node != null)
                        {
                            MapObject obj2 = null;

                            if (node.obj != null)
                            {
                                obj2 = node.obj;
                            }
                            else if (!obj.IsCharacter && node.passItem != null)
                            {
                                obj2 = node.passItem;
                            }

                            // Contains stops an object with several cells in the footprint from
                            // being removed twice, and obj itself is never displaced.
                            if (obj2 != null && obj2 != obj && !objList.Contains(obj2))
                            {
                                objList.Add(obj2);

                                // Removal uses the other object's own position and forward box, so
                                // all of its cells are freed, not only the overlapped ones.
                                RemoveMapObjectFromNode(obj2.pos, obj2.info.type, obj2.GetForwardBox());
                            }
                        }
                    }
                }
            }

            if (@set)
            {
                // With set, obj's old cells are removed using the box of its current facing,
                // before dir is applied below.
                RemoveMapObjectFromNode(startPos, obj.info.type, obj.GetForwardBox());
            }

            // The destination was cleared above, so this placement logs no overlaps.
            SetMapObjectToNode(obj, endPos, box);
            obj.dir = dir;
            obj.gameObject.transform.position = endPos.ToWorldPosition();
            obj.Angle = MapDirection.GetAngle(dir);

            obj.SetPosLiftObject();
            obj.MoveLiftObject();

            for (int i = 0, last = objList.Count; i < last; i++)
            {
                var obj2 = objList[i];
                // set is false because displaced objects are already out of the grid, and origin
                // is false so entry 0 of the round positions is skipped. They are moved after obj
                // is written, so obj's new cells count as occupied.
                MoveRoundOrDestroy(obj2, obj2.dir, false, false);
            }

            objList.Clear();
        }

        /// <summary>
        /// Re-seats obj near its current position. With set, its cells are removed first.
        /// GetStandNodeRound then searches the round positions with outerNum 5 and 4 cells up and
        /// down. On success obj is written to the new cells, and its transform and lifted object
        /// follow. When nothing fits, the lifted object is dropped, obj is destroyed and false is
        /// returned.
        /// </summary>
        public bool MoveRoundOrDestroy(MapObject obj, MapDirection.Type dir, bool @set = false, bool origin = true)
        {
            var box = obj.GetForwardBox();
            if (@set)
            {
                RemoveMapObjectFromNode(obj.pos, obj.info.type, box);
            }

            var newPos = GetStandNodeRound(obj, obj.pos, box, 5, dir, 4, 4, origin);
            if (newPos.InValid())
            {
                Utility.DropLiftedObject(obj.liftUpObject, true);
                obj.Destroy();
                return false;
            }

            SetMapObjectToNode(obj, newPos, box);
            obj.gameObject.transform.position = newPos.ToWorldPosition();
            obj.SetPosLiftObject();
            obj.MoveLiftObject();
            return true;
        }

        // range<=10
        // start..同フロア
        // goal..同フロア
        public void CreateMapRoute(MapObject obj, int up, int down, int searchMax, int range, MapPosition start, MapPosition goal, MapObject goalObj, List<MapPosition> routeList, SearchType searchType)
        {
            // Builds a window of the grid around start, fills it according to searchType and runs
            // route.CreateRoute, which writes into routeList after it has been cleared. A goal
            // farther than range on any axis returns straight away with an empty list.
            routeList.Clear();

            if (Mathf.Abs(start.x - goal.x) > range ||
                Mathf.Abs(start.y - goal.y) > range ||
                Mathf.Abs(start.z - goal.z) > range)
            {
                return;
            }

            var map = route.map;
            // The near corner is start - range, clamped to at least 0, and the far corner is start
            // + range, clamped to mapSize - 1. The size is far + 1 - near. With mapSize
            // (30,20,30), start (5,3,25) and range 10, this gives offset (0,0,15), far (15,13,29)
            // and size (16,14,15).
            map.mapOffset = start.GetMovedPos(-range, -range, -range);
            map.mapOffset.x = Mathf.Max(map.mapOffset.x, 0);
            map.mapOffset.y = Mathf.Max(map.mapOffset.y, 0);
            map.mapOffset.z = Mathf.Max(map.mapOffset.z, 0);
            map.mapSize = start.GetMovedPos(range, range, range);
            map.mapSize.x = Mathf.Min(map.mapSize.x, mapSize.x - 1);
            map.mapSize.y = Mathf.Min(map.mapSize.y, mapSize.y - 1);
            map.mapSize.z = Mathf.Min(map.mapSize.z, mapSize.z - 1);
            map.mapSize = map.mapSize.GetMovedPos(1, 1, 1) - map.mapOffset;
            // Only the first x·y·z entries are cleared, exactly the part the window indexes. With
            // range at most 10 each side is at most 21, so this stays within the array made in
            // InitRoute.
            Array.Clear(map.mapNodes, 0, map.mapSize.x * map.mapSize.y * map.mapSize.z);

            switch (searchType)
            {
                case SearchType.Normal:
                {
                    CopyMapNodeNormal(map, goalObj);
                    break;
                }
                case SearchType.Ground:
                {
                    CopyMapNodeGround(map, goalObj);
                    break;
                }
                case SearchType.NoCharacter:
                {
                    CopyMapNodeNoCharacter(map, goalObj);
                    break;
                }
                case SearchType.WithoutGoal:
                {
                    CopyMapNodeWithout(map, goal, obj);
                    break;
                }
            }

            // The window's size and offset are passed alongside full-map start and goal positions.
            route.CreateRoute(obj, up, down, searchMax, map.mapSize, map.mapOffset, start, goal, routeList);
        }

        /// <summary>
        /// Selects which cells CreateMapRoute copies into the window. Normal copies everything
        /// except goalObj's cells, Ground copies Ground nodes only, NoCharacter skips Character
        /// nodes, and WithoutGoal copies everything and then empties a box around the goal.
        /// </summary>
        public enum SearchType
        {
            Normal,
            Ground,
            NoCharacter,
            WithoutGoal,
        }

        /**
         * 経路探索用チェック関数は衝突判定が一般の時は2000回
         * CopyMapNodeDefaultを使用すると、マップにオブジェクトが無い場合は約9000回チェック、マップにオブジェクトがある場合は約20000回チェックする
         * 最大4000回上限にしたいので自作コピー関数を作る必要があった
         * 参考→https://blogs.unity3d.com/jp/2017/02/28/spans-buffers-and-array-views-untangling-the-language-and-runtime-just-in-time-and-ahead-of-time-compilation/
         */
        private void CopyMapNodeWithout(MapManager map, MapPosition goalPos, MapObject obj)
        {
            // Copies every non-empty cell of the window into the route map, sharing the same node
            // objects. It then empties the cells around goalPos covered by obj's own box plus one
            // extra layer on top, so the goal reads as free whatever occupies it. Box cells
            // outside the window are skipped by GetMapNodeRange.
            int x, y, z;
            int sizeX = map.mapSize.x;
            int sizeY = map.mapSize.y;
            int sizeZ = map.mapSize.z;
            for (y = 0; y < sizeY; y++)
            {
                for (z = 0; z < sizeZ; z++)
                {
                    for (x = 0; x < sizeX; x++)
                    {
                        var pos = map.mapOffset.GetMovedPos(x, y, z);

                        var node = GetMapNode(pos);
                        if (node != null)
                        {
                            map.SetMapNode(pos, node);
                        }
                    }
                }
            }

            var box = obj.Box;
            // PlusY + 1 adds the extra layer above obj's box.
            for (y = -box.MinusY; y < box.PlusY + 1; y++)
            {
                for (z = -box.MinusZ; z < box.PlusZ; z++)
                {
                    for (x = -box.MinusX; x < box.PlusX; x++)
                    {
                        var pos = goalPos.GetMovedPos(x, y, z);
                        if (map.GetMapNodeRange(pos) != null)
                        {
                            map.SetMapNode(pos, null);
                        }

                    }
                }
            }
        }

        private void CopyMapNodeNormal(MapManager map, MapObject goalObj)
        {
            // Cells whose obj is goalObj are left empty in the window, so the search can end on
            // them. With goalObj null, every non-empty cell is copied.
            int x, y, z;
            int sizeX = map.mapSize.x;
            int sizeY = map.mapSize.y;
            int sizeZ = map.mapSize.z;
            for (y = 0; y < sizeY; y++)
            {
                for (z = 0; z < sizeZ; z++)
                {
                    for (x = 0; x < sizeX; x++)
                    {
                        var pos = map.mapOffset.GetMovedPos(x, y, z);

                        var node = GetMapNode(pos);
                        if (node != null)
                        {
                            if (goalObj == null || node.obj != goalObj) // goalObjの存在しないマスをコピー
                            {
                                map.SetMapNode(pos, node);
                            }
                        }
                    }
                }
            }
        }

        // 移動できないオブジェクトはコピーしない
        private void CopyMapNodeGround(MapManager map, MapObject goalObj)
        {
            // Only Ground nodes pass, so every object cell reads as empty to the search.
            int x, y, z;
            int sizeX = map.mapSize.x;
            int sizeY = map.mapSize.y;
            int sizeZ = map.mapSize.z;
            for (y = 0; y < sizeY; y++)
            {
                for (z = 0; z < sizeZ; z++)
                {
                    for (x = 0; x < sizeX; x++)
                    {
                        var pos = map.mapOffset.GetMovedPos(x, y, z);

                        var node = GetMapNode(pos);
                        if (node != null && node.type == MapNode.Type.Ground)
                        {
                            if (goalObj == null || node.obj != goalObj) // goalObjの存在しないマスをコピー
                            {
                                map.SetMapNode(pos, node);
                            }
                        }
                    }
                }
            }
        }

        // CharacterNode以外のマスをコピー
        private void CopyMapNodeNoCharacter(MapManager map, MapObject goalObj)
        {
            // Character nodes are left out, including pass-items that share a character's cell, so
            // characters do not block the search. goalObj's cells are dropped as in the Normal
            // copy.
            int x, y, z;
            int sizeX = map.mapSize.x;
            int sizeY = map.mapSize.y;
            int sizeZ = map.mapSize.z;
            for (y = 0; y < sizeY; y++)
            {
                for (z = 0; z < sizeZ; z++)
                {
                    for (x = 0; x < sizeX; x++)
                    {
                        var pos = map.mapOffset.GetMovedPos(x, y, z);

                        var node = GetMapNode(pos);
                        if (node != null && node.type != MapNode.Type.Character)
                        {
                            if (goalObj == null || node.obj != goalObj) // goalObjの存在しないマスをコピー
                            {
                                map.SetMapNode(pos, node);
                            }
                        }
                    }
                }
            }
        }
    }
}
