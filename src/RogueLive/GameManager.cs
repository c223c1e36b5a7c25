/*
 * Runs a turn-based map scene as a single MonoBehaviour instance: Awake queues startup jobs on a
 * JobFlow, and Update runs that flow each frame unless a touch-to-continue message is pending.
 * Startup waits for CommonObjects, builds the map and events, deserializes save data, places the
 * player and fellows, fades in, and then hands control to JobInput. JobInput turns the player's
 * chosen action into a job sequence (move, one-step, zero-step, lift, menu or camp). That sequence
 * updates, attacks, drops, ticks and removes map objects before it ends back at JobInput. The
 * static accessors other than Initialized dereference the instance, so they need a live
 * GameManager.
 */
using Carving;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
	public class GameManager : MonoBehaviour
	{
		// シーン参照
		static public bool Initialized { get { return instance != null && instance.init; } }
		/// <summary>
		/// Goes through map, which stays null until the InitMap coroutine runs, so Player is usable
		/// only after map creation has started.
		/// </summary>
		static public PlayerObject Player { get { return instance.map.player; } }
		static public MapManager Map { get { return instance.map; } }
		static public Events.EventManager Event { get { return instance.eventManager; } }
		static public AudioClip Bgm { get { return instance.bgmSerialized; } }
		static public int Frame { get { return instance.frame; } }
		static public bool WaitTouch { get { return instance.waitTouch; } }
		[SerializeField]
		Color backgroundColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
		[SerializeField]
		AudioClip bgmSerialized = null;
		// 更新
		static readonly float delayTime = 0.2f;
		/// <summary>
		/// Set in Awake and cleared in OnDestroy; a second GameManager's Awake would overwrite it.
		/// </summary>
		static GameManager instance = null;
		JobFlow flow = null;
		TouchInput touch = null;
		MapManager map = null;
		Events.EventManager eventManager = null;
		/// <summary>
		/// Scratch list for JobDecideObjectsActionAndMove, emptied at the end of each call.
		/// </summary>
		List<CharacterObject> attackObjs = null;
		/// <summary>
		/// FIFO of messages that are shown one per click while waitTouch is set.
		/// </summary>
		List<string> waitMessages = null;
		/// <summary>
		/// Becomes true only after fade-in in Init; it gates play-time counting and name-plate
		/// updates.
		/// </summary>
		bool init = false;
		/// <summary>
		/// While true, MessageEvent consumes clicks and the job flow is not updated.
		/// </summary>
		bool waitTouch = false;
		MessageWindow.Type messagetType = MessageWindow.Type.Normal;
		int frame = 0;
		void Awake()
		{
			instance = this;
			// The overlay takes raycasts during loading; Init turns this off once fade-in has
			// finished.
			CommonObjects.effectDisplay.RaycastTarget = true;
			// Startup order: JobInitMap and JobInit each pop themselves and start a coroutine, and
			// the Utility.JobWait queued behind each is what that coroutine's own PopFront removes
			// when it finishes.
			flow = new JobFlow(20);
			touch = new TouchInput();
			attackObjs = new List<CharacterObject>(32);
			waitMessages = new List<string>(8);
			messagetType = MessageWindow.Type.Normal;
			// 共通オブジェクト待ち
			flow.PushBack(JobWaitCommonObjects);
			// マップ生成
			flow.PushBack(JobInitMap);
			// 待ち
			flow.PushBack(Utility.JobWait);
			// 初期化
			flow.PushBack(JobInit);
			// 待ち
			flow.PushBack(Utility.JobWait);
		}
		void OnDestroy() { instance = null; }
		/// <summary>
		/// MessageEvent returns true while a message waits for a click, which skips flow.Update for
		/// that frame.
		/// </summary>
		void Update()
		{
			// メッセージイベント
			if (MessageEvent() == false)
			{
				// フロークラスで処理
				flow.Update();
			}
			// プレーヤー情報取得
			if (init)
			{
				// Loading and fade-in are not counted as play time.
				CommonObjects.Records.PlayTime += Time.deltaTime;
			}
			// デバッグ更新
			UpdateDebug();
			// デバッグ
			frame++;
		}
		void LateUpdate()
		{
			// 到達しているキャラクターの名前を更新
			if (init)
			{
				UpdateNamePlates();
			}
		}
		/// <summary>
		/// Lets code outside MonoBehaviours run coroutines on this instance, so they stop with this
		/// GameObject.
		/// </summary>
		static public Coroutine CallStartCoroutine(IEnumerator routine) { return instance.StartCoroutine(routine); }
		// オブジェクト待ち
		bool JobWaitCommonObjects()
		{
			// True keeps the flow here until CommonObjects reports it is ready.
			return !CommonObjects.init;
		}
		// マップ生成
		bool JobInitMap()
		{
			// Popping itself first means the coroutine's later PopFront removes the JobWait behind
			// this job, not this job.
			flow.PopFront();
			StartCoroutine(InitMap());
			return true;
		}
		IEnumerator InitMap()
		{
			map = new MapManager();
			eventManager = new Events.EventManager();
			// Save data is deserialized only after CreateMap completes; the PopFront afterwards
			// then releases the wait so JobInit can run.
			yield return map.CreateMap();
			CommonObjects.saveManager.Deserialize();
			flow.PopFront();
		}
		// 初期化
		bool JobInit()
		{
			flow.PopFront();
			StartCoroutine(Init());
			return true;
		}
		IEnumerator Init()
		{
			// adMob
			yield return CommonObjects.adMob.Start();
			// サウンドマネージャー
			CommonObjects.soundManager.PlayBGM(bgmSerialized);
			// メッセージウィンドウ
			{
				// The map header comes from the entry for the saved mapID, and its name is shown
				// centered.
				var p = CommonObjects.mapTable[CommonObjects.saveManager.saveData.mapID];
				CommonObjects.messageWindow.Push("<align=\"center\">～" + p.name + "～</align>");
				CommonObjects.messageWindow.Push(Utility.ReplaceTagText(p.detail));
			}
			// マップのイベント生成
			eventManager.CreateEvents();
			// プレーヤーの状態初期化（状態異常解除など）
			InitPlayerState();
			// プレーヤーの武器の装備完了まで待つ（装飾品の装備のタイミングなどを考慮するため）
			if (Player.equipItems[Status.EquipParts.Weapon].Valid())
			{
				// Equipping the weapon is awaited before the MapIn events run.
				yield return Player.EquipWeapon();
			}
			// マップへの侵入時のイベントを発生させる（発生イベント、インベントリのアイテムの効果など）
			yield return eventManager.ActivateEvent(Events.ActivateFlag.MapIn);
			// 仲間の初期化
			yield return InitFellows();
			// マップ移動のバックアップデータ削除
			CommonObjects.mapBackupData.Clear();
			// カメラ位置を合わせる
			CommonObjects.cameraController.SetFollowObject(Player.gameObject, true);
			CommonObjects.cameraController.FitLookPosition();
			CommonObjects.cameraController.mainCamera.backgroundColor = backgroundColor;
			// 各ウィンドウの初期化
			CommonObjects.menuWindow.CloseMenu();
			CommonObjects.statusWindow.gameObject.SetActive(true);
			CommonObjects.bagWindow.gameObject.SetActive(true);
			CommonObjects.shortcut.gameObject.SetActive(true);
			// 名前プレートの更新
			UpdateNamePlates();
			// 各オブジェクトの描画距離更新
			map.ForEachMapObjects(x => x.SetDrawDistance());
			// フェードイン
			CommonObjects.effectDisplay.FadeIn(0f);
			// Input stays blocked until the fade-in is complete.
			while (CommonObjects.effectDisplay.FadeRunning())
			{
				yield return null;
			}
			// アセットの開放
			Resources.UnloadUnusedAssets();
			// タッチ入力取得開始
			init = true;
			// effectDisplayの入力コントロールを無効に
			CommonObjects.effectDisplay.RaycastTarget = false;
			// フェードイン後のイベントを起動させる
			yield return eventManager.ActivateEvent(Events.ActivateFlag.FadeIn);
			// インプットに移行する
			flow.Clear();
			// Clear drops anything still queued, so JobInput becomes the only job.
			flow.PushBack(JobInput);
		}
		void InitPlayerState()
		{
			// A positive map entry ID takes priority over a camp ID; when both are zero the player
			// keeps the loaded position, and StatusAjustment runs in every case.
			if (CommonObjects.mapBackupData.mapEntryID > 0)
			{
				InitMapMove();
			}
			else if (CommonObjects.mapBackupData.campID > 0)
			{
				InitCampMove();
			}
			Player.StatusAjustment();
		}
		void InitMapMove()
		{
			// Finds the MapIn event whose first parameter equals the saved entry ID; when none
			// matches, the player is not moved.
			var ev = eventManager.SearchEvent(x => 
				x.type == Events.Type.MapIn &&
				(int)x.GetParam(0) == CommonObjects.mapBackupData.mapEntryID);
			if (ev != null)
			{
				map.ForceMove(Player, Player.pos, ev.info.pos, ev.info.dir, true);
			}
		}
		void InitCampMove()
		{
			// Finds the first map item that has an enabled Camp event whose first parameter equals
			// the saved camp ID.
			var ev = map.items.Find(x =>
			{
				var info = x.eventInfo;
				if (info != null)
				{
					for (int i = 0, imax = info.Count; i < imax; ++i)
					{
						var param = info[i];
						if (param.enable && param.type == Events.Type.Camp && (int)param.GetParam(0) == CommonObjects.mapBackupData.campID)
						{
							return true;
						}
					}
				}
				return false;
			});
			if (ev != null)
			{
				// Looks for a free standing node around the camp item; when none is valid, it
				// falls back to the item's position moved by (0, 0, -1), and the player is then
				// set facing South.
				var pos = map.GetStandNodeRound(Player, ev.pos, Player.GetForwardBox(), 1, MapDirection.Type.North, 1, 1, false);
				if (pos.InValid()) pos = ev.pos.GetMovedPos(0, 0, -1);
				map.ForceMove(Player, Player.pos, pos, MapDirection.Type.South, true);
			}
		}
		IEnumerator InitFellows()
		{
			// For each saved fellow it loads the prefab, spawns the fellow at the player's
			// position turned one step from the player's direction, and applies the saved state
			// only if MoveRoundOrDestroy returns true.
			for (int i = 0, imax = CommonObjects.saveManager.saveData.fellows.Count; i < imax; ++i)
			{
				var obj = CommonObjects.saveManager.saveData.fellows[i];
				var mapObjectParam = CommonObjects.mapObjectTable[obj.state.id];
				var req = AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
				yield return AssetCache.WaitRequest(req);
				var newObj = map.InstantiateMapObject(obj.state, Player.pos, MapDirection.Turn(Player.dir, 1), req.GetAsset<GameObject>());
				if (map.MoveRoundOrDestroy(newObj, newObj.dir, false, false))
				{
					obj.Deserialize(newObj);
				}
			}
		}
		// フローをオブジェクト動作に変更
		static public void PushUpdate()
		{
			// Replaces whatever is queued with a single object-update job.
			instance.flow.Clear();
			instance.flow.PushBack(instance.JobUpdateObjectsAction);
		}
		// オブジェクトが動作中かどうか判定
		static public bool Running()
		{
			return instance.MapObjectsRunning();
		}
		// 待ち用にメッセージを追加
		static public void PushWaitMessage(string message) { instance.waitMessages.Add(message); }
		// 追加した待ちメッセージの表示を開始
		static public void StartWaitMessage(MessageWindow.Type type = MessageWindow.Type.Normal)
		{
			// The first queued message is shown now and the rest one per click. Example: with
			// three messages, m1 shows here; the first click shows m2, and the second click shows
			// m3 and ends the wait. With none queued, the first click just ends the wait.
			instance.waitTouch = true;
			instance.messagetType = type;
			CommonObjects.messageWindow.DispTouchIcon(true);
			if (instance.waitMessages.Count > 0)
			{
				CommonObjects.messageWindow.Push(instance.waitMessages[0], type);
				instance.waitMessages.RemoveAt(0);
			}
		}
		bool MessageEvent()
		{
			// メッセージ表示
			if (waitTouch)
			{
				// タッチ取得
				if (touch.Update() == TouchInput.Result.Click)
				{
					// Clears shortcut and bag input so this click is not also taken as a game
					// action.
					JobClearInput();
					// クリック音
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					// 待ち中のメッセージがあるなら進める
					if (waitMessages.Count > 0)
					{
						CommonObjects.messageWindow.Push(waitMessages[0], messagetType);
						waitMessages.RemoveAt(0);
					}
					// 全てのメッセージを表示しきった
					if (waitMessages.Count == 0)
					{
						waitTouch = false;
						messagetType = MessageWindow.Type.Normal;
						CommonObjects.messageWindow.DispTouchIcon(false);
					}
				}
				return true;
			}
			return false;
		}
		// メッセージの表示を中断
		static public void FlushMessage()
		{
			// Shows every remaining message at once with the current type, then resets the wait
			// state as a final click would.
			for (int i = 0, imax = instance.waitMessages.Count; i < imax; ++i)
			{
				CommonObjects.messageWindow.Push(instance.waitMessages[i], instance.messagetType);
			}
			instance.waitMessages.Clear();
			instance.waitTouch = false;
			instance.messagetType = MessageWindow.Type.Normal;
			CommonObjects.messageWindow.DispTouchIcon(false);
		}
		/// <summary>
		/// Because of the Conditional attribute, calls to this method are compiled only when
		/// RLDEBUG is defined.
		/// </summary>
		[System.Diagnostics.Conditional("RLDEBUG")]
		void UpdateDebug()
		{
			if (Input.GetKeyDown(KeyCode.M))
			{
			}
			else if (Input.GetKeyDown(KeyCode.O))
			{
				// マップ上にある全てのオブジェクトを表示
				map.ForEachMapObjects(x => Debug.Log(x));
			}
			else if (Input.GetKeyDown(KeyCode.A))
			{
				// The A, D, F and W keys each toggle one DebugWindow flag.
				DebugWindow.NoAction = DebugWindow.NoAction == true ? false : true;
			}
			else if (Input.GetKeyDown(KeyCode.D))
			{
				DebugWindow.NoDamage = DebugWindow.NoDamage == true ? false : true;
			}
			else if (Input.GetKeyDown(KeyCode.F))
			{
				DebugWindow.FullPower = DebugWindow.FullPower == true ? false : true;
			}
			else if (Input.GetKeyDown(KeyCode.W))
			{
				DebugWindow.Winning = DebugWindow.Winning == true ? false : true;
			}
			else if (Input.GetKeyDown(KeyCode.I))
			{
				// Saves a screenshot whose file name is built from the current local time, down to
				// milliseconds.
				var now = System.DateTime.Now;
				ScreenCapture.CaptureScreenshot(string.Format(@"C:\Users\devuser\Desktop\cap{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}_{6:0000}.png", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond));
			}
		}
		// 名前プレート更新
		void UpdateNamePlates()
		{
			// Updates the player's name plate, then each character's.
			Player.UpdateNamePlate();
			var list = map.characters;
			for (int i = 0, n = list.Count; i < n; i++)
			{
				list[i].UpdateNamePlate();
			}
		}
		/// <summary>
		/// Move turn: all characters decide and non-attackers move, the queued Move, Lift and
		/// UseZeroStepSkill actions are executed, and the flow waits for movement to finish.
		/// Attacks, falling, end-of-step ticks and removal follow, then the next route node is
		/// tried before walking stops and input resumes.
		/// </summary>
		void SetMoveFlow()
		{
			// フローを移動に変更
			flow.Clear();
			flow.PushBack(JobDecideObjectsActionAndMove);
			flow.PushBack(JobStartMove);
			flow.PushBackWait(0.0f);
			flow.PushBack(JobUpdateMove);
			flow.PushBack(JobStartAttack);
			flow.PushBack(JobUpdateAttack);
			flow.PushBack(JobFallCharacters);
			flow.PushBack(JobUpdateObjectsAction);
			flow.PushBack(JobStepEndProcess);
			flow.PushBack(JobUpdateObjectsAction);
			flow.PushBack(JobDestroy);
			flow.PushBack(JobStartMoveNext);
			flow.PushBack(JobStopMove);
			flow.PushBack(JobClearInput);
			flow.PushBack(JobInput);
		}
		/// <summary>
		/// One-step turn: the player's action plays out first, then the delayTime pause, then every
		/// character commits a decision. Attacks resolve before moves, each followed by falling,
		/// and the step-end tick counts the turn.
		/// </summary>
		void SetOneStepFlow()
		{
			// タッチ入力を無効に
			flow.Clear();
			flow.PushBack(JobUpdateObjectsAction);
			flow.PushBackWait(delayTime);
			flow.PushBack(JobDecideObjectsAction);
			flow.PushBack(JobStartAttack);
			flow.PushBack(JobUpdateAttack);
			flow.PushBack(JobFallCharacters);
			flow.PushBack(JobUpdateObjectsAction);
			flow.PushBack(JobStartMove);
			flow.PushBackWait(0.0f);
			flow.PushBack(JobUpdateMove);
			flow.PushBack(JobFallCharacters);
			flow.PushBack(JobUpdateObjectsAction);
			flow.PushBack(JobStepEndProcess);
			flow.PushBack(JobUpdateObjectsAction);
			flow.PushBack(JobDestroy);
			flow.PushBack(JobStopMove);
			flow.PushBack(JobClearInput);
			flow.PushBack(JobInput);
		}
		/// <summary>
		/// No step passes here, since JobStepEndProcess is not queued; clearInput is false only for
		/// a plain turn.
		/// </summary>
		void SetZeroStepFlow(bool clearInput)
		{
			flow.Clear();
			flow.PushBack(JobUpdateObjectsAction);
			if (clearInput)
			{
				flow.PushBack(JobClearInput);
			}
			flow.PushBack(JobInput);
		}
		// 入力をクリア
		bool JobClearInput()
		{
			// Returns false so it runs once and the flow moves on.
			CommonObjects.shortcut.Clear();
			CommonObjects.bagWindow.Click();
			return false;
		}
		// 入力からフローを決定する
		bool JobInput()
		{
			// 待ち条件
			if (CommonObjects.messageWindow.operating ||
				CommonObjects.cameraController.operating ||
				CommonObjects.bagWindow.operating ||
				CommonObjects.shortcut.operating)
			{
				// No action is read while any of these windows is still busy.
				return true;
			}
			// プレーヤーからアクションを決定する
			var action = Player.DecideAction();
			// アクションを実行して可能な状態なら通常通り動作
			bool result = Player.ExecuteAction(action);
			// The action is reset even when it fails; on failure JobInput stays in front and tries
			// again next frame.
			Player.ResetAction();
			if (result == false) return true;
			// カラクターの動作を元にフローを決定する
			switch (action)
			{
				case MapObjectController.Decide.Move:
					CommonObjects.Records.WalkNum++;
					SetMoveFlow();
					break;
				case MapObjectController.Decide.Turn:
				case MapObjectController.Decide.ZeroStepEvent:
					// A turn keeps the pending input; a zero-step event clears it.
					SetZeroStepFlow(action != MapObjectController.Decide.Turn);
					break;
				case MapObjectController.Decide.Throw:
					CommonObjects.Records.ThrowItem++;
					SetOneStepFlow();
					break;
				case MapObjectController.Decide.Attack:
				case MapObjectController.Decide.OneStepEvent:
					SetOneStepFlow();
					break;
				case MapObjectController.Decide.Lift:
				case MapObjectController.Decide.TakeOutBag:
					// Lift and TakeOutBag both count toward LiftItem.
					CommonObjects.Records.LiftItem++;
					flow.Clear();
					flow.PushBack(JobUpdateObjectsAction);
					flow.PushBack(JobFallCharacters);
					flow.PushBack(JobUpdateObjectsAction);
					flow.PushBack(JobDestroy);
					flow.PushBack(JobClearInput);
					flow.PushBack(JobInput);
					break;
				case MapObjectController.Decide.Menu:
					CommonObjects.Records.OpenBag++;
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Bag);
					flow.Clear();
					flow.PushBack(JobStartMenu);
					flow.PushBack(JobMenu);
					flow.PushBack(JobClearInput);
					flow.PushBack(JobInput);
					break;
				case MapObjectController.Decide.Camp:
					flow.Clear();
					flow.PushBack(JobStartCamp);
					flow.PushBack(JobCamp);
					flow.PushBack(JobClearInput);
					flow.PushBack(JobInput);
					break;
				case MapObjectController.Decide.UseItem:
				case MapObjectController.Decide.UseOneStepSkill:
				case MapObjectController.Decide.Craft:
					SetOneStepFlow();
					break;
				case MapObjectController.Decide.UseZeroStepSkill:
					SetZeroStepFlow(true);
					break;
				default:
					// None（選択すらしていない）
					break;
			}
			return true;
		}
		/// <summary>
		/// Ticks the player, every item and every character once, then advances the global Step
		/// counter by one.
		/// </summary>
		bool JobStepEndProcess()
		{
			// 選択したキャラクター情報の残りターンを減らす
			Player.StepEndProcess();
			var items = map.items;
			for (int i = 0, imax = items.Count; i < imax; ++i)
			{
				items[i].StepEndProcess();
			}
			var characters = map.characters;
			for (int i = 0, imax = characters.Count; i < imax; ++i)
			{
				characters[i].StepEndProcess();
			}
			CommonObjects.Step++;
			CommonObjects.statusWindow.UpdateStatus();
			return false;
		}
		bool JobDestroy()
		{
			var objs = map.characters;
			// Iterating backwards keeps indices valid while destroyed entries are removed.
			for (int i = objs.Count - 1; i >= 0; --i)
			{
				var obj = objs[i];
				if (obj.Destroyed)
				{
					objs.Remove(obj);
					Destroy(obj.gameObject);
				}
			}
			var items = map.items;
			for (int i = items.Count - 1; i >= 0; --i)
			{
				var obj = items[i];
				if (obj.Destroyed)
				{
					items.Remove(obj);
					Destroy(obj.gameObject);
				}
			}
			return false;
		}
		// キャラクターの移動開始
		bool JobStartMove()
		{
			// Only Move, Lift and UseZeroStepSkill actions are executed here; attack-type actions
			// are left for StartAttack.
			var objs = map.characters;
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				var main = objs[i];
				// ノードに到着したフレームで動作を確定させる
				switch (main.GetAction())
				{
					case MapObjectController.Decide.Move:
					case MapObjectController.Decide.Lift:
					case MapObjectController.Decide.UseZeroStepSkill:
						// 動作を実行
						main.ExecuteAction(main.GetAction());
						// 動作をリセット
						main.ResetAction();
						break;
					default:
						break;
				}
			}
			return false;
		}
		/// <summary>
		/// A click stops the player's route movement only when no message or camera operation is
		/// running and no event is forcing the move.
		/// </summary>
		void CancelMove()
		{
			// プレーヤーが移動中ではないなら更新しない
			if (!CommonObjects.messageWindow.operating &&
				!CommonObjects.cameraController.operating &&
				Player.RouteMoving() &&
				!eventManager.ForceMoving)
			{
				// タッチ取得
				if (touch.Update() == TouchInput.Result.Click)
				{
					// クリック音
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					// 移動をキャンセル
					Player.StopMove();
				}
			}
		}
		// 移動の更新
		bool JobUpdateMove()
		{
			// 移動のキャンセル処理
			CancelMove();
			// 移動中だったら全オブジェクトを更新
			UpdateObjects();
			// 動作中判定
			return MapObjectsRunning();
		}
		// 次の移動を開始
		bool JobStartMoveNext()
		{
			// プレーヤーの残りの移動を確認する
			if (Player.RouteMoving())
			{
				// When another route node exists, SetMoveFlow replaces the queue, so JobStopMove
				// and the jobs after it do not run on this pass.
				if (Player.MoveNextRoute())
				{
					SetMoveFlow();
					return true;
				}
			}
			return false;
		}
		// 移動終了
		bool JobStopMove()
		{
			var objs = map.characters;
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				objs[i].BoolAnimation("Walk", false);
			}
			return false;
		}
		// 攻撃の開始
		bool StartAttack()
		{
			// キャラクターの攻撃開始
			var objs = map.characters;
			// Returns after the first attacker, so attacks run one at a time. Example: if A and B
			// both attack, the first call executes A's action; once nothing is running, the next
			// call finds B, since A's action was reset; the third call returns false.
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				var main = objs[i];
				// ノードに到着したフレームで動作を確定させる
				switch (main.GetAction())
				{
					case MapObjectController.Decide.Attack:
					case MapObjectController.Decide.Throw:
					case MapObjectController.Decide.UseOneStepSkill:
					case MapObjectController.Decide.SelfSkill:
						// 動作を実行
						main.ExecuteAction(main.GetAction());
						// 動作をリセット
						main.ResetAction();
						return true;
					default:
						break;
				}
			}
			return false;
		}
		bool JobStartAttack()
		{
			// When nobody attacks, the extra PopFront also moves the flow past the attack update.
			if (!StartAttack())
			{
				// 初回攻撃がないなら戻る
				flow.PopFront();
			}
			else
			{
				// アニメーションを止める
				JobStopMove();
			}
			return false;
		}
		// 攻撃の更新
		bool JobUpdateAttack()
		{
			CancelMove();
			UpdateObjects();
			if (!MapObjectsRunning())
			{
				// 攻撃を全てのキャラクターが終了
				// さらに攻撃が残っているなら続ける
				if (StartAttack())
				{
					return true;
				}
				return false;
			}
			return true;
		}
		// オブジェクトの動作を確定する
		bool JobDecideObjectsAction()
		{
			var objs = map.characters;
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				var main = objs[i];
				// realDecide set to true makes this a committed decision.
				main.realDecide = true;
				main.DecideAction();
			}
			return false;
		}
		// 移動の次に攻撃しないキャラクターが移動し、攻撃するキャラクターはその動作を決定する
		bool JobDecideObjectsActionAndMove()
		{
			var objs = map.characters;
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				var main = objs[i];
				// First pass is provisional; attackers are reset and decide again, committed, only
				// after every non-attacker's move has been executed.
				main.realDecide = false;
				switch (main.DecideAction())
				{
					case MapObjectController.Decide.Move:
					case MapObjectController.Decide.OneStepEvent:
						// 動作を実行
						main.ExecuteAction(main.GetAction());
						// 動作をリセット
						main.ResetAction();
						break;
					case MapObjectController.Decide.Attack:
					case MapObjectController.Decide.Throw:
					case MapObjectController.Decide.UseOneStepSkill:
						// 攻撃するキャラクターは行動確定してないのでリストに登録
						main.ResetAction();
						attackObjs.Add(main);
						break;
					default:
						break;
				}
			}
			// 攻撃を行うキャラクターの動作を実行
			for (int i = 0, n = attackObjs.Count; i < n; ++i)
			{
				var main = attackObjs[i];
				main.realDecide = true;
				main.DecideAction();
			}
			// Emptied so no attacker carries over to the next turn.
			attackObjs.Clear();
			return false;
		}
		// キャラクターの更新
		bool JobUpdateObjectsAction()
		{
			UpdateObjects();
			return MapObjectsRunning();
		}
		// 動作していないかを確認
		bool MapObjectsRunning()
		{
			// プレーヤー
			if (Player.Running())
			{
				return true;
			}
			var objs = map.items;
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				var obj = objs[i];
				if (obj.Running())
				{
					return true;
				}
			}
			var characters = map.characters;
			for (int i = 0, n = characters.Count; i < n; ++i)
			{
				var main = characters[i];
				if (main.Running())
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Same check as MapObjectsRunning but without the player, reached through the static Map
		/// accessor.
		/// </summary>
		static public bool CharactersItemsRunning()
		{
			var objs = Map.items;
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				var obj = objs[i];
				if (obj.Running())
				{
					return true;
				}
			}
			var characters = Map.characters;
			for (int i = 0, n = characters.Count; i < n; ++i)
			{
				var obj = characters[i];
				if (obj.Running())
				{
					return true;
				}
			}
			return false;
		}
		// 全てのオブジェクトを更新
		void UpdateObjects()
		{
			// Update order is the player, then items, then characters.
			Player.Update();
			var objs = map.items;
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				var obj = objs[i];
				obj.Update();
			}
			var characters = map.characters;
			for (int i = 0, n = characters.Count; i < n; ++i)
			{
				var main = characters[i];
				main.Update();
			}
		}
		// キャラクターを地面に落下させる
		bool JobFallCharacters()
		{
			// Only the player and characters are dropped to the ground; items are not.
			Player.FallGround(true);
			var objs = map.characters;
			for (int i = 0, n = objs.Count; i < n; ++i)
			{
				var main = objs[i];
				main.FallGround(true);
			}
			return false;
		}
		bool JobStartMenu()
		{
			CommonObjects.menuWindow.OpenMenu();
			CommonObjects.bagWindow.OpenBag();
			return false;
		}
		// メニュー
		bool JobMenu()
		{
			// Closing the bag ends the menu; returning false lets the flow continue to
			// JobClearInput and JobInput.
			if (CommonObjects.bagWindow.Click())
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Bag);
				CommonObjects.menuWindow.CloseMenu();
				CommonObjects.bagWindow.CloseBag();
				return false;
			}
			// ボタンを押した事でアクションが決定したか
			switch (CommonObjects.menuWindow.UpdateMenu())
			{
				case MapObjectController.Decide.UseItem:
				case MapObjectController.Decide.UseOneStepSkill:
				case MapObjectController.Decide.Craft:
					// 選んだ動作に移行
					CommonObjects.menuWindow.CloseMenu();
					CommonObjects.bagWindow.CloseBag();
					// The replaced flow now starts with its own first job; returning true keeps it
					// at the front.
					SetOneStepFlow();
					return true;
				case MapObjectController.Decide.TakeOutBag:
				case MapObjectController.Decide.UseZeroStepSkill:
					// 選んだ動作に移行
					CommonObjects.menuWindow.CloseMenu();
					CommonObjects.bagWindow.CloseBag();
					SetZeroStepFlow(true);
					return true;
				default:
					break;
			}
			return true;
		}
		bool JobStartCamp()
		{
			CommonObjects.menuWindow.OpenCamp();
			CommonObjects.bagWindow.CampIn();
			return false;
		}
		// キャンプ
		bool JobCamp()
		{
			// Leaving camp organizes the bag and reapplies the player's status adjustment.
			if (CommonObjects.bagWindow.Click())
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
				CommonObjects.menuWindow.CloseMenu();
				CommonObjects.bagWindow.CloseBag();
				CommonObjects.itemBag.OrganizeItems();
				Player.StatusAjustment();
				return false;
			}
			return true;
		}
	}
}
