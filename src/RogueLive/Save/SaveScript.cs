/*
 * Runs Lua scripts that may edit a SaveData during saving and loading. Save and Load each fetch
 * their script text from the events asset bundle. They give the script a ScriptCommand bound to
 * that SaveData under the name event, then run it to completion. The script can call only the
 * ScriptCommand methods marked MoonSharpVisible. Each of these removes or caps entries in the
 * bags, recipes, skills, camps, fellows, equipment, map objects or events.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Carving;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using AssetBundles;

namespace RogueLive.Save {
    public class SaveScript {
        public static IEnumerator Save(SaveData saveData) {
            // Waiting for the asset is the only step that spans frames. After CompileCoroutine and
            // CreateCoroutine, the loop resumes the script until it finishes, all within one
            // frame.
            var req = AssetCache.LoadAssetAsync("events", "SaveScript", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            var text = req.GetAsset<TextAsset>().text;
            var script = new LuaManager();
            script.Import("event", new ScriptCommand(saveData));
            script.CompileCoroutine(text);
            script.CreateCoroutine();
            while (!script.Finished()) script.Resume();
        }

        public static IEnumerator Load(SaveData saveData) {
            // Same steps as Save, using the LoadScript asset.
            var req = AssetCache.LoadAssetAsync("events", "LoadScript", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            var text = req.GetAsset<TextAsset>().text;
            var script = new LuaManager();
            script.Import("event", new ScriptCommand(saveData));
            script.CompileCoroutine(text);
            script.CreateCoroutine();
            while (!script.Finished()) script.Resume();
        }

        /// <summary>
        /// MoonSharpUserData lets an instance be handed to Lua, and MoonSharpVisible(true) exposes
        /// each marked method to scripts even though it is private.
        /// </summary>
        [MoonSharpUserData]
        class ScriptCommand {
            private readonly SaveData saveData;
            public ScriptCommand(SaveData saveData) {
                this.saveData = saveData;
            }

            /// <summary>
            /// Accepts a message from the script and ignores it.
            /// </summary>
            [MoonSharpVisible(true)]
            private void debug(string text) {
            }

            /// <summary>
            /// subitembag, subitemrarebag and subitembox each cap one item's count in one of the
            /// three stored bags through SubItemBag.
            /// </summary>
            [MoonSharpVisible(true)]
            private void subitembag(int id, int num) {
                SubItemBag(saveData.itemBag, id, num);
            }

            [MoonSharpVisible(true)]
            private void subitemrarebag(int id, int num) {
                SubItemBag(saveData.rareBag, id, num);
            }

            [MoonSharpVisible(true)]
            private void subitembox(int id, int num) {
                SubItemBag(saveData.itemBox, id, num);
            }

            /// <summary>
            /// Lowers the count of id in bag to num when it is higher; with 5 held and num 3, two
            /// are removed. An id missing from the item table, or a count already at or below num,
            /// leaves the bag unchanged.
            /// </summary>
            private void SubItemBag(ItemBag bag, int id, int num) {
                ItemTable.Param param = CommonObjects.itemTable[id];
                if (param == null) return;
                MapObjectState state = new MapObjectState { id = id };
                int count = bag.CountNum(state, param);
                if (count <= num) return;
                // Items with stack 0 are removed one Pop at a time; stackable items are removed by
                // a single Pop of the excess.
                if (param.stack == 0) {
                    for (int i = 0; i < (count - num); i++) {
                        bag.Pop(state);
                    }
                } else {
                    bag.Pop(state, count - num);
                }
            }

            [MoonSharpVisible(true)]
            private void eraserecipe(params int[] ids) {
                // Each listed id is popped from the recipe bag; with no ids nothing changes.
                for (int i = 0, length = ids.Length; i < length; i++) {
                    saveData.recipeBag.Pop(ids[i]);
                }
            }

            [MoonSharpVisible(true)]
            private void eraseskill(params int[] ids) {
                // Each listed id is popped from the skill bag.
                for (int i = 0, length = ids.Length; i < length; i++) {
                    saveData.skillBag.Pop(ids[i]);
                }
            }

            [MoonSharpVisible(true)]
            private void erasecamp(params int[] ids) {
                // List.Remove drops only the first matching camp id, and an id not in camps is
                // ignored.
                for (int i = 0, length = ids.Length; i < length; i++) {
                    saveData.camps.Remove(ids[i]);
                }
            }

            [MoonSharpVisible(true)]
            private void erasefellow(params int[] ids) {
                // With no ids every fellow is removed. Otherwise only fellows whose state id is
                // listed are removed, walking backwards so removals do not skip entries.
                if (ids.Length == 0) {
                    saveData.fellows.Clear();
                } else {
                    for (int i = saveData.fellows.Count - 1; i >= 0; i--) {
                        FellowData fellow = saveData.fellows[i];
                        if (System.Array.IndexOf(ids, fellow.state.id) >= 0) {
                            saveData.fellows.Remove(fellow);
                        }
                    }
                }
            }

            [MoonSharpVisible(true)]
            private void eraseequip(params int[] ids) {
                // With no ids every equipment slot is cleared; otherwise only slots whose id is
                // listed. Slots are cleared in place, so the array keeps its length.
                if (ids.Length == 0) {
                    for (int i = 0, length = saveData.player.equips.Length; i < length; i++) {
                        saveData.player.equips[i].Clear();
                    }
                } else {
                    for (int i = 0, length = saveData.player.equips.Length; i < length; i++) {
                        if (System.Array.IndexOf(ids, saveData.player.equips[i].id) >= 0) {
                            saveData.player.equips[i].Clear();
                        }
                    }
                }
            }

            [MoonSharpVisible(true)]
            private void erasemapitem(params int[] ids) {
                // Unlike erasefellow and eraseequip, an empty id list removes nothing here,
                // because IndexOf never finds a match.
                for (int i = 0, length = saveData.maps.Count; i < length; i++) {
                    List<MapObjectData> objs = saveData.maps[i].objs;
                    for (int j = objs.Count - 1; j >= 0; j--) {
                        MapObjectData obj = objs[j];
                        if (System.Array.IndexOf(ids, obj.state.id) >= 0) {
                            objs.Remove(obj);
                        }
                    }
                }
            }

            [MoonSharpVisible(true)]
            private void eraseevent(params int[] ids) {
                // Same rule as erasemapitem: only events whose id is listed are removed, and an
                // empty id list removes none.
                for (int i = saveData.events.Count - 1; i >= 0; i--) {
                    EventData ev = saveData.events[i];
                    if (System.Array.IndexOf(ids, ev.id) >= 0) {
                        saveData.events.Remove(ev);
                    }
                }
            }
        }
    }
}
