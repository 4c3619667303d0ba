/*
 * Runs the launcher's immediate-mode GUI and reflects the state of a PatchManager in it. Start
 * creates the patcher and the tab bar, registers DrawGUI and UpdateState with EventManager, and
 * starts the update check. After that, UpdateState copies the screen size and advances a glow
 * animation, while DrawGUI draws the background, side buttons, tabs and a status area, then the
 * open windows. Which status, progress bars and action button appear depends on the patcher's
 * retrieval flags and its PatchOperation state. The Facebook and Discord tabs fetch a text file
 * once and cache it by tab index for the info view.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

using Custom.Coroutines;
using Custom.Patcher;
using Custom;

public class Launcher_Main : MonoBehaviour 
{
    /// <summary>
    /// Every style this class draws with is looked up by name in this skin, so each name used below
    /// must exist in it.
    /// </summary>
    public GUISkin guiSkin;
    /// <summary>
    /// Optional; when it is null, DrawActiveGlowBar draws nothing.
    /// </summary>
    public Texture2D activeBar;
    /// <summary>
    /// Optional; when set, it is drawn at 58% of its pixel size near the top-right corner.
    /// </summary>
    public Texture2D companyLogo;
    
    private PatchManager Patcher = null;
    
    private TabButtons _tabButtons;
    /// <summary>
    /// Stays in the range 0 to 1 and gives the glow bar's position as a fraction of its track.
    /// </summary>
    private float _animOffset = 0.0f;

    private Vector2 _infoViewScroll;
    /// <summary>
    /// Static, so one options window is built on first use and reused by every later open, keeping
    /// its first position.
    /// </summary>
    private static WindowOptions _windowOptions;

    /// <summary>
    /// Cached tab text keyed by tab index: 1 for Facebook and 2 for Discord. The changelog tab,
    /// index 0, reads the patcher's notes instead.
    /// </summary>
    private Dictionary<int, string> _gameInfos = new Dictionary<int, string>();

    /// <summary>
    /// Layout uses these defaults until the first UpdateState copies the real size from
    /// WindowContainer.
    /// </summary>
    private static float _screenWidth = 1000.0f;
    private static float _screenHeight = 720.0f;

    [ContextMenu("Test")]
    public void Test()
    {

    }

    /// <summary>
    /// Patcher and the tab bar must exist before DrawGUI is registered, because it reads both on
    /// every call.
    /// </summary>
    public void Start()
    {
        Patcher = new PatchManager();
        InitializeTabButtons();

        EventManager.Instance.Initialize(guiSkin);
        EventManager.AddOnGUIEvent(DrawGUI, true);
        EventManager.AddOnUpdateEvent(UpdateState, true);

        Patcher.StartCheckForUpdates();
    }

    private void InitializeTabButtons()
    {
        WindowContainer.SetGUISkin(guiSkin);
        _tabButtons = new TabButtons(16, 144.0f, 90, 28, guiSkin.FindStyle("TabButton"));
        // The order of Add sets the tab indices 0, 1 and 2 that DrawBackground and the _gameInfos
        // keys depend on.
        _tabButtons.Add("Changelog", OnChangelogTabEvent);
        _tabButtons.Add("Facebook", OnFacebookTabEvent);
        _tabButtons.Add("Discord", OnDiscordTabEvent);
    }

    public void OnDestroy()
    {
        // Patcher is only created in Start, so it can still be null here if Start never ran.
        if (Patcher != null)
        {
            Patcher.Cancel();
        }
    }

    private void UpdateState()
    {
        WindowContainer.UpdateWindows();

        _screenWidth = WindowContainer.screenWidth;
        _screenHeight = WindowContainer.screenHeight;

        // At 0.3 per second the offset wraps past 1 about every 3.3 seconds, which sets how fast
        // the glow sweeps across its track.
        _animOffset += 0.3f * Time.deltaTime;
        _animOffset %= 1.0f;
    }

    /// <summary>
    /// In immediate-mode GUI, later calls draw on top, so windows are updated last to stay above
    /// the launcher controls.
    /// </summary>
    private void DrawGUI()
    {
        DrawBackground();

        DrawControls();
        DrawTabButtons();


        // While retrieval runs, the retrieval display is shown; after success the PatchOperation
        // decides what is drawn; any other case counts as a failed retrieval.
        if (Patcher.IsRetrievingInfo)
        {
            DrawRetrievePatchInfoState();
        }
        else if (Patcher.RetrievedInfo)
        {
            DrawPatching();
        }
        else
        {
            DrawPatchInfoFailed();
        }

        WindowContainer.UpdateWindowsGUI();
    }

    private void DrawBackground()
    {
        GUI.Box(new Rect(0.0f, 0.0f, _screenWidth, _screenHeight), string.Empty, guiSkin.GetStyle("Background"));

        if (companyLogo != null)
        {
            float width = companyLogo.width * 0.58f;
            float height = companyLogo.height * 0.58f;
            GUI.DrawTexture(new Rect(_screenWidth - 170.0f, 22.0f , width, height), companyLogo);
        }
        
        // Draw Launcher Version
        GUI.Label(new Rect(18.0f, 18.0f, 130.0f, 18.0f), Patcher.LauncherVersionText);

        // Draw outter info box
        DrawProgressGroundBox(new Rect(16.0f, _screenHeight - 64.0f, _screenWidth - 200.0f, 26.0f));
        DrawProgressGroundBox(new Rect(16.0f, _screenHeight - 34.0f, _screenWidth - 200.0f, 22.0f));

        // Draw In game info box
        GUI.Box(new Rect(16.0f, 170.0f, _screenWidth - 200.0f, _screenHeight - 268.0f), string.Empty, guiSkin.GetStyle("BGBox2"));
        GUI.Box(new Rect(16.0f, 170.0f, _screenWidth - 200.0f, _screenHeight - 268.0f), string.Empty, guiSkin.GetStyle("Background"));

        // Draw changenote/facebook/discord scroll view box.
        GUILayout.BeginArea(new Rect(22.0f, 178.0f, _screenWidth - 216.0f, _screenHeight - 278.0f));
        // The scroll position is kept in a field because immediate-mode GUI holds no state between
        // frames.
        _infoViewScroll = GUILayout.BeginScrollView(_infoViewScroll, false, false, GUILayout.Width(_screenWidth - 216.0f), GUILayout.Height(_screenHeight - 256.0f));
        {
            int activeTabIndex = _tabButtons.ActiveTabIndex;
            // The changelog tab shows the patcher's notes. Other tabs show cached text only once
            // their download has stored it, so the area stays empty until then.
            if (activeTabIndex == 0)
                GUILayout.TextArea(Patcher.GamePatchNotes);
            else
            {
                string text = null;
                if (_gameInfos.TryGetValue(activeTabIndex, out text))
                {
                    GUILayout.TextArea(text);
                }
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    private void DrawTabButtons()
    {
        _tabButtons.DrawTabs();
    }

    /// <summary>
    /// The old-changes menu opens only when the callback receives false, and only when no window
    /// named OldChanges is open yet.
    /// </summary>
    private void OnChangelogTabEvent(bool isActive)
    {
        if (!isActive)
        {
            if (!WindowContainer.Contains("OldChanges"))
            {
                string[] availableNoteVersions = Patcher.GetNotesVersionList();
                // With no note versions there is nothing to pick, so no menu is created.
                if (availableNoteVersions != null && availableNoteVersions.Length > 0)
                {
                    var tabPosition = _tabButtons.GetTabButtonPosition(_tabButtons.ActiveTabIndex);
                    // The menu is placed just below the active tab. Its height starts at 0.
                    var windowRect = new Rect(tabPosition.x + 10.0f, tabPosition.y + 40.0f, 160.0f, 0.0f);
                    var selectCallback = new Action<int>((selectedIndex) => {
                        // selectedIndex indexes the captured version array, so the chosen row's
                        // version string is what gets requested.
                        Patcher.GetNotes(availableNoteVersions[selectedIndex]);
                    });

                    WindowMenu windowMenu = new WindowMenu(windowRect, availableNoteVersions, "OldChanges", "Old Changes", selectCallback);
                    WindowContainer.AddWindow(windowMenu);
                }
            }
        }
    }

    private void OnFacebookTabEvent(bool isActive)
    {
        if (Patcher.RetrievedInfo)
        {
            // The download URL needs VersionInfo, so nothing happens before patch info is
            // retrieved. The fetch is skipped if text is already cached or if the named routine is
            // still running, so repeated tab clicks start no duplicate downloads.
            if (!_gameInfos.ContainsKey(1) && !Coroutines.Contains("GetFbInfoRoutine", Coroutines.UpdateType.UpdateLoopSlow))
            {
                var routine = Patcher.StartGetInfo(Patcher.VersionInfo.applicationDownloadBaseURL + "/fbInfo.txt", OnFacebookComplete);
                Coroutines.Start("GetFbInfoRoutine", routine, Coroutines.UpdateType.UpdateLoopSlow);
            }
        }
    }

    private void OnDiscordTabEvent(bool isActive)
    {
        if (Patcher.RetrievedInfo)
        {
            if (!_gameInfos.ContainsKey(2) && !Coroutines.Contains("GetDiscordInfoRoutine", Coroutines.UpdateType.UpdateLoopSlow))
            {
                var routine = Patcher.StartGetInfo(Patcher.VersionInfo.applicationDownloadBaseURL + "/discordInfo.txt", OnDiscordComplete);
                Coroutines.Start("GetDiscordInfoRoutine", routine, Coroutines.UpdateType.UpdateLoopSlow);
            }
        }
    }

    /// <summary>
    /// The buttons are chained with else-if, so a click on one skips drawing the buttons below it
    /// in that pass.
    /// </summary>
    private void DrawControls()
    {
        if (GUI.Button(new Rect(_screenWidth - 170.0f, 170.0f, 150.0f, 52.0f), "Facebook"))
        {
            SocialMediaClick("https://www.facebook.com/examplegame");
        }
        else if (GUI.Button(new Rect(_screenWidth - 170.0f, 226.0f, 150.0f, 52.0f), "Discord"))
        {
            SocialMediaClick("https://discordapp.com/invite/EXAMPLE");
        }
        else if (GUI.Button(new Rect(_screenWidth - 170.0f, 282.0f, 150.0f, 52.0f), "Options"))
        {
            OpenOptionsWindow();
        }
    }

    private void SocialMediaClick(string url)
    {
        // A new click starts nothing while a routine with this name is still registered. The
        // one-second wait in the routine therefore holds back repeated link opening.
        if (!Coroutines.Contains("SMBtnClickRoutine", Coroutines.UpdateType.UpdateLoopSlow))
        {
            Coroutines.Start("SMBtnClickRoutine", SocialMediaClickRoutine(url), Coroutines.UpdateType.UpdateLoopSlow);
        }
    }

    private IEnumerator SocialMediaClickRoutine(string url)
    {
        Application.OpenURL(url);
        yield return new RoutineWait(1.0f);
        yield break;
    }

    private void OpenOptionsWindow()
    {
        if (!WindowContainer.Contains("OptionsWindow"))
        {
            // The window is created only once and then re-added each time it is opened while it is
            // not already shown.
            if (_windowOptions == null)
            {
                _windowOptions = new WindowOptions(new Rect(_screenWidth * 0.5f - 80, _screenHeight * 0.5f - 20, 200, 240), "OptionsWindow", "Options");
            }
            WindowContainer.AddWindow(_windowOptions);
        }
    }

    private void DrawRetrievePatchInfoState()
    {
        // Draw patch status.
        GUI.Label(GetStatusLabelRect(), "Retrieving patch information...", guiSkin.GetStyle("InfoLabel"));

        DrawDownloadProgressBar(GetProgressFillRect(new Rect(18.0f, _screenHeight - 62.0f, _screenWidth - 204.0f, 22.0f), 0.5f));
        DrawOverallProgressBar(1.0f, 1.0f);

        // Draw active glow bar
        DrawActiveGlowBar(new Rect(18.0f, _screenHeight - 62.0f, 40.0f, 22.0f), 18.0f, _screenWidth - 204.0f);

        // Draw disabled button
        DrawButton("Start", true);
    }

    private void DrawPatching()
    {
        // CheckingForUpdates reuses the retrieval display. Each other state draws its own status
        // label and a single action button in the same place.
        if (Patcher.PatchOperation == PatchHandler.State.CheckingForUpdates)
        {
            DrawRetrievePatchInfoState();
        }
        else if (Patcher.PatchOperation == PatchHandler.State.Patching)
        {
            // Draw patch status.
            GUI.Label(GetStatusLabelRect(), "Patching in progress...", guiSkin.GetStyle("InfoLabel"));

            // Draw download progress bar and overall progress
            DrawOverallProgressBar(Patcher.DownloadProgress, Patcher.OverallProgress);

            // Draw current file name
            DrawFileName(new Rect(60.0f, _screenHeight - 61.0f, _screenWidth - 200.0f, 22.0f), Patcher.CopyDownloadProgressText);

            // Draw active glow bar
            DrawActiveGlowBar(new Rect(18.0f, _screenHeight - 62.0f, 40.0f, 22.0f), 18.0f, _screenWidth - 204.0f);

            // Draw button
            if (DrawButton("Cancel", false))
            {
                Patcher.Cancel();
            }
        }
        else if (Patcher.PatchOperation == PatchHandler.State.Canceled)
        {
            // Draw patch status.
            GUI.Label(GetStatusLabelRect(), "Patching has been canceled.", guiSkin.GetStyle("InfoLabel"));

            DrawOverallProgressBar(1.0f, 1.0f);

            // Draw active glow bar
            DrawActiveGlowBar(new Rect(18.0f, _screenHeight - 62.0f, 40.0f, 22.0f), 18.0f, _screenWidth - 204.0f);

            // Buttons
            if (DrawButton("Retry", false))
            {
                Patcher.StartCheckForUpdates();
            }
        }
        else if (Patcher.PatchOperation == PatchHandler.State.Failed)
        {
            // Draw patch status.
            GUI.Label(GetStatusLabelRect(), "Patching failed.", guiSkin.GetStyle("InfoLabel"));

            DrawOverallProgressBar(1.0f, 1.0f);

            // Buttons
            if (Patcher.PatchFailCount >= 3)
            {
                // Retries button shouldn't show when the retries is 3 or more.
                if (DrawButton("Reinstall", false))
                {
                    Patcher.StartCheckForUpdates(true);
                }
            }
            else if (DrawButton("Retry", false))
            {
                Patcher.StartCheckForUpdates();
            }
        }
        else if (Patcher.PatchOperation == PatchHandler.State.UpdateAvailable)
        {
            // Draw patch status.
            GUI.Label(GetStatusLabelRect(), "A new update is available", guiSkin.GetStyle("InfoLabel"));

            DrawOverallProgressBar(1.0f, 1.0f);

            // Draw active glow bar
            DrawActiveGlowBar(new Rect(18.0f, _screenHeight - 62.0f, 40.0f, 22.0f), 18.0f, _screenWidth - 204.0f);

            // Buttons
            if (DrawButton("Retry", false))
            {
                Patcher.StartPatching();
            }
        }
        else if (Patcher.PatchOperation == PatchHandler.State.NeedRestartLauncher)
        {
            // Draw patch status.
            GUI.Label(GetStatusLabelRect(), "Launcher has been updated, please\nrestart the launcher.", guiSkin.GetStyle("InfoLabel"));

            DrawOverallProgressBar(1.0f, 1.0f);

            // Draw active glow bar
            DrawActiveGlowBar(new Rect(18.0f, _screenHeight - 62.0f, 40.0f, 22.0f), 18.0f, _screenWidth - 204.0f);

            // Buttons
            if (DrawButton("Restart", false))
            {
                Patcher.RestartLauncher();
            }
        }
        else if (Patcher.PatchOperation == PatchHandler.State.NeedCloseApplication)
        {
            // Draw patch status.
            GUI.Label(GetStatusLabelRect(), "EON application has been updated, please\nclose the application before continuing.", guiSkin.GetStyle("InfoLabel"));

            DrawOverallProgressBar(1.0f, 1.0f);
            DrawActiveGlowBar(new Rect(18.0f, _screenHeight - 62.0f, 40.0f, 22.0f), 18.0f, _screenWidth - 204.0f);

            // Button
            if (DrawButton("Retry", false))
            {
                // FinalizeApplication returns false while the file is still in use. In that case
                // one dialog named ClosesApplicationDialog is shown, and a later success removes
                // it.
                if (Patcher.FinalizeApplication())
                {
                    WindowContainer.RemoveWindow("ClosesApplicationDialog");
                }
                else
                {
                    if (!WindowContainer.Contains("ClosesApplicationDialog"))
                    {
                        var windowRect = new Rect(_screenWidth * 0.5f - 80, _screenHeight - 300, 200, 140);
                        var windowDialog = new WindowDisplayDialog(windowRect, "ClosesApplicationDialog", "File is still in use!");
                        windowDialog.DisplayType = WindowDisplayDialog.DialogType.Ok;
                        WindowContainer.AddWindow(windowDialog);
                    }
                }
            }
        }
        else
        {
            // Draw patch status.
            GUI.Label(GetStatusLabelRect(), "Patching has completed.", guiSkin.GetStyle("InfoLabel"));

            // Reached for any PatchOperation not matched above, which is treated as completed.
            DrawOverallProgressBar(1.0f, 1.0f);

            // Button
            if (DrawButton("Start", false))
            {
                Patcher.StartGame();
            }
        }
    }

    private void DrawPatchInfoFailed()
    {
        // Draw patch status.
        GUI.Label(GetStatusLabelRect(), "EON Retrieval of patch information has failed, please retry launcher.", guiSkin.GetStyle("InfoLabel"));

        DrawOverallProgressBar(1.0f, 1.0f);

        // Button
        if (DrawButton("Start", false))
        {
            // The game can still be started even though patch information could not be retrieved.
            Patcher.StartGame();
        }
    }

    private void DrawDownloadProgressBar(Rect rect)
    {
        GUI.Box(rect, string.Empty, guiSkin.GetStyle("DownloadProgress"));
    }

    private Rect GetProgressFillRect(Rect rect, float progress)
    {
        // The fill is never narrower than 12 pixels, so an empty bar still shows a stub. For
        // example, width 796 at progress 0.5 gives 398, and at progress 0 it gives 12.
        rect.width = Mathf.Clamp(rect.width * progress, 12, rect.width);
        return rect;
    }

    /// <summary>
    /// Both bars share the left edge and width: download progress on the upper track and overall
    /// progress on the lower one.
    /// </summary>
    private void DrawOverallProgressBar(float progress, float overallProgress)
    {
        DrawDownloadProgressBar(GetProgressFillRect(new Rect(18.0f, _screenHeight - 62.0f, _screenWidth - 204.0f, 22.0f), progress));
        DrawDownloadProgressBar(GetProgressFillRect(new Rect(18.0f, _screenHeight - 32.0f, _screenWidth - 204.0f, 18.0f), overallProgress));
    }

    private void DrawActiveGlowBar(Rect rect, float initialX, float trackWidth)
    {
        if (activeBar == null)
            return;

        // The bar is centered at initialX plus offset and is trimmed at either end of the track.
        // With width 40 and track 796: offset 398 gives x 396, width 40 and full texture; offset 5
        // gives x 18, width 25 and texture x 0.375; offset 790 gives x 788, width 26 and right
        // edge 814, which is the track end.
        float half = rect.width * 0.5f;
        float halfMul = 1.0f / half;

        float offset = trackWidth * _animOffset;
        float rightTexCoord = 0.0f;
        float leftTexCoord = 0.0f;

        float leftMul = 0.0f;

        // Past the right end, the overhang as a fraction of half-width cuts width from the right
        // and shrinks the texture's visible span to match.
        if (offset + half > trackWidth)
        {
            float overlap = (offset + half) - trackWidth;

            rightTexCoord = halfMul * overlap;
            leftTexCoord = rightTexCoord;
        }
        else if (offset < half)
        {
            float overlap = offset;

            rightTexCoord = 1.0f - (halfMul * overlap);
            leftMul = rightTexCoord;
            leftTexCoord = rightTexCoord;
        }

        rect.width -= half * rightTexCoord;
        rect.x = initialX + offset - half;
        rect.x += half * leftMul;

        var texRect = new Rect(0.5f * leftMul, 0.0f, 1 - (0.5f * leftTexCoord), 1.0f);
        GUI.DrawTextureWithTexCoords(rect, activeBar, texRect);
    }

    private bool DrawButton(string text, bool disabled)
    {
        bool isClick = false;
        if (disabled)
        {
            // A disabled button is drawn in the cancel style and always returns false, so the Start
            // shown during retrieval does nothing.
            GUI.Button(new Rect(_screenWidth - 170.0f, _screenHeight - 64.0f, 150.0f, 52.0f), text, guiSkin.GetStyle("CancelButton"));
        }
        else
        {
            isClick = GUI.Button(new Rect(_screenWidth - 170.0f, _screenHeight - 64.0f, 150.0f, 52.0f), text, guiSkin.GetStyle("Button"));
        }
        return isClick;
    }

    private void DrawFileName(Rect rect, string text)
    {
        // The same text is drawn twice over one rect with two styles, layered on top of each
        // other.
        GUI.Label(rect, text, guiSkin.GetStyle("FileName"));
        GUI.Label(rect, text, guiSkin.GetStyle("FileName2"));
    }


    private Rect GetStatusLabelRect()
    {
        // The status line sits just above the two progress ground boxes, which start 64 pixels
        // from the bottom.
        return new Rect(16.0f, _screenHeight - 88.0f, _screenWidth-200.0f, 20.0f);
    }

    private void DrawProgressGroundBox(Rect rect)
    {
        GUI.Box(rect, string.Empty, guiSkin.GetStyle("ProgressGroundBox"));
    }

    private void OnFacebookComplete(string content)
    {
        // Content of 10 characters or fewer is not cached, so the next tab event fetches it again.
        if (content != null && content.Length > 10)
        {
            _gameInfos.Add(1, content); // Facebook
        }
    }

    private void OnDiscordComplete(string content)
    {
        if (content != null && content.Length > 10)
        {
            _gameInfos.Add(2, content); // Discord
        }
    }
};
