using System;
using System.Collections.Generic;
using UnityEngine;

namespace Custom
{
    /// <summary>
    /// A row of tabs, left to right in the order they are added; one tab is active at a time.
    /// </summary>
    public class TabButtons
    {
        private readonly int _x;
        private readonly float _y;
        private readonly int _width;
        private readonly int _height;
        private readonly GUIStyle _style;

        private readonly List<string> _texts = new List<string>();
        private readonly List<Action<bool>> _callbacks = new List<Action<bool>>();

        public int ActiveTabIndex { get; private set; }

        public TabButtons(int x, float y, int width, int height, GUIStyle style)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
            _style = style;
        }

        public void Add(string text, Action<bool> callback)
        {
            _texts.Add(text);
            _callbacks.Add(callback);
        }

        public Vector2 GetTabButtonPosition(int index)
        {
            return new Vector2(_x + index * _width, _y);
        }

        /// <summary>
        /// A clicked tab becomes active before its callback runs; the callback is told whether
        /// the tab was already active.
        /// </summary>
        public void DrawTabs()
        {
            for (int i = 0; i < _texts.Count; i++)
            {
                Vector2 position = GetTabButtonPosition(i);
                if (GUI.Button(new Rect(position.x, position.y, _width, _height), _texts[i], _style))
                {
                    bool wasActive = ActiveTabIndex == i;
                    ActiveTabIndex = i;
                    _callbacks[i](wasActive);
                }
            }
        }
    }
}
