namespace RogueLive {
	/// <summary>
	/// メニューのウィンドウ
	/// </summary>
	public interface IMenuWindow {
		/// <summary>
		/// 初期設定(非表示のまま呼ばれる)
		/// </summary>
		void InitWindow();

		/// <summary>
		/// ウィンドウを開く
		/// </summary>
		void OpenWindow();

		/// <summary>
		/// ウィンドウを閉じる
		/// </summary>
		void CloseWindow();

		/// <summary>
		/// ウィンドウの処理(決定した行動を一度だけ返す)
		/// </summary>
		MapObjectController.Decide UpdateWindow();
	}
}
