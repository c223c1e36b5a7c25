/*
 * Shows a modal list of choices and reports the clicked index once through UpdateWindow. Callers
 * open it with a title and labels, then poll each frame until a non-negative index comes back.
 */
using UnityEngine;
using TMPro;

namespace RogueLive
{
    public class ChoicesSelecter : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI titleText = default;
        [SerializeField]
        private Transform ChoicesList = default;

        public bool operating
        {
            get
            {
                return gameObject.activeSelf;
            }
        }

        /// <summary>
        /// -1 means no choice yet; OnClickChoice sets the index and UpdateWindow resets it after
        /// reading.
        /// </summary>
        public int selected { get; private set; }

        public int UpdateWindow()
        {
            int ret = selected;
            selected = -1;
            return ret;
        }

        public void OpenWindow(string title, string[] choices)
        {
            selected = -1;
            titleText.SetText(Utility.ReplaceTagText(title));
            int i = 0;
            // The first choices.Length children are filled and shown and the rest hidden; more
            // choices than children makes GetChild throw.
            for (int imax = choices.Length; i < imax; ++i)
            {
                Transform child = ChoicesList.GetChild(i);
                TextMeshProUGUI text = child.GetChild(0).GetComponent<TextMeshProUGUI>();
                text.SetText(Utility.ReplaceTagText(choices[i]));
                child.gameObject.SetActive(true);
            }
            for (int imax = ChoicesList.childCount; i < imax; ++i)
            {
                Transform child = ChoicesList.GetChild(i);
                child.gameObject.SetActive(false);
            }
            gameObject.SetActive(true);
        }

        public void CloseWindow()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Callers read 0 as yes and 1 as no.
        /// </summary>
        public static readonly string[] yesNo = new string[]
        {
            "はい",
            "いいえ"
        };

        public void OnClickChoice(int index)
        {
            selected = index;
            CloseWindow();
        }
    }
}
