/*
 * Row of shortcut buttons with paging, long-press detection, and a compass button that turns with
 * the camera. Pointer handlers record presses and releases, and Update turns a press held for
 * LongPressTime into a long press. Other code polls ClickShortcut, LongPressingShortcut and
 * ClickCompass, each of which returns its result once and then resets it. Results are slot numbers
 * across all pages, page * ShortcutCount + button, with -1 meaning none. Paging redraws each
 * button from the save data slot it now maps to.
 */
using UnityEngine;
using UnityEngine.UI;
using Carving;
using TMPro;

namespace RogueLive {
  public class Shortcut : MonoBehaviour {
    [SerializeField]
    Image[] shortcutImage;
    [SerializeField]
    Image pageImage;
    [SerializeField]
    Image compassImage;
    [SerializeField]
    TextMeshProUGUI[] shortcutText;

    bool shortcutDown;
    bool pageDown;
    float shortcutTime;
    int shortcutPage;
    /// <summary>
    /// -1 means nothing pending; set on a valid release and cleared by ClickShortcut.
    /// </summary>
    int shortcutClicked = -1;
    int longPressing = -1;
    /// <summary>
    /// Button currently pressed, or -1 if none.
    /// </summary>
    int shortcutIndex = -1;
    public int ShortcutCount => shortcutImage.Length;
    bool compassDown;
    bool compassClicked;
    public bool operating => shortcutDown || pageDown || compassDown;

    void Update() {
      // The compass follows the camera's yaw.
      compassImage.transform.eulerAngles = 
        new Vector3(0, 0,
                    CommonObjects.cameraController.transform.eulerAngles.y);

      if (shortcutDown) {
        shortcutTime += Time.deltaTime;
        // A long press ends the press, so the later release is not also counted as a click.
        if (shortcutTime >= TouchInput.LongPressTime) {
          longPressing = shortcutPage * ShortcutCount + shortcutIndex;
          shortcutDown = false;
          shortcutTime = 0;
        }
      }
    }

    public int ClickShortcut() {
      int ret = shortcutClicked;
      shortcutClicked = -1;
      return ret;
    }

    public int LongPressingShortcut() {
      int ret = longPressing;
      longPressing = -1;
      return ret;
    }

    public void Clear() {
      shortcutClicked = -1;
      longPressing = -1;
      shortcutTime = 0;
      shortcutDown = false;
      shortcutIndex = -1;
      compassClicked = false;
      compassDown = false;
    }

    /// <summary>
    /// Leaving a button cancels its press.
    /// </summary>
    public void OnPointerExitShortcut(int index) {
      shortcutDown = false;
      shortcutImage[index].color = Color.white;
      shortcutIndex = -1;
    }

    public void OnPointerDownShortcut(int index) {
      shortcutDown = true;
      shortcutImage[index].color = Color.gray;
      shortcutIndex = index;
      shortcutTime = 0;
    }

    public void OnPointerUpShortcut(int index) {
      // Counts as a click only if the press on this same button was not cancelled by leaving it or
      // by a long press.
      if (shortcutDown && shortcutIndex == index) {
        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
        shortcutClicked = shortcutPage * ShortcutCount + index;
      }
      shortcutDown = false;
      // A long press not read before release is discarded.
      longPressing = -1;
      shortcutTime = 0;
      shortcutImage[index].color = Color.white;
    }

    public void OnPointerExitPage() {
      pageDown = false;
      pageImage.color = Color.white;
    }

    public void OnPointerDownPage() {
      pageDown = true;
      pageImage.color = Color.gray;
    }
    public void OnPointerUpPage() {
      if (pageDown) {
        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
        // The page count is ShortcutNum divided by the button count, rounded up: 10 slots over 4
        // buttons give (10+3)/4 = 3 pages, cycling 0, 1, 2.
        shortcutPage = (shortcutPage + 1) % ((ParamTable.ShortcutNum + (ShortcutCount - 1)) / ShortcutCount);
        for (int i = 0, n = ShortcutCount; i < n; ++i) {
          SetShortcut(i);
        }
      }
      pageDown = false;
      pageImage.color = Color.white;
    }

    public void SetShortcut(int index) {
      SetShortcut(index, CommonObjects.saveManager.saveData.shortcut[
                     shortcutPage * ShortcutCount + index]);
    }
    public int SetShortcut(int index, Save.Shortcut save) {
      // The modulo accepts a slot number from any page; the return value is that button's slot on
      // the current page.
      index = index % ShortcutCount;
      switch (save.type) {
      case Save.Shortcut.Type.None:
        shortcutImage[index].sprite =
          CommonObjects.menuWindow.GetIcon(MenuWindow.IconType.Empty);
        shortcutText[index].SetText(string.Empty);
        break;
      case Save.Shortcut.Type.Item:
        {
          var item = CommonObjects.itemTable[save.id];
          var objTable = CommonObjects.mapObjectTable[save.id];
          shortcutImage[index].sprite =
            CommonObjects.menuWindow.GetIcon(item);
          // The label is at most the first three characters of the name.
          shortcutText[index].SetText(
            objTable.Name.Substring(0, Mathf.Min(3, objTable.Name.Length)));
        }
        break;
      case Save.Shortcut.Type.Skill:
        {
          var skill = CommonObjects.skillTable[save.id];
          shortcutImage[index].sprite =
            CommonObjects.menuWindow.GetIcon(skill);
          shortcutText[index].SetText(
            skill.name.Substring(0, Mathf.Min(3, skill.name.Length)));
        }
        break;
      case Save.Shortcut.Type.Craft:
        // Craft leaves the button as it was.
        break;
      }
      return shortcutPage * ShortcutCount + index;
    }

    public bool ClickCompass() {
      bool ret = compassClicked;
      compassClicked = false;
      return ret;
    }

    public void OnPointerExitCompass() {
      compassDown = false;
      compassImage.color = Color.white;
    }

    public void OnPointerDownCompass() {
      compassDown = true;
      compassImage.color = Color.gray;
    }

    public void OnPointerUpCompass() {
      // Counts as a click only if the press was not cancelled by leaving the compass.
      if (compassDown) {
        compassDown = false;
        compassClicked = true;
      }
      compassImage.color = Color.white;
    }
  }
}
