/*
 * Keeps a zero-based page index and a page count and shows them one-based as "page/max". It only
 * changes these numbers; the windows that use it poll page and redraw themselves.
 */
using UnityEngine;
using TMPro;

namespace RogueLive {
	/// <summary>
	/// ページ選択の管理クラス
	/// </summary>
	public class PageSelecter : MonoBehaviour {
		[SerializeField]
		TextMeshProUGUI numberText;
		public int page { get; private set; }			//現在のページ
		public int pageMax { get; private set; }        //ページの最大値

		/// <summary>
		/// 数値を更新する
		/// </summary>
		void UpdateNumber() {
			// Page 0 of 3 shows as "1/3", each number padded to width 3.
			numberText.SetText($"<mspace=1.3em>{page + 1,3}/{pageMax,3}</mspace>");
		}

		/// <summary>
		/// ページ変更(画面が更新されるのはウィンドウ側の処理)
		/// </summary>
		/// <param name="now"></param>
		public void SetPage(int now) {
			// Clamped only against pageMax - 1, so SetPageMax has to run first, as both list
			// windows do in OpenWindow.
			page = Mathf.Min(now, pageMax - 1);
			UpdateNumber();
		}

		/// <summary>
		/// ページ最大値変更(画面が更新されるのはウィンドウ側の処理)
		/// </summary>
		/// <param name="max"></param>
		public void SetPageMax(int max) {
			pageMax = max;
			// Shrinking the count pulls the page back inside it: page 4 with a new max of 3
			// becomes 2.
			page = Mathf.Min(page, pageMax - 1);
			UpdateNumber();
		}

		/// <summary>
		/// 先頭ボタン処理
		/// </summary>
		public void OnClickTop() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			page = 0;
			UpdateNumber();
		}

		/// <summary>
		/// 左ボタン処理
		/// </summary>
		public void OnClickLeft() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			// Wraps around: page 0 of 3 goes to 2. Adding pageMax keeps the operand non-negative.
			page = (page + pageMax - 1) % pageMax;
			UpdateNumber();
		}

		/// <summary>
		/// 右ボタン処理
		/// </summary>
		public void OnClickRight() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			// Wraps around: page 2 of 3 goes to 0.
			page = (page + 1) % pageMax;
			UpdateNumber();
		}

		/// <summary>
		/// 高速左ボタン処理
		/// </summary>
		public void OnClickFastLeft() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			// The fast buttons jump 10 pages and clamp at the ends instead of wrapping.
			page = Mathf.Max(page - 10, 0);
			UpdateNumber();
		}

		/// <summary>
		/// 高速右ボタン処理
		/// </summary>
		public void OnClickFastRight() {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			page = Mathf.Min(page + 10, pageMax - 1);
			UpdateNumber();
		}
	}
}
