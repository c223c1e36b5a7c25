using System;
using UnityEngine;
using TMPro;

namespace RogueLive {
	/// <summary>
	/// 数量選択用ウィンドウの管理クラス
	/// </summary>
	public class NumberSelecter : MonoBehaviour {
		public enum Type {
			None,
			OK,
			ChangeNumber,
			Cancel
		}
		[SerializeField]
		TextMeshProUGUI titleText;
		[SerializeField]
		TextMeshProUGUI numberText;
		//選択する最大値/最小値
		int min;
		int max;
		//実行動作
		Type action = Type.None;
		//今選択してる値
		public int number { get; private set; }
		public bool operating { get { return gameObject.activeSelf; } }

		/// <summary>
		/// ボタン処理
		/// </summary>
		/// <returns></returns>
		public Type UpdateWindow() {
			// An action is reported once, then reset to None.
			Type now = action;
			action = Type.None;
			return now;
		}

		/// <summary>
		/// ウィンドウを開く
		/// </summary>
		/// <param name="title">タイトル</param>
		/// <param name="now">初期選択値</param>
		/// <param name="min">最小値</param>
		/// <param name="max">最大値</param>
		public void OpenWindow(string title, int now, int min, int max) {
			titleText.SetText(title.ReplaceTagText());
			// The initial value is not clamped to min and max until the first change.
			number = now;
			this.min = min;
			this.max = max;
			UpdateNumber();
			gameObject.SetActive(true);
		}

		/// <summary>
		/// ウィンドウを閉じる
		/// </summary>
		public void CloseWindow() {
			gameObject.SetActive(false);
		}

		/// <summary>
		/// 数値を更新する
		/// </summary>
		void UpdateNumber() {
			// The display shows the current value against the maximum, each padded to 3
			// characters.
			numberText.SetText($"<mspace=1.3em>{number,3}/{max,3}</mspace>");
		}

		/// <summary>
		/// 選択ボタン処理
		/// </summary>
		/// <param name="value"></param>
		public void OnClickSelecter(int value) {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			action = Type.ChangeNumber;
			// The result stays within min and max. For example, 3 + 10 with max 5 gives 5.
			// ChangeNumber is set even when the clamp leaves the value unchanged.
			number = Mathf.Clamp(number + value, min, max);
			UpdateNumber();
		}

		/// <summary>
		/// 決定
		/// </summary>
		public void OnClickDecide() {
			action = Type.OK;
			CloseWindow();
		}

		/// <summary>
		/// キャンセル
		/// </summary>
		public void OnClickCancel() {
			action = Type.Cancel;
			CloseWindow();
		}

		public void SetTitleText(string text) {
			titleText.SetText(text);
		}
	}
}
