using UnityEngine;

namespace Custom
{
    /// <summary>
    /// The options window holds no options yet; it shows its title and a close button.
    /// </summary>
    public class WindowOptions : WindowBase
    {
        public WindowOptions(Rect rect, string id, string title)
            : base(rect, id, title)
        {
        }

        protected override void DrawContent(int windowId)
        {
            if (GUI.Button(new Rect(_rect.width - 84.0f, _rect.height - 34.0f, 76.0f, 26.0f), "Close"))
            {
                Close();
            }
        }
    }
}
