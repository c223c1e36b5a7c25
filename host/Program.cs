// 起動: Unity の役をする。最初のシーン (SceneInit と StartScene) を作り、一定の間隔でフレームを進め、
// 標準入力の命令 (タップ、ドラッグ、長押し、キー、ボタン、待ち) を入力にし、画面の文字が変わったら表示する。
// 入力が終わると、画面が落ち着くまで進めて終わる。
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

static class Program
{
	/// <summary>
	/// The last text printed for each label. A label not yet in it is printed only once its text is
	/// non-empty.
	/// </summary>
	static readonly Dictionary<TMPro.TMP_Text, string> shown = new Dictionary<TMPro.TMP_Text, string>();
	/// <summary>
	/// Counts frames since any shown text last changed. Print adds one every frame and resets it to
	/// 0 on each change.
	/// </summary>
	static int quiet;

	static void Main()
	{
		Host.ScreenWidth = 1080;
		Host.ScreenHeight = 1920;
		Host.DeltaTime = 1f / 30f;
		Host.Log = (type, text) => { if (type != LogType.Log) Console.Error.WriteLine("[" + type + "] " + text); };

		// 最初のシーン
		var start = new GameObject("Start");
		start.AddComponent<RogueLive.SceneInit>();
		start.AddComponent<RogueLive.StartScene>();

		// Thirty steps of 1/30 s give the start scene one second of game time before the first
		// command is read.
		Frames(30);
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (a.Length == 0 || a[0].StartsWith("#")) continue;
			switch (a[0])
			{
				case "tap":
					Host.SetMousePosition(Pos(a, 1));
					Host.PressMouse(0); Frames(1);
					Host.ReleaseMouse(0); Frames(1);
					break;
				case "drag":
					var from = Pos(a, 1); var to = Pos(a, 3);
					Host.SetMousePosition(from); Host.PressMouse(0); Frames(1);
					// The pointer makes ten evenly spaced moves, one frame each. From (0,0) to
					// (100,50) it passes (10,5), (20,10) and so on to (100,50) before the release.
					for (int i = 1; i <= 10; i++) { Host.SetMousePosition(from + (to - from) * (i / 10f)); Frames(1); }
					Host.ReleaseMouse(0); Frames(1);
					break;
				case "longpress":
					Host.SetMousePosition(Pos(a, 1));
					Host.PressMouse(1); Frames(1);
					Host.ReleaseMouse(1); Frames(1);
					break;
				case "scroll":
					Host.Scroll(float.Parse(a[1], CultureInfo.InvariantCulture)); Frames(1);
					break;
				case "key":
					Host.PressKey(Enum.Parse<KeyCode>(a[1])); Frames(1);
					break;
				case "press":
					// UI をクリックする (EventSystem の代わり: 押せないボタンは受けず, EventTrigger は動く)
					var go = GameObject.Find(a[1]);
					if (go == null || !Host.Click(go)) Console.WriteLine("no button " + a[1]);
					Frames(1);
					break;
				case "wait":
					Frames(int.Parse(a[1]));
					break;
				default:
					Console.WriteLine("unknown command: " + line);
					break;
			}
		}
		// 画面が落ち着くまで
		quiet = 0;
		// Ends after 90 frames in a row with no text change (three seconds at 30 frames a second),
		// or after 3000 frames at most.
		for (int i = 0; i < 3000 && quiet < 90; i++) Frames(1);
	}

	/// <summary>
	/// Reads a[i] and a[i+1] as x and y with the invariant culture, so a decimal point parses the
	/// same under any system locale.
	/// </summary>
	static Vector2 Pos(string[] a, int i) =>
		new Vector2(float.Parse(a[i], CultureInfo.InvariantCulture), float.Parse(a[i + 1], CultureInfo.InvariantCulture));

	static void Frames(int n)
	{
		for (int i = 0; i < n; i++)
		{
			Host.Step();
			Print();
		}
	}

	// 画面の文字で変わったもの
	static void Print()
	{
		quiet++;
		foreach (var go in Host.Objects)
		{
			if (!go.activeInHierarchy) continue;
			foreach (var text in go.GetComponents<TMPro.TMP_Text>())
			{
				string s = text.text ?? "";
				// A label seen before is skipped when unchanged. An unseen one is skipped when
				// empty, so blank labels are never recorded.
				if (shown.TryGetValue(text, out var old) ? old == s : s.Length == 0) continue;
				shown[text] = s;
				quiet = 0;
				// Line breaks are shown as a slash between spaces, so each change stays on one
				// output line.
				Console.WriteLine("[" + go.name + "] " + s.Replace("\n", " / "));
			}
		}
	}
}
