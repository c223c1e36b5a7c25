/*
 * Loads skill-up rows grouped by skill id. Each row has a level threshold and either a recipe id
 * or a skill id with a skill level. LearnSkillorRecipe takes a SkillState, collects the rows whose
 * threshold is at or below the state's level, and grants each one through CommonObjects.recipeBag
 * or CommonObjects.skillBag, with an optional message. It then recurses into every skill it
 * grants. The recipe, map object and skill tables in CommonObjects must already be loaded.
 */
using System.Collections.Generic;
using UnityEngine;
using Carving;

namespace RogueLive
{
    public class SkillUpTable
    {
        public class Param
        {
            public readonly int id;
            public readonly sbyte level;
            /// <summary>
            /// Nonzero means learnID is a recipe id; zero means learnID is a skill id learned at
            /// skillLevel.
            /// </summary>
            public readonly sbyte recipe;
            public readonly int learnID;
            public readonly sbyte skillLevel;

            public Param(ByteReader br)
            {
                id = br.ReadInt32();
                level = br.ReadInt8();
                recipe = br.ReadInt8();
                learnID = br.ReadInt32();
                skillLevel = br.ReadInt8();
            }
        }

        Dictionary<int, List<Param>> nodes;

        public SkillUpTable(byte[] bytes)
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
                Param item = new Param(br);
                List<Param> list;
                // Several rows can share one id, one per unlock; they are kept in file order.
                if (nodes.TryGetValue(item.id, out list))
                    list.Add(item);
                else
                {
                    list = new List<Param>();
                    list.Add(item);
                    nodes.Add(item.id, list);
                }
            }

            return true;
        }

        /// <summary>
        /// Always returns a new list, which is empty when the id has no rows. The list holds every
        /// row with level &lt;= the given level. For example, rows at 1, 3 and 5 with level 3 yield
        /// the rows at 1 and 3.
        /// </summary>
        private List<Param> GetLearnList(int id, int level)
        {
            List<Param> list = new List<Param>();
            List<Param> org;
            if(nodes.TryGetValue(id,out org))
            {
                for(int i = 0, c = org.Count; i< c; i++)
                {
                    Param p = org[i];
                    if (p.level <= level)
                        list.Add(p);
                }
            }
            return list;
        }

        /// <summary>
        /// messageWait selects GameManager.PushWaitMessage over a direct message-window push.
        /// failedMessage adds a message when a bag's Push returns false.
        /// </summary>
        public void LearnSkillorRecipe(SkillState state, bool messageWait, bool failedMessage)
        {
            List<Param> list = GetLearnList(state.id, state.level);

            for (int i = 0, c = list.Count; i < c; i++)
            {
                Param uplearn = list[i];

                string message = null;

                if (uplearn.recipe != 0)
                {
                    // The recipe's itemID is used only to fetch the display name from
                    // mapObjectTable; a missing id in either table throws KeyNotFoundException.
                    RecipeTable.Param r = CommonObjects.recipeTable[uplearn.learnID];
                    MapObjectTable.Param obj = CommonObjects.mapObjectTable[r.itemID];

                    // A false result from Push is reported as the recipe already being owned.
                    if (CommonObjects.recipeBag.Push(uplearn.learnID))
                    {
                        message = "レシピ:" + obj.Name + "を手に入れた";
                    }
                    else if(failedMessage)
                    {
                        message = "レシピ:" + obj.Name + "は既に持っている";
                    }

                    if (message != null)
                    {
                        if (messageWait)
                        {
                            GameManager.PushWaitMessage(message);
                        }
                        else
                        {
                            CommonObjects.messageWindow.Push(message);
                        }
                    }
                }
                else
                {
                    // The granted skill's level comes from the row, not from the state that
                    // unlocked it.
                    SkillState learnState = new SkillState { id = uplearn.learnID, level = uplearn.skillLevel };
                    SkillTable.Param learn = CommonObjects.skillTable[learnState.id];

                    if (CommonObjects.skillBag.Push(learnState, learn))
                    {
                        message = "スキル:" + learn.name + learnState.LevelString() + "を習得した";
                    }
                    else if(failedMessage)
                    {
                        message = "スキル:" + learn.name + learnState.LevelString() + "は習得済み";
                    }

                    if (message != null)
                    {
                        if (messageWait)
                        {
                            GameManager.PushWaitMessage(message);
                        }
                        else
                        {
                            CommonObjects.messageWindow.Push(message);
                        }
                    }

                    // The recursion runs whether or not Push succeeded, so rows for an
                    // already-owned skill are still processed at that skill's level.
                    LearnSkillorRecipe(learnState, messageWait, failedMessage);
                }
            }
        }
    }
}
