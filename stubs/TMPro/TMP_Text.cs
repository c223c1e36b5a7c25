// Stand-in for TextMeshPro's TMPro.TMP_Text, TextMeshProUGUI (UI text) and
// TextMeshPro (3D text). Nothing is drawn: a text keeps the string it was given,
// rich-text tags included, and its color (from Graphic).
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        /// <summary>
        /// A field here; a property in TextMeshPro.
        /// </summary>
        public string text = "";

        public void SetText(string text)
        {
            this.text = text;
        }

        public void SetText(StringBuilder text)
        {
            this.text = text.ToString();
        }

        // There is no mesh to rebuild.
        public void ForceMeshUpdate()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
