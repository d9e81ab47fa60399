// Stand-in for TextMeshPro (see README): text components as plain Components holding their text and
// the few settings the game's UI uses. No rendering.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        private string _text = "";

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public float fontSize = 36f;
        public bool enableWordWrapping = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        private string _text = "";

        public string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public int characterLimit;
    }
}
