// Stand-in for TextMeshPro's TMPro.TMP_InputField: a field that keeps the text
// typed into it (a test or the host sets text; the game reads it back).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public string text = "";
    }
}
