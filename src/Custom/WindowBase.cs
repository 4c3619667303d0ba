using UnityEngine;

namespace Custom
{
    /// <summary>
    /// A window kept by WindowContainer under its string id; it leaves the container once closed.
    /// </summary>
    public abstract class WindowBase
    {
        private static int _nextWindowId;

        private readonly int _windowId;
        private readonly string _title;
        protected Rect _rect;

        public string Id { get; private set; }
        internal bool IsClosed { get; set; }

        protected WindowBase(Rect rect, string id, string title)
        {
            _windowId = _nextWindowId++;
            _rect = rect;
            _title = title;
            Id = id;
        }

        internal void Draw()
        {
            _rect = GUI.Window(_windowId, _rect, DrawContent, _title);
        }

        /// <summary>
        /// Draws inside the window; positions are relative to the window.
        /// </summary>
        protected abstract void DrawContent(int windowId);

        protected void Close()
        {
            IsClosed = true;
        }
    }
}
