/*
 * Loads the game's binary data tables from byte arrays into lookups by id, and adds two coroutines
 * that roll and hand out item drops. Every table checks the four-byte tag "BTLR", reads a record
 * count and two more header ints, and then reads fixed-layout records one after another from a
 * single ByteReader, so each record constructor must read its fields in exactly the order they
 * were written. The drop coroutines and ItemTable.Compare read the shared tables on CommonObjects,
 * and MapTable falls back to a value from ParamTable, so those must be loaded before these paths
 * run. ParamTable fills its static properties by reflection from key/value string pairs. A bad
 * header only logs an error and leaves the table without a node collection.
 */
using Carving;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace RogueLive {
    /// <summary>
    /// Groups drop entries by set id, so several records that share a set id become one list that
    /// GetItemSet and DropItemSet pick from.
    /// </summary>
    public class ItemSetTable {
        /// <summary>
        /// Maps a set id to its entries in file order; a set id has a list only if at least one
        /// record named it.
        /// </summary>
        private Dictionary<int, List<Param>> nodes;

        /// <summary>
        /// Parses at construction. On a bad header it only logs, nodes stays null, and any later
        /// indexer call throws NullReferenceException.
        /// </summary>
        public ItemSetTable(byte[] bytes) {
            if (!ReadTable(bytes)) {
                Debug.LogError("failed read table");
            }
        }

        /// <summary>
        /// Each record is an int set id followed by the bytes that Param consumes: item id, rate
        /// and a 16-bit flag.
        /// </summary>
        private bool ReadTable(byte[] bytes) {
            ByteReader reader = new ByteReader(bytes);
            // The four reads are single signed bytes compared against chars, and the || chain
            // stops at the first mismatch, so no other header field is read then.
            if (reader.ReadInt8() != 'B'
             || reader.ReadInt8() != 'T'
             || reader.ReadInt8() != 'L'
             || reader.ReadInt8() != 'R') {
                return false;
            }
            // count is the number of records, not the number of distinct sets.
            int count = reader.ReadInt32();
            nodes = new Dictionary<int, List<Param>>();
            // These two header ints must be consumed so that the first record starts at the
            // reader's position.
            int tableOffset = reader.ReadInt32();
            int rateCoef = reader.ReadInt32();
            for (var i = 0; i < count; ++i) {
                int setID = reader.ReadInt32();
                // Param reads its own fields from the same reader, which keeps the reader aligned
                // for the next set id.
                Param param = new Param(reader);
                List<Param> setParam;
                // For example, records (5,A), (7,B), (5,C) give 5 → [A, C] and 7 → [B]; a list is
                // only ever created holding its first entry, so no stored list is empty.
                if (nodes.TryGetValue(setID, out setParam)) {
                    setParam.Add(param);
                }
                else {
                    setParam = new List<Param>();
                    setParam.Add(param);
                    nodes.Add(setID, setParam);
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the Dictionary indexer directly, so an unknown set id throws KeyNotFoundException
        /// instead of returning null.
        /// </summary>
        public List<Param> this[int id] {
            get {
                return nodes[id];
            }
        }

        /// <summary>
        /// Picks one entry of the set at random and keeps it when Utility.RandomValue is at most
        /// its rate times the rate argument, giving that item to obj. Otherwise it gives the first
        /// Rubbish-flagged entry of the set, or nothing if no entry has that flag. At most one item
        /// is handed over per call.
        /// </summary>
        public IEnumerator GetItemSet(int dropSetID, MapObject obj, float rate) {
            List<Param> dropSetList = this[dropSetID];
            // The int overload of Random.Range excludes its upper bound, so the index is always in
            // 0..Count-1, and the list cannot be empty when it came from ReadTable.
            Param dropSetParam = dropSetList[UnityEngine.Random.Range(0, dropSetList.Count)];
            // Example: an entry rate of 0.25 with rate 2 succeeds whenever the random value is 0.5
            // or less; with rate 0 only a random value of 0 or less passes.
            if (Utility.RandomValue <= dropSetParam.rate * rate) {
                // The new state carries the picked item id and the current step from
                // CommonObjects.Step.
                MapObjectState state = new MapObjectState {
                    id = dropSetParam.itemID,
                    step = CommonObjects.Step
                };
                // The first two callbacks get the item name and count and push a player message.
                // The third gets only the name and pushes a general message. The result of
                // Utility.GetItem is yielded so that the caller's coroutine runner can wait on it.
                yield return Utility.GetItem(state, 1, obj, delegate (string name, int num) {
                    CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個かばんに入れた");
                }, delegate (string name, int num) {
                    CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個貴重品袋に入れた");
                }, delegate (string name) {
                    CommonObjects.messageWindow.Push(name + "を落とした");
                });
            }
            else {
                // ガラクタ
                int c = 0, count = dropSetList.Count;
                // Linear scan in file order; the break below stops at the first Rubbish entry, so
                // later Rubbish entries are never chosen.
                while (c < count) {
                    dropSetParam = dropSetList[c];
                    // The Param flag indexer is true only when every bit of the given flag is set.
                    if (dropSetParam[Flag.Rubbish]) {
                        MapObjectState state = new MapObjectState {
                            id = dropSetParam.itemID,
                            step = CommonObjects.Step
                        };
                        yield return Utility.GetItem(state, 1, obj, delegate (string name, int num) {
                            CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個かばんに入れた");
                        }, delegate (string name, int num) {
                            CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個貴重品袋に入れた");
                        }, delegate (string name) {
                            CommonObjects.messageWindow.Push(name + "を落とした");
                        });
                        break;
                    }
                    ++c;
                }
            }
        }

        /// <summary>
        /// Rolls like GetItemSet, but instead of giving the item it instantiates a map object for
        /// it at pos. The last value yielded is the placed MapObject, or null when nothing was
        /// chosen or placement failed, so callers read the enumerator's final Current as the
        /// result.
        /// </summary>
        public IEnumerator DropItemSet(int dropSetID, MapPosition pos, MapDirection.Type dir, float rate, bool origin) {
            List<Param> dropSetList = this[dropSetID];
            Param dropSetParam = dropSetList[UnityEngine.Random.Range(0, dropSetList.Count)];
            MapObject dropObj = null;
            // An empty success branch keeps the randomly picked entry in dropSetParam.
            if (Utility.RandomValue <= dropSetParam.rate * rate) {
            }
            else {
                // Cleared first so that a set with no Rubbish entry leaves it null and nothing is
                // spawned.
                dropSetParam = null;
                for (int c = 0, count = dropSetList.Count; c < count; ++c) {
                    Param p = dropSetList[c];
                    if (p[Flag.Rubbish]) {
                        dropSetParam = p;
                        break;
                    }
                }
            }

            // Each entry flag is copied onto the same-named MapObjectState flag. Rubbish only
            // steers the choice above and is not carried onto the object.
            if (dropSetParam != null) {
                MapObjectState.Flag flag = MapObjectState.Flag.None;
                if (dropSetParam[Flag.Hide]) {
                    flag |= MapObjectState.Flag.Hide;
                }
                if (dropSetParam[Flag.NoPutInBag]) {
                    flag |= MapObjectState.Flag.NoPutInBag;
                }
                if (dropSetParam[Flag.NoMove]) {
                    flag |= MapObjectState.Flag.NoMove;
                }
                if (dropSetParam[Flag.NoLift]) {
                    flag |= MapObjectState.Flag.NoLift;
                }
                if (dropSetParam[Flag.Fellow]) {
                    flag |= MapObjectState.Flag.Fellow;
                }
                if (dropSetParam[Flag.NoDamage]) {
                    flag |= MapObjectState.Flag.NoDamage;
                }
                if (dropSetParam[Flag.Sleep]) {
                    flag |= MapObjectState.Flag.Sleep;
                }
                MapObjectState state = new MapObjectState {
                    id = dropSetParam.itemID,
                    step = CommonObjects.Step,
                    flag = flag
                };
                // The MapObjectTable indexer throws on an unknown id, so every item id used in a
                // drop set must also exist in the map object table.
                MapObjectTable.Param mapObjectParam = CommonObjects.mapObjectTable[state.id];
                // Loads the object's prefab by its resource name from the "prefabs" bundle, and
                // the next line waits for it to finish so that GetAsset returns a loaded asset.
                var req = AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
                yield return AssetCache.WaitRequest(req);
                // The incoming direction is 8-way and is converted to 4-way before the object is
                // created.
                dropObj = GameManager.Map.InstantiateMapObject(state, pos, MapDirection.Get8dirsTo4dirs(dir), req.GetAsset<GameObject>());
                // When MoveRoundOrDestroy returns false, the coroutine reports null instead of the
                // object it created.
                if (GameManager.Map.MoveRoundOrDestroy(dropObj, dropObj.dir, false, origin) == false) {
                    dropObj = null;
                }
            }
            // This final yield carries the result, so it must remain the last step of the
            // coroutine.
            yield return dropObj;
        }

        /// <summary>
        /// Values are stored in a 16-bit field and use bits 8–15. A short with bit 15 set
        /// sign-extends when cast, which also sets bits 16–31, but no member lives there, so the
        /// indexer checks are unaffected.
        /// </summary>
        [Flags]
        public enum Flag {
            Hide        = (1 << 15),    //= 0x8000,
            NoPutInBag  = (1 << 14),    //= 0x4000,
            NoMove      = (1 << 13),    //= 0x2000,
            NoLift      = (1 << 12),    //= 0x1000,
            Fellow      = (1 << 11),    //= 0x0800,
            NoDamage    = (1 << 10),    //= 0x0400,
            Sleep       = (1 << 9),     //= 0x0200,
            Rubbish     = (1 << 8),     //= 0x0100,
        }

        /// <summary>
        /// One drop entry: which item, how likely it is, and flags for the spawned object.
        /// </summary>
        public class Param {
            public readonly int     itemID;
            /// <summary>
            /// Probability weight, compared against a random value after being multiplied by the
            /// caller's rate.
            /// </summary>
            public readonly float   rate;
            public readonly Flag    flag;

            public Param(ByteReader br) {
                itemID  = br.ReadInt32();
                rate    = br.ReadFloat();
                // Only two bytes are read here, so the flag values must fit the 16-bit layout
                // declared in Flag.
                flag    = (Flag)br.ReadInt16();
                if (CommonObjects.mapObjectTable != null) {
                }
            }

            /// <summary>
            /// With a combined mask, it returns true only if all the requested bits are set.
            /// </summary>
            public bool this[Flag flag] {
                get {
                    return (this.flag & flag) == flag;
                }
            }
        }
    }

    /// <summary>
    /// Item definitions keyed by item id; unlike ItemSetTable, a lookup miss returns null instead
    /// of throwing.
    /// </summary>
    public class ItemTable {
        /// <summary>
        /// Every item record holds exactly this many effect entries, and all of them are read
        /// whether or not they are filled.
        /// </summary>
        public static readonly int effectMax = 4;

        private Dictionary<int, Param> nodes;

        public ItemTable(byte[] bytes) {
            if (!ReadTable(bytes)) {
                Debug.LogError("failed read table");
            }
        }

        private bool ReadTable(byte[] bytes) {
            ByteReader reader = new ByteReader(bytes);
            if (reader.ReadInt8() != 'B'
             || reader.ReadInt8() != 'T'
             || reader.ReadInt8() != 'L'
             || reader.ReadInt8() != 'R') {
                return false;
            }
            int count = reader.ReadInt32();
            // Add throws ArgumentException if two records share an id, so ids in the file must be
            // unique.
            nodes = new Dictionary<int, Param>(count);
            int tableOffset = reader.ReadInt32();
            int rateCoef = reader.ReadInt32();
            for (var i = 0; i < count; ++i) {
                Param param = new Param(reader);
                nodes.Add(param.id, param);
            }
            return true;
        }

        /// <summary>
        /// TryGetValue leaves param null on a miss, and that null is returned.
        /// </summary>
        public Param this[int id] {
            get {
                Param param;
                nodes.TryGetValue(id, out param);
                return param;
            }
        }

        public int Count {
            get {
                return nodes.Count;
            }
        }

        /// <summary>
        /// Sort comparator over item ids. Ids missing from the item table go last, and two missing
        /// ids are ordered by id. Items that have the flag come before items that lack it. Two
        /// flagged items are ordered by map object level, highest first, then by id. Two unflagged
        /// items are ordered by id. Example: with the flag set on both, id 10 at level 3 and id 20
        /// at level 5 give 5 - 3 = 2, so id 20 sorts first.
        /// </summary>
        public static int Compare(int aID, int bID, Flag flag) {
            Param a = CommonObjects.itemTable[aID];
            Param b = CommonObjects.itemTable[bID];
            if (a == null && b == null) {
                return aID - bID;
            }
            if (a == null) {
                return 1;
            }
            if (b == null) {
                return -1;
            }
            bool ba = a[flag];
            bool bb = b[flag];
            if (ba && !bb) {
                return -1;
            }
            if (!ba && bb) {
                return 1;
            }
            if (ba && bb) {
                // This branch requires map object entries for both ids, because the MapObjectTable
                // indexer throws on a missing id.
                sbyte al = CommonObjects.mapObjectTable[aID].level;
                sbyte bl = CommonObjects.mapObjectTable[bID].level;
                if (al == bl) {
                    return aID - bID;
                }
                return bl - al;
            }
            return aID - bID;
        }

        [Flags]
        public enum Flag {
            /// <summary>
            /// 1 &lt;&lt; 31 is int.MinValue, so a Sell item's raw flag is negative; the mask
            /// comparison in the indexer still works.
            /// </summary>
            Sell        = 1 << 31,  //= 0x80000000,
            Rare        = 1 << 30,  //= 0x40000000,
            Use         = 1 << 29,  //= 0x20000000,
            Reuse       = 1 << 28,  //= 0x10000000,
            Trash       = 1 << 27,  //= 0x08000000,
            Food        = 1 << 26,  //= 0x04000000,
            Drug        = 1 << 25,  //= 0x02000000,
            Equip       = 1 << 24,  //= 0x01000000,
            Tool        = 1 << 23,  //= 0x00800000,
            Material    = 1 << 22,  //= 0x00400000,
            Infinity    = 1 << 21,  //= 0x00200000,
            ForceUse    = 1 << 20,  //= 0x00100000,
            Physical    = 1 << 19,  //= 0x00080000,
            Mental      = 1 << 18,  //= 0x00040000,
            NoLost      = 1 << 17,  //= 0x00020000,
        }

        public class Param {
            public readonly int                 id;
            private readonly Flag               flag;
            public readonly short               stack;
            public readonly int                 buyPrice;
            public readonly int                 sellPrice;
            private readonly Effects.Param[]    effects;

            public Param(ByteReader br) {
                id = br.ReadInt32();
                // The item flag is a full 32-bit read, unlike the 16-bit flag in ItemSetTable.
                flag = (Flag)br.ReadInt32();
                stack = br.ReadInt16();
                buyPrice = br.ReadInt32();
                sellPrice = br.ReadInt32();
                // Each Effects.Param reads its own bytes from br, so the effect layout follows
                // straight after sellPrice.
                effects = new Effects.Param[effectMax];
                for (var i = 0; i < effects.Length; ++i) {
                    effects[i] = new Effects.Param(br);
                }
            }

            public bool this[Flag flag] {
                get {
                    return (this.flag & flag) == flag;
                }
            }

            /// <summary>
            /// Valid indices are 0 to effectMax - 1; any other index throws
            /// IndexOutOfRangeException.
            /// </summary>
            public Effects.Param GetEffect(int index) {
                return effects[index];
            }
        }
    }

    /// <summary>
    /// Experience thresholds per level, kept in file order; level n is read from position n-1, so
    /// the file must list levels 1, 2, 3 and so on without gaps.
    /// </summary>
    public class LevelTable {
        public static readonly int itemMax = 4;
        public static readonly int skillMax = 2;

        private List<Param> nodes;

        public LevelTable(byte[] bytes) {
            if (!ReadTable(bytes)) {
                Debug.LogError("failed read table");
            }
        }

        private bool ReadTable(byte[] bytes) {
            ByteReader reader = new ByteReader(bytes);
            if (reader.ReadInt8() != 'B'
             || reader.ReadInt8() != 'T'
             || reader.ReadInt8() != 'L'
             || reader.ReadInt8() != 'R') {
                return false;
            }
            int count = reader.ReadInt32();
            nodes = new List<Param>(count);
            int tableOffset = reader.ReadInt32();
            int rateCoef = reader.ReadInt32();
            for (var i = 0; i < count; ++i) {
                Param param = new Param(reader);
                nodes.Add(param);
            }
            return true;
        }

        /// <summary>
        /// Level 0 or below, or a level past the last record, throws ArgumentOutOfRangeException.
        /// </summary>
        public Param this[int level] {
            get {
                return nodes[level - 1];
            }
        }

        /// <summary>
        /// Scans from the last record down and returns the level of the first one whose threshold
        /// is at most exp. Example: thresholds 0, 10, 30 for levels 1–3 and exp 25 skip 30, match
        /// 10 and return 2. If exp is below every threshold, it returns -1.
        /// </summary>
        public int SearchLevel(int exp) {
            for (var i = nodes.Count - 1; i >= 0; --i) {
                Param p = nodes[i];
                if (p.exp <= exp) {
                    return p.level;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the exp threshold stored for level nowLevel + 1, or 0 once nowLevel is at least
        /// Count - 1. Example: with 5 records and nowLevel 1, it returns the threshold of level 2.
        /// </summary>
        public int LevelUpExp(int nowLevel) {
            if (nowLevel >= nodes.Count - 1) {
                return 0;
            }
            return this[nowLevel + 1].exp;
        }

        /// <summary>
        /// A reward slot: an item id and how many of it.
        /// </summary>
        public class DropItem {
            public readonly int     id;
            public readonly sbyte   num;

            public DropItem(ByteReader br) {
                id = br.ReadInt32();
                num = br.ReadInt8();
            }

            public bool Valid() {
                // Ids of 0 or below fail Valid, so callers can skip such slots.
                return id > 0;
            }
        }

        /// <summary>
        /// A skill slot: a skill id and the skill level, read as one signed byte.
        /// </summary>
        public class LearnSkill {
            public readonly int     id;
            public readonly sbyte   level;

            public LearnSkill(ByteReader br) {
                id = br.ReadInt32();
                level = br.ReadInt8();
            }
            public bool Valid() {
                return id > 0;
            }
        }

        public class Param {
            public readonly int         level;
            public readonly int         exp;
            private readonly DropItem[] items;
            private readonly LearnSkill[] skills;

            /// <summary>
            /// The field order is level, exp, itemMax DropItems, then skillMax LearnSkills. level
            /// comes from a single signed byte, so it can only be -128 to 127.
            /// </summary>
            public Param(ByteReader br) {
                level = br.ReadInt8();
                exp = br.ReadInt32();
                items = new DropItem[itemMax];
                for (var i = 0; i < items.Length; ++i) {
                    items[i] = new DropItem(br);
                }
                skills = new LearnSkill[skillMax];
                for (var i = 0; i < skills.Length; ++i) {
                    skills[i] = new LearnSkill(br);
                }
            }

            public DropItem GetDropItem(int index) {
                return items[index];
            }
            public LearnSkill GetLearnSkill(int index) {
                return skills[index];
            }
        }
    }

    /// <summary>
    /// Map object definitions keyed by id. Text fields are stored in a separate string section of
    /// the same byte array and referenced from records by int keys.
    /// </summary>
    public class MapObjectTable {
        private Dictionary<int, Param> nodes;

        public MapObjectTable(byte[] bytes) {
            if (!ReadTable(bytes)) {
                Debug.LogError("failed read table");
            }
        }

        private bool ReadTable(byte[] bytes) {
            ByteReader reader = new ByteReader(bytes);
            if (reader.ReadInt8() != 'B'
             || reader.ReadInt8() != 'T'
             || reader.ReadInt8() != 'L'
             || reader.ReadInt8() != 'R') {
                return false;
            }
            int count = reader.ReadInt32();
            nodes = new Dictionary<int, Param>(count);
            int tableOffset = reader.ReadInt32();
            // The fourth header int is handed, with the whole byte array, to CreateTableString,
            // which returns a key → string map; the records that follow use those keys.
            Dictionary<int, string> stringList = Carving.Utility.CreateTableString(bytes, reader.ReadInt32());
            for (var i = 0; i < count; ++i) {
                // A string key missing from stringList makes the Param constructor throw
                // KeyNotFoundException.
                Param param = new Param(reader, stringList);
                nodes.Add(param.id, param);
            }
            return true;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id, which the drop code and ItemTable.Compare
        /// depend on finding.
        /// </summary>
        public Param this[int id] {
            get {
                return nodes[id];
            }
        }

        public int Count {
            get {
                return nodes.Count;
            }
        }

        /// <summary>
        /// Coroutine that shows each entry as id:name:detail in the message window, then yields
        /// every frame while GameManager.WaitTouch is true, so entries advance one per touch.
        /// </summary>
        public IEnumerator DebugInfo() {
            foreach (var pair in nodes) {
                CommonObjects.messageWindow.Push(Utility.ReplaceTagText(pair.Value.id + ":" + pair.Value.Name + ":" + pair.Value.detail));
                GameManager.StartWaitMessage(MessageWindow.Type.Normal);

                while (GameManager.WaitTouch) {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// A 32-bit mask; Lift = 1 &lt;&lt; 31 makes the raw value negative, which the mask indexer
        /// handles.
        /// </summary>
        [Flags]
        public enum Flag {
            None            = 0,
            Lift            = (1 << 31),    //= 0x80000000,
            EnemyLift       = (1 << 30),    //= 0x40000000,
            Stand           = (1 << 29),    //= 0x20000000,
            PutIn           = (1 << 28),    //= 0x10000000,
            Player          = (1 << 27),    //= 0x08000000,
            Fellow          = (1 << 26),    //= 0x04000000,
            NPC             = (1 << 25),    //= 0x02000000,
            Enemy           = (1 << 24),    //= 0x01000000,
            Filter          = (1 << 23),    //= 0x00800000,
            NoDamage        = (1 << 22),    //= 0x00400000,
            NoThrowDamage   = (1 << 21),    //= 0x00200000,
            NoMove          = (1 << 20),    //= 0x00100000,
            Hitting         = (1 << 19),    //= 0x00080000,
            Slash           = (1 << 18),    //= 0x00040000,
            Sting           = (1 << 17),    //= 0x00020000,
            Strike          = (1 << 16),    //= 0x00010000,
            Heat            = (1 << 15),    //= 0x00008000,
            Cold            = (1 << 14),    //= 0x00004000,
            CanTame         = (1 << 13),    //= 0x00002000,
            CanInvitation   = (1 << 12),    //= 0x00001000,
            ForceResist     = (1 << 11),    //= 0x00000800,
            FellowNoLift    = (1 << 10),    //= 0x00000400,
            NoPutInDamaged  = (1 << 9),     //= 0x00000200,
        }

        public class Param {
            public readonly int             id;
            public readonly sbyte           level;
            public readonly string          name;
            private readonly string         nickname;
            public readonly string          resource;
            public readonly string          detail;
            public readonly Flag            flag;
            private readonly short[]        basicParams;
            private readonly short[]        extendParams;
            public readonly sbyte           moveUp;
            public readonly sbyte           moveDown;
            public readonly sbyte           throwDistance;

            public readonly float           lifeRecover;
            public readonly float           staminaRecover;
            public readonly float           spiritRecover;

            public Param(ByteReader br, Dictionary<int, string> stringList) {
                // Array sizes come from the Status enum member counts. The file must hold exactly
                // that many shorts per record, in enum order, and the indexers use the enum value
                // as the array index, which lines up only when members are numbered from 0 with no
                // gaps.
                basicParams = new short[Enum.GetValues(typeof(Status.BasicParameters)).Length];
                extendParams = new short[Enum.GetValues(typeof(Status.ExtendParameters)).Length];
                id          = br.ReadInt32();
                level       = br.ReadInt8();
                // Four string keys follow the level, in the order name, nickname, resource,
                // detail; resource is what DropItemSet uses to load the prefab.
                name        = stringList[br.ReadInt32()];
                nickname    = stringList[br.ReadInt32()];
                resource    = stringList[br.ReadInt32()];
                detail      = stringList[br.ReadInt32()];
                flag        = (Flag)br.ReadInt32();
                for (var i = 0; i < basicParams.Length; ++i) {
                    basicParams[i] = br.ReadInt16();
                }
                for (var i = 0; i < extendParams.Length; ++i) {
                    extendParams[i] = br.ReadInt16();
                }
                moveUp          = br.ReadInt8();
                moveDown        = br.ReadInt8();
                throwDistance   = br.ReadInt8();

                // The three recover values are the record's last fields and are read as floats.
                lifeRecover     = br.ReadFloat();
                staminaRecover  = br.ReadFloat();
                spiritRecover   = br.ReadFloat();
            }

            public short this[Status.BasicParameters p] {
                get {
                    return basicParams[(int)p];
                }
            }

            public short this[Status.ExtendParameters p] {
                get {
                    return extendParams[(int)p];
                }
            }

            /// <summary>
            /// Returns true only if every bit of the requested mask is set.
            /// </summary>
            public bool this[Flag flag] {
                get {
                    return (this.flag & flag) == flag;
                }
            }

            /// <summary>
            /// For the Player object this returns the save data nickname. Otherwise it returns the
            /// table nickname when it is non-empty, else FullName; for example, an empty nickname
            /// on an item falls back to its converted name.
            /// </summary>
            public string Name {
                get {
                    if (this[Flag.Player]) {
                        return CommonObjects.saveManager.saveData.player.nickname;
                    }
                    return nickname.Length > 0 ? nickname : FullName;
                }
            }

            /// <summary>
            /// Non-player names are passed through RichTextToSimpleOnelineText, while NamePlateName
            /// below returns the stored name unconverted.
            /// </summary>
            public string FullName {
                get {
                    if (this[Flag.Player]) {
                        return CommonObjects.saveManager.saveData.player.simpleName;
                    }
                    return Utility.RichTextToSimpleOnelineText(name);
                }
            }

            public string NamePlateName {
                get {
                    if (this[Flag.Player]) {
                        return CommonObjects.saveManager.saveData.player.name;
                    }
                    return name;
                }
            }
        }
    }

    /// <summary>
    /// Map definitions keyed by map id; a lookup miss falls back to the starting map instead of
    /// returning null.
    /// </summary>
    public class MapTable {
        public static readonly int itemSetMax = 4;

        private Dictionary<int, Param> nodes;

        public MapTable(byte[] bytes) {
            if (!ReadTable(bytes)) {
                Debug.LogError("failed read table");
            }
        }

        private bool ReadTable(byte[] bytes) {
            ByteReader reader = new ByteReader(bytes);
            if (reader.ReadInt8() != 'B'
             || reader.ReadInt8() != 'T'
             || reader.ReadInt8() != 'L'
             || reader.ReadInt8() != 'R') {
                return false;
            }
            int count = reader.ReadInt32();
            nodes = new Dictionary<int, Param>(count);
            int tableOffset = reader.ReadInt32();
            int rateCoef = reader.ReadInt32();
            for (var i = 0; i < count; ++i) {
                Param param = new Param(reader);
                nodes.Add(param.id, param);
            }
            return true;
        }

        /// <summary>
        /// An unknown id returns the map whose id is ParamTable.MapInit, so ParamTable.ReadTable
        /// must have run first, and that map must exist or the indexer throws.
        /// </summary>
        public Param this[int id] {
            get {
                Param param;
                if (nodes.TryGetValue(id, out param)) {
                    return param;
                }
                return nodes[ParamTable.MapInit];
            }
        }

        public int Count {
            get {
                return nodes.Count;
            }
        }

        public class Param {
            public readonly int     id;
            public readonly string  name;
            public readonly string  detail;
            public readonly string  bundle;
            private readonly int[]  itemSets;

            public Param(ByteReader br) {
                id = br.ReadInt32();
                // The inner ReadInt32 runs first, so each string is stored inline as a length
                // prefix followed by its data, unlike MapObjectTable's string section.
                name = br.ReadString(br.ReadInt32());
                detail = br.ReadString(br.ReadInt32());
                bundle = br.ReadString(br.ReadInt32());
                // Exactly itemSetMax ids per map; GetItemSetID throws for an index outside 0 to
                // itemSetMax - 1.
                itemSets = new int[itemSetMax];
                for (var i = 0; i < itemSets.Length; ++i) {
                    itemSets[i] = br.ReadInt32();
                }
            }

            public int GetItemSetID(int index) {
                return itemSets[index];
            }
        }
    }

    /// <summary>
    /// Global tuning values. Every public static property is filled by SetValue from the key/value
    /// table, so each property name must appear as a key in the file.
    /// </summary>
    public static class ParamTable {
        public static int   PlayerID            { get; private set; }
        public static float AvoidMax            { get; private set; }
        public static float AvoidCoef           { get; private set; }
        public static int   LevelMax            { get; private set; }
        public static int   LevelInit           { get; private set; }
        public static int   MoneyMax            { get; private set; }
        public static int   MapInit             { get; private set; }
        public static int   CampInit            { get; private set; }
        public static int   ItemBagMax          { get; private set; }
        public static int   RareBagMax          { get; private set; }
        public static int   ItemBoxMax          { get; private set; }
        public static int   ItemBoxStackMax     { get; private set; }
        public static string NameInit           { get; private set; }
        public static int   ThrowItemStamina    { get; private set; }
        public static int   ThrowCharacterStamina   { get; private set; }
        public static int   CarryStamina        { get; private set; }
        public static float FadeTime            { get; private set; }
        public static float DeadMoneyRate       { get; private set; }
        public static int   DeadMoneyMax        { get; private set; }
        public static float DeadLostItemRate    { get; private set; }
        public static float DeadLostExpRate     { get; private set; }
        public static float ThrowDamageCoef     { get; private set; }
        public static float ThrownDamageCoef    { get; private set; }
        public static float HeightDamageCoef    { get; private set; }
        public static float HeightDamageCoefMin { get; private set; }
        public static float HeightDamageCoefMax { get; private set; }
        public static float DirectionDamageCoef { get; private set; }
        public static float HeightAvoidCoef     { get; private set; }
        public static float HeightAvoidCoefMin  { get; private set; }
        public static float HeightAvoidCoefMax  { get; private set; }
        public static float DirectionAvoidCoef  { get; private set; }
        public static string WebSiteURL         { get; private set; }
        public static string GooglePlayURL      { get; private set; }
        public static string AppStoreURL        { get; private set; }
        public static int   BasicParameterMax   { get; private set; }
        public static int   StaminaMinimum      { get; private set; }
        public static string ReplenishItems     { get; private set; }
        public static float TameStaminaRate     { get; private set; }
        public static float TameStaminaMin      { get; private set; }
        public static float TameLevelRate       { get; private set; }
        public static float SummonSpiritRate    { get; private set; }
        public static float SummonSpiritMin     { get; private set; }
        public static float SummonLevelRate     { get; private set; }
        public static float RandomThrowRate     { get; private set; }
        public static float LiftRate            { get; private set; }
        public static int   MakeRouteRangePlayer{ get; private set; }
        public static int   MakeRouteTimesPlayer{ get; private set; }
        public static int   MakeRouteRangeEnemy { get; private set; }
        public static int   MakeRouteTimesEnemy { get; private set; }
        public static int   MakeRouteRangeFellow{ get; private set; }
        public static int   MakeRouteTimesFellow{ get; private set; }
        public static int   NearEnemyRange      { get; private set; }
        public static float FallDamageRate      { get; private set; }
        public static int   FallDamageGapMax    { get; private set; }
        public static float RandomMotionRate    { get; private set; }
        public static float SkillSetCostIntercept   { get; private set; }
        public static float SkillSetCostCoef    { get; private set; }
        public static int   BgmVolumeDefault    { get; private set; }
        public static int   SeVolumeDefault     { get; private set; }
        public static int   TouchSensitivityDefault     { get; private set; }
        public static int   MessageAlphaDefault { get; private set; }
        public static int   FarClipDefault      { get; private set; }
        public static int   DrawDistanceDefault { get; private set; }
        public static int   CameraSpeedDefault  { get; private set; }
        public static float BuffStepLevelCoef   { get; private set; }
        public static int   StomachMax          { get; private set; }
        public static float StomachDelta        { get; private set; }
        public static float PowerMax            { get; private set; }
        public static float PowerWeaponDelta    { get; private set; }
        public static float PowerArmorDelta     { get; private set; }
        public static float PowerAccessoryDelta { get; private set; }
        public static float ExchangeDelta       { get; private set; }
        public static float SleepSpiritDelta    { get; private set; }
        public static float DegenerateAffectRate { get; private set; }
        public static int   DefaultDegenerateStep { get; private set; }
        public static int   DefaultDegenerateDamage { get; private set; }
        public static int   DefaultJamStep      { get; private set; }
        public static string AdMobAppIdAndroidTrial { get; private set; }
        public static string AdMobAdUnitIdAndroidTrial { get; private set; }
        public static string AdMobAppIdAndroid  { get; private set; }
        public static string AdMobAdUnitIdAndroid { get; private set; }
        public static string AdMobAppIdiOS      { get; private set; }
        public static string AdMobAdUnitIdiOS   { get; private set; }
        public static float AdMobFrequency      { get; private set; }
        public static string ChargesMessage     { get; private set; }
        public static string DownloadMessage    { get; private set; }
        public static int   ShortcutNum         { get; private set; }

        /// <summary>
        /// Returns false on a bad tag without touching any property; otherwise it reads count pairs
        /// of length-prefixed strings and assigns them all.
        /// </summary>
        public static bool ReadTable(byte[] bytes) {
            ByteReader reader = new ByteReader(bytes);
            if (reader.ReadInt8() != 'B'
             || reader.ReadInt8() != 'T'
             || reader.ReadInt8() != 'L'
             || reader.ReadInt8() != 'R') {
                return false;
            }
            int count = reader.ReadInt32();
            Dictionary<string, string> nodes = new Dictionary<string, string>(count);
            int tableOffset = reader.ReadInt32();
            int rateCoef = reader.ReadInt32();
            for (var i = 0; i < count; ++i) {
                string key = reader.ReadString(reader.ReadInt32());
                string value = reader.ReadString(reader.ReadInt32());
                // A repeated key throws ArgumentException from Add.
                nodes.Add(key, value);
            }

            SetValue(nodes);
            return true;
        }

        private static void SetValue(Dictionary<string, string> nodes) {
            // GetProperties() with no arguments returns public static properties too, so every
            // property declared above is visited.
            PropertyInfo[] pis = typeof(ParamTable).GetProperties();
            foreach (var pi in pis) {
                // Assignment is chosen by property type: int and float are parsed and string is
                // stored as is. A missing key throws KeyNotFoundException and malformed text
                // throws FormatException, which stops the assignment of the remaining properties.
                if (pi.PropertyType == typeof(int)) {
                    pi.SetValue(null, Int32.Parse(nodes[pi.Name], CultureInfo.InvariantCulture), null);
                }
                else if (pi.PropertyType == typeof(float)) {
                    // InvariantCulture makes "0.5" parse as one half even on a device whose locale
                    // uses a comma as the decimal separator.
                    pi.SetValue(null, Single.Parse(nodes[pi.Name], CultureInfo.InvariantCulture), null);
                }
                else if (pi.PropertyType == typeof(string)) {
                    pi.SetValue(null, nodes[pi.Name], null);
                }
                else {
                }
            }
        }

        /// <summary>
        /// Because of Conditional, call sites of this method are compiled out unless RLDEBUG is
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("RLDEBUG")]
        public static void PushParamString() {
            PropertyInfo[] pis = typeof(ParamTable).GetProperties();
            foreach (var pi in pis) {
            }
        }

        [System.Diagnostics.Conditional("RLDEBUG")]
        private static void Test() {
        }
    }

    /// <summary>
    /// Quest definitions keyed by quest id; a lookup miss returns null.
    /// </summary>
    public class QuestTable {
        public static readonly int itemMax = 4;

        private Dictionary<int, Param> nodes;

        public QuestTable(byte[] bytes) {
            if (!ReadTable(bytes)) {
                Debug.LogError("failed read table");
            }
        }

        private bool ReadTable(byte[] bytes) {
            ByteReader reader = new ByteReader(bytes);
            if (reader.ReadInt8() != 'B'
             || reader.ReadInt8() != 'T'
             || reader.ReadInt8() != 'L'
             || reader.ReadInt8() != 'R') {
                return false;
            }
            int count = reader.ReadInt32();
            nodes = new Dictionary<int, Param>(count);
            int tableOffset = reader.ReadInt32();
            int rateCoef = reader.ReadInt32();
            for (var i = 0; i < count; ++i) {
                Param param = new Param(reader);
                nodes.Add(param.id, param);
            }
            return true;
        }

        /// <summary>
        /// Skips quests flagged Data, and for the rest adds the save data's event entry only when
        /// one already exists for that quest id. List order follows dictionary enumeration.
        /// </summary>
        public List<Save.EventData> GetQuestList() {
            List<Save.EventData> list = new List<Save.EventData>(Count);
            foreach (var pair in nodes) {
                if (pair.Value[Flag.Data]) {
                    continue;
                }
                Save.EventData eventData = CommonObjects.saveManager.saveData.GetEventDataNoAdd(pair.Key);
                if (eventData != null) {
                    list.Add(eventData);
                }
            }
            return list;
        }

        public Param this[int id] {
            get {
                Param param;
                nodes.TryGetValue(id, out param);
                return param;
            }
        }

        public int Count {
            get {
                return nodes.Count;
            }
        }

        /// <summary>
        /// Read from a single signed byte, so Data at bit 7 makes the raw value negative after the
        /// cast; the mask check still works.
        /// </summary>
        [Flags]
        public enum Flag {
            Data = (1 << 7),    //= 0x80,
        }

        /// <summary>
        /// Reward slot with the same layout and Valid rule as LevelTable.DropItem.
        /// </summary>
        public class DropItem {
            public readonly int id;
            public readonly sbyte num;

            public DropItem(ByteReader br) {
                id = br.ReadInt32();
                num = br.ReadInt8();
            }
            public bool Valid() {
                return id > 0;
            }
        }

        /// <summary>
        /// Three fields read in order: one byte, one int, one byte.
        /// </summary>
        public class LearnData {
            public readonly sbyte   recipe;
            public readonly int     learnID;
            public readonly sbyte   skillLevel;

            public LearnData(ByteReader br) {
                recipe      = br.ReadInt8();
                learnID     = br.ReadInt32();
                skillLevel  = br.ReadInt8();
            }
        }

        public class Param {
            public readonly int             id;
            public readonly int             no;
            private readonly Flag           flag;
            public readonly string          name;
            public readonly int             client;
            public readonly int             mapID;
            public readonly int             exp;
            public readonly int             money;
            private readonly DropItem[]     items;
            public readonly LearnData       learnData;

            /// <summary>
            /// The field order is id, no, a one-byte flag, a length-prefixed name, client, mapID,
            /// exp, money, itemMax DropItems and then LearnData, which must match the file layout
            /// exactly.
            /// </summary>
            public Param(ByteReader br) {
                id  = br.ReadInt32();
                no  = br.ReadInt32();
                flag= (Flag)br.ReadInt8();
                name = br.ReadString(br.ReadInt32());
                client = br.ReadInt32();
                mapID = br.ReadInt32();
                exp = br.ReadInt32();
                money = br.ReadInt32();
                items = new DropItem[itemMax];
                for (var i = 0; i < items.Length; ++i) {
                    items[i] = new DropItem(br);
                }
                learnData = new LearnData(br);
            }

            /// <summary>
            /// Valid indices are 0 to itemMax - 1.
            /// </summary>
            public DropItem GetDropItem(int index) {
                return items[index];
            }

            public bool this[Flag flag] {
                get {
                    return (this.flag & flag) == flag;
                }
            }
        }

    }
}
