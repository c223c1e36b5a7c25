// Stand-in for UnityEngine.UI.Toggle and UnityEngine.UI.ToggleGroup (Unity UI).
// A toggle keeps isOn and calls onValueChanged(bool) when isOn changes. An
// enabled toggle belongs to its group; turning one on turns the group's others
// off (their callbacks first), and unless the group allows switch-off, the last
// toggle on cannot be turned off.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler
    {
        [System.Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        /// <summary>
        /// A plain field in this stub: assigning it takes effect only at the next OnEnable. Unity's
        /// group property registers with the new group at once.
        /// </summary>
        public ToggleGroup group;
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField]
        private bool m_IsOn;

        [System.NonSerialized]
        private ToggleGroup registeredGroup;

        public bool isOn
        {
            get { return m_IsOn; }
            set { Set(value); }
        }

        private void Set(bool value)
        {
            if (m_IsOn == value)
            {
                return;
            }
            bool grouped = group != null && group.isActiveAndEnabled && isActiveAndEnabled;
            if (grouped && !value && !group.allowSwitchOff && !group.AnyOtherOn(this))
            {
                return;
            }
            m_IsOn = value;
            if (grouped && value)
            {
                group.NotifyToggleOn(this);
            }
            onValueChanged.Invoke(m_IsOn);
        }

        /// <summary>
        /// The event data is ignored here, while Unity's Toggle reacts only to the left button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable())
            {
                return;
            }
            isOn = !isOn;
        }

        void OnEnable()
        {
            registeredGroup = group;
            if (registeredGroup != null)
            {
                registeredGroup.Register(this);
            }
        }

        void OnDisable()
        {
            if (registeredGroup != null)
            {
                registeredGroup.Unregister(this);
                registeredGroup = null;
            }
        }
    }

    public class ToggleGroup : MonoBehaviour
    {
        public bool allowSwitchOff;

        private readonly List<Toggle> toggles = new List<Toggle>();

        public IEnumerable<Toggle> ActiveToggles()
        {
            return toggles.FindAll(t => t.isOn);
        }

        internal void Register(Toggle toggle)
        {
            if (!toggles.Contains(toggle))
            {
                toggles.Add(toggle);
            }
        }

        internal void Unregister(Toggle toggle)
        {
            toggles.Remove(toggle);
        }

        internal bool AnyOtherOn(Toggle toggle)
        {
            return toggles.Exists(t => t != toggle && t.isOn);
        }

        internal void NotifyToggleOn(Toggle toggle)
        {
            foreach (var other in toggles.ToArray())
            {
                if (other != toggle)
                {
                    other.isOn = false;
                }
            }
        }
    }
}
