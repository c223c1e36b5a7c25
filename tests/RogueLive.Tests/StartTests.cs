/*
 * Checks start-up: boot makes one set of common objects and runs until the store check stops it; a
 * data version mismatch stops it earlier; the title loads only once init is set. One test boots
 * from a copied asset tree in the temp folder so it can change Version.txt without touching the
 * shared assets.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RogueLive.Tests
{
	// 起動
	public class StartTests
	{
		// SceneInit が共通オブジェクトを作り、init 前の二つ目の SceneInit が作った複製は消える
		[Fact]
		public void SceneInitKeepsASingleCommonObjects()
		{
			Game.Boot();
			var window = CommonObjects.messageWindow;
			// A second SceneInit added before init is set must have its copy removed, leaving the
			// original message window in place.
			new GameObject("Map").AddComponent<SceneInit>();
			Game.Step(2);
			Assert.Single(Host.Objects, o => o.GetComponent<CommonObjects>() != null);
			Assert.Same(window, CommonObjects.messageWindow);
		}

		// Initialize はすべての段を通ってストアの確認で止まる
		[Fact]
		public void StartStopsAtStoreCheck()
		{
			Game.Boot();
			// Here start-up ends at the store check, so the re-install message marks the last
			// stage; the 60 extra frames confirm init stays false.
			Game.Until(() => Game.Log().Contains("Please re-install"));
			Game.Step(60);
			Assert.False(CommonObjects.init);
			Assert.NotNull(CommonObjects.itemTable);
			Assert.NotNull(CommonObjects.challengeTable);
			Assert.NotNull(CommonObjects.itemBag);
			Assert.NotNull(CommonObjects.adMob);
		}

		// データの Version がビルドと違えばそこで止まる
		[Fact]
		public void DifferentDataVersionStopsStart()
		{
			// The process id keeps each run's temporary asset copy apart.
			string root = Path.Combine(Path.GetTempPath(), "roguelive-assets-" + Environment.ProcessId);
			string assets = Path.Combine(AppContext.BaseDirectory, "assets");
			foreach (var file in Directory.GetFiles(assets, "*", SearchOption.AllDirectories))
			{
				string to = Path.Combine(root, Path.GetRelativePath(assets, file));
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(file, to, true);
			}
			// Only the copy's version file changes, and the finally block deletes the whole copy.
			File.WriteAllText(Path.Combine(root, "AssetBundles", "common", "Version.txt"), "0.9.0");
			try
			{
				Game.Boot(root);
				Game.Until(() => Game.Log().Contains("データのバージョンエラー。アプリを終了しバージョンアップをしてください。"));
				Game.Step(60);
				Assert.False(CommonObjects.init);
				// The version stop must come before the store check, so the re-install message may
				// not appear.
				Assert.DoesNotContain("Please re-install", Game.Log());
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		// init が立つまで待ち、立てばタイトルを読む (起動シーンは消える)
		[Fact]
		public void TitleLoadsOnceInitIsSet()
		{
			Game.Boot();
			Game.Until(() => Game.Log().Contains("Please re-install"));
			Game.Step(30);
			// Boot alone leaves init unset, so the title must not have loaded; Game.Start below is
			// what brings it in.
			Assert.Null(GameObject.Find("TitleManager"));
			Game.Start();
			Assert.NotNull(GameObject.Find("TitleManager"));
			Assert.Null(GameObject.Find("Start"));
		}
	}
}
