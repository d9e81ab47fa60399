// Stand-in for TextMeshPro (see README): text components as plain Components holding their text and
// the few settings the game's UI uses. No rendering.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516 }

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
        public bool richText = true;
        public bool enableAutoSizing;
        public Color color = Color.white;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public int maxVisibleCharacters = 99999;

        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        private string _text = "";

        public string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public int characterLimit;
        public int caretPosition;
        public bool interactable = true;
        public bool isFocused;
        public TMP_Text textComponent;

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
        public void Select() => isFocused = true;
        public void MoveTextEnd(bool shift) => caretPosition = _text.Length;
    }
}
