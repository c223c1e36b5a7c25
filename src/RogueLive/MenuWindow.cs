/*
 * Holds every sub-window of three menus (the map menu, the camp menu and the shop menu) and
 * switches which one is shown, resolving each Type value to a serialized window through
 * GetMenuWindow. Awake hides all windows. InitWindow must run before any Open call, since it
 * initialises each window, picks the starting tabs and collects the selector buttons. Each Open
 * method marks its current tab's button non-interactable, opens that window and shows the root and
 * its selector; the OnClick handlers swap tabs, and CloseMenu hides everything. It also maps item,
 * equipment and skill table flags to icon sprites.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RogueLive {
	/// <summary>
	/// メニューの管理クラス
	/// </summary>
	public class MenuWindow : MonoBehaviour {
		//ウィンドウのプレハブ
		[SerializeField]
		ItemWindow itemWindow;
		[SerializeField]
		EquipWindow equipWindow;
		[SerializeField]
		SkillWindow skillWindow;
		[SerializeField]
		CraftWindow craftWindow;
		[SerializeField]
		RareWindow rareWindow;
		[SerializeField]
		DebugWindow debugWindow;
		/// <summary>
		/// The three selectors are parents of tab buttons; InitWindow collects their Buttons in
		/// hierarchy order, and that order must match the Type offsets used to index them below.
		/// </summary>
		[SerializeField]
		GameObject menuSelecter;
		[SerializeField]
		GameObject campSelecter;
		[SerializeField]
		GameObject shopSelecter;
		[SerializeField]
		SkillSetWindow skillSetWindow;
		[SerializeField]
		BoxWindow boxWindow;
		[SerializeField]
		GrowthWindow growthWindow;
		[SerializeField]
		MoveWindow moveWindow;
		[SerializeField]
		ShopBuyWindow shopBuyWindow;
		[SerializeField]
		ShopSellWindow shopSellWindow;
		[SerializeField]
		JournalWindow journalWindow;
		[SerializeField]
		ChargesWindow chargesWindow;
		[SerializeField]
		GameObject debugButton;
		[SerializeField]
		GameObject chargesButton;

		/// <summary>
		/// 全タイプ
		/// </summary>
		readonly static Type[] types = System.Enum.GetValues(typeof(Type)) as Type[];
		/// <summary>
		/// 名前でのアクセス用
		/// </summary>
		public enum Type {
			/// <summary>
			/// Order matters: the map menu indexes menuButtons with (int)Type directly, the camp
			/// menu subtracts Box and the shop menu subtracts ShopBuy, so each group's members must
			/// stay contiguous and in the order of their selector's buttons.
			/// </summary>
			Item,
			Skill,
			Craft,
			Equip,
			Rare,
			Journal,
			Debug,
			Box,
			SkillSet,
			Charges,
			Growth,
			Move,
			ShopBuy,
			/// <summary>
			/// ShopBagSell and ShopBoxSell resolve to the same shopSellWindow; OnClickShopSelecter
			/// tells them apart by passing Bag or Box.
			/// </summary>
			ShopBagSell,
			ShopBoxSell,
		}
		/// <summary>
		/// アイコン用
		/// </summary>
		public enum IconType {
			/// <summary>
			/// Values index the icons array, so the inspector must fill icons in this order; Empty
			/// has a slot, but none of the GetIcon overloads here returns it.
			/// </summary>
			Food,
			Drug,
			Weapon,
			Head,
			Body,
			Accessory,
			Tool,
			Material,
			Battle,
			Magic,
			Craft,
			Survival,
			Basic,
			Empty,
		}
		/// <summary>
		/// Sized to the IconType count so every enum value has a slot.
		/// </summary>
		[SerializeField]
		Sprite[] icons = new Sprite[System.Enum.GetValues(typeof(IconType)).Length];
		/// <summary>
		/// True while the menu root is active; each Open method activates it and CloseMenu
		/// deactivates it.
		/// </summary>
		public bool operating { get { return gameObject.activeSelf; } }
		Type nowType;             //今のメニュータイプ
		IMenuWindow nowWindow;    //今のウィンドウ
		Type campType;			//今のキャンプメニュータイプ
		IMenuWindow campWindow;	//今のキャンプウィンドウ
		/// <summary>
		/// shopWindow tracks whichever buy or sell window is open so the next tab click can close
		/// it; shopID is kept because switching back to ShopBuy must reopen the same shop.
		/// </summary>
		IMenuWindow shopWindow;		//今のショップウィンドウ
		int shopID;				//ショップウィンドウに渡す店ID
		/// <summary>
		/// Filled by InitWindow and null before it, so an Open call made before InitWindow would
		/// throw when it indexes these arrays.
		/// </summary>
		Button[] menuButtons;   //ボタンのインタラクティブを変更する用
		Button[] campButtons;
		Button[] shopButtons;

		/// <summary>
		/// 初期化
		/// </summary>
		void Awake() {
			//ウィンドウをすべて非表示にする
			for (int i = 0, max = types.Length; i < max; ++i) {
				((MonoBehaviour)GetMenuWindow(types[i])).gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// 初期設定
		/// </summary>
		public void InitWindow() {
			for (int i = 0, max = types.Length; i < max; ++i) {
				GetMenuWindow(types[i]).InitWindow();
			}
			// Starting tabs: Item for the map menu and Box for the camp menu. Neither is reset by
			// CloseMenu, so reopening a menu returns to the last tab used.
			nowType = Type.Item;
			nowWindow = GetMenuWindow(nowType);
			campType = Type.Box;
			campWindow = GetMenuWindow(campType);
			shopWindow = GetMenuWindow(Type.ShopBuy);
			menuButtons = menuSelecter.GetComponentsInChildren<Button>();
			campButtons = campSelecter.GetComponentsInChildren<Button>();
			shopButtons = shopSelecter.GetComponentsInChildren<Button>();
			chargesButton.SetActive(true);
			debugButton.SetActive(false);
		}

		/// <summary>
		/// Every Type value is listed, so the final return is reached only for an int outside the
		/// enum, such as an unchecked value cast in an OnClick handler.
		/// </summary>
		IMenuWindow GetMenuWindow(Type type) {
			switch (type) {
			case Type.Item: return itemWindow;
			case Type.Equip: return equipWindow;
			case Type.Skill: return skillWindow;
			case Type.Craft: return craftWindow;
			case Type.Rare: return rareWindow;
			case Type.Debug: return debugWindow;
			case Type.Box: return boxWindow;
			case Type.SkillSet: return skillSetWindow;
			case Type.Growth: return growthWindow;
			case Type.Move: return moveWindow;
			case Type.ShopBuy: return shopBuyWindow;
			case Type.ShopBagSell: return shopSellWindow;
			case Type.ShopBoxSell: return shopSellWindow;
			case Type.Journal: return journalWindow;
			case Type.Charges: return chargesWindow;
			}
			return itemWindow;
		}

		/// <summary>
		/// マップのメニューを表示する
		/// </summary>
		public void OpenMenu() {
			// The button of the current tab is disabled to mark it selected; (int)nowType is used
			// directly as the index.
			menuButtons[(int)nowType].interactable = false;
			nowWindow.OpenWindow();
			gameObject.SetActive(true);
			menuSelecter.SetActive(true);
		}

		/// <summary>
		/// 通常キャンプのメニューを表示する
		/// </summary>
		public void OpenCamp() {
			// Camp buttons are numbered from Type.Box, so Box gives index 0 and SkillSet gives
			// index 1.
			campButtons[(int)campType - (int)Type.Box].interactable = false;
			campWindow.OpenWindow();
			gameObject.SetActive(true);
			campSelecter.SetActive(true);
		}

		/// <summary>
		/// ショップメニューを表示する
		/// </summary>
		/// <param name="shopID"></param>
		public void OpenShop(int shopID) {
			// The shop always opens on the buy tab: button 0 is disabled and the rest are enabled,
			// whichever tab was used last.
			for (int i = 0, max = shopButtons.Length; i < max; ++i) {
				shopButtons[i].interactable = i == 0 ? false : true;
			}
			this.shopID = shopID;
			// Reset to the buy window so that a later tab click closes the right window even if a
			// sell tab was open on the previous visit.
			shopWindow = GetMenuWindow(Type.ShopBuy);
			((ShopBuyWindow)shopWindow).OpenWindow(shopID);
			gameObject.SetActive(true);
			shopSelecter.SetActive(true);
		}

		/// <summary>
		/// マップのメニューを非表示にする
		/// </summary>
		public void CloseMenu() {
			// Closes every window, not only the current ones, so whichever of the three menus was
			// open ends up hidden.
			for (int i = 0, max = types.Length; i < max; ++i) {
				GetMenuWindow(types[i]).CloseWindow();
			}
			//全ウィンドウを閉じてないので、明示的にページ選択を非表示にしないとダメ
			CommonObjects.pageSelecter.gameObject.SetActive(false);
			// The root and all three selectors are hidden, so the next Open call only has to show
			// its own selector.
			gameObject.SetActive(false);
			menuSelecter.SetActive(false);
			campSelecter.SetActive(false);
			shopSelecter.SetActive(false);
		}

		/// <summary>
		/// ウィンドウの処理を実行する(今のタイプのウィンドウのみ)
		/// </summary>
		/// <returns></returns>
		public MapObjectController.Decide UpdateMenu() {
			// Polls only the map menu's current window; camp and shop windows are not polled
			// through this method.
			return nowWindow.UpdateWindow();
		}

		/// <summary>
		/// 上メニュー選択クリック
		/// </summary>
		/// <param name="menu"></param>
		public void OnClickMenuSelecter(int _menu) {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			// _menu is cast to Type without a range check; clicking the tab that is already
			// current only plays the sound.
			var menu = (Type)_menu;
			if (nowType == menu) {
				return;
			}
			//今のウィンドウを次のウィンドウに変更する
			menuButtons[(int)nowType].interactable = true;
			menuButtons[(int)menu].interactable = false;
			// The page selector is hidden before the swap; windows that page show it again in
			// their OpenWindow, as MoveWindow and RareWindow do.
			CommonObjects.pageSelecter.gameObject.SetActive(false);
			nowWindow.CloseWindow();
			nowWindow = GetMenuWindow(menu);
			nowWindow.OpenWindow();
			gameObject.SetActive(true);
			nowType = menu;
		}

		/// <summary>
		/// 通常キャンプメニュー選択クリック
		/// </summary>
		/// <param name="menu"></param>
		public void OnClickCampSelecter(int _menu) {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			var menu = (Type)_menu;
			if (campType == menu) {
				return;
			}
			//今のウィンドウを次のウィンドウに変更する
			campButtons[campType - Type.Box].interactable = true;
			// Subtracting enums yields an int offset from Box, the same offset OpenCamp uses.
			campButtons[menu - Type.Box].interactable = false;
			CommonObjects.pageSelecter.gameObject.SetActive(false);
			campWindow.CloseWindow();
			campWindow = GetMenuWindow(menu);
			campWindow.OpenWindow();
			gameObject.SetActive(true);
			campType = menu;
		}

		/// <summary>
		/// ショップメニュー選択クリック
		/// </summary>
		/// <param name="_menu"></param>
		public void OnClickShopSelecter(int _menu) {
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			// Unlike the other two handlers, this one has no same-tab check, so clicking the
			// current shop tab closes and reopens its window.
			var menu = (Type)_menu;
			//今のウィンドウを次のウィンドウに変更する
			for (int i = 0, max = shopButtons.Length; i < max; ++i) {
				// Only the clicked tab is disabled: ShopBuy maps to 0, ShopBagSell to 1 and
				// ShopBoxSell to 2.
				shopButtons[i].interactable = i == (menu - Type.ShopBuy) ? false : true;
			}
			CommonObjects.pageSelecter.gameObject.SetActive(false);
			shopWindow.CloseWindow();
			shopWindow = GetMenuWindow(menu);
			// Each shop tab needs its own OpenWindow overload: the buy window gets the stored
			// shopID, and the shared sell window gets Bag or Box.
			if (menu == Type.ShopBuy) {
				((ShopBuyWindow)shopWindow).OpenWindow(shopID);
			} else if (menu == Type.ShopBagSell) {
				((ShopSellWindow)shopWindow).OpenWindow(ShopSellWindow.Type.Bag);
			} else if (menu == Type.ShopBoxSell) {
				((ShopSellWindow)shopWindow).OpenWindow(ShopSellWindow.Type.Box);
			}
			gameObject.SetActive(true);
		}

		/// <summary>
		/// IconTypeからアイコンを取得する
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public Sprite GetIcon(IconType type) {
			// Indexes by enum value, relying on icons being ordered like IconType.
			return icons[(int)type];
		}

		/// <summary>
		/// アイテムテーブルからアイコンを取得する
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		public Sprite GetIcon(ItemTable.Param param) {
			// A null item param gets the Tool icon.
			if (param == null) {
				return CommonObjects.menuWindow.GetIcon(IconType.Tool);
			}
			// Flags are tested in priority order (Food, Drug, Tool, Material, then Equip), so an
			// item with several flags gets the first match; with none of them set, null is
			// returned.
			if (param[ItemTable.Flag.Food]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Food);
			}
			if (param[ItemTable.Flag.Drug]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Drug);
			}
			if (param[ItemTable.Flag.Tool]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Tool);
			}
			if (param[ItemTable.Flag.Material]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Material);
			}
			if (param[ItemTable.Flag.Equip]) {
				// Equipment uses the equipment table entry with the same id to get a slot-specific
				// icon.
				return GetIcon(CommonObjects.equipTable[param.id]);
			}
			return null;
		}

		/// <summary>
		/// 装備テーブルからアイコンを取得する
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		public Sprite GetIcon(EquipTable.Param param) {
			// First match wins in the order Weapon, Head, Body, Accessory; null if none is set.
			if (param[EquipTable.Flag.Weapon]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Weapon);
			}
			if (param[EquipTable.Flag.Head]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Head);
			}
			if (param[EquipTable.Flag.Body]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Body);
			}
			if (param[EquipTable.Flag.Accessory]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Accessory);
			}
			return null;
		}

		/// <summary>
		/// スキルテーブルからアイコンを取得する
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		public Sprite GetIcon(SkillTable.Param param) {
			// First match wins in the order Battle, Magic, Craft, Survival, Basic; null if none is
			// set.
			if (param[SkillTable.Flag.Battle]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Battle);
			}
			if (param[SkillTable.Flag.Magic]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Magic);
			}
			if (param[SkillTable.Flag.Craft]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Craft);
			}
			if (param[SkillTable.Flag.Survival]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Survival);
			}
			if (param[SkillTable.Flag.Basic]) {
				return CommonObjects.menuWindow.GetIcon(IconType.Basic);
			}
			return null;
		}
	}
}
