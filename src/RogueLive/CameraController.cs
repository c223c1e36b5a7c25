/*
 * Drives a camera that orbits a target at a set pitch and yaw, turning on touch drag and zooming
 * on scroll while no UI window is in use. Each Update reads input first, then eases a look point
 * toward either a followed object or a fixed position at moveSpeed units per second. In follow
 * mode the camera also raycasts toward last frame's unobstructed spot, pulls in in front of a
 * counting hit, and eases back out once nothing blocks. Nothing runs until CommonObjects reports
 * init and enable is true.
 */
using System;
using UnityEngine;

namespace RogueLive
{
    public class CameraController : MonoBehaviour
    {
        public enum MoveType
        {
            FollowObject,
            LookAtPosition,
        }

        /// <summary>
        /// Screen diagonal in pixels, read once when the class is first used, so drag rotation
        /// scales with screen size; a 1080x1920 screen gives about 2203.
        /// </summary>
        private static readonly float      screenSize  = Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height);
        private static readonly float      moveSpeed   = 10f;
        /// <summary>
        /// Layer mask passed to both raycasts in AjustCameraDistance.
        /// </summary>
        private static readonly int        layerMask   = 8960;

        private Carving.TouchInput          touch;
        private MoveType                    moveType;
        [SerializeField]
        private float                       cameraDistance  = 8.0f;
        [SerializeField]
        private float                       lookOffset      = -1f;
        public Vector3                      cameraRotate    = new Vector3(30, 20, 0);
        private GameObject                  followObject;
        private Vector3                     followPosition;
        private Vector3                     lookPosition;
        /// <summary>
        /// Where the camera would sit at cameraDistance with nothing in the way; it is refreshed
        /// only in follow mode and by FitLookPosition, and AjustCameraDistance casts toward it.
        /// </summary>
        private Vector3                     cameraPos;
        /// <summary>
        /// Distance actually used for placement; shortened when something blocks the view, eased
        /// back to cameraDistance otherwise.
        /// </summary>
        private float                       nowDistance;
        /// <summary>
        /// Reused buffer for non-allocating raycasts; hits beyond 16 are dropped.
        /// </summary>
        private RaycastHit[]                hits;

        /// <summary>
        /// True only after a drag result; left unchanged during scroll or while a window blocks
        /// input.
        /// </summary>
        public bool                         operating   { get; private set; }
        public Camera                       mainCamera  { get; private set; }
        public bool                         enable      { get; set; }

        public float CameraDistance
        {
            set
            {
                // Both distances are set so the camera jumps to the new distance instead of easing
                // there.
                this.cameraDistance = value;
                this.nowDistance = value;
            }
        }
        public bool Running
        {
            get
            {
                // True until the eased look point reaches its target; MoveTowards lands exactly on
                // the target, so the exact comparison does turn false.
                switch (moveType)
                {
                    case MoveType.FollowObject:
                        return this.followObject.gameObject.transform.position != lookPosition;
                    case MoveType.LookAtPosition:
                        return this.followPosition != lookPosition;
                    default:
                        return false;
                }
            }
        }
        private void Awake()
        {
            moveType = MoveType.FollowObject;
            touch = new Carving.TouchInput();
            mainCamera = GetComponent<Camera>();
            cameraPos = mainCamera.transform.position;
            nowDistance = cameraDistance;
            hits = new RaycastHit[16];
            // An event mask of 0 keeps this camera from sending mouse events to any layer.
            mainCamera.eventMask = 0;
            enable = true;
        }
        private void Update()
        {
            if (!CommonObjects.init || !enable) return;

            switch (moveType)
            {
                case MoveType.FollowObject:
                    InputMoveCamera();
                    MoveFollowObject();
                    break;
                case MoveType.LookAtPosition:
                    InputMoveCamera();
                    MoveLookPosition();
                    break;
                default:
                    break;
            }
        }

        public void SetFollowObject(GameObject obj, bool fit = false)
        {
            this.followObject = obj;
            this.moveType = MoveType.FollowObject;
            // With fit the look point snaps to the object; otherwise it glides there from where it
            // was.
            if (fit) this.lookPosition = obj.transform.position;
        }
        public void SetLookAtPosition(Vector3 pos, bool fit)
        {
            this.followPosition = pos;
            this.moveType = MoveType.LookAtPosition;
            if (fit) this.lookPosition = pos;
        }
        /// <summary>
        /// Places the camera at once at full distance behind the followed object, dropping any
        /// pulled-in distance; a follow object must already be set.
        /// </summary>
        public void FitLookPosition()
        {
            lookPosition = followObject.transform.position;
            nowDistance = cameraDistance;
            transform.eulerAngles = cameraRotate;
            Vector3 target = lookPosition;
            target.y += lookOffset;
            cameraPos = target - transform.forward * cameraDistance;
            transform.position = target - transform.forward * nowDistance;
        }

        private void InputMoveCamera()
        {
            if (CommonObjects.messageWindow.operating || CommonObjects.bagWindow.operating || CommonObjects.menuWindow.operating || 
                CommonObjects.choicesSelecter.operating || CommonObjects.numberSelecter.operating || CommonObjects.shortcut.operating)
            {   //メッセージ表示中はカメラ移動しない
                return;
            }

            switch (touch.Update())
            {
                case Carving.TouchInput.Result.None:
                    operating = false;
                    break;
                case Carving.TouchInput.Result.Drag:
                    operating = true;
                    Vector3 drag = touch.DragValue * CommonObjects.saveManager.commonData.settings.cameraSpeed / 50;
                    drag.x *= CommonObjects.saveManager.commonData.settings.cameraHorizontalReverse ? -1 : 1;
                    drag.y *= CommonObjects.saveManager.commonData.settings.cameraVerticalReverse   ? -1 : 1;
                    // With a speed setting of 50, a 100 px horizontal drag on a 2203 px diagonal
                    // turns yaw by 100 / 2203 * 400, about 18 degrees; the same vertical drag
                    // tilts pitch by about 4.5 degrees, kept within -45 to 89.
                    cameraRotate.y = (cameraRotate.y + drag.x / screenSize * 400) % 360;
                    cameraRotate.x = Mathf.Clamp(cameraRotate.x - drag.y / screenSize * 100, -45, 89);
                    break;
                case Carving.TouchInput.Result.Scroll:
                    // Scroll is ignored while the pointer is over the message window.
                    if (!CommonObjects.messageWindow.PointerEnter)
                    {
                        float scroll = touch.ScrollValue;
                        // Positive scroll zooms in: from 8, a scroll of 2 gives 8 - 1 = 7.
                        if (scroll > 0)
                        {
                            cameraDistance = Mathf.Max(cameraDistance - scroll * 0.5f, 2);
                        }
                        else
                        {
                            cameraDistance = Mathf.Min(cameraDistance - scroll * 0.5f, 9);
                        }
                    }
                    break;
                default:
                    break;
            }
        }
        private void MoveFollowObject()
        {
            if (followObject == null) return;
            // The obstacle check is skipped until GameManager is initialized, since it reads the
            // map; a blocker sets nowDistance directly so the camera snaps in, while no blocker
            // lets it ease back out.
            if (!GameManager.Initialized || !AjustCameraDistance())
            {
                nowDistance = Mathf.MoveTowards(nowDistance, cameraDistance, Time.deltaTime * moveSpeed);
            }
            transform.eulerAngles = cameraRotate;
            lookPosition = Vector3.MoveTowards(lookPosition, followObject.transform.position, Time.deltaTime * moveSpeed);
            Vector3 target = lookPosition;
            target.y += lookOffset;
            // Updated after the obstacle check, so that check always casts toward the previous
            // frame's spot.
            cameraPos = target - transform.forward * cameraDistance;
            transform.position = target - transform.forward * nowDistance;
        }
        /// <summary>
        /// Casts from the followed object toward cameraPos; only when a counting hit is found does
        /// it cast again from one unit higher and set nowDistance from that second cast.
        /// </summary>
        private bool AjustCameraDistance()
        {
            var target = followObject.transform.position;
            var dir = (cameraPos - target).normalized;
            int hitNum = Physics.RaycastNonAlloc(target, dir, hits, Vector3.Distance(cameraPos, target), layerMask);
            if (hitNum == 0) return false;
            // Sorted with the shared comparer so the scan below takes the first counting hit in
            // that order.
            Array.Sort(hits, 0, hitNum, Carving.Utility.RayDistanceComparer);
            RaycastHit hit = new RaycastHit();
            int i = 0;
            for (; i < hitNum; i++)
            {
                hit = hits[i];
                // Hits on layer 13 always count; others count only if the map node at the
                // collider's center passes the check below.
                if (hit.transform.gameObject.layer != 13)
                {
                    MapNode node = GameManager.Map.GetMapNodeRange(new MapPosition(hit.collider.bounds.center));
                    if (node == null || (node.type == MapNode.Type.NotPassItem && node.obj.underObject != null))
                    {   //屋内の小物は対象外
                        continue;
                    }
                }
                break;
            }
            // i equals hitNum only when every hit was skipped.
            if (i == hitNum) return false;

            //少しキャラを上にしたほうが自然かな
            target.y += 1;
            dir = (cameraPos - target).normalized;
            hitNum = Physics.RaycastNonAlloc(target, dir, hits, Vector3.Distance(cameraPos, target), layerMask);
            if (hitNum == 0) return false;
            Array.Sort(hits, 0, hitNum, Carving.Utility.RayDistanceComparer);
            i = 0;
            for (; i < hitNum; i++)
            {
                hit = hits[i];
                if (hit.transform.gameObject.layer != 13)
                {
                    MapNode node = GameManager.Map.GetMapNodeRange(new MapPosition(hit.collider.bounds.center));
                    if (node == null || (node.type == MapNode.Type.NotPassItem && node.obj.underObject != null))
                    {   //屋内の小物は対象外
                        continue;
                    }
                }
                break;
            }
            if (i == hitNum) return false;
            // Stops half a unit short of the hit, never below 0: a hit 3.2 units from the raised
            // point gives 2.7, one 0.3 away gives 0.
            nowDistance = Mathf.Max(Vector3.Distance(target, hit.point) - 0.5f, 0);
            return true;
        }
        /// <summary>
        /// Fixed-point mode has no obstacle check and always uses full cameraDistance; cameraPos
        /// and nowDistance are left as they were.
        /// </summary>
        private void MoveLookPosition()
        {
            transform.eulerAngles = cameraRotate;
            lookPosition = Vector3.MoveTowards(lookPosition, followPosition, Time.deltaTime * moveSpeed);
            Vector3 target = lookPosition;
            target.y += lookOffset;
            transform.position = target - transform.forward * cameraDistance;
        }

        public static void SetCanvasAspect(UnityEngine.UI.CanvasScaler canvas)
        {
            // 0.5625 is 9/16: a screen narrower than that, such as 1080x2400 at 0.45, matches
            // width (0); others match height (1).
            canvas.matchWidthOrHeight = (float)Screen.width / Screen.height < 0.5625f ? 0 : 1;
        }
    }
}
