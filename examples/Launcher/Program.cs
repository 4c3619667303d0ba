// Stands in for the Unity host, which loads Launcher_Main: it creates the launcher's GameObject
// with a blank skin as placeholder art (textures left null) and runs the player loop until the
// launcher asks to quit, printing what the GUI drew whenever it changes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        var launcher = (Launcher_Main)new GameObject("Launcher").AddComponent(typeof(Launcher_Main));
        launcher.guiSkin = new GUISkin();

        var previous = new List<string>();
        while (!Application.IsQuitRequested)
        {
            EngineLoop.RunFrame(1.0f / 60.0f);
            if (!GUI.DrawnTexts.SequenceEqual(previous))
            {
                previous = new List<string>(GUI.DrawnTexts);
                Console.WriteLine("Frame at " + Time.time + "s: " + string.Join(" | ", previous));
            }
        }
    }
}
