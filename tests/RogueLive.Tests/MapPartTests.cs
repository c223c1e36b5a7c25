/*
 * Checks on-map UI and effects after Game.EnterMap: queued wait messages, tap and hit particles,
 * floating damage and recovery numbers, the status HUD and name plates. Each test runs frames with
 * Game.Step or waits for idle, then reads components found by child name.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RogueLive.Tests
{
	// マップの上で見る UI と演出
	public class MapPartTests
	{
		static PlayerObject Player => GameManager.Player;
		/// <summary>
		/// Height 1 is the floor, so the tap walks rather than targeting an object.
		/// </summary>
		static void Walk(int x, int z) { Game.Tap(new Vector3(x, 1, z)); Game.Until(Game.Idle); }

		// 待ちのメッセージはタップごとに一行ずつ
		[Fact]
		public void QueuedMessagesAdvanceOneLinePerTap()
		{
			Game.EnterMap();
			var icon = CommonObjects.messageWindow.transform.Find("TouchIcon").gameObject;
			GameManager.PushWaitMessage("いち");
			GameManager.PushWaitMessage("に");
			GameManager.PushWaitMessage("さん");
			// Starting the queue shows the first line at once; each screen tap after that shows
			// the next.
			GameManager.StartWaitMessage(MessageWindow.Type.System);
			Assert.Equal("<color=#ffff00>いち</color>", Game.Lines().Last());
			// The icon is hidden at frame 24 and shown again by frame 30.
			Game.Step(24);      // アイコンは点滅する
			Assert.False(icon.activeSelf);
			Game.Step(6);
			Assert.True(icon.activeSelf);
			Game.TapScreen(new Vector2(540, 1500));
			Assert.Equal("<color=#ffff00>に</color>", Game.Lines().Last());
			Assert.True(GameManager.WaitTouch);
			Game.TapScreen(new Vector2(540, 1500));
			Assert.Equal("<color=#ffff00>さん</color>", Game.Lines().Last());
			// After the last of the three lines, nothing is waiting, so the icon is hidden.
			Assert.False(GameManager.WaitTouch);
			Assert.False(icon.activeSelf);
		}

		// タップした行き先に一度きりのパーティクル (再生してすぐ止まる)
		[Fact]
		public void ParticlesPlayAtTheTappedTileAndAtAnObject()
		{
			Game.EnterMap();
			var particles = CommonObjects.particleManager.GetComponentsInChildren<ParticleSystem>(true);
			var touch = particles.Single(p => p.name.StartsWith("TouchParticle"));
			Walk(2, 1);
			// After the walk, the touch particle sits on the player's tile, already stopped and
			// inactive.
			Assert.Equal(GameManager.Player.pos.ToWorldPosition(), touch.transform.position);
			Assert.False(touch.isPlaying);
			Assert.False(touch.gameObject.activeSelf);

			// 当たりはカメラを向く
			var villager = Game.Chara(20);
			CommonObjects.particleManager.Play(villager.pos.ToWorldPosition(), ParticleManager.Type.Hit);
			var hit = particles.Where(p => p.name.StartsWith("HitParticle")).ToArray();
			// There are eight hit particles, and one of them is on the villager's tile, facing the
			// same way as the camera.
			Assert.Equal(8, hit.Length);
			Assert.Contains(hit, p => p.transform.position == villager.pos.ToWorldPosition()
				&& p.transform.forward == CommonObjects.cameraController.mainCamera.transform.forward);
		}

		// ダメージ (赤) と回復 (青) の数字がキャラの上に出て, 動いて消える
		[Fact]
		public void DamageAndRecoveryPopupsRiseAndVanish()
		{
			Game.EnterMap();
			var effect = CommonObjects.effectDisplay;
			var popups = effect.transform.Find("Elements");
			var cam = CommonObjects.cameraController.mainCamera;
			effect.Damage(12, Game.Chara(20));
			effect.Damage(12, Game.Chara(20));       // 同じ相手への同じ表示は 0.3 秒遅れる
			effect.Recovery(5, Player);
			var shown = popups.GetComponentsInChildren<TextMeshProUGUI>();
			// Only one "12" is shown, because the second damage on the same target is still
			// waiting.
			Assert.Equal(new[] { "12", "5" }, shown.Select(t => t.text));
			Assert.Equal(new Color(1, 0.6f, 0.6f), shown[0].color);
			Assert.Equal(new Color(0.6f, 0.6f, 1), shown[1].color);
			var start = shown[1].GetComponent<RectTransform>().position;
			// The number starts within 60 pixels of the player's point on screen.
			Assert.True(Vector3.Distance(cam.WorldToScreenPoint(Player.gameObject.transform.position), start) < 60);
			Game.Step(3);
			Assert.True(shown[1].GetComponent<RectTransform>().position.y > start.y);
			// After 17 frames one "12" is left, and after 27 no number is left.
			Game.Step(14);
			Assert.Equal(new[] { "12" }, popups.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
			Game.Step(10);
			Assert.Empty(popups.GetComponentsInChildren<TextMeshProUGUI>());
		}

		// 歩いたあとと状態が変わったあとの HUD, 名前のプレート
		[Fact]
		public void StatusWindowAndNamePlatesFollowThePlayer()
		{
			Game.EnterMap();
			var hud = CommonObjects.statusWindow;
			Assert.True(hud.gameObject.activeSelf);
			Assert.Equal("Lv1", Game.Text(hud, "Level"));
			float max = Player.status.life.Max;
			// Life and a level-up are changed together, and the walk's step shows both on the HUD.
			Player.Life = max * 0.4f;
			Utility.GetExp(CommonObjects.levelTable[2].exp);
			int step = CommonObjects.Step;
			Game.Advance();
			Walk(2, 1);
			// Walking one tile counts one step.
			Assert.Equal(step + 1, CommonObjects.Step);
			Assert.Equal("Lv2", Game.Text(hud, "Level"));
			// Life values are rounded up with CeilToInt for display.
			Assert.Equal("ライフ:" + Mathf.CeilToInt(Player.Life) + "/" + Mathf.CeilToInt(max), Game.Text(hud, "Life"));
			Assert.Equal("満腹度:" + Mathf.CeilToInt(CommonObjects.saveManager.saveData.player.Stomach) + "/" + ParamTable.StomachMax, Game.Text(hud, "Stomach"));

			// プレート: プレイヤーと NPC に名前, ライフが減ると色が変わる
			var plate = Player.gameObject.GetComponentInChildren<TextMeshPro>();
			Assert.Equal("テスト", plate.text);
			Assert.Equal(new Color(0.5f, 1, 0), plate.color);
			var villager = Game.Chara(20);
			var villagerPlate = villager.gameObject.GetComponentInChildren<TextMeshPro>();
			Assert.Equal("むらびと", villagerPlate.text);
			Assert.Equal(Color.white, villagerPlate.color);
			Assert.Equal(CommonObjects.cameraController.mainCamera.transform.forward, villagerPlate.transform.forward);
			villager.Life = villager.status.life.Max * 0.2f;
			// One frame lets the plate pick up the villager's new life, which is 20% of its
			// maximum.
			Game.Step();
			Assert.Equal(new Color(1, 0.2f, 0.2f), villagerPlate.color);
			Assert.Null(Game.Chara(10).gameObject.GetComponentInChildren<TextMeshPro>());   // 敵にはない
		}
	}
}
