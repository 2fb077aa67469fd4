/*
 * Draws a mod settings window and level-up toasts with Unity's immediate-mode GUI, and edits
 * BepInEx config entries in place. The plugin calls Tick every frame and Draw from OnGUI. Draw
 * scales all drawing by ComputeScale, draws the toast stack, and while the window is open hosts
 * DrawWindow, which dispatches to a settings, levels or status view. Edits made through SetValue,
 * presets, reset or revert set Dirty; Tick saves once the debounce time passes, and Close saves at
 * once. Opening snapshots every entry for Revert and frees the cursor, keeping the earlier cursor
 * state to restore on Close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using DG.Tweening;
using Components.Structs;
using Systems.GameStateSystems;
using UnityEngine;
using UngodlyDNOResearch.Leveling;
using UngodlyResearchMEC;
using MECSegment = UngodlyResearchMEC.Segment;

namespace UngodlyDNOResearch
{
    // ==================================================================================
    // Mod settings GUI: research control center.
    //   Changes apply immediately; the config file is saved a few seconds after the last
    //   change and when the window closes.
    // ==================================================================================
    public static class RGui
    {
        /// <summary>
        /// Set only by OpenWindow and Close; Draw and Tick branch on it every frame.
        /// </summary>
        public static bool Open { get; private set; }

        /// <summary>
        /// False while a key setting is waiting for a press and for 10 frames after one is
        /// captured, so the same key press that rebinds a key does not also toggle the window.
        /// </summary>
        public static bool CanToggle
        {
            get { return Time.frameCount > _blockToggleUntilFrame && _listening == null; }
        }

        /// <summary>
        /// Written by Tick from the mouse position mapped into scaled GUI units; forced to false
        /// whenever the window is closed.
        /// </summary>
        public static bool MouseOverWindow;
        /// <summary>
        /// Raised by every change made from this window and cleared only by a successful SaveNow.
        /// </summary>
        public static bool Dirty;

        /// <summary>
        /// Passed to GUI.Window each frame; it must stay the same across frames so Unity treats
        /// every call as the same window.
        /// </summary>
        private const int WindowId = 1431458642;
        /// <summary>
        /// Height of the title band; it is also the only drag handle, see the DragWindow call at
        /// the end of DrawWindow.
        /// </summary>
        private const float HeaderHeight = 60f;
        /// <summary>
        /// Sizes are in unscaled GUI units; Draw shrinks them to fit small screens at the current
        /// scale.
        /// </summary>
        private const float DefaultWidth = 900f;
        private const float DefaultHeight = 780f;

        /// <summary>
        /// Button captions only. The selected index _tab is also used to index RConfig.Tabs, whose
        /// names drive the content dispatch, so both arrays have to line up by index.
        /// </summary>
        private static readonly string[] TabLabels = { "General", "Repeatable", "Stacking", "Costs", "Safety Caps", "Mastery", "Coroutines", "Levels", "Status" };

        private static int _tab;
        /// <summary>
        /// A negative x acts as a placement marker: the first Draw puts the window near the right
        /// edge, and the clamp after that keeps x at zero or above.
        /// </summary>
        private static Rect _rect = new Rect(-1f, 40f, DefaultWidth, DefaultHeight);
        private static Vector2 _scroll;
        /// <summary>
        /// The key setting currently waiting for a key press, or null. Only one can wait at a time;
        /// switching tabs, opening, closing, reset and revert all cancel it.
        /// </summary>
        private static SettingInfo _listening;
        /// <summary>
        /// Cursor state from before the window opened, restored or handed back on Close.
        /// </summary>
        private static CursorLockMode _savedLock;
        private static bool _savedVisible = true;
        /// <summary>
        /// Last scale computed in Draw; Tick uses it to map mouse pixels into GUI units, so it can
        /// lag Draw by one frame. Starts at 1 before the first Draw.
        /// </summary>
        private static float _scale = 1f;
        /// <summary>
        /// Unscaled time after which Tick may save; every change pushes it 3 seconds ahead.
        /// </summary>
        private static float _nextAutoSave;
        /// <summary>
        /// Frame number until which CanToggle stays false.
        /// </summary>
        private static int _blockToggleUntilFrame;

        // Opening animation (driven by DOTween while the window is visible).
        private static float _anim = 1f;
        /// <summary>
        /// Open-animation handle, kept so a reopen or Close can kill it. _anim runs from 0 to 1,
        /// where 1 means fully shown with no slide offset.
        /// </summary>
        private static Tween _animTween;
        /// <summary>
        /// Makes ReportTween log only the first failure, not one warning per tween.
        /// </summary>
        private static bool _tweenErrorReported;

        // DOTween helpers. Tweens run independent of Time.timeScale.
        private static void KillOpenTween()
        {
            // Kill(false) stops the tween without snapping it to the end value. Any DOTween
            // exception is swallowed and the handle is cleared regardless, so Draw then treats the
            // animation as finished.
            try
            {
                if (_animTween != null && _animTween.IsActive())
                    _animTween.Kill(false);
            }
            catch (Exception) { }
            _animTween = null;
        }

        /// <summary>
        /// Starts a tween between a getter and a setter without keeping its handle. If DOTween
        /// throws, the value jumps straight to the end, so a toast still becomes visible and later
        /// invisible.
        /// </summary>
        private static void TweenFloat(Func<float> get, Action<float> set, float end, float duration, Ease ease)
        {
            try
            {
                DOTween.To(() => get(), x => set(x), end, duration).SetEase(ease).SetUpdate(true);
            }
            catch (Exception ex)
            {
                set(end);
                ReportTween(ex);
            }
        }

        private static void ReportTween(Exception e)
        {
            if (_tweenErrorReported)
                return;
            _tweenErrorReported = true;
            // Only the message is logged, and only once per session, since the window keeps
            // working without animation.
            ResearchPlugin.Log.LogWarning("[GUI] DOTween animation unavailable, drawing without animation: " + e.Message);
        }

        /// <summary>
        /// Filter on the Levels view; it defaults to on and keeps its state across window closes.
        /// </summary>
        private static bool _onlyRepeatable = true;

        public static void Toggle()
        {
            if (Open) Close();
            else OpenWindow();
        }

        /// <summary>
        /// Does nothing when already open, so the saved cursor state is not overwritten with the
        /// freed cursor.
        /// </summary>
        public static void OpenWindow()
        {
            if (Open) return;

            // Cursor state as it is right now; it may already be freed by another window.
            var detectedLock = Cursor.lockState;
            var detectedVisible = Cursor.visible;
            // If the AI window already claimed the cursor, remember the state from before that;
            // Close hands it back to the AI.
            if (AiBridge.GuiOpen && AiBridge.TryGetSavedCursor(out var pristineLock, out var pristineVisible))
            {
                detectedLock = pristineLock;
                detectedVisible = pristineVisible;
            }
            // Remembered here and applied in Close.
            _savedLock = detectedLock;
            _savedVisible = detectedVisible;
            // Must be set before EnforceCursor, which returns early while the window counts as
            // closed.
            Open = true;
            _listening = null;
            // Taken at each opening, so Revert goes back to the values as they were when this
            // window was last opened, not at game start.
            TakeSnapshot();
            EnforceCursor();
            // Starts the fade and slide-in from _anim = 0.
            AnimateOpen();
        }

        public static void Close()
        {
            // Guard so a second Close does not restore the cursor twice or resave.
            if (!Open) return;
            Open = false;
            MouseOverWindow = false;
            _listening = null;
            // Stops a running open animation so it cannot write _anim after the window is closed.
            KillOpenTween();
            // Leaves _anim at its resting value; the next open resets it to 0 in AnimateOpen.
            _anim = 1f;
            // When the other window is open and accepts the saved state, it restores the cursor
            // later on its own close; otherwise the state is restored here directly.
            bool handedBack = AiBridge.GuiOpen && AiBridge.SetSavedCursor(_savedLock, _savedVisible);
            if (!handedBack)
            {
                Cursor.lockState = _savedLock;
                Cursor.visible = _savedVisible;
            }
            // Writes the file at once if anything changed; a failed write stays Dirty and Tick
            // retries it.
            SaveNow();
        }

        // While this window is open the cursor stays free and visible.
        public static void EnforceCursor()
        {
            // Does nothing while closed, so the game keeps control of the cursor.
            if (!Open) return;
            // Writes only when the value differs, since this runs several times per frame (Tick,
            // Draw).
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        // Called every frame by the plugin's Update, whether or not anything is drawn.
        // If reading the mouse fails, the window counts as hovered.
        public static void Tick()
        {
            if (Open)
            {
                try
                {
                    var mouse = Input.mousePosition;
                    // Input.mousePosition counts y from the bottom and GUI from the top, so y is
                    // flipped and then divided by the scale to match _rect. Example: height 1080,
                    // mouse y 100, scale 1.5 gives GUI y 980 / 1.5 ≈ 653. The 0.01 floor keeps the
                    // division finite.
                    var guiMouse = new Vector2(mouse.x, Screen.height - mouse.y) / Mathf.Max(_scale, 0.01f);
                    // Tests against the resting rect, without the slide-in offset, so the hover
                    // area is briefly offset from the drawn window during the animation.
                    MouseOverWindow = _rect.Contains(guiMouse);
                }
                catch (Exception) { MouseOverWindow = true; }
                EnforceCursor();
            }
            else MouseOverWindow = false;

            // Debounced save: runs only once the 3-second delay after the last change has passed,
            // whether or not the window is open.
            if (Dirty && Time.unscaledTime >= _nextAutoSave) SaveNow();
        }

        public static void SaveNow()
        {
            // A clean config or no loaded file means there is nothing to write.
            if (!Dirty || RConfig.File == null) return;
            try
            {
                RConfig.File.Save();
                Dirty = false;
            }
            catch (Exception ex)
            {
                // Kept dirty: the debounce retries in a few seconds instead of hammering the file every frame.
                ResearchPlugin.Log.LogWarning("[GUI] Could not save the config: " + ex.Message);
            }
            // Reached after success and after failure; after a failure it spaces out the next
            // retry by 3 seconds.
            _nextAutoSave = Time.unscaledTime + 3.0f;
        }

        /// <summary>
        /// Config values as they were at the last opening, keyed by entry; used only by Revert.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> Snapshot = new Dictionary<ConfigEntryBase, object>();

        private static void TakeSnapshot()
        {
            // Cleared first so entries that are no longer listed drop out of the snapshot.
            Snapshot.Clear();
            foreach (var s in RConfig.All)
                Snapshot[s.Entry] = s.Entry.BoxedValue;
        }

        private static void AnimateOpen()
        {
            // Kills any previous animation so two tweens never write _anim at once.
            KillOpenTween();
            _anim = 0f;
            try
            {
                // 0.22 s with OutCubic easing, in unscaled time so a paused game still animates.
                _animTween = DOTween.To(() => _anim, x => _anim = x, 1f, 0.22f)
                    .SetEase(Ease.OutCubic)
                    .SetUpdate(true);
            }
            catch (Exception ex)
            {
                // If DOTween fails, show the window at full opacity at once.
                _anim = 1f;
                ReportTween(ex);
            }
        }

        // ------------------------------------------------------------------ Toasts
        private sealed class Toast
        {
            /// <summary>
            /// Animated toast state. Alpha starts at 0, so a new toast is invisible until its
            /// fade-in tween runs; Rise is how far it has moved up during fade-out.
            /// </summary>
            public string Title;
            public string Body;
            public bool Mastery;
            public float Alpha;
            public float Rise;
        }

        /// <summary>
        /// Drawn top-down in list order, so the oldest toast is at the top.
        /// </summary>
        private static readonly List<Toast> Toasts = new List<Toast>();
        // Smoothed fill for the mastery panel's XP bar.
        private static readonly SmoothXpBar XpBar = new SmoothXpBar();

        /// <summary>
        /// Does nothing when level-up toasts are switched off in the config.
        /// </summary>
        public static void PushToast(string title, string body, bool mastery)
        {
            if (!RConfig.LevelUpToasts.Value) return;
            var toast = new Toast { Title = title, Body = body, Mastery = mastery };
            // At most 6 are kept; the oldest is dropped first. Its coroutine keeps running and its
            // later Remove finds nothing, which List.Remove treats as a no-op.
            Toasts.Add(toast);
            while (Toasts.Count > 6) Toasts.RemoveAt(0);
            // One RealtimeUpdate coroutine per toast: fade in, hold,
            // fade out + rise, then remove.
            Timing.RunCoroutine(ToastLife(toast), MECSegment.RealtimeUpdate, "UngodlyResearchToast");
        }

        /// <summary>
        /// Timeline example with ToastDuration 5: fade in over 0.25 s, hold until 5.25 s, fade out
        /// and rise 40 units over 1.5 s, removed at about 6.75 s. The duration is clamped to 1..15
        /// s, so a toast lives between 2.75 and 16.75 s.
        /// </summary>
        private static IEnumerator<float> ToastLife(Toast toast)
        {
            TweenFloat(() => toast.Alpha, x => toast.Alpha = x, 1f, 0.25f, Ease.OutCubic);
            yield return Timing.WaitForSeconds(0.25f + Mathf.Clamp(RConfig.ToastDuration.Value, 1f, 15f));
            TweenFloat(() => toast.Alpha, x => toast.Alpha = x, 0f, 1.5f, Ease.InQuad);
            TweenFloat(() => toast.Rise, x => toast.Rise = x, 40f, 1.5f, Ease.OutQuad);
            yield return Timing.WaitForSeconds(1.5f);
            Toasts.Remove(toast);
        }

        private static void DrawToasts()
        {
            // Layout is in scaled GUI units, matching the matrix Draw sets up before calling this.
            float uiW = Screen.width / _scale;
            // At most 560 wide, keeping 20 units of margin on each side on narrow screens.
            // Example: uiW 1920 gives width 560 and x 680.
            float toastW = Mathf.Min(560f, uiW - 40f);
            float x = (uiW - toastW) / 2f;
            float y = 72f;
            for (int i = 0; i < Toasts.Count; i++)
            {
                var toast = Toasts[i];
                bool hasBody = !string.IsNullOrEmpty(toast.Body);
                // A body line makes the box taller: 60 units with one, 38 without.
                float h = hasBody ? 60f : 38f;
                // Subtracting Rise moves the box upward as it fades out.
                Rect box = new Rect(x, y - toast.Rise, toastW, h);
                // GUI.color's alpha multiplies everything drawn after it, so the texture and both
                // labels fade together.
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(toast.Alpha));
                GUI.DrawTexture(box, _texToast);
                // A 4-unit color strip on the left edge marks mastery toasts in gold and others in
                // the accent color.
                GUI.DrawTexture(new Rect(box.x, box.y, 4f, box.height), toast.Mastery ? _texGold : _texAccent);
                GUI.Label(new Rect(box.x + 14f, box.y + 6f, box.width - 20f, 24f), toast.Title, toast.Mastery ? _toastTitleGold : _toastTitle);
                if (hasBody)
                    GUI.Label(new Rect(box.x + 14f, box.y + 30f, box.width - 20f, 26f), toast.Body, _toastBody);
                // Each box's position depends on the boxes above it, so removing one shifts the
                // rest up.
                y += h + 8f;
            }
            // Reset so later drawing is not faded.
            GUI.color = Color.white;
        }

        // UI scale: automatic for resolution, multiplied by the GUI scale setting (0.5 .. 4.0)
        private static float ComputeScale()
        {
            // Resolution factor relative to 1080 lines, clamped to 0.75..3. Example: 1440 lines
            // gives 1.333; times a GuiScale of 1.5 gives 2.0, then the product is clamped to
            // 0.5..4.
            float auto = Mathf.Clamp(Screen.height / 1080f, 0.75f, 3f);
            return Mathf.Clamp(auto * RConfig.GuiScale.Value, 0.5f, 4f);
        }

        public static void Draw()
        {
            // Nothing to draw: skip the matrix/style work when called every OnGUI anyway.
            if (!Open && Toasts.Count == 0) return;
            // Styles are built lazily here, inside the GUI pass, because they copy GUI.skin.
            EnsureStyles();
            _scale = ComputeScale();
            // Matrix and color are saved and restored at the end so other OnGUI drawing is
            // unaffected.
            Matrix4x4 prevMatrix = GUI.matrix;
            Color prevColor = GUI.color;
            // From here on all rects are in GUI units of _scale pixels each.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));

            if (Toasts.Count > 0)
                DrawToasts();

            if (Open)
            {
                EnforceCursor();

                // Clamp inside the screen at the current scale
                float uiW = Screen.width / _scale;
                float uiH = Screen.height / _scale;
                // The window shrinks to leave 20 units of margin when the scaled screen is smaller
                // than the default size.
                _rect.width = Mathf.Min(DefaultWidth, uiW - 20f);
                _rect.height = Mathf.Min(DefaultHeight, uiH - 20f);
                // First placement: 40 units from the right edge. Example: uiW 1920, width 900
                // gives x 980.
                if (_rect.x < 0) _rect.x = Mathf.Max(0f, uiW - _rect.width - 40f);
                // Max(0, …) keeps the clamp range valid when the window is as wide as the screen;
                // this also pulls back a window dragged off-screen or left there after a
                // resolution change.
                _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, uiW - _rect.width));
                _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, uiH - _rect.height));

                // If the tween is gone for any reason, never leave the window hidden.
                bool tweenActive = false;
                try { tweenActive = _animTween != null && _animTween.IsActive(); }
                catch (Exception) { }
                // A finished, killed or failed tween forces full visibility.
                if (!tweenActive) _anim = 1f;
                // Slide-in offset of up to 24 units: 24 at _anim 0, 0 at _anim 1.
                float slide = (1f - Mathf.Clamp01(_anim)) * 24f;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(_anim));
                // Lower depth means drawn on top.
                GUI.depth = -9999; // front of everything the game draws

                // Draw the window where it currently is, then take the user's drag as the new
                // resting position (the slide-down offset is re-applied next frame, not saved).
                var drawn = new Rect(_rect.x, _rect.y + slide, _rect.width, _rect.height);
                // GUI.Window returns the rect after any drag handled inside DrawWindow this event.
                var moved = GUI.Window(WindowId, drawn, DrawWindow, GUIContent.none, _window);
                _rect.x = moved.x;
                // The slide is subtracted again so _rect keeps the resting position, not the
                // animated one.
                _rect.y = moved.y - slide;
            }

            GUI.matrix = prevMatrix;
            GUI.color = prevColor;
        }

        private static void DrawWindow(int id)
        {
            // Full background, drawn first since the window style has no padding or border.
            GUI.DrawTexture(new Rect(0, 0, _rect.width, _rect.height), _texWindow);
            // Runs before any control, so a captured key event is consumed with Use() before a
            // button can react to it.
            CaptureKey();

            if (!Open) return;

            GUI.DrawTexture(new Rect(0, 0, _rect.width, HeaderHeight), _texHeader);
            GUI.DrawTexture(new Rect(0, HeaderHeight - 2f, _rect.width, 2f), _texAccent);
            GUI.Label(new Rect(16f, 6f, _rect.width - 180f, 28f), ResearchPlugin.PluginName + "  v" + ResearchPlugin.Version, _title);
            GUI.Label(new Rect(16f, 33f, _rect.width - 180f, 20f), "Ungodly madly vastly enhanced, advanced, and improved  -  by " + ResearchPlugin.Author, _subtitle);

            // The caption shows the current menu key; returning right after Close skips drawing
            // the rest of a window that is now closed.
            if (GUI.Button(new Rect(_rect.width - 156f, 14f, 140f, 30f), "Close  (" + RConfig.MenuKey.Value + ")", _button))
            {
                Close();
                return;
            }

            const float Pad = 16f;
            // Tabs share the inner width equally. Example: width 900 gives (900 - 32) / 9 ≈ 96.4
            // units each, drawn 4 units narrower for a gap.
            float tabW = (_rect.width - Pad * 2f) / TabLabels.Length;
            for (int i = 0; i < TabLabels.Length; i++)
            {
                if (GUI.Button(new Rect(Pad + i * tabW, 70f, tabW - 4f, 32f), TabLabels[i], i == _tab ? _tabOn : _tabOff))
                {
                    _tab = i;
                    // A new tab starts scrolled to the top, and any pending key capture is
                    // cancelled.
                    _scroll = Vector2.zero;
                    _listening = null;
                }
            }

            float contentTop = 112f;
            // Content runs from y 112 to 56 units above the bottom, leaving room for the footer
            // buttons.
            var content = new Rect(Pad, contentTop, _rect.width - Pad * 2f, _rect.height - contentTop - 56f);
            GUI.DrawTexture(content, _texPanel);
            GUILayout.BeginArea(new Rect(content.x + 8f, content.y + 8f, content.width - 16f, content.height - 16f));
            // The vertical scrollbar is always shown, so content width does not jump when a list
            // grows long enough to scroll.
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            // The view is chosen by the name in RConfig.Tabs at the selected index; any name other
            // than the two special views becomes a settings list filtered by that name.
            string tab = RConfig.Tabs[_tab];
            if (tab == "Status")
                DrawStatus();
            else if (tab == "Research Levels")
                DrawLevels();
            else
                DrawSettings(tab);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            float bottom = _rect.height - 46f;
            float footerX;
            // Reset and revert apply only to settings views; on the two info views the footer text
            // starts at the left edge instead.
            if (tab != "Status" && tab != "Research Levels")
            {
                if (GUI.Button(new Rect(Pad, bottom, 200f, 30f), "Reset this tab to defaults", _button))
                    ResetTab(tab);

                if (GUI.Button(new Rect(Pad + 208f, bottom, 170f, 30f), "Revert my changes", _button))
                    Revert();

                footerX = Pad + 388f;
            }
            else
            {
                footerX = Pad;
            }

            GUI.Label(new Rect(footerX, bottom - 4f, _rect.width - footerX - Pad, 40f), "Changes apply live (research data ~0.35 s after you stop dragging) and are saved to BepInEx/config/com.jalvarix.ungodlydiplomacyresearch.cfg", _footer);

            // Called last so the Close button, which sits inside the header band, handles its
            // clicks before the drag area does.
            GUI.DragWindow(new Rect(0, 0, _rect.width, HeaderHeight));
        }

        // ------------------------------------------------------------------ Settings tabs

        private static void DrawSettings(string tab)
        {
            // Some views draw an extra panel above their settings list.
            if (tab == "General")
                DrawPresets();
            else if (tab == "Research Mastery")
                DrawMasteryPanel();

            var all = RConfig.All;
            // Settings appear in RConfig.All order, filtered to this view's name.
            for (int i = 0; i < all.Count; i++)
            {
                var s = all[i];
                if (s.Tab != tab) continue;

                GUILayout.BeginVertical(_row);
                GUILayout.BeginHorizontal();
                GUILayout.Label(s.Label, _label);
                GUILayout.FlexibleSpace();
                // The current value is shown right-aligned at a fixed width, above the control
                // that edits it.
                GUILayout.Label(ValueText(s), _value, GUILayout.Width(190f));
                GUILayout.EndHorizontal();

                switch (s.Kind)
                {
                    case SettingKind.Toggle: DrawToggle(s); break;
                    case SettingKind.Slider: DrawFloat(s); break;
                    case SettingKind.IntSlider: DrawInt(s); break;
                    case SettingKind.Choice: DrawChoice(s); break;
                    case SettingKind.Key: DrawKey(s); break;
                }

                // Range and explanation text come from the SettingInfo, drawn under every control.
                GUILayout.Label(s.RangeText, _range);
                GUILayout.Label(s.Explain, _desc);
                GUILayout.EndVertical();
                GUILayout.Space(6f);
            }
        }

        private static string ValueText(SettingInfo s)
        {
            // The unboxing casts assume the entry's type matches its Kind: bool for Toggle and
            // float for Slider.
            object v = s.Entry.BoxedValue;
            switch (s.Kind)
            {
                case SettingKind.Toggle: return ((bool)v) ? "ON" : "OFF";
                // Up to three decimals, culture-invariant. Example: 1.2500 shows as "1.25".
                case SettingKind.Slider: return ((float)v).ToString("0.###", CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        private static void DrawToggle(SettingInfo s)
        {
            bool on = (bool)s.Entry.BoxedValue;
            // A click writes the inverse of the value read at the start of this call.
            if (GUILayout.Button(on ? "ON" : "OFF", on ? _toggleOn : _toggleOff, GUILayout.Width(120f), GUILayout.Height(26f)))
                SetValue(s, !on);
        }

        // Snaps a value to the setting's step (rounded to 4 decimals) and clamps it to its range.
        private static float Snap(float value, SettingInfo s)
        {
            // A step of zero or less falls back to 0.01. Example: Min 0.5, Step 0.25, value 1.37
            // gives (0.87 / 0.25) = 3.48, rounded to 3, so 0.5 + 0.75 = 1.25.
            float step = s.Step <= 0f ? 0.01f : s.Step;
            float snapped = s.Min + Mathf.Round((value - s.Min) / step) * step;
            // Rounding to 4 decimals drops float noise such as 1.2500001 before the clamp to
            // Min..Max.
            return Mathf.Clamp((float)Math.Round(snapped, 4), s.Min, s.Max);
        }

        private static void DrawFloat(SettingInfo s)
        {
            // Read once, before the buttons and slider, and used as the baseline for all three.
            float cur = (float)s.Entry.BoxedValue;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("-", _button, GUILayout.Width(30f), GUILayout.Height(22f)))
                SetValue(s, Snap(cur - s.Step, s));

            // Returns the incoming value unchanged unless the user drags it.
            float next = GUILayout.HorizontalSlider(cur, s.Min, s.Max, _slider, _thumb, GUILayout.ExpandWidth(true), GUILayout.Height(22f));

            if (GUILayout.Button("+", _button, GUILayout.Width(30f), GUILayout.Height(22f)))
                SetValue(s, Snap(cur + s.Step, s));
            GUILayout.EndHorizontal();

            // Compared against the value read before the buttons, so on a button click the
            // untouched slider does not write the old value back. Untouched rows write nothing, so
            // they do not set Dirty every frame.
            if (Math.Abs(next - cur) > 0.000001f)
            {
                next = Snap(next, s);
                // Snapping can land back on the current value, in which case nothing is written.
                if (Math.Abs(next - cur) > 0.000001f) SetValue(s, next);
            }
        }

        private static void DrawInt(SettingInfo s)
        {
            // Unboxes as int, so the entry has to hold an int.
            int cur = (int)s.Entry.BoxedValue;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("-", _button, GUILayout.Width(30f), GUILayout.Height(22f)))
                SetValue(s, Math.Max((int)s.Min, cur - 1));

            float next = GUILayout.HorizontalSlider(cur, s.Min, s.Max, _slider, _thumb, GUILayout.ExpandWidth(true), GUILayout.Height(22f));

            if (GUILayout.Button("+", _button, GUILayout.Width(30f), GUILayout.Height(22f)))
                SetValue(s, Math.Min((int)s.Max, cur + 1));
            GUILayout.EndHorizontal();

            // The slider's float is rounded and clamped. An untouched slider returns cur, which
            // rounds back to cur, so nothing is written; a same-pass button change is compared
            // against the older cur and is not overwritten.
            int value = Mathf.Clamp(Mathf.RoundToInt(next), (int)s.Min, (int)s.Max);
            if (value != cur) SetValue(s, value);
        }

        private static void DrawChoice(SettingInfo s)
        {
            // Cycles through the enum's values in declaration order and wraps at both ends.
            var values = Enum.GetValues(s.EnumType);
            object cur = s.Entry.BoxedValue;
            // Array.IndexOf returns -1 when the stored value is not among the enum's values; then
            // "<" picks index 1 and ">" picks index 0.
            int index = Array.IndexOf(values, cur);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", _button, GUILayout.Width(36f), GUILayout.Height(26f)))
                SetValue(s, values.GetValue((index - 1 + values.Length) % values.Length));

            GUILayout.Label(cur.ToString(), _choice, GUILayout.Width(220f), GUILayout.Height(26f));

            if (GUILayout.Button(">", _button, GUILayout.Width(36f), GUILayout.Height(26f)))
                SetValue(s, values.GetValue((index + 1) % values.Length));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private static void DrawKey(SettingInfo s)
        {
            // Only the setting stored in _listening shows the prompt; clicking it again cancels.
            bool listening = _listening == s;
            if (GUILayout.Button(listening ? "Press any key... (Esc cancels)" : s.Entry.BoxedValue.ToString(), listening ? _toggleOn : _button, GUILayout.Width(320f), GUILayout.Height(26f)))
                _listening = listening ? null : s;
        }

        private static bool IsModifier(KeyCode key)
        {
            // A modifier's own KeyDown is ignored so combos can be pressed; the main key's event
            // carries the modifier flags.
            return key == KeyCode.LeftControl || key == KeyCode.RightControl ||
                   key == KeyCode.LeftShift || key == KeyCode.RightShift ||
                   key == KeyCode.LeftAlt || key == KeyCode.RightAlt ||
                   key == KeyCode.AltGr ||
                   key == KeyCode.LeftCommand || key == KeyCode.RightCommand ||
                   key == KeyCode.LeftWindows || key == KeyCode.RightWindows;
        }

        private static void CaptureKey()
        {
            // Nothing to do unless a key setting is waiting.
            if (_listening == null) return;
            Event e = Event.current;
            // Skips events with KeyCode.None, such as character events, along with modifier
            // presses.
            if (e == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None || IsModifier(e.keyCode)) return;

            // Escape cancels instead of being bound, so it cannot be assigned from here.
            if (e.keyCode == KeyCode.Escape)
            {
                _listening = null;
                e.Use();
                return;
            }

            // Modifiers are stored as the left-hand key codes, whichever side was pressed.
            var mods = new List<KeyCode>();
            if (e.control) mods.Add(KeyCode.LeftControl);
            if (e.shift) mods.Add(KeyCode.LeftShift);
            if (e.alt) mods.Add(KeyCode.LeftAlt);
            SetValue(_listening, new KeyboardShortcut(e.keyCode, mods.ToArray()));
            _listening = null;
            // Keeps CanToggle false for 10 frames so the new binding does not fire at once.
            _blockToggleUntilFrame = Time.frameCount + 10;
            // Use() marks the event handled so later controls ignore it.
            e.Use();
        }

        private static void SetValue(SettingInfo s, object value)
        {
            // Written through BoxedValue, so the value's runtime type has to suit the entry.
            s.Entry.BoxedValue = value;
            Dirty = true;
            // Every change pushes the save 3 seconds ahead, so while a slider is dragged the file
            // is written once, about 3 seconds after the last change.
            _nextAutoSave = Time.unscaledTime + 3.0f;
        }

        private static void ResetTab(string tab)
        {
            var all = RConfig.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i].Tab == tab) all[i].Entry.BoxedValue = all[i].Entry.DefaultValue;
            // The save timer is left as it is, so Tick may save in the very next frame if the old
            // deadline has passed.
            Dirty = true;
            _listening = null;
        }

        private static void Revert()
        {
            // Restores every snapshotted entry across all views, not just the current one, and
            // writes only those that differ.
            foreach (var kv in Snapshot)
                if (!Equals(kv.Key.BoxedValue, kv.Value)) kv.Key.BoxedValue = kv.Value;
            Dirty = true;
            _listening = null;
        }

        private static void DrawPresets()
        {
            Section("Presets");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < RConfig.PresetNames.Length; i++)
            {
                if (GUILayout.Button(RConfig.PresetNames[i], _button, GUILayout.Height(30f)))
                {
                    // The preset itself is applied by RConfig; this only marks the config for
                    // saving.
                    RConfig.ApplyPreset(i);
                    Dirty = true;
                }
            }
            GUILayout.EndHorizontal();
            // Explanation lines are listed under the buttons, separately from them.
            for (int i = 0; i < RConfig.PresetExplain.Length; i++)
                GUILayout.Label(RConfig.PresetExplain[i], _desc);
            GUILayout.Space(8f);
        }

        // ------------------------------------------------------------------ Mastery panel

        private static float _lastBarTime = -1f;

        private static void DrawMasteryPanel()
        {
            Section("Research Mastery (Advanced Leveling System)");
            // Mastery exists only inside a session; without one, a hint is shown instead.
            var session = ResearchRuntime.Session;
            if (session == null)
            {
                GUILayout.Label("Start or load a mission: mastery is rebuilt from that save's research levels.", _desc);
                GUILayout.Space(8f);
                return;
            }
            var m = session.Mastery;
            GUILayout.BeginVertical(_row);
            // "- inactive" is added when mastery is switched off or the runtime is not active.
            GUILayout.Label("Mastery level " + m.CurrentLevel + " / " + m.MaxLevel + (m.IsMaxLevel ? "   (MAX)" : "") + (RConfig.MasteryEnabled.Value && ResearchRuntime.Active ? "" : "   - inactive"), _label);
            DrawXpBar(m);
            GUILayout.Label("Total mastery XP earned: " + m.TotalExperience.ToString("0", CultureInfo.InvariantCulture) + "   |   " + ResearchRuntime.MasteryBonusText(), _desc);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }

        // Smoothed mastery XP bar.
        private static void DrawXpBar(ResearchMastery m)
        {
            // Reserves a full-width, 24-unit-high rect from the layout for hand-drawn bar parts.
            var r = GUILayoutUtility.GetRect(100f, 24f, GUILayout.ExpandWidth(true));

            // Only advance the tracker on repaint events.
            if (Event.current.type == EventType.Repaint)
            {
                // OnGUI runs once per event (layout, input, repaint), so stepping only on Repaint
                // advances the bar once per frame. dt is real seconds since the last step, capped
                // at 1; the first step uses 1.
                float now = Time.realtimeSinceStartup;
                float dt = _lastBarTime < 0 ? 1f : Mathf.Clamp(now - _lastBarTime, 0f, 1f);
                _lastBarTime = now;
                // At max level the target is the full requirement, so the bar fills completely.
                double value = m.IsMaxLevel ? m.RequiredExperience : m.CurrentExperience;
                // The level is passed along with the value so the tracker can tell a level change
                // apart from an XP change.
                XpBar.Step(value, m.CurrentLevel, RConfig.XpBarTransition.Value, dt);
            }

            // A floor of 1 keeps the division finite when the requirement is zero.
            double max = Math.Max(1.0, m.RequiredExperience);
            // The fill uses the smoothed value, not the live one, so it glides toward the target.
            float f = Mathf.Clamp01((float)(XpBar.Displayed / max));
            GUI.DrawTexture(r, _texBarBack);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * f, r.height), _texGold);
            string text = m.IsMaxLevel
                ? "MAX LEVEL"
                : "XP " + XpBar.Displayed.ToString("0", CultureInfo.InvariantCulture) + " / " + max.ToString("0", CultureInfo.InvariantCulture) + "   (" + Math.Round(f * 100f, 2).ToString(CultureInfo.InvariantCulture) + "%)";
            GUI.Label(r, text, _barText);
        }

        // ------------------------------------------------------------------ Levels panel

        private static void DrawLevels()
        {
            // Levels come from the session; without one only a hint is shown.
            var session = ResearchRuntime.Session;
            if (session == null)
            {
                GUILayout.Label("Start or load a mission to see its research levels.", _desc);
                return;
            }

            GUILayout.BeginHorizontal();
            // Switches between stackable research only and all research.
            if (GUILayout.Button(_onlyRepeatable ? "Showing: stackable research only" : "Showing: all research", _button, GUILayout.Width(300f), GUILayout.Height(28f)))
                _onlyRepeatable = !_onlyRepeatable;
            GUILayout.FlexibleSpace();
            // Summary of the current stacking mode and strength, e.g. "x1.5".
            GUILayout.Label("No research level limit  |  " + RConfig.StackMode.Value + " stacking x" + RConfig.StackStrength.Value.ToString("0.##", CultureInfo.InvariantCulture), _value);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            int shown = 0;
            // Listed in the session's Ordered sequence; shown counts the rows drawn, for the empty
            // message below.
            foreach (var e in session.Ordered)
            {
                // With the filter on, research with no stackable category is skipped.
                if (_onlyRepeatable && e.Categories == StackCategory.None)
                    continue;

                shown++;
                int lvl = session.LevelOf(e.Id);
                GUILayout.BeginVertical(_row);
                GUILayout.BeginHorizontal();
                GUILayout.Label(e.DisplayName + "   (tier " + (e.TierIndex + 1) + ")", _label);
                GUILayout.FlexibleSpace();
                // One-time research shows "done" or "-", stackable research shows its level
                // number.
                GUILayout.Label(e.Categories == StackCategory.None ? (lvl > 0 ? "done" : "-") : "Lv " + lvl, _value, GUILayout.Width(160f));
                GUILayout.EndHorizontal();
                GUILayout.Label(CategoryText(e.Categories), _range);

                string line;
                // The status line is picked in priority order: being researched, never researched,
                // one-time, categories switched off, then the next level's price and time.
                if (session.TrackedId == e.Id)
                    line = "Researching level " + (lvl + 1) + " now.";
                else if (lvl == 0)
                    line = "Not researched yet. First research: " + PriceText(e.CurrentPrice) + "  |  " + TimeText(e.CurrentTime);
                else if (!ResearchRuntime.Active || e.Categories == StackCategory.None)
                    line = "One-time research.";
                else if (!e.HasEnabledCategory)
                    line = "One-time research (its stackable categories are switched off on the Repeatable tab).";
                else
                    line = "Next level: " + PriceText(e.CurrentPrice) + "  |  " + TimeText(e.CurrentTime);
                GUILayout.Label(line, _desc);

                // Effect text only for researched entries with an enabled category while the
                // runtime is active.
                if (lvl >= 1 && e.HasEnabledCategory && ResearchRuntime.Active)
                    GUILayout.Label(ResearchRuntime.EffectLine(e), _desc);

                GUILayout.EndVertical();
                GUILayout.Space(4f);
            }

            // The message depends on the filter, since an empty list means different things in
            // each mode.
            if (shown == 0)
                GUILayout.Label(_onlyRepeatable ? "No research in this mission raises unit or structure stats." : "This mission has no research.", _desc);
        }

        private static string CategoryText(StackCategory c)
        {
            // Non-stackable research gets one fixed explanation.
            if (c == StackCategory.None) return "No stackable stats (unlocks, economy or global effects keep vanilla one-time behaviour)";
            // Example: UnitOffense | Structures with structures switched off gives "Stacks: unit
            // offense, structures (off)".
            var sb = new StringBuilder("Stacks: ");
            bool first = true;
            Append(sb, c, StackCategory.UnitOffense, "unit offense", ref first);
            Append(sb, c, StackCategory.UnitDefense, "unit defense", ref first);
            Append(sb, c, StackCategory.UnitMobility, "mobility & training", ref first);
            Append(sb, c, StackCategory.UnitAbilities, "abilities", ref first);
            Append(sb, c, StackCategory.Structures, "structures", ref first);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, StackCategory all, StackCategory flag, string text, ref bool first)
        {
            // Adds nothing unless the flag is set in the combined value; first decides whether a
            // comma is needed.
            if ((all & flag) == 0) return;
            if (!first) sb.Append(", ");
            sb.Append(text);
            // Marks categories that are present on the research but disabled in the config.
            if (!RConfig.CategoryEnabled(flag)) sb.Append(" (off)");
            first = false;
        }

        /// <summary>
        /// Lists nonzero costs in a fixed order. Example: food 100 and iron 20 gives "100 food, 20
        /// iron"; all zero gives "free".
        /// </summary>
        private static string PriceText(PriceBaseData p)
        {
            var sb = new StringBuilder();
            Part(sb, p.foodPrice, "food"); Part(sb, p.woodPrice, "wood"); Part(sb, p.stonePrice, "stone");
            Part(sb, p.ironPrice, "iron"); Part(sb, p.moneyPrice, "gold"); Part(sb, p.soulsPrice, "souls");
            Part(sb, p.bonesPrice, "bones"); Part(sb, p.spiritPrice, "spirit"); Part(sb, p.deathMetalPrice, "death metal");
            Part(sb, p.allowancePrice, "allowance"); Part(sb, p.spreaderPrice, "spreader"); Part(sb, p.peoplePrice, "population");
            return sb.Length == 0 ? "free" : sb.ToString();
        }

        private static void Part(StringBuilder sb, int amount, string name)
        {
            // Only zero is skipped, so any nonzero amount is listed.
            if (amount == 0) return;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(amount).Append(' ').Append(name);
        }

        private static string TimeText(float seconds)
        {
            // The base time is shown as is; a second figure adjusts it by the game's research
            // speed.
            float speed = GameState.ResearchesState.researchSpeed;
            var s = TimeSpan.FromSeconds(Math.Max(0f, seconds));
            // Minutes come from TotalMinutes, so hours stay as minutes. Example: 125 s gives "time
            // 2m 05s" and 3700 s gives "time 61m 40s".
            string text = "time " + (int)s.TotalMinutes + "m " + s.Seconds.ToString("00") + "s";
            // The adjusted time appears only when the speed is positive and more than 0.01 away
            // from 1. Example: 125 s at speed 2 gives 62.5 s, shown as "1m 02s".
            if (speed > 0.01f && Math.Abs(speed - 1f) > 0.01f)
            {
                var p = TimeSpan.FromSeconds(Math.Max(0f, seconds / speed));
                text = text + " (" + (int)p.TotalMinutes + "m " + p.Seconds.ToString("00") + "s at your research speed)";
            }
            return text;
        }

        // ------------------------------------------------------------------ Status panel

        private static void DrawStatus()
        {
            // Mostly a read-only view of counters and state held by other classes, plus three
            // action buttons at the end.
            var session = ResearchRuntime.Session;
            Section("Mod");
            Row("Version", ResearchPlugin.PluginName + " " + ResearchPlugin.Version + " by " + ResearchPlugin.Author);
            // A fault takes precedence over the enabled setting when describing the state.
            Row("State", ResearchRuntime.Faulted ? "FAULTED - original research rules running (use Clear faults)" : RConfig.ModEnabled.Value ? "ACTIVE" : "OFF (Mod Enabled is off) - original research rules running");

            Section("Mission");
            if (session == null)
            {
                Row("Session", "waiting for a mission (new game or loaded save)");
            }
            else
            {
                // Each completed research counts its first level as the base. Example: levels {a:
                // 3, b: 1} gives 2 extra; values of 1 or less add nothing.
                int extraLevels = 0;
                foreach (var kv in session.Levels)
                    extraLevels += Math.Max(0, kv.Value - 1);
                // When the tracked id is not among the entries, tracked stays null and the row
                // shows "nothing".
                session.Entries.TryGetValue(session.TrackedId, out var tracked);
                Row("Session", session.Origin);
                Row("Research items", session.Ordered.Count.ToString());
                Row("Completed research", session.Levels.Count + " (" + extraLevels + " extra levels on top)");
                Row("Researching now", tracked != null ? tracked.DisplayName + " -> level " + (session.LevelOf(tracked.Id) + 1) : "nothing");
                Row("Effect maps", session.MapsReady ? "ready (" + Channels.ResolvedCount + "/" + Channels.All.Count + " effect types stackable)" : "waiting for the research system to start");
            }

            Section("Engine");
            // The planner's last-pass counts are shown next to the totals kept in RStats.
            var planner = ResearchRuntime.PlannerForStatus;
            Row("Completions detected", RStats.Completions + " (" + RStats.RepeatCompletions + " repeat levels), cancels " + RStats.Cancels + ", reconciled " + RStats.Reconciled);
            Row("Applies", RStats.Applies + " (last took " + RStats.LastApplyMs.ToString("0.00", CultureInfo.InvariantCulture) + " ms)");
            Row("Effect entries written", RStats.EntriesWritten + " (last pass " + planner.LastWritten + ", capped stats " + planner.LastClamped + ", skipped " + planner.LastSkipped + ", holding stacks " + planner.WrittenPairs + ")");
            Row("Full effect recomputes", RStats.Recomputes.ToString());
            Row("Price/time writes", RStats.PriceWrites.ToString());
            Row("Panel refreshes / overrides", RStats.UiRefreshes + " refreshes, " + RStats.StateOverrides + " research + " + RStats.OwnerOverrides + " building state overrides");
            Row("Saves encoded / loads decoded", RStats.SavesEncoded + " / " + RStats.LoadsDecoded);

            if (session != null)
            {
                Section("Research Mastery");
                Row("Level", session.Mastery.CurrentLevel + " / " + session.Mastery.MaxLevel + " (" + RConfig.MasteryFormula.Value + " formula)");
                Row("Bonuses", ResearchRuntime.MasteryBonusText());
            }

            Section("Compatibility");
            Row("Ungodly Diplomacy AI", AiBridge.Present ? "v" + AiBridge.AiVersion + " - " + AiBridge.Resolved : "not installed");
            if (AiBridge.Present)
            {
                Row("AI window", AiBridge.GuiOpen ? "open (cursor is shared)" : "closed");
                Row("AI coroutine redirect", AiBridge.MecRedirectActive ? "active - it runs the game's coroutines, this mod's bridge waits" : "off - this mod's bridge runs them");
                // The guard cap is a fraction shown as a percentage, e.g. 0.5 shows "+50%".
                Row("AI no-teleport guard", AiBridge.GuardActive ? "on, tolerance " + AiBridge.GuardTolerance.ToString("0.#", CultureInfo.InvariantCulture) + "x -> stacked move speed limited to +" + (AiBridge.MoveSpeedGuardCap * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%" : "off");
            }

            Section("Coroutines (MEC Pro)");
            // Shows whether this mod's bridge runs the coroutines, the other mod does, or neither.
            Row("Game coroutine bridge", MecBridge.Active ? "active" : AiBridge.MecRedirectActive ? "idle (Ungodly Diplomacy AI handles it)" : "off");
            Row("Redirected", RStats.CrRedirected + " started, " + MecBridge.Running + " running, " + RStats.CrErrors + " errors");
            Row("Watcher", Timing.IsRunning(FrontEnd.WatcherHandle) ? "running (every " + RConfig.WatcherInterval.Value.ToString("0.##", CultureInfo.InvariantCulture) + " s)" : "stopped");

            Section("Front end");
            Row("Menu key", RConfig.MenuKey.Value + " - presses: " + FrontEnd.Detections + ", last: " + FrontEnd.LastDetection);
            Row("Drivers", FrontEnd.DriverStatus);

            Section("Harmony");
            Row("Patches", RPatches.Applied + " applied, " + RPatches.Failed + " failed | stacking hook " + RPatches.MapHookSites + (RPatches.MapHookFallback ? " (fallback)" : "") + " | price/time reads " + RPatches.SettingReadSites + " | wheel " + RPatches.ScrollSites);
            // Patch report lines are listed one per label in the monospaced style.
            foreach (string line in RPatches.Report)
                GUILayout.Label(line, _mono);

            Section("Errors");
            Row("Errors", RStats.Errors + " (last: " + RStats.LastError + ")");
            GUILayout.BeginHorizontal();
            // These buttons call into the runtime and stats directly and do not touch the config,
            // so they do not set Dirty.
            if (GUILayout.Button("Clear faults", _button, GUILayout.Width(150f), GUILayout.Height(30f)))
                ResearchRuntime.ClearFaults();
            if (GUILayout.Button("Re-apply now", _button, GUILayout.Width(150f), GUILayout.Height(30f)))
                ResearchRuntime.MarkLevelsDirty();
            if (GUILayout.Button("Reset counters", _button, GUILayout.Width(150f), GUILayout.Height(30f)))
                RStats.Reset();
            GUILayout.EndHorizontal();
        }

        private static void Section(string title)
        {
            // Spacing before each heading separates the groups.
            GUILayout.Space(6f);
            GUILayout.Label(title, _section);
        }

        private static void Row(string name, string value)
        {
            // Name in a fixed 230-unit column, value wrapping beside it.
            GUILayout.BeginHorizontal(_row);
            GUILayout.Label(name, _label, GUILayout.Width(230f));
            GUILayout.Label(value, _desc);
            GUILayout.EndHorizontal();
        }

        // ------------------------------------------------------------------ Styles

        private static Texture2D _texWindow;
        /// <summary>
        /// 1x1 solid-color textures stretched as backgrounds, created once by EnsureStyles.
        /// </summary>
        private static Texture2D _texHeader;
        private static Texture2D _texPanel;
        private static Texture2D _texRow;
        private static Texture2D _texTabOff;
        private static Texture2D _texTabOn;
        private static Texture2D _texButton;
        private static Texture2D _texButtonHover;
        private static Texture2D _texOn;
        private static Texture2D _texOff;
        private static Texture2D _texAccent;
        private static Texture2D _texGold;
        private static Texture2D _texBarBack;
        private static Texture2D _texToast;

        /// <summary>
        /// Styles are null until the first Draw builds them in EnsureStyles.
        /// </summary>
        private static GUIStyle _window;
        private static GUIStyle _title;
        private static GUIStyle _subtitle;
        private static GUIStyle _tabOff;
        private static GUIStyle _tabOn;
        private static GUIStyle _label;
        private static GUIStyle _value;
        private static GUIStyle _range;
        private static GUIStyle _desc;
        private static GUIStyle _row;
        private static GUIStyle _button;
        private static GUIStyle _toggleOn;
        private static GUIStyle _toggleOff;
        private static GUIStyle _section;
        private static GUIStyle _footer;
        private static GUIStyle _slider;
        private static GUIStyle _thumb;
        private static GUIStyle _choice;
        private static GUIStyle _mono;
        private static GUIStyle _barText;
        private static GUIStyle _toastTitle;
        private static GUIStyle _toastTitleGold;
        private static GUIStyle _toastBody;

        private static Texture2D Solid(Color color)
        {
            // A single pixel stretched by DrawTexture gives a flat fill. HideAndDontSave keeps it
            // out of the scene, survives scene loads and keeps Resources.UnloadUnusedAssets from
            // freeing it; Apply uploads the pixel.
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        private static GUIStyle Text(GUIStyle baseStyle, int size, FontStyle fontStyle, Color color)
        {
            // Copies the base style with one color for normal, hover and active, so labels do not
            // change color on hover; rich text is off, so text is shown literally.
            return new GUIStyle(baseStyle)
            {
                fontSize = size,
                fontStyle = fontStyle,
                wordWrap = true,
                richText = false,
                normal = { textColor = color },
                hover = { textColor = color },
                active = { textColor = color }
            };
        }

        private static GUIStyle Box(Texture2D background, Texture2D hover, Color text, int size)
        {
            // Button-based style whose pressed and "on" states reuse the hover or base texture,
            // giving a flat look.
            var style = new GUIStyle(GUI.skin.button);
            style.fontSize = size;
            style.fontStyle = FontStyle.Bold;
            style.alignment = TextAnchor.MiddleCenter;
            style.wordWrap = false;
            style.normal.background = background;
            style.hover.background = hover;
            style.active.background = hover;
            style.focused.background = background;
            style.onNormal.background = background;
            style.onHover.background = hover;
            style.onActive.background = hover;
            style.normal.textColor = text;
            style.hover.textColor = text;
            style.active.textColor = text;
            style.focused.textColor = text;
            return style;
        }

        private static void EnsureStyles()
        {
            // Unity's overloaded null check also reports destroyed textures as null, so if any of
            // these is gone, every texture and style is rebuilt.
            if (_window != null && _texWindow != null && _texToast != null) return;

            _texWindow = Solid(Profile.Window);
            _texHeader = Solid(Profile.Header);
            _texPanel = Solid(Profile.Panel);
            _texRow = Solid(Profile.Row);
            _texTabOff = Solid(Profile.TabOff);
            _texTabOn = Solid(Profile.TabOn);
            _texButton = Solid(Profile.Button);
            _texButtonHover = Solid(Profile.ButtonHover);
            _texOn = Solid(Profile.On);
            _texOff = Solid(Profile.Off);
            _texAccent = Solid(Profile.Accent);
            _texGold = Solid(Profile.Gold);
            _texBarBack = Solid(Profile.BarBack);
            _texToast = Solid(Profile.Toast);

            // No padding or border, so DrawWindow can paint its header from (0, 0) itself.
            _window = new GUIStyle(GUI.skin.window) { padding = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0) };
            _window.normal.background = _texWindow;
            _window.onNormal.background = _texWindow;

            _title = Text(GUI.skin.label, 20, FontStyle.Bold, Profile.Text);
            _title.wordWrap = false;
            _subtitle = Text(GUI.skin.label, 12, FontStyle.Italic, Profile.Accent);
            _subtitle.wordWrap = false;
            _tabOff = Box(_texTabOff, _texButtonHover, Profile.TextSoft, 12);
            _tabOn = Box(_texTabOn, _texTabOn, Profile.Text, 12);
            _label = Text(GUI.skin.label, 14, FontStyle.Bold, Profile.Text);
            _value = Text(GUI.skin.label, 14, FontStyle.Bold, Profile.Accent);
            _value.alignment = TextAnchor.MiddleRight;
            _value.wordWrap = false;
            _range = Text(GUI.skin.label, 12, FontStyle.Italic, Profile.Gold);
            _desc = Text(GUI.skin.label, 13, FontStyle.Normal, Profile.TextSoft);
            _section = Text(GUI.skin.label, 16, FontStyle.Bold, Profile.Accent);
            _footer = Text(GUI.skin.label, 12, FontStyle.Normal, Profile.TextSoft);
            _footer.alignment = TextAnchor.MiddleLeft;
            _mono = Text(GUI.skin.label, 12, FontStyle.Normal, Profile.TextSoft);
            _choice = Text(GUI.skin.label, 14, FontStyle.Bold, Profile.Text);
            _choice.alignment = TextAnchor.MiddleCenter;
            _barText = Text(GUI.skin.label, 12, FontStyle.Bold, Profile.Text);
            _barText.alignment = TextAnchor.MiddleCenter;
            _barText.wordWrap = false;

            // Card style for each setting and status row; the right margin keeps rows clear of the
            // scrollbar.
            _row = new GUIStyle(GUI.skin.box) { padding = new RectOffset(10, 10, 8, 8), margin = new RectOffset(0, 6, 0, 0) };
            _row.normal.background = _texRow;

            _button = Box(_texButton, _texButtonHover, Profile.Text, 13);
            _toggleOn = Box(_texOn, _texOn, Profile.Text, 13);
            _toggleOff = Box(_texOff, _texOff, Profile.Text, 13);

            // Slider track and thumb reuse the flat textures; the thumb turns gold on hover and
            // drag.
            _slider = new GUIStyle(GUI.skin.horizontalSlider);
            _slider.normal.background = _texBarBack;
            _thumb = new GUIStyle(GUI.skin.horizontalSliderThumb);
            _thumb.normal.background = _texAccent;
            _thumb.hover.background = _texGold;
            _thumb.active.background = _texGold;

            _toastTitle = Text(GUI.skin.label, 16, FontStyle.Bold, Profile.Accent);
            _toastTitle.wordWrap = false;
            _toastTitleGold = Text(GUI.skin.label, 16, FontStyle.Bold, Profile.Gold);
            _toastTitleGold.wordWrap = false;
            _toastBody = Text(GUI.skin.label, 12, FontStyle.Normal, Profile.Text);
        }

        /// <summary>
        /// Color palette as RGBA in 0..1. Only the toast background is slightly translucent, at
        /// alpha 0.96.
        /// </summary>
        private static class Profile
        {
            public static readonly Color Window = new Color(0.063f, 0.071f, 0.098f, 1f);
            public static readonly Color Header = new Color(0.094f, 0.11f, 0.157f, 1f);
            public static readonly Color Panel = new Color(0.043f, 0.051f, 0.071f, 1f);
            public static readonly Color Row = new Color(0.106f, 0.122f, 0.169f, 1f);
            public static readonly Color TabOff = new Color(0.125f, 0.145f, 0.2f, 1f);
            public static readonly Color TabOn = new Color(0.118f, 0.42f, 0.396f, 1f);
            public static readonly Color Button = new Color(0.157f, 0.184f, 0.255f, 1f);
            public static readonly Color ButtonHover = new Color(0.216f, 0.263f, 0.357f, 1f);
            public static readonly Color On = new Color(0.141f, 0.529f, 0.337f, 1f);
            public static readonly Color Off = new Color(0.447f, 0.157f, 0.18f, 1f);
            public static readonly Color Accent = new Color(0.2f, 0.82f, 0.74f, 1f);
            public static readonly Color Gold = new Color(0.96f, 0.72f, 0.25f, 1f);
            public static readonly Color BarBack = new Color(0.035f, 0.04f, 0.055f, 1f);
            public static readonly Color Toast = new Color(0.063f, 0.071f, 0.098f, 0.96f);
            public static readonly Color Text = new Color(0.95f, 0.96f, 0.98f, 1f);
            public static readonly Color TextSoft = new Color(0.74f, 0.78f, 0.85f, 1f);
        }
    }
}
