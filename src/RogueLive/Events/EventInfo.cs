/*
 * Unity component that holds the list of EventParam entries for one map position and facing. Init
 * takes position and facing from the transform and builds an executor for each enabled entry,
 * linking the entry back here. InitTalk, InitEnemy and InitAction take them from a map object and
 * append or replace a generated entry. StartNext walks the entries through Count and the indexer,
 * so array order is chain order.
 */
using UnityEngine;

namespace RogueLive.Events
{
    public class EventInfo : MonoBehaviour
    {
        [SerializeField]
        private bool debug;

        [SerializeField]
        private EventInfo referenceSerialized;

        [SerializeField]
        private EventParam[] param;

        public MapPosition pos { get; private set; }

        public MapDirection.Type dir { get; private set; }

        public EventInfo referenceEvent
        {
            get { return referenceSerialized; }
        }

        public MapObject obj { get; private set; }

        public bool Debug
        {
            get { return debug; }
        }

        /// <summary>
        /// Disabled entries get neither info nor executor.
        /// </summary>
        public void Init(MapObject obj = null)
        {
            pos = new MapPosition(transform.position);
            // Facing is converted from the transform's Y rotation.
            dir = MapDirection.GetDirByAngle(transform.eulerAngles.y);
            this.obj = obj;

            for (int i = 0, imax = param.Length; i < imax; i++)
            {
                EventParam set = param[i];
                if (set.enable)
                {
                    set.info = this;
                    set.executor = GameManager.Event.CreateEvent(set, obj);
                }
            }
        }

        /// <summary>
        /// With add true, the entry is appended by copying into an array one longer, so earlier
        /// entries keep their chain order; with add false it replaces them all. TalkScript runs
        /// before CreateEvent, so the executor is built from the final type.
        /// </summary>
        public void InitTalk(MapObject obj, int eventID, TextAsset text, bool add)
        {
            pos = obj.pos;
            dir = obj.dir;
            this.obj = obj;

            EventParam set = new EventParam();
            if (add)
            {
                EventParam[] old = param;
                param = new EventParam[old.Length + 1];
                for (int i = 0, imax = old.Length; i < imax; i++)
                {
                    param[i] = old[i];
                }
                param[old.Length] = set;
            }
            else
            {
                param = new EventParam[] { set };
            }

            set.TalkScript(eventID, text);
            set.info = this;
            set.executor = GameManager.Event.CreateEvent(set, obj);
        }

        /// <summary>
        /// Same pattern as InitTalk, configured with EnemyScript.
        /// </summary>
        public void InitEnemy(MapObject obj, int eventID, TextAsset text, bool add)
        {
            pos = obj.pos;
            dir = obj.dir;
            this.obj = obj;

            EventParam set = new EventParam();
            if (add)
            {
                EventParam[] old = param;
                param = new EventParam[old.Length + 1];
                for (int i = 0, imax = old.Length; i < imax; i++)
                {
                    param[i] = old[i];
                }
                param[old.Length] = set;
            }
            else
            {
                param = new EventParam[] { set };
            }

            set.EnemyScript(eventID, text);
            set.info = this;
            set.executor = GameManager.Event.CreateEvent(set, obj);
        }

        /// <summary>
        /// Same append-or-replace pattern, but no executor is created. Instead obj, which must be a
        /// CharacterObject with an EnemyController, loads the action script.
        /// </summary>
        public void InitAction(MapObject obj, TextAsset text, bool add)
        {
            pos = obj.pos;
            dir = obj.dir;
            this.obj = obj;

            EventParam set = new EventParam();
            if (add)
            {
                EventParam[] old = param;
                param = new EventParam[old.Length + 1];
                for (int i = 0, imax = old.Length; i < imax; i++)
                {
                    param[i] = old[i];
                }
                param[old.Length] = set;
            }
            else
            {
                param = new EventParam[] { set };
            }

            set.ActionScript(text);
            set.info = this;
            ((this.obj as CharacterObject).controller as EnemyController).InitActionScript();
        }

        public int Count
        {
            get { return param.Length; }
        }

        public EventParam this[int index]
        {
            get { return param[index]; }
        }

        /// <summary>
        /// Draws a translucent cube at the object; in debug, an icon sits half a unit above it.
        /// </summary>
        private void OnDrawGizmos()
        {
            Vector3 pos = gameObject.transform.position;
            pos.y += 0.5f;
            float offset = 0.6f;

            Gizmos.color = new Color(1f, 0.5f, 0.5f, 0.5f);
            Gizmos.DrawCube(gameObject.transform.position, new Vector3(1, 0.5f, 1));

            if (Debug)
            {
                Gizmos.DrawIcon(pos, "GizmoDebug.png", true);
                pos.y += offset;
            }
        }
    }
}
