/*
 * Static helpers used across the game, most of them reading or writing the shared state on
 * CommonObjects and GameManager. SortCharacter orders candidate targets by distance. GetItem,
 * GetExp, PushSkill and PushRecipe add rewards and queue messages, and LostProcess takes money,
 * experience and items away. MoveCamp, GetItem and ChangeObject are coroutines: the caller must
 * drive them, and ChangeObject hands back its new object through the last value it yields.
 * ReplaceTagText expands bracket tags in display text by looking up names in the data tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using AssetBundles;
using TMPro;
using RogueLive.Save;

namespace RogueLive {
	public static class Utility {
		/// <summary>
		/// Prefixes for parameterised tags in ReplaceTag. "[player?" and "[male?" carry two options
		/// split by ':', and the others carry a numeric table id.
		/// </summary>
		private static readonly string tagPlayerMale = "[player?";
		private static readonly string tagMale = "[male?";
		private static readonly string tagName = "[name:";
		private static readonly string tagFullName = "[fullname:";
		private static readonly string tagSkill = "[skill:";
		private static readonly string tagWord = "[word:";
		private static readonly string tagMap = "[map:";
		private static readonly string tagDetail = "[detail:";
		private static readonly char[] separator = {':'};
		/// <summary>
		/// The lazy ".*?" ends each match at the first ']', so "[a] and [b]" yields two matches
		/// rather than one spanning both.
		/// </summary>
		private static readonly Regex tagRegex = new Regex(@"\[.*?\]");
		/// <summary>
		/// Unity's Random.value, which lies in the range 0 to 1 inclusive.
		/// </summary>
		public static float RandomValue {get {return UnityEngine.Random.value;}}
		/// <summary>近い順に並び替える</summary>
		/// <remarks>
		/// 距離が同じ場合、基準がプレイヤーか味方なら敵を、
		/// 基準が敵ならプレイヤーか味方を先にする
		/// キャラクター以外は後に回す
		/// </remarks>
		/// <param name="objs">並び替える配列</param>
		/// <param name="obj">基準になるオブジェクト</param>
		/// <param name="box">距離を調べるボックス</param>
		public static void SortCharacter(List<MapObject> objs, MapObject obj, MapNodeBox box) {
			// Ascending by the distance from each candidate's forward box to the reference
			// position. On equal distance, characters come before non-characters. Between two
			// characters, a player or fellow reference puts enemies first, and an enemy reference
			// puts the player and fellows first.
			objs.Sort((MapObject x, MapObject y) => {
				int xdist = x.GetForwardBox().GetDistance(x.pos, obj.pos, box);
				int ydist = y.GetForwardBox().GetDistance(y.pos, obj.pos, box);
				if(xdist == ydist) {
				if(x.IsCharacter && y.IsCharacter) {
					if(obj.IsPlayer || obj.info.state[MapObjectState.Flag.Fellow]){
					if(x.info.state[MapObjectState.Flag.Enemy] != y.info.state[MapObjectState.Flag.Enemy]){
						return x.info.state[MapObjectState.Flag.Enemy] ? -1 : 1;
					}
					}
					else if(obj.info.state[MapObjectState.Flag.Enemy]){
					if((x.IsPlayer || x.info.state[MapObjectState.Flag.Fellow]) != (y.IsPlayer || y.info.state[MapObjectState.Flag.Fellow])){
						return (x.IsPlayer || x.info.state[MapObjectState.Flag.Fellow]) ? -1 : 1;
					}
					}
				}
				else if(x.IsCharacter) {
					return -1;
				}
				else if(y.IsCharacter) {
					return 1;
				}
				// List.Sort is not stable, so items that compare equal may end up in any order.
				return 0;
				}
				else {
				return xdist - ydist;
				}
		    });
		}
		public delegate void DropMap(string name);
		public delegate void PutInBag(string name, int num);
		public delegate void PutInRare(string name, int num);
		/// <summary>アイテムを入手し、しまえない分は足元に落とす</summary>
		/// <param name="state">アイテム情報</param>
		/// <param name="num">アイテム個数</param>
		/// <param name="parent">落とす人</param>
		/// <param name="putInBag">袋にしまった個数を受け取る</param>
		/// <param name="putInRare">貴重品袋にしまった個数を受け取る</param>
		/// <param name="dropMap">落としたアイテムを受け取る</param>
		public static IEnumerator GetItem(MapObjectState state, int num, MapObject parent, PutInBag putInBag, PutInRare putInRare, DropMap dropMap) {
			// Example: num 5 with room for 3 gives 3 into the bag and 2 dropped. Items without the
			// PutIn flag are all dropped.
			MapObjectTable.Param mapObjectParam = CommonObjects.mapObjectTable[state.id];
			ItemTable.Param itemParam = CommonObjects.itemTable[state.id];
			int putInNum = 0;
			int dropNum = 0;
			if(!mapObjectParam[MapObjectTable.Flag.PutIn]) {
				dropNum = num;
			}
			else {
				putInNum = Mathf.Min(ItemBag.AutoPutInNum(state, itemParam), num);
				dropNum = num - putInNum;
			}
			if(putInNum > 0) {
				// The callback fires only when AutoPush returns non-null. The item's Rare flag
				// chooses between the rare callback and the bag callback.
				if(ItemBag.AutoPush(state, putInNum, itemParam) != null){
				if(itemParam[ItemTable.Flag.Rare]){
					putInRare(mapObjectParam.Name, putInNum);
				}
				else{
					putInBag(mapObjectParam.Name, putInNum);
				}
				}
			}
			if(dropNum > 0) {
				// The prefab is loaded once, and one object is created for each dropped unit at
				// the dropper's position. dropMap is reported only for objects that
				// MoveRoundOrDestroy places.
				var req = AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
				yield return AssetCache.WaitRequest(req);
				for(int i = 0; i < dropNum; i++) {
					var dropObj = GameManager.Map.InstantiateMapObject(state, parent.pos, MapDirection.Get8dirsTo4dirs(parent.dir), req.GetAsset<GameObject>());
					if(GameManager.Map.MoveRoundOrDestroy(dropObj, parent.dir, false, true)){
						dropMap(mapObjectParam.Name);
					}
				}
			}
		}
		/// <summary>経験値取得</summary>
		/// <param name="exp">取得する経験値量</param>
		public static void GetExp(int exp) {
			// Non-positive amounts are ignored. Otherwise the experience is added and the level is
			// recomputed from the new total, and the method stops if the level did not rise.
			if(exp <= 0) {
				return;
			}
			int beforeLevel = CommonObjects.saveManager.saveData.player.Level;
			CommonObjects.saveManager.saveData.player.Exp += exp;
			CommonObjects.messageWindow.PushPlayer("経験値" + exp + "を取得");
			int afterLevel = CommonObjects.levelTable.SearchLevel(CommonObjects.saveManager.saveData.player.Exp);
			if(beforeLevel >= afterLevel) {
				return;
			}
			CommonObjects.saveManager.saveData.player.Level = afterLevel;
			GameManager.Player.LevelUpNamaPlate();
			GameManager.PushWaitMessage(string.Format("レベルが{0}から{1}にアップ！", beforeLevel, afterLevel));
			// Items are given only for newly reached levels, but skills are pushed for every level
			// from 1. Example: going from level 3 to 5 gives items from levels 4 and 5 and skills
			// from levels 1 to 5. The learned message shows only when Push returns true, while
			// LearnSkillorRecipe runs for every valid skill.
			for(int level = 1; level <= afterLevel; level++) {
				var param = CommonObjects.levelTable[level];
				if(level > beforeLevel) {
					for(int j = 0; j < LevelTable.itemMax; j++) {
						var dropItem = param.GetDropItem(j);
						if(dropItem.Valid()) {
							var itemState = new MapObjectState{id = dropItem.id};
							if(CommonObjects.rareBag.Push(itemState, dropItem.num, null) != null){
								var mapObject = CommonObjects.mapObjectTable[dropItem.id];
								GameManager.PushWaitMessage(mapObject.Name + "を" + dropItem.num + "個貴重品袋に入れた");
							}
						}
					}
				}
				for(int j = 0; j < LevelTable.skillMax; j++) {
					var learnSkill = param.GetLearnSkill(j);
					if(learnSkill.Valid()) {
						var skillState = new SkillState{id = learnSkill.id, level = learnSkill.level};
						var skillParam = CommonObjects.skillTable[learnSkill.id];
						if(CommonObjects.skillBag.Push(skillState, skillParam)){
						GameManager.PushWaitMessage("スキル:" + skillParam.name + skillState.LevelString() + "を習得した");
						}
						CommonObjects.skillUpTable.LearnSkillorRecipe(skillState, true, false);
					}
				}
			}
			// Starts showing the messages queued above with PushWaitMessage.
			GameManager.StartWaitMessage(MessageWindow.Type.Normal);
		}
		/// <summary>拠点移動</summary>
		/// <param name="campID">拠点番号</param>
		public static IEnumerator MoveCamp(int campID) {
			// Before the map changes, any item waiting to be bagged is stowed, the lifted object
			// is dropped and the bag is organised. The target map and camp ids are then recorded
			// in the backup data.
			if(GameManager.Player.CheckPutInBagItem()) {
				GameManager.Player.PutInBagItem();
			}
			DropLiftedObject(GameManager.Player.liftUpObject, false);
			CommonObjects.itemBag.OrganizeItems();
			var campParam = CommonObjects.campTable[campID];
			var mapParam = CommonObjects.mapTable[campParam.mapID];
			CommonObjects.mapBackupData.mapID = mapParam.id;
			CommonObjects.mapBackupData.campID = campParam.id;
			//死亡時のプレーヤーの待ちはマップアウトイベントの間だけ外す (外さないとイベントの終了待ちが終わらない)
			var hold = GameManager.Player.motherFlow.Running();
			if(hold) {
				GameManager.Player.motherFlow.PopFront();
			}
			yield return GameManager.Event.ActivateEvent(Events.ActivateFlag.MapOut);
			if(hold) {
				// The entry restored to the front of the flow is JobWait, which always returns
				// true, not the entry that was popped.
				GameManager.Player.motherFlow.PushFront(JobWait);
			}
			// The save data is pointed at the new camp before it is serialised and saved. The
			// common data is saved only when the slot save reports no error, and each outcome
			// pushes its own system message.
			CommonObjects.saveManager.saveData.mapEntryID = 0;
			CommonObjects.saveManager.saveData.campID = campParam.id;
			CommonObjects.saveManager.saveData.startCamp = true;
			CommonObjects.saveManager.Serialize(mapParam.id);
			yield return CommonObjects.saveManager.Save(CommonObjects.saveManager.commonData.currentSlot);
			if(CommonObjects.saveManager.error == SaveManager.Error.None) {
				yield return CommonObjects.saveManager.SaveCommon();
				if(CommonObjects.saveManager.error == SaveManager.Error.None) {
					CommonObjects.messageWindow.PushSystem("No." + CommonObjects.saveManager.commonData.currentSlot + "にセーブをしました");
				}
				else {
					CommonObjects.messageWindow.PushSystem("共通データのセーブに失敗しました");
				}
			}
			else {
				CommonObjects.messageWindow.PushSystem("No." + CommonObjects.saveManager.commonData.currentSlot + "のセーブに失敗しました");
			}
			CommonObjects.bagWindow.CloseBag();
			CommonObjects.hintTable.PushHint();
			CommonObjects.MoveMap();
			// The scene name pads the map id to four digits, so id 12 loads "Map0012".
			var req = AssetCache.LoadLevelAsync(mapParam.bundle, string.Format("Map{0:d4}", mapParam.id), false);
			yield return AssetCache.WaitRequest(req);
		}
		/// <summary>オブジェクトを変身/成長させるメソッド</summary>
		/// <param name="obj">リプレイスさせるオブジェクト</param>
		/// <param name="id">リプレイスさせる先の番号</param>
		public static IEnumerator ChangeObject(MapObject obj, int id) {
			// The old object is taken off its node first so it does not block the CheckExist test
			// for the new one. The new object copies the old flags and position with the current
			// step. On success it replaces the old object and is yielded; otherwise the old object
			// is put back, the new one destroyed, and null is yielded.
			var mapObjectParam = CommonObjects.mapObjectTable[id];
			var req = AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
			yield return AssetCache.WaitRequest(req);
			var oldBox = obj.GetForwardBox();
			GameManager.Map.RemoveMapObjectFromNode(obj.pos, obj.info.type, oldBox);
			var state = new MapObjectState{id = mapObjectParam.id, flag = obj.info.state.flag, step = CommonObjects.Step};
			var newObj = GameManager.Map.InstantiateMapObject(state, obj.pos, MapDirection.Get8dirsTo4dirs(obj.dir), req.GetAsset<GameObject>());
			var newBox = newObj.GetForwardBox();
			if(GameManager.Map.CheckExist(newObj, obj.pos, newBox)) {
				GameManager.Map.SetMapObjectToNode(newObj, obj.pos, newBox);
				DropLiftedObject(obj.liftUpObject, true);
				obj.Destroy();
				yield return newObj;
			}
			else {
				GameManager.Map.SetMapObjectToNode(obj, obj.pos, oldBox);
				newObj.Destroy();
				yield return null;
			}
		}
		/// <summary>影の描画方法を設定する</summary>
		/// <param name="type">影の描画指定</param>
		public static void SetShadow(int type) {
			// 0 selects soft shadows, 1 hard shadows, and any other value none. Every object
			// tagged "Shadow" is expected to carry a Light component.
			LightShadows shadowType = LightShadows.None;
			switch(type) {
			    case 0:
				shadowType = LightShadows.Soft;
				break;
			    case 1:
				shadowType = LightShadows.Hard;
				break;
			    default:
				break;
			}
			foreach(var obj in GameObject.FindGameObjectsWithTag("Shadow")) {
				obj.GetComponent<Light>().shadows = shadowType;
			}
		}
		/// <summary>リッチテキストを通常テキストにするメソッド</summary>
		/// <param name="text">変換するテキスト</param>
		public static string RichTextToSimpleOnelineText(string text) {
			// Removes newlines and every lazily matched <...> span, so "<b>A</b>\nB" becomes "AB".
			return Regex.Replace(text, "\n|<.*?>", string.Empty);
		}
		public static bool JobWait() {
			return true;
		}
		/// <summary>
		/// Detaches the lifted object from its carrier and turns off the carrier's Lift animation
		/// while the carrier's Life is above 0. With floating set and the spot free, the object
		/// stays where it is. Otherwise it is moved around, and if that fails the method recurses
		/// into whatever the object was itself carrying.
		/// </summary>
		public static void DropLiftedObject(MapObject liftObj, bool floating = false) {
			// リフト上げていた最後のオブジェが落ちる
			if(liftObj == null) {
				return;
			}
			if(liftObj.underObject.Life > 0.0f) {
				(liftObj.underObject as CharacterObject).BoolAnimation("Lift", false);
			}
			liftObj.underObject.liftUpObject = null;
			liftObj.underObject = null;
			MapNodeBox box = liftObj.GetForwardBox();
			if(floating && GameManager.Map.CheckExist(liftObj, liftObj.pos, box)) {
				GameManager.Map.SetMapObjectToNode(liftObj, liftObj.pos, box);
				liftObj.SetPosLiftObject();
			}
			else if(GameManager.Map.MoveRoundOrDestroy(liftObj, liftObj.dir, false, false)) {
				liftObj.SetPosLiftObject();
			}
			else {
				DropLiftedObject(liftObj.liftUpObject, floating);
			}
		}
		public static void PlayAttackSE(MapObject obj, MapObjectTable.Flag motion = MapObjectTable.Flag.None) {
			// Heat plays the fire sound first, then Cold the ice sound. Otherwise a given motion
			// picks the matching Slash, Sting or Strike sound, falling back to the type flags.
			// Example: type Slash|Sting plays Sting for a Sting motion and Slash for no motion.
			MapObjectTable.Flag type = obj.GetAttackFlag();
			if((type & MapObjectTable.Flag.Heat) != 0) {
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Fire);
			}
			else if((type & MapObjectTable.Flag.Cold) != 0) {
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Ice);
			}
			else if(motion != 0) {
				if((type & MapObjectTable.Flag.Slash) != 0 && motion == MapObjectTable.Flag.Slash) {
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Slash);
				}
				else if((type & MapObjectTable.Flag.Sting) != 0 && motion == MapObjectTable.Flag.Sting) {
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Sting);
				}
				else if((type & MapObjectTable.Flag.Strike) != 0 && motion == MapObjectTable.Flag.Strike) {
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Strike);
				}
				else {
					PlayAttackTypeSE(type);
				}
			}
			else {
				PlayAttackTypeSE(type);
			}
		}
		private static void PlayAttackTypeSE(MapObjectTable.Flag type) {
			if((type & MapObjectTable.Flag.Slash) != 0) {
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Slash);
			}
			else if((type & MapObjectTable.Flag.Sting) != 0) {
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Sting);
			}
			else if((type & MapObjectTable.Flag.Strike) != 0) {
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Strike);
			}
			else {
				// With none of the three flags set, the Strike sound is still played.
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Strike);
			}
		}
		public static bool WithinEyesight(MapObject eyeObject, MapObject target, int width) {
			// The target is in sight when the absolute signed direction difference returned by
			// DirDiff is at most width.
			int dir = MapDirection.DirDiff(eyeObject.dir, MapDirection.GetHorizontalDirection(eyeObject.pos, target.pos));
			return Mathf.Abs(dir) <= width;
		}
		private static string ReplaceTag(Match match){
			// Exact tags are tested first, then prefixed tags by IndexOf. The tag body is the text
			// between the prefix and the closing ']', so "[male?he:she]" gives "he" for a male
			// player and "she" otherwise. For id tags, a parse or lookup exception falls through
			// and returns the tag text unchanged.
			string capture = match.Value;
			if(capture == "[player]"){
				return GameManager.Player.Name;
			}
			else if(capture == "[tap]"){
				return IsTouch() ? "タップ" : "クリック";
			}
			else if(capture == "[pinch]"){
				return IsTouch() ? "ピンチ（二本指）" : "ホイール回転";
			}
			else if(capture == "[longtap]"){
				return IsTouch() ? "長押し" : "長押し（右クリック）";
			}
			else if(capture.IndexOf(tagPlayerMale) >= 0){
				var tag = capture.Substring(tagPlayerMale.Length, capture.Length - tagPlayerMale.Length - 1);
				var texts = tag.Split(separator);
				var male = CommonObjects.saveManager.saveData.player.male ? texts[0] : texts[1];
				return GameManager.Player.Name + male;
			}
			else if(capture.IndexOf(tagMale) >= 0){
				var tag = capture.Substring(tagMale.Length, capture.Length - tagMale.Length - 1);
				var texts = tag.Split(separator);
				return CommonObjects.saveManager.saveData.player.male ? texts[0] : texts[1];
			}
			else if(capture.IndexOf(tagName) >= 0){
				var tag = capture.Substring(tagName.Length, capture.Length - tagName.Length - 1);
				try {
					var id = int.Parse(tag);
					return CommonObjects.mapObjectTable[id].Name;
				}
				catch(Exception) {
				}
			}
			else if(capture.IndexOf(tagFullName) >= 0){
				var tag = capture.Substring(tagFullName.Length, capture.Length - tagFullName.Length - 1);
				try {
					var id = int.Parse(tag);
					return CommonObjects.mapObjectTable[id].FullName;
				}
				catch(Exception) {
				}
			}
			else if(capture.IndexOf(tagDetail) >= 0){
				var tag = capture.Substring(tagDetail.Length, capture.Length - tagDetail.Length - 1);
				try {
					var id = int.Parse(tag);
					// The detail text is itself run through ReplaceTagText, so tags inside it are
					// expanded too.
					return ReplaceTagText(CommonObjects.mapObjectTable[id].detail);
				}
				catch(Exception) {
				}
			}
			else if(capture.IndexOf(tagSkill) >= 0){
				var tag = capture.Substring(tagSkill.Length, capture.Length - tagSkill.Length - 1);
				try {
					var id = int.Parse(tag);
					return CommonObjects.skillTable[id].name;
				}
				catch(Exception) {
				}
			}
			else if(capture.IndexOf(tagWord) >= 0){
				var tag = capture.Substring(tagWord.Length, capture.Length - tagWord.Length - 1);
				try {
					var id = int.Parse(tag);
					return CommonObjects.wordTable[id].text;
				}
				catch(Exception) {
				}
			}
			else if(capture.IndexOf(tagMap) >= 0){
				var tag = capture.Substring(tagMap.Length, capture.Length - tagMap.Length - 1);
				try {
					var id = int.Parse(tag);
					return CommonObjects.mapTable[id].name;
				}
				catch(Exception) {
				}
			}
			return capture;
		}
		private static bool IsTouch(){
			// Only Android and iPhone builds count as touch platforms, which picks the tap and
			// pinch wording.
			switch(Application.platform){
			case RuntimePlatform.Android:
			case RuntimePlatform.IPhonePlayer:
				return true;
			default:
				return false;
			}
		}
		/// <summary>
		/// Extension method: every regex match in the text is replaced with the result of
		/// ReplaceTag.
		/// </summary>
		public static string ReplaceTagText(this string text){
			return tagRegex.Replace(text, ReplaceTag);
		}
		/// <summary>
		/// Because of the Conditional attribute, calls to Test are removed unless RLDEBUG is
		/// defined.
		/// </summary>
		[System.Diagnostics.Conditional("RLDEBUG")]
		public static void Test() {
		}
		/// <summary>
		/// Returns true when the object's category has its damage filter turned on in the settings,
		/// checking player, enemy, fellow and item in that order.
		/// </summary>
		public static bool DamageFilter(MapObject obj) {
			if(obj.IsPlayer && CommonObjects.saveManager.commonData.settings.playerDamageFilter) {
				return true;
			}
			else if(obj.info.state[MapObjectState.Flag.Enemy] && CommonObjects.saveManager.commonData.settings.enemyDamageFilter) {
				return true;
			}
			else if(obj.info.state[MapObjectState.Flag.Fellow] && CommonObjects.saveManager.commonData.settings.fellowDamageFilter) {
				return true;
			}
			else if((obj.IsPassItem || obj.IsNotPassItem) && CommonObjects.saveManager.commonData.settings.itemDamageFilter) {
				return true;
			}
			return false;
		}
		public static int PickingLevel(MapObject obj) {
			// Ranks Picking effects ahead of other effects, and higher Picking levels ahead of
			// lower ones.
			Comparison<Effects.Base> comparison = (Effects.Base x, Effects.Base y) => {
				bool xPicking = x.param.type == Effects.Type.Picking;
				bool yPicking = y.param.type == Effects.Type.Picking;
				if(xPicking && !yPicking) {
					return -1;
				}
				if(!xPicking && yPicking) {
					return 1;
				}
				if(xPicking && yPicking) {
					return (y as Effects.Picking).GetLevel() - (x as Effects.Picking).GetLevel();
				}
				return -1;
			};
			// The result is the larger of the equipped-effect and passive-skill picking levels, or
			// 0 when neither is found.
			int level = 0;
			var picking = obj.GetEffect(comparison) as Effects.Picking;
			if(picking != null){
			level = Mathf.Max(level, picking.GetLevel());
			}
			picking = (obj as CharacterObject).GetPassiveSkillEffect(comparison) as Effects.Picking;
			if(picking != null){
			level = Mathf.Max(level, picking.GetLevel());
			}
			return level;
		}
		public static void PushRecipe(int id){
			var recipeParam = CommonObjects.recipeTable[id];
			var itemParam = CommonObjects.mapObjectTable[recipeParam.itemID];
			// Push returns false for a recipe that is already held, which selects the "already
			// have" message.
			if(CommonObjects.recipeBag.Push(id)){
				CommonObjects.messageWindow.Push("レシピ：" + itemParam.Name + "を手に入れた");
			}
			else {
				CommonObjects.messageWindow.Push("レシピ：" + itemParam.Name + "は既に持っている");
			}
		}
		public static void PushSkill(int id, int level){
			var state = new SkillState{id = id, level = level};
			var param = CommonObjects.skillTable[id];
			if(CommonObjects.skillBag.Push(state, param)){
				GameManager.PushWaitMessage("スキル:" + param.name + state.LevelString() + "を習得した");
			}
			else {
				GameManager.PushWaitMessage("スキル:" + param.name + state.LevelString() + "は習得済み");
			}
			// Runs whether or not the skill was new. The last argument is true here, unlike the
			// call in GetExp.
			CommonObjects.skillUpTable.LearnSkillorRecipe(state, true, true);
		}
		public static void UpdateScrollText(TextMeshProUGUI text){
			// スクロールテキスト用　モバイルではやらない
			switch(Application.platform){
				case RuntimePlatform.Android:
				case RuntimePlatform.IPhonePlayer:
					break;
				default:
					text.ForceMeshUpdate();
					break;
			}
		}
		public static void LostProcess(float moneyRate, float expRate, float itemRate){
			// The bag is walked backwards because Pop may remove the current entry. Each valid
			// item without NoLost or Organized loses one unit when the random roll is at most
			// itemRate.
			for(int i = CommonObjects.itemBag.Count - 1; i >= 0; i--){
				var node = CommonObjects.itemBag[i];
				if(node.state.Valid()){
					var itemParam = CommonObjects.itemTable[node.state.id];
					if(!itemParam[ItemTable.Flag.NoLost]){
						if(!node.state[MapObjectState.Flag.Organized]){
							if( RandomValue <= itemRate){
								CommonObjects.itemBag.Pop(node, 1);
								CommonObjects.messageWindow.Push(CommonObjects.mapObjectTable[itemParam.id].Name + "を失った……");
							}
						}
					}
				}
			}
		  // CB変動
			var mcb = Mathf.Min(CommonObjects.saveManager.saveData.player.Money * moneyRate, ParamTable.DeadMoneyMax);
			var cb = Mathf.CeilToInt(mcb);
			if(cb > 0){
				CommonObjects.saveManager.saveData.player.Money -= cb;
				CommonObjects.messageWindow.PushPlayer(cb+"CB失った……");
			}
		  // 経験値変動
			var level = CommonObjects.saveManager.saveData.player.level;
			var exp1 = CommonObjects.levelTable[level].exp;
			var exp2 = CommonObjects.levelTable[level + 1].exp;
			var mexp = Mathf.Min( (exp2 - exp1) * expRate , CommonObjects.saveManager.saveData.player.Exp - exp1 );
			var exp = Mathf.CeilToInt(mexp);
			if(exp > 0){
				CommonObjects.saveManager.saveData.player.Exp -= exp;
				CommonObjects.messageWindow.PushPlayer(exp+"の経験値を失った……");
			}
		}
		public static void GetEquipInfo(EquipTable.Param equipParam, StringBuilder text) {
			// Appends the equip level line, then one line for each parameter that is not zero.
			// Zeros are skipped, and {0,7} right-aligns each name to width 7.
			text.Append(string.Format("\n\n<mspace=2.0em>装備可能レベル:{0}</mspace>\n", equipParam.equipLevel));
			for(int i = 0, max = Status.ExtendParametersList.Length; i < max; i++) {
				short add = equipParam[(Status.ExtendParameters)i];
				if(add > 0) {
					text.Append(string.Format("<mspace=2.0em>{0,7}:{1}</mspace>\n", Status.GetParamName((Status.ExtendParameters)i), add));
				}
				else if(add < 0) {
					text.Append(string.Format("<mspace=2.0em>{0,7}:{1}</mspace>\n", Status.GetParamName((Status.ExtendParameters)i), add));
				}
			}
		}
	}
}
