/*
 * Scrolling message log that a long press can enlarge. Text lines come from a fixed pool of 128
 * pre-made text objects parked under messagePool. PushText moves one into the scroll content and
 * starts an auto-scroll to the bottom, recycling the oldest lines when the pool runs dry. Through
 * flow, JobEnlarge drives that auto-scroll and watches for a long press, which stretches the
 * window. A later tap shrinks it again and queues a snap to the bottom ahead of JobEnlarge. The
 * operating property tells other code the window is busy with input.
 */
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Carving;
using TMPro;

namespace RogueLive {
  public class MessageWindow : MonoBehaviour {
    [SerializeField]
    GameObject messageWindowText;
    [SerializeField]
    Image touchIcon;

    [SerializeField]
    RectTransform rectTransform;
    [SerializeField]
    ScrollRect scrollRect;
    /// <summary>
    /// テキスト用のGameObjectの生成元になるTransform
    /// テキストGameObjectは生成済みのものを再利用している
    /// </summary>
    [SerializeField]
    Transform messagePool;

    JobFlow flow;
    /// <summary>
    /// Size and position captured in Awake and restored when the enlarged window shrinks.
    /// </summary>
    Vector2 sizeDelta;
    Vector2 anchoredPosition;
    /// <summary>
    /// ポインターが下りてるか
    /// </summary>
    bool pointerDown;
    /// <summary>
    /// 長押し時間
    /// </summary>
    float pushTime;
    /// <summary>
    /// オートスクロール中か
    /// </summary>
    bool autoScroll;
    /// <summary>
    /// Seconds the auto-scroll keeps following the bottom after the last push, even once it is
    /// already there.
    /// </summary>
    float autoScrollTime;
    /// <summary>
    /// スクロールバー操作中か
    /// </summary>
    bool scrollbarDown;
    bool iconDisp;
    float iconTime;
    bool drag;

    static readonly int textMax = 128;
    static readonly float scrollSpeed = 300;
    /// <summary>
    /// How long operating stays true after a drag ends or the window shrinks.
    /// </summary>
    static readonly float bufferedTimeMax = 0.2f;
    public bool operating => 
      scrollbarDown || large || drag ||
      bufferedTime > 0;
    /// <summary>
    /// 画面を広げた状態か
    /// </summary>
    public bool large { get; private set; }
    float bufferedTime;
    bool pointerEnter;
    public bool PointerEnter => pointerEnter;

    public enum Type {
      Normal, Player, Serif, System,
      Debug,
    }

    void Awake() {
      sizeDelta = rectTransform.sizeDelta;
      anchoredPosition = rectTransform.anchoredPosition;
      for (int i = 0; i < textMax; ++i) {
        var text = Instantiate(messageWindowText);
        text.SetActive(false);
        text.transform.SetParent(messagePool, false);
      }
      // An initial entry of blank lines, followed by the version banner.
      Push("\n\n\n\n\n\n");
      PushSystem(
        Application.productName + " " + Application.version + " (C) " +
        Application.companyName +" 2018");
      flow = new JobFlow();
      flow.PushBack(new JobFlow.Job(JobEnlarge));
    }

    void Update() {
      flow.Update();

      if (iconDisp) {
        iconTime += Time.deltaTime;
        // Blink: shown for the first 0.75 s of each second, hidden for the rest.
        if (iconTime % 1.0f < 0.75f) {
          touchIcon.gameObject.SetActive(true);
        }
        else {
          touchIcon.gameObject.SetActive(false);
        }
      }

      if (bufferedTime > 0) {
        bufferedTime -= Time.deltaTime;
      }
    }

    public void SetAlpha(float alpha) {
      var color = GetComponent<Image>().color;
      color.a = alpha;
      GetComponent<Image>().color = color;
    }

    /// <summary>
    /// Runs the auto-scroll and times how long the pointer has been held. At LongPressTime (with
    /// 0.01 s slack) the window stretches to the top anchor and the job returns false. pointerDown
    /// is cleared here, so releasing that same press does not shrink the window; the next tap does.
    /// </summary>
    bool JobEnlarge() {
      Scroll();
      if (pointerDown) {
        pushTime += Time.deltaTime;
        if (pushTime >= TouchInput.LongPressTime - 0.01f) {
          pointerDown = false;
          pushTime = 0.0f;
          large = true;
          rectTransform.anchorMax = new Vector2(0.5f, 1.0f);
          rectTransform.anchoredPosition = new Vector2(anchoredPosition.x, 0);
          rectTransform.sizeDelta = new Vector2(sizeDelta.x, 0);
          return false;
        }
      }
      return true;
    }

    void Scroll() {
      if (!autoScroll) {
        return;
      }

      // Converts the normalized position (0 is bottom) into pixels of content height, then moves
      // toward the bottom at 300 px/s. Example: at 600 px tall and position 0.5, pos is 300, and
      // one 60 fps frame leaves 295, or 0.4917. Auto-scroll ends only at the bottom and after
      // autoScrollTime has run out, so growth during layout is still followed. With zero content
      // height it simply waits.
      if (scrollRect.content.sizeDelta.y > 0) {
        float pos = scrollRect.verticalNormalizedPosition *
                    scrollRect.content.sizeDelta.y;
        pos = Mathf.Max(pos - scrollSpeed * Time.deltaTime, 0);
        scrollRect.verticalNormalizedPosition =
          pos / scrollRect.content.sizeDelta.y;
        autoScrollTime -= Time.deltaTime;
        if (pos == 0 && autoScrollTime <= 0) {
          autoScroll = false;
        }
      }
    }

    /// <summary>
    /// Pins the view to the bottom until autoScrollTime runs out.
    /// </summary>
    bool JobScrollBottom() {
      scrollRect.verticalNormalizedPosition = 0;
      autoScrollTime -= Time.deltaTime;
      return autoScrollTime > 0;
    }

    void PushText(string text) {
      // An empty pool means all 128 lines are in use: the oldest 64 go back to the pool hidden,
      // always taken as child 0 because each is removed in turn.
      if (messagePool.childCount == 0) {
        for (int i = 0; i < textMax / 2; ++i) {
          var child = scrollRect.content.transform.GetChild(0);
          child.gameObject.SetActive(false);
          child.SetParent(null, false);
          child.SetParent(messagePool, false);
        }
      }
      // Takes the pool's last child and appends it as the newest line.
      var obj = messagePool.GetChild(messagePool.childCount - 1);
      obj.SetParent(null, false);
      obj.SetParent(scrollRect.content.transform, false);
      obj.GetComponent<TextMeshProUGUI>().SetText(text);
      obj.gameObject.SetActive(true);
      autoScroll = true;
      autoScrollTime = 0.3f;
    }

    public void Push(string text) {
      PushText(text);
    }

    public void Push(string text, Type type) {
      switch (type) {
      case Type.Normal:
        PushText(text);
        break;
      case Type.Player:
        PushPlayer(text);
        break;
      case Type.Serif:
        PushText("<color=#ddddff>" + text + "</color>");
        break;
      case Type.System:
        PushSystem(text);
        break;
      // Debug messages are dropped from the window.
      case Type.Debug:
        break;
      }
    }

    public void PushSystem(string text) {
      PushText("<color=#ffff00>" + text + "</color>");
    }

    /// <summary>
    /// Calls compile away unless RLDEBUG is defined; this writes only to the Unity log, never to
    /// the window, and exp true skips even that.
    /// </summary>
    [Conditional("RLDEBUG")]
    public void PushDebug(string text, bool exp = false) {
      if (!exp) {
        UnityEngine.Debug.Log(text);
      }
    }

    public void PushPlayer(string text) {
      PushText("<color=#ccffcc>" + text + "</color>");
    }

    public void PushSerif(string name, string text) {
      PushText("<color=#ddddff>" + name + "「" + text + "」" + "</color>");
    }

    public void Push(string text, MapObject obj) {
      if (obj.IsPlayer) {
        PushPlayer(text);
      }
      else {
        Push(text);
      }
    }
    /// <summary>
    /// Uses the player colour if either object is the player; obj0 is checked first.
    /// </summary>
    public void Push(string text, MapObject obj0, MapObject obj1) {
      Push(text, obj0.IsPlayer ? obj0 : obj1);
    }

    /// <summary>
    /// Replaces the text of the newest line instead of adding one.
    /// </summary>
    public void Rewite(string text) {
      var obj = scrollRect.content.transform.GetChild(
        scrollRect.content.transform.childCount - 1);
      obj.GetComponent<TextMeshProUGUI>().SetText(text);
      autoScroll = true;
      autoScrollTime = 0.3f;
    }

    public void DispTouchIcon(bool on) {
      if (on) {
        touchIcon.gameObject.SetActive(true);
        iconTime = 0;
        iconDisp = true;
      }
      else {
        touchIcon.gameObject.SetActive(false);
        iconDisp = false;
      }
    }

    /// <summary>
    /// Dragging cancels a pending long press.
    /// </summary>
    public void OnDrag() {
      pointerDown = false;
      pushTime = 0.0f;
    }
    public void OnPointerDown() {
      pointerDown = true;
      pushTime = 0.0f;
    }
    /// <summary>
    /// Only a tap whose press survived (no drag, no long press) shrinks an enlarged window. It then
    /// restores the Awake layout, starts the operating buffer, and restarts flow with a 0.3 s snap
    /// to the bottom ahead of JobEnlarge.
    /// </summary>
    public void OnPointerUp() {
      if (pointerDown) {
        pointerDown = false;
        if (large) {
          large = false;
          rectTransform.anchorMax = new Vector2(0.5f, 0);
          rectTransform.anchoredPosition = anchoredPosition;
          rectTransform.sizeDelta = sizeDelta;
          autoScrollTime = 0.3f;
          bufferedTime = bufferedTimeMax;

          flow.Clear();
          flow.PushBack(new JobFlow.Job(JobScrollBottom));
          flow.PushBack(new JobFlow.Job(JobEnlarge));
        }
      }
    }
    public void OnBeginDrag() {
      drag = true;
    }
    public void OnEndDrag() {
      drag = false;
      bufferedTime = bufferedTimeMax;
    }
    public void OnPointerDownScrollBar() {
      scrollbarDown = true;
    }
    public void OnPointerUpScrollBar() {
      scrollbarDown = false;
    }

    public void OnPointerEnter() {
      pointerEnter = true;
    }

    public void OnPointerExit() {
      pointerEnter = false;
    }
  }
}
