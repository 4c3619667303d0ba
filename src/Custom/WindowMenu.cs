using System;
using UnityEngine;

namespace Custom
{
    /// <summary>
    /// Shows its items as buttons; a click calls back the item's index and closes the menu.
    /// </summary>
    public class WindowMenu : WindowBase
    {
        private const float TitleHeight = 22.0f;
        private const float ItemHeight = 24.0f;

        private readonly string[] _items;
        private readonly Action<int> _onSelect;

        /// <summary>
        /// A height of 0 sizes the window to its title and items.
        /// </summary>
        public WindowMenu(Rect rect, string[] items, string id, string title, Action<int> onSelect)
            : base(rect, id, title)
        {
            _items = items;
            _onSelect = onSelect;
            if (_rect.height == 0.0f)
            {
                _rect.height = TitleHeight + items.Length * ItemHeight + 4.0f;
            }
        }

        protected override void DrawContent(int windowId)
        {
            for (int i = 0; i < _items.Length; i++)
            {
                if (GUI.Button(new Rect(4.0f, TitleHeight + i * ItemHeight, _rect.width - 8.0f, ItemHeight - 2.0f), _items[i]))
                {
                    _onSelect(i);
                    Close();
                }
            }
        }
    }
}
