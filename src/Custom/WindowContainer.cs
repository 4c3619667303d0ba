using System.Collections.Generic;
using UnityEngine;

namespace Custom
{
    /// <summary>
    /// Holds the open windows, drawn in the order they were added.
    /// </summary>
    public static class WindowContainer
    {
        private static readonly List<WindowBase> _windows = new List<WindowBase>();
        private static GUISkin _skin;

        public static float screenWidth = Screen.width;
        public static float screenHeight = Screen.height;

        public static void SetGUISkin(GUISkin skin)
        {
            _skin = skin;
        }

        public static void UpdateWindows()
        {
            screenWidth = Screen.width;
            screenHeight = Screen.height;
        }

        /// <summary>
        /// Windows closed while drawing are removed right after.
        /// </summary>
        public static void UpdateWindowsGUI()
        {
            GUI.skin = _skin;
            for (int i = 0; i < _windows.Count; i++)
            {
                _windows[i].Draw();
            }
            _windows.RemoveAll(window => window.IsClosed);
        }

        public static bool Contains(string id)
        {
            return _windows.Exists(window => window.Id == id);
        }

        /// <summary>
        /// A window added again after being closed opens again.
        /// </summary>
        public static void AddWindow(WindowBase window)
        {
            window.IsClosed = false;
            _windows.Add(window);
        }

        public static void RemoveWindow(string id)
        {
            _windows.RemoveAll(window => window.Id == id);
        }
    }
}
