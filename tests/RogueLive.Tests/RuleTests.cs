/*
 * Checks the helpers that jobs depend on: the encryption and time-string utilities, ByteReader,
 * the JobFlow queue, TouchInput's sorting of pointer input, tag replacement in text and the caps
 * on Records. JobFlow, TouchInput and tag replacement call Game.Start first, and TouchInput also
 * drives frames and mouse or touch state through Host. Each TouchInput block starts from the
 * released state left by the block before it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Carving;
using RogueLive.Save;
using UnityEngine;
using Xunit;

namespace RogueLive.Tests
{
	// ジョブが頼る決まり: 暗号と時間の文字列, ByteReader, JobFlow, TouchInput, タグの置き換え, 記録の上限
	public class RuleTests
	{
		[Fact]
		public void EncryptionRoundTripsAndRefusesOtherPassword()
		{
			var plain = Encoding.UTF8.GetBytes("{\"head\":\"RogueLive\"}");
			var enc = Carving.Utility.Encryption(plain, "pw", "salt-1");
			// Output comes in whole 16-byte blocks, and its opening bytes differ from the plain
			// text.
			Assert.Equal(0, enc.Length % 16);
			Assert.NotEqual(plain, enc[..plain.Length]);
			Assert.Equal(plain, Carving.Utility.Decryption(enc, "pw", "salt-1"));
			// A wrong password throws a cryptographic exception instead of returning other bytes.
			Assert.ThrowsAny<CryptographicException>(() => Carving.Utility.Decryption(enc, "other", "salt-1"));
		}

		[Fact]
		public void TimeStringIsHoursMinutesSeconds()
		{
			// 3725 seconds is 1 h 2 min 5 s; hours take three digits.
			Assert.Equal("001:02:05", Carving.Utility.TimeString(3725));
			// 3599999 seconds is the largest value, 999:59:59, which is also the PlayTime cap in
			// Records.
			Assert.Equal("999:59:59", Carving.Utility.TimeString(3599999));
		}

		[Fact]
		public void ByteReaderReadsLittleEndianValuesAndStrings()
		{
			var bytes = new byte[] { 0xFF, 1, 0x34, 0x12, 0x78, 0x56, 0x34, 0x12, 0, 0, 0xC0, 0x3F, (byte)'a', (byte)'b', 0, (byte)'c', 0 };
			var br = new ByteReader(bytes);
			Assert.Equal(-1, br.ReadInt8());
			Assert.True(br.ReadBool());
			Assert.Equal(0x1234, br.ReadInt16());
			Assert.Equal(0x12345678, br.ReadInt32());
			Assert.Equal(1.5f, br.ReadFloat());
			// ReadString stops at a zero byte; given an index it reads from that offset without
			// moving the running position, so the last plain read picks up where "ab" ended.
			Assert.Equal("ab", br.ReadString());
			Assert.Equal("c", br.ReadString(15));
			Assert.Equal("b", br.ReadString(13));
			Assert.Equal("c", br.ReadString());
		}

		[Fact]
		public void JobFlowRunsJobsInOrderUntilTheyReturnFalse()
		{
			Game.Start();
			var order = new StringBuilder();
			int n = 0;
			var flow = new JobFlow();
			flow.PushBack(() => { order.Append('b'); return ++n < 2; });
			flow.PushFront(() => { order.Append('a'); return false; });
			flow.PushBackWait(0.1f);
			flow.PushBack(() => { order.Append('c'); return true; });
			// One Update keeps running jobs in order while they finish: a returns false and is
			// dropped, then b returns true and ends this update.
			Assert.True(flow.Update());     // a は抜け, b が残る
			Assert.Equal("ab", order.ToString());
			Assert.True(flow.Update());     // b が抜けて待ちへ
			// What is left is the wait and c.
			Assert.Equal(2, flow.Count);
			// 0.1 秒の待ちは 1/30 秒のフレームで 3 回以上
			int waits = 0;
			// Updates until c has run, with a limit of 10 so a wrong wait cannot loop forever.
			for (; order.Length < 4 && waits < 10; waits++) flow.Update();
			Assert.Equal("abbc", order.ToString());
			Assert.InRange(waits, 3, 5);
			// c always returns true, so it has to be popped to empty the flow.
			flow.PopFront();
			Assert.False(flow.Update());
			Assert.False(flow.Running());
		}

		[Fact]
		public void TouchInputTellsClickLongPressDragAndScroll()
		{
			Game.Start();
			var touch = new TouchInput();
			var at = new Vector2(500, 900);
			// Each frame reads the input before stepping the host.
			TouchInput.Result Frame() { var r = touch.Update(); Game.Step(); return r; }

			// クリック
			Host.SetMousePosition(at);
			Host.PressMouse(0);
			Assert.Equal(TouchInput.Result.Pressing, Frame());  // 押した時も押している
			Host.ReleaseMouse(0);
			Assert.Equal(TouchInput.Result.Click, Frame());

			// 長押し (0.3 秒 x 感度)
			Host.PressMouse(0);
			Frame();
			var r = TouchInput.Result.None;
			int frames = 0;
			while ((r = Frame()) == TouchInput.Result.Pressing) frames++;
			Assert.Equal(TouchInput.Result.LongPressing, r);
			// The first frame is not counted, hence the minus one, with a tolerance of one frame.
			Assert.Equal((int)(TouchInput.LongPressTime / Host.DeltaTime) - 1, frames, 1f);
			Host.ReleaseMouse(0);
			Frame();

			// 右クリックは長押し
			Host.PressMouse(1);
			// A held right button reports nothing; its release reports a long press.
			Assert.Equal(TouchInput.Result.None, Frame());
			Host.ReleaseMouse(1);
			Assert.Equal(TouchInput.Result.LongPressing, Frame());

			// ドラッグとドロップ (画面の対角線の 1/100 以上動かす)
			Host.PressMouse(0);
			Frame();
			// A 5-pixel move stays under the drag threshold; 40 pixels crosses it.
			Host.SetMousePosition(at + new Vector2(5, 0));
			Assert.Equal(TouchInput.Result.Pressing, Frame());
			Host.SetMousePosition(at + new Vector2(40, 0));
			Assert.Equal(TouchInput.Result.Drag, Frame());
			Host.SetMousePosition(at + new Vector2(70, 10));
			Assert.Equal(TouchInput.Result.Drag, Frame());
			// DragValue is the move since the last frame: (70,10) - (40,0) = (30,10).
			Assert.Equal(new Vector3(30, 10, 0), touch.DragValue);
			Host.ReleaseMouse(0);
			Assert.Equal(TouchInput.Result.Drop, Frame());

			// ホイールは画面の中だけ
			Host.Scroll(2);
			Assert.Equal(TouchInput.Result.Scroll, Frame());
			Assert.Equal(2f, touch.ScrollValue);
			// With the pointer off the screen the wheel is ignored.
			Host.SetMousePosition(new Vector2(-10, 900));
			Host.Scroll(2);
			Assert.Equal(TouchInput.Result.None, Frame());

			// タッチはマウスより先: タップと二本指のピンチ
			Host.AddTouch(0, at, TouchPhase.Began);
			// A touch that begins reports Press, unlike the mouse, which reports Pressing.
			Assert.Equal(TouchInput.Result.Press, Frame());
			Host.AddTouch(0, at, TouchPhase.Ended);
			Assert.Equal(TouchInput.Result.Click, Frame());
			Host.AddTouch(0, new Vector2(400, 900), TouchPhase.Stationary);
			Host.AddTouch(1, new Vector2(600, 900), TouchPhase.Began);
			// A second finger touching down gives nothing yet; spreading both fingers from 200 to
			// 300 pixels apart gives a positive scroll.
			Assert.Equal(TouchInput.Result.None, Frame());
			Host.AddTouch(0, new Vector2(350, 900), TouchPhase.Moved);
			Host.AddTouch(1, new Vector2(650, 900), TouchPhase.Moved);
			Assert.Equal(TouchInput.Result.Scroll, Frame());
			Assert.True(touch.ScrollValue > 0);
		}

		[Fact]
		public void ReplaceTagTextExpandsTagsFromTables()
		{
			Game.Start();
			// With male false the conditional tag picks its second option.
			CommonObjects.saveManager.saveData.player.male = false;
			Assert.Equal("クリックで長押し（右クリック）", "[tap]で[longtap]".ReplaceTagText());
			Assert.Equal("パンとつよいいちげき", "[name:101]と[skill:1]".ReplaceTagText());
			Assert.Equal("はじまりのむらでCB", "[map:1]で[word:1]".ReplaceTagText());
			Assert.Equal("彼女", "[male?彼:彼女]".ReplaceTagText());
			// 知らないタグと無い番号はそのまま
			Assert.Equal("[foo] [name:999]", "[foo] [name:999]".ReplaceTagText());
		}

		[Fact]
		public void RecordsStopAtTheirMaxima()
		{
			var records = new Records();
			// PlayTime is capped at 3599999, the largest time the time string shows.
			records.PlayTime = 5000000f;
			records.WalkNum = int.MaxValue;
			records.AttackMax = 30;
			// AttackMax keeps the largest value, so the lower 10 is ignored.
			records.AttackMax = 10;
			Assert.Equal(3599999f, records.PlayTime);
			Assert.Equal(999999999, records.WalkNum);
			Assert.Equal(30f, records.AttackMax);
			// A larger value is still capped at 999999999.
			records.AttackMax = 2e9f;
			Assert.Equal(999999999f, records.AttackMax);
		}
	}
}
