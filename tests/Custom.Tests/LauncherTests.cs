using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Custom;
using UnityEngine;
using Xunit;

/// <summary>
/// The launcher is started once for the class (the engine stand-in, the window container and the
/// options window are static), and each test leaves no window open.
/// </summary>
public class LauncherTests
{
    private static Launcher_Main _launcher;

    public LauncherTests()
    {
        if (_launcher == null)
        {
            _launcher = (Launcher_Main)new GameObject("Launcher").AddComponent(typeof(Launcher_Main));
            _launcher.guiSkin = new GUISkin();
            // The EventManager that draws the launcher is made during the first frame's Start and
            // draws from the second frame on.
            Frame();
            Frame();
        }
    }

    private static void Frame()
    {
        EngineLoop.RunFrame(1.0f / 60.0f);
    }

    private static int Drawn(string text)
    {
        return GUI.DrawnTexts.Count(drawn => drawn == text);
    }

    [Fact]
    public void StartsBehindTheFailedSignatureCheckAndShowsRetrieval()
    {
        Frame();
        Assert.True(Application.IsQuitRequested);
        Assert.Contains("Retrieving patch information...", GUI.DrawnTexts);
        Assert.Contains("Start", GUI.DrawnTexts);
        Assert.Contains("Changelog", GUI.DrawnTexts);
    }

    [Fact]
    public void OptionsOpensOneWindowThatClosesAndOpensAgain()
    {
        GUI.QueueClick("Options");
        Frame();
        Assert.True(WindowContainer.Contains("OptionsWindow"));
        // The button and the window title.
        Assert.Equal(2, Drawn("Options"));

        GUI.QueueClick("Options");
        Frame();
        Assert.Equal(2, Drawn("Options"));

        GUI.QueueClick("Close");
        Frame();
        Assert.False(WindowContainer.Contains("OptionsWindow"));
        Frame();
        Assert.Equal(1, Drawn("Options"));

        // The kept window opens again and stays open.
        GUI.QueueClick("Options");
        Frame();
        Frame();
        Assert.True(WindowContainer.Contains("OptionsWindow"));
        Assert.Equal(2, Drawn("Options"));
        GUI.QueueClick("Close");
        Frame();
        Assert.False(WindowContainer.Contains("OptionsWindow"));
    }

    [Fact]
    public void FacebookTabSwitchesTheTextAwayFromPatchNotes()
    {
        // No fetch can bring the Facebook text here, so it is put where the fetch would.
        var gameInfos = (Dictionary<int, string>)typeof(Launcher_Main).GetField("_gameInfos", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_launcher);
        gameInfos[1] = "Facebook news of the week";
        Frame();
        Assert.DoesNotContain("Facebook news of the week", GUI.DrawnTexts);

        // The social button, drawn before the tabs, takes the first click on "Facebook".
        GUI.QueueClick("Facebook");
        GUI.QueueClick("Facebook");
        Frame();
        Frame();
        Assert.Contains("Facebook news of the week", GUI.DrawnTexts);

        GUI.QueueClick("Changelog");
        Frame();
        Frame();
        Assert.DoesNotContain("Facebook news of the week", GUI.DrawnTexts);
    }

    [Fact]
    public void MenuCallsBackTheChosenIndexAndDialogClosesOnOk()
    {
        int chosen = -1;
        WindowContainer.AddWindow(new WindowMenu(new Rect(26, 184, 160, 0), new[] { "1.0.2", "1.0.1" }, "OldChanges", "Old Changes", index => chosen = index));
        var dialog = new WindowDisplayDialog(new Rect(420, 420, 200, 140), "ClosesApplicationDialog", "File is still in use!");
        dialog.DisplayType = WindowDisplayDialog.DialogType.Ok;
        WindowContainer.AddWindow(dialog);
        Frame();
        Assert.Contains("Old Changes", GUI.DrawnTexts);
        Assert.Contains("File is still in use!", GUI.DrawnTexts);

        GUI.QueueClick("1.0.1");
        GUI.QueueClick("Ok");
        Frame();
        Assert.Equal(1, chosen);
        Assert.False(WindowContainer.Contains("OldChanges"));
        Assert.False(WindowContainer.Contains("ClosesApplicationDialog"));

        WindowContainer.AddWindow(dialog);
        WindowContainer.RemoveWindow("ClosesApplicationDialog");
        Frame();
        Assert.DoesNotContain("File is still in use!", GUI.DrawnTexts);
    }
}
