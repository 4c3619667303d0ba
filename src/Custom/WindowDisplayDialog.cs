using UnityEngine;

namespace Custom
{
    /// <summary>
    /// A message shown as the window title, with the buttons of its DisplayType.
    /// </summary>
    public class WindowDisplayDialog : WindowBase
    {
        public enum DialogType
        {
            Ok
        }

        public DialogType DisplayType { get; set; }

        public WindowDisplayDialog(Rect rect, string id, string title)
            : base(rect, id, title)
        {
        }

        protected override void DrawContent(int windowId)
        {
            if (DisplayType == DialogType.Ok)
            {
                if (GUI.Button(new Rect(_rect.width * 0.5f - 38.0f, _rect.height - 34.0f, 76.0f, 26.0f), "Ok"))
                {
                    Close();
                }
            }
        }
    }
}
