// テストの起動と操作: host と同じ最初のシーン (SceneInit と StartScene) から始め、ストアの確認
// ("Please re-install") まで進めたあと、確認が通った時と同じく CommonObjects.init を立てて先へ進める。
// init を反射で立てるのはこのテスト用の補助だけで、ゲームにも代役にもその道はない。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RogueLive.Tests
{
	/// <summary>
	/// Every test drives the same static Host and CommonObjects, which is why parallel test runs
	/// are turned off for the whole assembly.
	/// </summary>
	public static class Game
	{
		public static readonly string Scenes = Path.Combine(AppContext.BaseDirectory, "Scenes");
		/// <summary>
		/// The process id keeps the saves of two test processes running at once in separate
		/// folders.
		/// </summary>
		public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "roguelive-tests-" + Environment.ProcessId);
		/// <summary>
		/// Lets Start boot only once per process. Boot clears it, because Host.Reset throws away
		/// the title state.
		/// </summary>
		static bool started;

		// 起動してストアの確認で止まるまで (init は立てない)
		public static void Boot(string assetRoot = null)
		{
			Host.Reset();
			// Cleared before the start components exist, so the store check stops at "Please
			// re-install" instead of passing.
			SetInit(false);
			Host.AssetRoot = assetRoot ?? Path.Combine(AppContext.BaseDirectory, "assets");
			Host.ScreenWidth = 1080;
			Host.ScreenHeight = 1920;
			Host.DeltaTime = 1f / 30f;
			Host.PersistentDataPath = DataPath;
			Host.SceneFolders.Clear();
			Host.SceneFolders.Add(Scenes);
			Host.Log = (type, text) => { if (type != LogType.Log) Console.Error.WriteLine("[" + type + "] " + text); };
			started = false;
			var start = new GameObject("Start");
			start.AddComponent<SceneInit>();
			start.AddComponent<StartScene>();
			Step(2);
		}

		// 起動してストアの確認の後ろから、タイトルまで (一つのプロセスで一度)
		public static void Start()
		{
			if (started) return;
			Boot();
			// The flag is set only once the message shows, so the game continues from the same
			// point as when a real check passes.
			Until(() => Log().Contains("Please re-install"));
			SetInit(true);
			Until(() => Host.Objects.Any(o => o.GetComponent<Title.TitleManager>() != null));
			started = true;
		}

		/// <summary>
		/// Reflection is needed because nothing in the game sets init from outside.
		/// </summary>
		static void SetInit(bool value) => typeof(CommonObjects).GetProperty("init").SetValue(null, value);

		// シーンを読み込む (テストのシーンのフォルダを先に探す)
		public static void LoadScene(string bundle, string scene, params string[] folders)
		{
			Start();
			// Clear drops the folders of an earlier load. The given folders go first so their
			// scenes win over the shared Scenes folder.
			Host.SceneFolders.Clear();
			foreach (var f in folders) Host.SceneFolders.Add(Path.Combine(Scenes, f));
			Host.SceneFolders.Add(Scenes);
			AssetCache.LoadLevelAsync(bundle, scene);
			Step(2);
		}

		public static void Step(int frames = 1) => Host.Step(frames);

		// 条件が立つまでフレームを進める
		public static void Until(Func<bool> done, int max = 3000)
		{
			// done is checked before every frame, and max counts frames. With DeltaTime 1/30 the
			// default 3000 is 100 seconds of game time. On timeout the failure shows the message
			// log.
			for (int i = 0; !done(); i++)
			{
				if (i >= max) Assert.Fail("timed out; messages:\n" + Log());
				Host.Step();
			}
		}

		// メッセージウィンドウの行
		public static List<string> Lines()
		{
			var content = CommonObjects.messageWindow.GetComponentInChildren<ScrollRect>(true).content;
			var lines = new List<string>();
			for (int i = 0; i < content.childCount; i++)
			{
				var text = content.GetChild(i).GetComponent<TMPro.TMP_Text>();
				// Hidden rows are skipped, so only the lines on screen are counted.
				if (text != null && text.gameObject.activeSelf) lines.Add(text.text);
			}
			return lines;
		}
		public static string Log() => string.Join("\n", Lines());

		// 画面の点をタップ (指を下ろして離す)
		public static void TapScreen(Vector2 pos)
		{
			Host.SetMousePosition(pos);
			Host.PressMouse(0);
			// Press and release fall in separate frames, so input sees a down frame and then an up
			// frame.
			Step();
			Host.ReleaseMouse(0);
			Step();
		}

		// ワールドの点をカメラで画面に映してタップ
		public static void Tap(Vector3 world) =>
			TapScreen(CommonObjects.cameraController.mainCamera.WorldToScreenPoint(world));

		// UI をクリックする (EventSystem と同じく: 押せないボタンは受けず, EventTrigger は動く)
		public static void Press(Component c)
		{
			Assert.True(Host.Click(c.gameObject), "no button " + c.name);
			Step();
		}
		public static void Press(string path) => Press(GameObject.Find(path).transform);

		// root の下の path の文字
		public static string Text(Component root, string path) => root.transform.Find(path).GetComponent<TMPro.TMP_Text>().text;

		// マップの上のキャラクタ (ID で)
		public static CharacterObject Chara(int id) => GameManager.Map.characters.FirstOrDefault(c => c.ID == id);

		// ゲームのコルーチンを CommonObjects で動かし, 終わるまでフレームを進める
		public static void Run(System.Collections.IEnumerator routine, int max = 3000)
		{
			bool done = false;
			// Yielding the routine runs it nested, so done turns true only after its last step.
			System.Collections.IEnumerator Wrap() { yield return routine; done = true; }
			CommonObjects.messageWindow.StartCoroutine(Wrap());
			Until(() => done, max);
		}

		// 新しいゲームと同じ手順でマップに入り (TitleManager.OnClickDecide と NewGame)、入力待ちまで進める。
		// entry はマップの MapIn イベントの番号 (Map0001: 1 = 村, 2 = 野原)
		public static void EnterMap(int mapId = 1, params string[] folders) => EnterMap(mapId, 1, folders);
		public static void EnterMap(int mapId, int entry, params string[] folders)
		{
			Start();
			Host.SceneFolders.Clear();
			foreach (var f in folders) Host.SceneFolders.Add(Path.Combine(Scenes, f));
			Host.SceneFolders.Add(Scenes);
			var save = CommonObjects.saveManager;
			save.Reset();
			save.commonData.currentSlot = 0;
			// Fixed name, sex and level so text checks such as フルネーム:テスト always match.
			save.saveData.player.name = save.saveData.player.simpleName = save.saveData.player.nickname = "テスト";
			save.saveData.player.male = true;
			save.saveData.challengeLevel = 0;
			CommonObjects.Reset();
			CommonObjects.cameraController.enable = true;
			CommonObjects.cameraController.cameraRotate = new Vector3(40, 0, 0); // タイトルが決める向きと距離
			CommonObjects.cameraController.CameraDistance = 8;
			CommonObjects.MoveMap();
			CommonObjects.mapBackupData.mapID = mapId;
			CommonObjects.mapBackupData.campID = 0;
			CommonObjects.mapBackupData.mapEntryID = entry;
			save.saveData.mapID = mapId;
			// Seeded before the load, so rolls made while the map builds repeat on every entry.
			UnityEngine.Random.InitState(1); // 乱数は毎回同じ並びから
			var map = CommonObjects.mapTable[mapId];
			// The id is padded to four digits: id 1 gives "Map0001".
			AssetCache.LoadLevelAsync(map.bundle, string.Format("Map{0:d4}", map.id), false);
			Step();
			Until(Idle);
		}

		// マップが入力待ち (GameManager のフローの先頭が JobInput で, メッセージのタップ待ちでもない)
		public static bool Idle()
		{
			if (!GameManager.Initialized || GameManager.WaitTouch) return false;
			// Reads the private fields "instance" and "flow". Renaming either breaks Idle.
			var gm = typeof(GameManager).GetField("instance", Flags).GetValue(null);
			var flow = (Carving.JobFlow)typeof(GameManager).GetField("flow", Flags).GetValue(gm);
			return flow.Count > 0 && flow[0].Method.Name == "JobInput";
		}
		const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;

		// ワールドの点を長押し (マウスの右クリック: TouchInput の LongPressing)
		public static void LongTap(Vector3 world)
		{
			Host.SetMousePosition(CommonObjects.cameraController.mainCamera.WorldToScreenPoint(world));
			// Button 1 is the right mouse button, which TouchInput treats as a long press.
			Host.PressMouse(1);
			Step();
			Host.ReleaseMouse(1);
			Step();
		}

		// EventTrigger のついた UI (かばんのボタン, コンパス) を押して離す
		public static void PressTrigger(Component c)
		{
			var trigger = c.GetComponent<UnityEngine.EventSystems.EventTrigger>();
			// This calls the trigger directly with an empty PointerEventData, with no raycast in
			// between.
			trigger.OnPointerDown(new UnityEngine.EventSystems.PointerEventData());
			Step();
			trigger.OnPointerUp(new UnityEngine.EventSystems.PointerEventData());
			Step();
		}

		// タップ待ちのメッセージをタップで送り, done (なければ Idle) になるまで進める
		public static void Advance(Func<bool> done = null)
		{
			Until(() =>
			{
				// (540, 1500) is in the lower middle of the 1080x1920 screen set in Boot.
				if (GameManager.WaitTouch) TapScreen(new Vector2(540, 1500));
				// WaitTouch is read again after the tap, so a second queued message keeps the loop
				// going.
				return !GameManager.WaitTouch && (done ?? Idle)();
			});
		}
	}
}
