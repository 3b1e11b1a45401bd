// Stand-in for TextMeshPro: a UI text component that holds its rich text and font size.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public float fontSize;
    }
}
