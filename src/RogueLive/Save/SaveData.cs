/*
 * Holds the full state of one save slot and moves it between the live game objects and a form
 * JsonUtility can write. Serialize gathers the player, the CommonObjects bags and the saveable
 * objects of the current map just before saving. After loading, DeserializeBag pushes the stored
 * bags back into CommonObjects before the map loads, and Deserialize restores the player and the
 * shortcut slots. Map objects are kept per map id and events per event id, each found by a linear
 * search of its list. CheckProof compares marker fields with the running application to reject
 * files that do not match it.
 */
using System.Collections.Generic;
using UnityEngine;
using Carving;
using System.Diagnostics;

namespace RogueLive.Save {
    [System.Serializable]
    public class SaveData {
        /// <summary>
        /// head, version and foot are rewritten on every Serialize and checked by CheckProof after
        /// loading.
        /// </summary>
        [SerializeField]
        private string head = Application.productName;
        [SerializeField]
        private string version = Application.version;
        /// <summary>
        /// dummy1 and dummy2 get Utility.RandomValue on every Serialize; CheckProof rejects a file
        /// where either one is negative.
        /// </summary>
        [SerializeField]
        private float dummy1;
        public PlayerData player = new PlayerData { };
        public List<MapData> maps = new List<MapData> { };
        public List<EventData> events = new List<EventData> { };
        public List<int> camps = new List<int> { };
        public List<FellowData> fellows = new List<FellowData> { };
        public Records records = new Records { };

        /// <summary>
        /// step becomes the startStep of any event first seen through GetEventData.
        /// </summary>
        public int challengeLevel = 0;
        public int step = 0;
        public int mapID;
        public int mapEntryID = 0; //Map-EntryID
        public int campID = 0;
        public bool startCamp = false;
        public ItemBag itemBag;
        public ItemBag rareBag;
        public ItemBag itemBox;
        public SkillBag skillBag;
        public RecipeBag recipeBag;
        /// <summary>
        /// Starts with length one; Deserialize resizes it to ParamTable.ShortcutNum after loading.
        /// </summary>
        public Shortcut[] shortcut = new Shortcut[1];
        public int skillSort;
        public int boxSort;
        public int equipSort;
        public int growSkillSort;
        public int growItemSort;
        public int sellItemSort;
        [SerializeField]
        private float dummy2;

        [SerializeField]
        private string foot = Application.companyName;

        /// <summary>
        /// A fresh save starts at the initial map and camp from ParamTable, with that camp already
        /// listed in camps.
        /// </summary>
        public SaveData() {
            mapID = ParamTable.MapInit;
            campID = ParamTable.CampInit;
            camps.Add(campID);
        }

        /// <summary>
        /// Calls to Test are removed at compile time unless RLDEBUG is defined.
        /// </summary>
        [Conditional("RLDEBUG")]
        public void Test() {
            step = 1;
        }

        //セーブ前に呼ぶ
        public void Serialize(int newMapID) {
            // Refreshes the markers so the next CheckProof compares against the application that
            // wrote the file.
            version = Application.version;
            head = Application.productName;
            foot = Application.companyName;
            dummy1 = Utility.RandomValue;
            dummy2 = Utility.RandomValue;
            player.Serialize();
            // Takes the bags from CommonObjects as they stand at save time.
            itemBag = CommonObjects.itemBag;
            rareBag = CommonObjects.rareBag;
            itemBox = CommonObjects.itemBox;
            skillBag = CommonObjects.skillBag;
            recipeBag = CommonObjects.recipeBag;
            // Order matters here. SerializeMap files objects under the current mapID, and only
            // afterwards does mapID become newMapID. The map being left therefore keeps its own
            // objects, and the save points at the destination.
            SerializeMap();
            mapID = newMapID;
        }

        //ロード直後に呼ぶ
        public void Deserialize() {
            player.Deserialize();
            // Saves written with a different shortcut count are resized, keeping leading entries
            // up to the shorter length. Eight stored with ShortcutNum 10 copies 8 and leaves 2
            // empty; twelve stored drops the last 2.
            if (shortcut.Length != ParamTable.ShortcutNum) {
                Shortcut[] oldData = shortcut;
                shortcut = new Shortcut[ParamTable.ShortcutNum];
                for (int i = 0, length = Mathf.Min(oldData.Length, shortcut.Length); i < length; i++) shortcut[i] = oldData[i];
            }
            // Then each slot of the live shortcut bar is rebuilt by index.
            for (int i = 0, length = CommonObjects.shortcut.ShortcutCount; i < length; i++) CommonObjects.shortcut.SetShortcut(i);
        }

        //ロードマップ読込前に呼ぶ
        public void DeserializeBag() {
            // Runs before the map loads; SaveManager.Load calls it after the load script has
            // edited the stored bags.
            CommonObjects.itemBag.Deserialize(itemBag);
            CommonObjects.rareBag.Deserialize(rareBag);
            CommonObjects.itemBox.Deserialize(itemBox);
            CommonObjects.skillBag.Deserialize(skillBag);
            CommonObjects.recipeBag.Deserialize(recipeBag);
        }

        //マップ
        private void SerializeMap() {
            // Finds or creates the entry for the current map, then rebuilds its object list from
            // scratch.
            MapData mapData = maps.Find(x => x.id == mapID);
            if (mapData == null) {
                mapData = new MapData{ id = mapID };
                maps.Add(mapData);
            }
            mapData.objs.Clear();
            // fellows is cleared on every save and refilled only from the current map's
            // characters, so only fellows present there are kept.
            fellows.Clear();
            List<ItemObject> items = GameManager.Map.items;
            for (int i = 0, length = items.Count; i < length; i++) AddObjectToMap(mapData, items[i]);
            List<CharacterObject> characters = GameManager.Map.characters;
            for (int i = 0, length = characters.Count; i < length; i++) AddObjectToMap(mapData, characters[i]);
        }

        private void AddObjectToMap(MapData mapData, MapObject obj) {
            // An object is skipped unless it is flagged Save and not Destroyed. Objects with
            // NoPutInDamaged are kept only at full life, so life 7 of max 10 is dropped.
            if (obj.info.state[MapObjectState.Flag.Save] && !obj.info.state[MapObjectState.Flag.Destroyed]) {
                if (!obj.param[MapObjectTable.Flag.NoPutInDamaged] || (obj.Life >= obj.status.life.Max)) {
                    // Fellows go to the shared fellows list with their full data; every other
                    // object keeps only its state, position and direction.
                    if (obj.info.state[MapObjectState.Flag.Fellow]) {
                        FellowData fellowData = new FellowData();
                        fellowData.Serialize(obj);
                        fellows.Add(fellowData);
                    } else {
                        MapObjectData item = new MapObjectData { state = obj.info.state, pos = obj.pos, dir = obj.dir };
                        mapData.objs.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored list itself when the map is found, so edits to it change this save.
        /// An unknown map gets a new empty list that is not added to maps.
        /// </summary>
        public List<MapObjectData> GetMapObjects(int mapID) {
            MapData map = maps.Find(x => x.id == mapID);
            return map != null ? map.objs : new List<MapObjectData> { };
        }

        /// <summary>
        /// The first lookup of an id creates and stores its record with startStep set to the
        /// current step, and sets first to true. Later lookups return that same record with first
        /// set to false.
        /// </summary>
        public EventData GetEventData(int eventID, out bool first) {
            EventData data = events.Find(x => x.id == eventID);
            if (data == null) {
                first = true;
                data = new EventData { id = eventID, startStep = step };
                events.Add(data);
            } else {
                first = false;
            }
            return data;
        }

        /// <summary>
        /// Lookup only; returns null when the id has no record.
        /// </summary>
        public EventData GetEventDataNoAdd(int eventID) {
            return events.Find(x => x.id == eventID);
        }

        public bool DeleteEventData(int eventID) {
            EventData data = GetEventDataNoAdd(eventID);
            if (data != null) {
                events.Remove(data);
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// version only has to be present; its value is not compared.
        /// </summary>
        public bool CheckProof() {
            if (head != Application.productName) return false;
            if (foot != Application.companyName) return false;
            if (version == null) return false;
            if ((dummy1 < 0f) || (dummy2 < 0f)) return false;
            return true;
        }

        public void CleanMaps() {
            // Keeps only objects whose id is a Rare item in the item table, in every stored map;
            // ids missing from the table are removed too. The inner loop runs backwards so a
            // removal does not skip the next entry.
            for (int i = 0, length = maps.Count; i < length; i++) {
                List<MapObjectData> objs = maps[i].objs;
                for (int j = objs.Count - 1; j >= 0; j--) {
                    MapObjectData obj = objs[j];
                    ItemTable.Param itemParam = CommonObjects.itemTable[obj.state.id];
                    if ((itemParam == null) || !itemParam[ItemTable.Flag.Rare]) objs.Remove(obj);
                }
            }
        }
    }
}
