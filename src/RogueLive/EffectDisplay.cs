/*
 * Shows short-lived floating markers over map objects (numbers, exclamation and question marks, a
 * speech sprite) and runs a full-screen colour fade. Damage, Recovery, Exclamation, Question and
 * Serif turn an object's world position plus an offset into a screen point. Each hands that point
 * to Push, which fills the next of 32 pooled text elements in ring order. Update moves Damage and
 * Recovery elements along their direction, counts down each element's delay and lifetime, and
 * frees the element when its time runs out. The fade is a single job on fadeFlow that Fade
 * replaces and Update advances each frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Carving;
using TMPro;

namespace RogueLive {
  public class EffectDisplay : MonoBehaviour {
    [SerializeField]
    GameObject elementPrefab;
    [SerializeField]
    GameObject elementHolder;
    [SerializeField]
    Image fadePanel;

    /// <summary>
    /// Ring of 32 reused elements created in Start; elementIndex is the next slot Push overwrites,
    /// even if that slot is still showing.
    /// </summary>
    Element[] elements;
    int elementIndex;
    JobFlow fadeFlow;
    /// <summary>
    /// Length of the current fade in seconds; lerp counts down from it to zero.
    /// </summary>
    float time; 
		float lerp;
		/// <summary>
		/// Panel colour at the moment Fade was called, so a new fade starts from wherever the
		/// previous one stopped.
		/// </summary>
		Color startColor;
		Color endColor;

    /// <summary>
    /// Screen diagonal in pixels, read once when the class is first used, so drift speed scales
    /// with resolution; for 1920x1080 it is about 2203.
    /// </summary>
    static readonly float screenSize =
      Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height);
    /// <summary>
    /// 36 unit vectors at 10 degree steps counterclockwise from +x (PI/18 radians each); an angle
    /// value is an index into this table, so 9 points straight up, 18 points left, and valid angles
    /// are 0 to 35.
    /// </summary>
    static readonly Vector2[] dirs = new Vector2[] {
      new Vector2(Mathf.Cos(0 * Mathf.PI / 18), Mathf.Sin(0 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(1 * Mathf.PI / 18), Mathf.Sin(1 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(2 * Mathf.PI / 18), Mathf.Sin(2 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(3 * Mathf.PI / 18), Mathf.Sin(3 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(4 * Mathf.PI / 18), Mathf.Sin(4 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(5 * Mathf.PI / 18), Mathf.Sin(5 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(6 * Mathf.PI / 18), Mathf.Sin(6 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(7 * Mathf.PI / 18), Mathf.Sin(7 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(8 * Mathf.PI / 18), Mathf.Sin(8 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(9 * Mathf.PI / 18), Mathf.Sin(9 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(10 * Mathf.PI / 18), Mathf.Sin(10 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(11 * Mathf.PI / 18), Mathf.Sin(11 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(12 * Mathf.PI / 18), Mathf.Sin(12 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(13 * Mathf.PI / 18), Mathf.Sin(13 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(14 * Mathf.PI / 18), Mathf.Sin(14 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(15 * Mathf.PI / 18), Mathf.Sin(15 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(16 * Mathf.PI / 18), Mathf.Sin(16 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(17 * Mathf.PI / 18), Mathf.Sin(17 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(18 * Mathf.PI / 18), Mathf.Sin(18 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(19 * Mathf.PI / 18), Mathf.Sin(19 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(20 * Mathf.PI / 18), Mathf.Sin(20 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(21 * Mathf.PI / 18), Mathf.Sin(21 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(22 * Mathf.PI / 18), Mathf.Sin(22 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(23 * Mathf.PI / 18), Mathf.Sin(23 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(24 * Mathf.PI / 18), Mathf.Sin(24 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(25 * Mathf.PI / 18), Mathf.Sin(25 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(26 * Mathf.PI / 18), Mathf.Sin(26 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(27 * Mathf.PI / 18), Mathf.Sin(27 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(28 * Mathf.PI / 18), Mathf.Sin(28 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(29 * Mathf.PI / 18), Mathf.Sin(29 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(30 * Mathf.PI / 18), Mathf.Sin(30 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(31 * Mathf.PI / 18), Mathf.Sin(31 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(32 * Mathf.PI / 18), Mathf.Sin(32 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(33 * Mathf.PI / 18), Mathf.Sin(33 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(34 * Mathf.PI / 18), Mathf.Sin(34 * Mathf.PI / 18)),
      new Vector2(Mathf.Cos(35 * Mathf.PI / 18), Mathf.Sin(35 * Mathf.PI / 18)),
    };

    /// <summary>
    /// One pooled marker: the prefab instance with its RectTransform and TMP text, plus per-use
    /// state that Push sets and Update consumes; type None means the slot is free.
    /// </summary>
    class Element {
      public readonly GameObject gameObject;
      public readonly RectTransform rect;
      public readonly TextMeshProUGUI text;
      public MapObject obj { get; set; }
      public float time { get; set; }
      public float delay { get; set; }
      public int angle { get; set; }
      public Type type { get; set; }

      public Element(GameObject gameObject, RectTransform rect,
                     TextMeshProUGUI text) {
        this.gameObject = gameObject;
        this.rect = rect;
        this.text = text;
      }
    }

    /// <summary>
    /// Turns pointer blocking by the fade panel on or off.
    /// </summary>
    public bool RaycastTarget {
      set {
        fadePanel.raycastTarget = value;
      }
    }

    public enum Type {
      None,
      Damage,
      Recovery,
      Exclamation,
      Question,
      Serif,
    }

    // ダメージ表示の角度
    public static class DamageType {
      /// <summary>
      /// Index 11 in dirs, which is 110 degrees: up and slightly left.
      /// </summary>
      public const int Normal = 11;
    }

    void Start() {
      elements = new Element[32];
      for (int i = 0, n = elements.Length; i < n; ++i) {
        var obj = Instantiate(elementPrefab);
        obj.transform.SetParent(elementHolder.transform, false);
        elements[i] = new Element(obj, obj.GetComponent<RectTransform>(),
                                  obj.GetComponent<TextMeshProUGUI>());
      }
      fadeFlow = new JobFlow(1);
      // The panel starts opaque black, so the screen stays covered until a FadeIn.
      fadePanel.color = new Color(0, 0, 0, 1);
    }

    void Update() {
      fadeFlow.Update();

      for (int i = 0, n = elements.Length; i < n; ++i) {
        var e = elements[i];
        if (e.type == Type.None) {
          continue;
        }

        // A delayed element stays hidden and neither moves nor ages until its delay runs out; on
        // that frame it is shown and handled normally.
        if (e.delay > 0) {
          e.delay -= Time.deltaTime;
          if (e.delay <= 0) {
            e.gameObject.SetActive(true);
          }
          else {
            continue;
          }
        }

        var pos = e.rect.position;

        switch (e.type) {
        case Type.Damage: {
          // Damage drifts at 7% of the diagonal per second: about 154 px/s at 1920x1080, roughly
          // 2.6 px per 60 fps frame. Recovery below uses 2%, about 44 px/s. Other types stay where
          // Push put them.
          float distance = 0.07f * screenSize * Time.deltaTime;
          pos.x += dirs[e.angle].x * distance;
          pos.y += dirs[e.angle].y * distance;
          break;
        }
        case Type.Recovery: {
          float distance = 0.02f * screenSize * Time.deltaTime;
          pos.x += dirs[e.angle].x * distance;
          pos.y += dirs[e.angle].y * distance;
          break;
        }
        default:
          break;
        }
        e.rect.position = pos;

        e.time -= Time.deltaTime;
        // Expiry marks the slot free, hides it and drops the object reference.
        if (e.time <= 0) {
          e.type = Type.None;
          e.gameObject.SetActive(false);
          e.obj = null;
        }
      }
    }

    /// <summary>
    /// Fills the next ring slot; value is shown only for Damage and Recovery, and pos is a screen
    /// point written straight to rect.position.
    /// </summary>
    public void Push(int value,
                     Vector3 pos, Type type, int angle, MapObject obj) {
      // The slot filled by the previous call, one step back with wraparound: when elementIndex is
      // 0 this is slot 31.
      var prev = elements[(elementIndex + elements.Length - 1) % elements.Length];
      var cur = elements[elementIndex];
      elementIndex = (elementIndex + 1) % elements.Length;

      // Detaching and reattaching makes the element the holder's last child, so it draws above
      // older markers.
      cur.gameObject.transform.SetParent(null, false);
      cur.gameObject.transform.SetParent(elementHolder.transform, false);

      switch (type) {
      case Type.Damage:
        cur.text.SetText(value.ToString());
        cur.time = 0.5f;
        cur.text.color = new Color(1, 0.6f, 0.6f);
        break;
      case Type.Recovery:
        cur.text.SetText(value.ToString());
        cur.time = 0.5f;
        cur.text.color = new Color(0.6f, 0.6f, 1);
        break;
      case Type.Exclamation:
        cur.text.SetText("！");
        cur.time = 0.5f;
        cur.text.color = new Color(1, 1, 1);
        break;
      case Type.Question:
        cur.text.SetText("？");
        cur.time = 0.5f;
        cur.text.color = new Color(1, 1, 1);
        break;
      case Type.Serif:
        cur.text.SetText(
          "<size=128><sprite=\"sprites\" name=\"serif\"></size>");
        cur.time = 1.5f;
        cur.text.color = new Color(1, 1, 1);
        break;
      }
      cur.angle = angle;
      cur.rect.position = pos;
      cur.type = type;
      cur.obj = obj;

      // A push matching the previous one in target, direction, lifetime and type is queued 0.3 s
      // after it instead of overlapping. Three quick hits on one object therefore show at 0, 0.3
      // and 0.6 s. prev.delay is whatever remains of its countdown now. An expired prev never
      // matches because its type is None.
      if (cur.angle == prev.angle && cur.obj == prev.obj &&
          cur.time == prev.time && cur.type == prev.type) {
        cur.delay = prev.delay + 0.3f;
        cur.gameObject.SetActive(false);
      }
      else {
        cur.delay = 0;
        cur.gameObject.SetActive(true);
      }
    }

    /// <summary>
    /// Starts the number 0.2 world units from the object along dirs[angle]; Update then keeps it
    /// drifting in that same direction.
    /// </summary>
    public void Damage(int value, MapObject obj, int angle = DamageType.Normal) {
      Vector3 pos = obj.gameObject.transform.position;
      pos.x += dirs[angle].x * 0.2f;
      pos.y += dirs[angle].y * 0.2f;
      Push(value,
           RectTransformUtility.WorldToScreenPoint(
             CommonObjects.cameraController.mainCamera, pos),
           Type.Damage, angle, obj);
    }
    
    /// <summary>
    /// Same as Damage but with the recovery colour and slower speed; the default angle 3 is 30
    /// degrees, up and to the right.
    /// </summary>
    public void Recovery(int value, MapObject obj, int angle = 3) {
      Vector3 pos = obj.gameObject.transform.position;
      pos.x += dirs[angle].x * 0.2f;
      pos.y += dirs[angle].y * 0.2f;
      Push(value,
           RectTransformUtility.WorldToScreenPoint(
             CommonObjects.cameraController.mainCamera, pos),
           Type.Recovery, angle, obj);
    }
    
    /// <summary>
    /// Places the marker 1.2 world units straight above the object (dirs[9]); it does not move.
    /// </summary>
    public void Exclamation(MapObject obj) {
      Vector3 pos = obj.gameObject.transform.position;
      pos.x += dirs[9].x * 1.2f;
      pos.y += dirs[9].y * 1.2f;
      Push(0,
           RectTransformUtility.WorldToScreenPoint(
             CommonObjects.cameraController.mainCamera, pos),
           Type.Exclamation, 0, obj);
    }
    
    /// <summary>
    /// Same placement as Exclamation.
    /// </summary>
    public void Question(MapObject obj) {
      Vector3 pos = obj.gameObject.transform.position;
      pos.x += dirs[9].x * 1.2f;
      pos.y += dirs[9].y * 1.2f;
      Push(0,
           RectTransformUtility.WorldToScreenPoint(
             CommonObjects.cameraController.mainCamera, pos),
           Type.Question, 0, obj);
    }
    
    /// <summary>
    /// Same placement as Exclamation; this marker stays 1.5 s instead of 0.5 s.
    /// </summary>
    public void Serif(MapObject obj) {
      Vector3 pos = obj.gameObject.transform.position;
      pos.x += dirs[9].x * 1.2f;
      pos.y += dirs[9].y * 1.2f;
      Push(0,
           RectTransformUtility.WorldToScreenPoint(
             CommonObjects.cameraController.mainCamera, pos),
           Type.Serif, 0, obj);
    }

    public bool FadeRunning() {
      return fadeFlow.Running();
    }

    /// <summary>
    /// A time of 0 selects ParamTable.FadeTime; the target is transparent black, uncovering the
    /// screen.
    /// </summary>
    public void FadeIn(float time = 0f) {
      Fade(new Color(0, 0, 0, 0), time == 0f ? ParamTable.FadeTime : time);
    }

    /// <summary>
    /// Same default-time rule; ends on opaque black.
    /// </summary>
    public void FadeOut(float time = 0f) {
      Fade(new Color(0, 0, 0, 1), time == 0f ? ParamTable.FadeTime : time);
    }

    /// <summary>
    /// Replaces any running fade: fadeFlow is cleared before the new job is queued, and both
    /// counters start at the full time.
    /// </summary>
    public void Fade(Color color, float time) {
			lerp = this.time = time;
			startColor = fadePanel.color;
			endColor = color;
			fadeFlow.Clear();
			fadeFlow.PushBack(new JobFlow.Job(JobFade));
    }

		/// <summary>
		/// Counts lerp down and sets the panel 1 - lerp/time of the way from start to end: with
		/// time 0.5, after 0.1 s lerp is 0.4 and the mix is 0.2. Color.Lerp clamps, so a final
		/// frame that overshoots lands on endColor. Returns false once lerp reaches zero.
		/// </summary>
		bool JobFade() {
			lerp -= Time.deltaTime;
			fadePanel.color = Color.Lerp(startColor, endColor, 1f - lerp / time);
			return lerp > 0f;
		}
  }
}
