// Stand-in for TextMesh Pro: the text component, kept as data.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A UI text; alpha is the colour's alpha.</summary>
    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";

        public float alpha
        {
            get => color.a;
            set { Color c = color; color = new Color(c.r, c.g, c.b, value); }
        }
    }
}
