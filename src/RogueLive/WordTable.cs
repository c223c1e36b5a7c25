/*
 * Loads id-to-text records keyed by id, using the same header check and skipped header ints as the
 * other tables. Each record stores its text inline, read with a length-style value that precedes
 * it, rather than through the shared string dictionary used by SkillTable.
 */
using System.Collections.Generic;
using UnityEngine;
using Carving;

namespace RogueLive
{
    public class WordTable
    {
        public class Param
        {
            public readonly int id;
            public readonly string text;

            public Param(ByteReader br)
            {
                id = br.ReadInt32();
                // The inner ReadInt32 runs first and supplies the argument to ReadString, so that
                // value must come directly before the text in the record.
                text = br.ReadString(br.ReadInt32());
            }
        }

        Dictionary<int, Param> nodes;

        public WordTable(byte[] bytes)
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
            nodes = new Dictionary<int, Param>(itemCount);

            // skip array start
            br.ReadInt32();

            // skip array count
            br.ReadInt32();

            // set all items.
            for (int i = 0; i < itemCount; i++)
            {
                Param item = new Param(br);
                // A repeated id makes Add throw ArgumentException, which stops loading partway.
                nodes.Add(item.id, item);
            }

            return true;
        }

        public Param this[int index]
        {
            get
            {
                // An id that is not in the table throws KeyNotFoundException.
                return nodes[index];
            }
        }
    }
}
