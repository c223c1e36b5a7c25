/*
 * Turns raw touch and mouse input into one gesture result per frame: press, hold, long press,
 * click, drag, drop or scroll. Update polls touches first and falls back to the mouse only when
 * touch yields None. Both sources share the same press state (pressing, drag, StartPos,
 * CurrentPos, prePos, PressingTime), so CurrentPos and DragValue describe whichever source
 * produced the last Drag or Drop. Hold time builds up from Time.deltaTime, so Update is called
 * once per frame. The long-press time and the drag threshold both scale with the saved touch
 * sensitivity setting.
 */
using UnityEngine;

namespace Carving
{
	public class TouchInput
	{
		public enum Result
		{
			None,
			Press,
			Pressing,
			LongPressing,
			Click,
			Drag,
			Drop,
			Scroll
		}

		private static readonly float longPressTime = 0.3f;

		/// <summary>
		/// Computed once when the type is initialized, as one percent of the screen diagonal in
		/// pixels; for example, 1920x1080 gives about 22.0.
		/// </summary>
		private static readonly float dragDistance = Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height) / 100f;

		private float PressingTime;

		private Vector3 StartPos;

		/// <summary>
		/// True from a left press or touch Began until its release; every hold, drag and release
		/// branch requires it, and a right press clears it.
		/// </summary>
		private bool pressing;

		/// <summary>
		/// Set once the pointer moves past DragDistance, and decides whether the release reports
		/// Drop or Click.
		/// </summary>
		private bool drag;

		private Vector3 prePos;

		private bool rightPressing;

		/// <summary>
		/// Finger spacing from the previous pinch sample, used as the baseline for the next Scroll
		/// value.
		/// </summary>
		private float backDistance;

		public Vector3 CurrentPos { get; private set; }

		/// <summary>
		/// Movement since the previous Drag sample; it is zero on the first Drag frame because both
		/// positions are reset to the pointer there.
		/// </summary>
		public Vector3 DragValue => CurrentPos - prePos;

		public float ScrollValue { get; private set; }

		/// <summary>
		/// touchSensitivity is a percentage, so a setting of 50 turns the 0.3 s base into 0.15 s.
		/// </summary>
		public static float LongPressTime => longPressTime * (RogueLive.CommonObjects.saveManager.commonData.settings.touchSensitivity / 100f);

		private static float DragDistance => dragDistance * (RogueLive.CommonObjects.saveManager.commonData.settings.touchSensitivity / 100f);

		public Result Update()
		{
			Result result = InputTouch();
			if (result == Result.None)
			{
				result = InputMouse();
			}
			return result;
		}

		/// <summary>
		/// Drops any press in progress, so later hold or release frames are ignored until a new
		/// press arrives.
		/// </summary>
		public void Clear()
		{
			pressing = false;
			drag = false;
			PressingTime = 0f;
		}

		private Result InputMouse()
		{
			Vector2 mouseScrollDelta = Input.mouseScrollDelta;
			// The scroll wheel takes priority, but only while the pointer lies inside the window;
			// outside it, input falls through to button handling.
			if (Mathf.Abs(mouseScrollDelta.y) > 0.1f)
			{
				Vector3 mousePosition = Input.mousePosition;
				if (mousePosition.x >= 0f && mousePosition.x <= (float)Screen.width && mousePosition.y >= 0f && mousePosition.y <= (float)Screen.height)
				{
					ScrollValue = mouseScrollDelta.y;
					return Result.Scroll;
				}
			}
			Result result = Result.None;
			if (Input.GetMouseButtonDown(0))
			{
				pressing = true;
				rightPressing = false;
				StartPos = Input.mousePosition;
				CurrentPos = Input.mousePosition;
				prePos = Input.mousePosition;
				PressingTime = 0f;
				drag = false;
				result = Result.Press;
			}
			if (Input.GetMouseButton(0) && pressing)
			{
				if (drag)
				{
					prePos = CurrentPos;
					CurrentPos = Input.mousePosition;
					result = Result.Drag;
				}
				else
				{
					result = Result.Pressing;
					PressingTime += Time.deltaTime;
					if (PressingTime >= LongPressTime)
					{
						result = Result.LongPressing;
					}
					// Past the threshold the press becomes a drag, and StartPos and CurrentPos are
					// reset to the pointer. This makes the first DragValue zero, so it does not
					// jump by the threshold distance.
					if (Vector3.Distance(Input.mousePosition, StartPos) >= DragDistance)
					{
						if (!drag)
						{
							CurrentPos = (StartPos = Input.mousePosition);
						}
						drag = true;
						prePos = CurrentPos;
						CurrentPos = Input.mousePosition;
						result = Result.Drag;
					}
				}
			}
			if (Input.GetMouseButtonUp(0) && pressing)
			{
				if (drag)
				{
					prePos = CurrentPos;
					CurrentPos = Input.mousePosition;
					result = Result.Drop;
				}
				else
				{
					result = Result.Click;
				}
				drag = false;
				pressing = false;
			}
			// A right press released without moving DragDistance from where it started reports
			// LongPressing, and moving further cancels it. A right press also ends any left press.
			if (Input.GetMouseButtonDown(1) && !rightPressing)
			{
				rightPressing = true;
				pressing = false;
				StartPos = Input.mousePosition;
				CurrentPos = Input.mousePosition;
				prePos = Input.mousePosition;
			}
			if (Input.GetMouseButton(1) && rightPressing && Vector3.Distance(Input.mousePosition, StartPos) >= DragDistance)
			{
				rightPressing = false;
			}
			if (Input.GetMouseButtonUp(1) && rightPressing)
			{
				rightPressing = false;
				result = Result.LongPressing;
			}
			return result;
		}

		private Result InputTouch()
		{
			Result result = Result.None;
			if (Input.touchCount == 0)
			{
				return result;
			}
			// Two or more fingers form a pinch. The spacing is recorded when the second finger
			// lands, and on each frame in which both fingers move, the change in spacing divided
			// by DragDistance becomes ScrollValue; for example, growing by 44 px with a 22 px
			// threshold gives 2. Other two-finger frames return None and leave single-touch state
			// untouched.
			if (Input.touchCount >= 2)
			{
				Touch first = Input.GetTouch(0);
				Touch second = Input.GetTouch(1);
				if (second.phase == TouchPhase.Began)
				{
					backDistance = Vector2.Distance(first.position, second.position);
				}
				else if (first.phase == TouchPhase.Moved && second.phase == TouchPhase.Moved)
				{
					float distance = Vector2.Distance(first.position, second.position);
					float scrollValue = (distance - backDistance) / DragDistance;
					backDistance = distance;
					ScrollValue = scrollValue;
					return Result.Scroll;
				}
				return Result.None;
			}
			Touch touch = Input.GetTouch(0);
			if (touch.phase == TouchPhase.Began)
			{
				pressing = true;
				StartPos = touch.position;
				CurrentPos = touch.position;
				prePos = touch.position;
				PressingTime = 0f;
				drag = false;
				result = Result.Press;
			}
			// Hold time grows only on Stationary frames; Moved frames below the threshold add no
			// time and return None.
			if (touch.phase == TouchPhase.Stationary && pressing)
			{
				result = Result.Pressing;
				PressingTime += Time.deltaTime;
				if (PressingTime >= LongPressTime)
				{
					result = Result.LongPressing;
				}
			}
			if (touch.phase == TouchPhase.Moved && pressing && Vector3.Distance(touch.position, StartPos) >= DragDistance)
			{
				if (!drag)
				{
					CurrentPos = (StartPos = touch.position);
				}
				drag = true;
				prePos = CurrentPos;
				CurrentPos = touch.position;
				result = Result.Drag;
			}
			// Release ends the press either way: a drag reports Drop after one last position
			// update, and anything else reports Click.
			if (touch.phase == TouchPhase.Ended && pressing)
			{
				if (drag)
				{
					prePos = CurrentPos;
					CurrentPos = touch.position;
					result = Result.Drop;
				}
				else
				{
					result = Result.Click;
				}
				drag = false;
				pressing = false;
			}
			return result;
		}
	}
}
