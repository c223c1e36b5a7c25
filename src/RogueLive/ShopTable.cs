/*
 * Groups shop entries by a uid that precedes each record in the table. Each record is that uid
 * followed by a Param holding only an id. Records sharing a uid are collected into one list in
 * file order. The header layout and failure handling match the other tables: a bad magic is only
 * logged.
 */
using System.Collections.Generic;
using UnityEngine;
using Carving;

namespace RogueLive
{
    public class ShopTable
    {
        public class Param
        {
            public readonly int id;

            public Param(ByteReader br)
            {
                id = br.ReadInt32();
            }
        }

        Dictionary<int, List<Param>> nodes;

        public ShopTable(byte[] bytes)
        {
            if(!ReadTable(bytes))
            {
                Debug.LogError("failed read table");
            }
        }

        bool ReadTable(byte[] bytes)
        {
            ByteReader br = new ByteReader(bytes);

            // is bytes header ?
            if (br.ReadInt8() != 'B' || br.ReadInt8() != 'T' || br.ReadInt8() != 'L' || br.ReadInt8() != 'R')
                return false;

            // get header param.
            int itemCount = br.ReadInt32();

            nodes = new Dictionary<int, List<Param>>();

            // skip array start
            br.ReadInt32();

            // skip array count
            br.ReadInt32();

            // set all items.
            for (int i = 0; i < itemCount; i++)
            {
                // The uid is read before the Param and is not stored in it, so it exists only as
                // the dictionary key.
                int uid = br.ReadInt32();
                Param item = new Param(br);
                List<Param> list;
                // The first record for a uid creates its list; later ones append. For example,
                // uids 3, 3, 7 give a list of two for 3 and a list of one for 7.
                if (nodes.TryGetValue(uid, out list))
                    list.Add(item);
                else
                {
                    list = new List<Param>();
                    list.Add(item);
                    nodes.Add(uid, list);
                }
            }

            return true;
        }

        public List<Param> this[int id]
        {
            get
            {
                // Returns the stored list itself, so changes made by a caller alter the table; an
                // unknown uid throws KeyNotFoundException.
                return nodes[id];
            }
        }
    }
}
