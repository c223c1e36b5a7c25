/*
 * Loads the "DebugInit" text asset from the "debug" bundle and runs it as a Lua coroutine. Before
 * the script is compiled, a ScriptCommand instance is registered under the global name "event", so
 * the script can call its methods. The loop resumes the coroutine with no yield back to Unity, so
 * the whole script finishes before InitDebug ends. Each command writes straight into the shared
 * save data (player stats, event records, camps, challenge level) or pushes entries into the item,
 * skill and recipe bags held on CommonObjects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using UnityEngine;
using AssetBundles;
using Carving;

namespace RogueLive {
	public class DebugInit {
		/// <summary>
		/// Coroutine that yields only while the asset request is pending. After that it compiles
		/// and drives the script to completion in a single step.
		/// </summary>
		public static IEnumerator InitDebug() {
			var req = AssetCache.LoadAssetAsync("debug", "DebugInit", typeof(TextAsset));
			yield return AssetCache.WaitRequest(req);
			string text = req.GetAsset<TextAsset>().text;
			var script = new LuaManager();
			script.Import<ScriptCommand>("event", new ScriptCommand());
			script.CompileCoroutine(text);
			script.CreateCoroutine();
			while(!script.Finished()){
				script.Resume();
			}
		}
		/// <summary>
		/// The MoonSharpUserData attribute lets MoonSharp wrap this class. MoonSharpVisible(true)
		/// exposes each private method to the script by its C# name.
		/// </summary>
		[MoonSharpUserData]
		class ScriptCommand{
			[MoonSharpVisible(true)]
			void debug(string text){
			}
			[MoonSharpVisible(true)]
			void challenge(int level){
				CommonObjects.saveManager.saveData.challengeLevel = level;
			}
			[MoonSharpVisible(true)]
			void set(int eventID, int index, float value){
				bool tmp;
				// tmp receives the out flag from GetEventData and is never read. Only the returned
				// record is changed.
				Save.EventData data = CommonObjects.saveManager.saveData.GetEventData(eventID, out tmp);
				data[index] = value;
			}
			[MoonSharpVisible(true)]
			void start(int eventID){
				var _ = CommonObjects.questTable[eventID] != null;
				CommonObjects.saveManager.saveData.GetEventData(eventID, out _);
			}
			[MoonSharpVisible(true)]
			void complete(int eventID){
				var _ = CommonObjects.questTable[eventID] != null;
				var data = CommonObjects.saveManager.saveData.GetEventData(eventID, out _);
				// Marks the event record complete by setting endStep to 1, whatever it held
				// before.
				data.endStep = 1;
			}
			[MoonSharpVisible(true)]
			void level(int value){
				CommonObjects.saveManager.saveData.player.Level = value;
			}
			[MoonSharpVisible(true)]
			void exp(int value){
				CommonObjects.saveManager.saveData.player.Exp = value;
			}
			[MoonSharpVisible(true)]
			void money(int value){
				CommonObjects.saveManager.saveData.player.Money = value;
			}
			[MoonSharpVisible(true)]
			void male(bool value){
				CommonObjects.saveManager.saveData.player.male = value;
			}
			[MoonSharpVisible(true)]
			void parameters(params short[] values){
			}
			[MoonSharpVisible(true)]
			void bases(float life, float stamina, float spirit, float resistance, float mentaldefence){
				CommonObjects.saveManager.saveData.player.life = life;
				CommonObjects.saveManager.saveData.player.stamina = stamina;
				CommonObjects.saveManager.saveData.player.spirit = spirit;
				CommonObjects.saveManager.saveData.player.resistance = resistance;
				CommonObjects.saveManager.saveData.player.mentalDefence = mentaldefence;
			}
			[MoonSharpVisible(true)]
			void bag(int id, int num){
				// The item state carries only the id. Every other field keeps its default before
				// the item is pushed.
				var state = new MapObjectState{id = id};
				ItemBag.AutoPush(state, num, null);
			}
			[MoonSharpVisible(true)]
			void box(int id, int num){
				var state = new MapObjectState{id = id};
				CommonObjects.itemBox.Push(state, num, null);
			}
			[MoonSharpVisible(true)]
			void skill(int id, int level = 1, bool set = true){
				var state = new SkillState{id = id, level = level, set = set};
				CommonObjects.skillBag.Push(state, null);
			}
			[MoonSharpVisible(true)]
			void recipe(int id){
				CommonObjects.recipeBag.Push(id);
			}
			[MoonSharpVisible(true)]
			void camp(int id){
				// Keeps camps free of duplicates and in ascending order. For example, camps [2,5]
				// plus camp(3) gives [2,3,5], and a second camp(5) changes nothing.
				if(!CommonObjects.saveManager.saveData.camps.Contains(id)){
					CommonObjects.saveManager.saveData.camps.Add(id);
					CommonObjects.saveManager.saveData.camps.Sort();
				}
			}
			[MoonSharpVisible(true)]
			void lastcamp(int id){
				CommonObjects.saveManager.saveData.campID = id;
			}
			[MoonSharpVisible(true)]
			void equip(int weapon, int head, int body, int accessory1, int accessory2){
			}
			[MoonSharpVisible(true)]
			void name(string str){
				// The same string is written to both name and simpleName.
				CommonObjects.saveManager.saveData.player.name = str;
				CommonObjects.saveManager.saveData.player.simpleName = str;
			}
			[MoonSharpVisible(true)]
			void nickname(string str){
				CommonObjects.saveManager.saveData.player.nickname = str;
			}
		}
	}
}
