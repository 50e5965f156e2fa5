/*
 * Owns one preview selection shared by the projection widget and the control panel, draws both
 * from a PracticeSnapshot on each GUI pass, and maps shortcut actions to PracticeCommands. Draw
 * feeds the snapshot into the selection, builds a scaled layout and decides whether gameplay
 * controls are active. It then draws the projection and either the panel or a small entry button,
 * and restores the GUI state afterwards. TryShortcut reads the same selection for pointer times
 * and seek confirmation, and the release methods clear widget input and render bindings.
 */
using System;
using UnityEngine;

namespace InFalsusPractice
{
    public static class PracticeView
    {
        /// <summary>
        /// Declared before both widgets because their constructors take it, and static field
        /// initializers run in textual order.
        /// </summary>
        internal static readonly PreviewSelection Selection = new();
        internal static readonly ProjectionWidget Projection = new(Selection);
        internal static readonly ControlPanelWidget Panel = new(Selection);
        public static bool PointerOverPanel => Projection.PointerOverArea || Panel.PointerOverArea;
        public static bool PointerCaptured => Projection.PointerCaptured || Panel.PointerCaptured;
        public static void CollapseControls() { Panel.ReleaseInput(); Projection.ReleaseInput(); }
        public static void ReleaseProjection() => Projection.ReleaseProjection();
        public static void EndSong() { Projection.ResetPresentation(); Selection.Reset(); CollapseControls(); StatusOverlay.Hide(); Projection.ReleaseProjection(); }
        /// <summary>
        /// Input is collapsed before the widget render bindings and the shared theme are released.
        /// </summary>
        public static void ReleaseTheme() { CollapseControls(); Projection.ReleaseRenderBinding(); Panel.ReleaseRenderBinding(); PracticeWidget.ReleaseSharedTheme(); }
        /// <summary>
        /// Skips preparation when nothing would be drawn: outside gameplay, without a chart, with
        /// the projection hidden, or with no notes.
        /// </summary>
        public static void PrepareProjection(PracticeSnapshot state) { if (state.InGameplay && state.HasChart && !state.ProjectionHidden && state.Notes.Count > 0) Projection.PrepareProjection(state.Notes, state.Duration); }
        public static void Draw(PracticeSnapshot state, Action<PracticeCommand> send)
        {
            if (state == null || send == null || Screen.width < 1 || Screen.height < 1) { StatusOverlay.Hide(); CollapseControls(); return; }
            // Observe runs before the hidden-UI check, so the selection keeps following run, time
            // and loop changes while nothing is drawn.
            Selection.Observe(state.RunId, state.InGameplay, state.Enabled, state.Seeking, state.Time, state.LoopCount);
            if (state.UiHidden || state.IntroVisible && !state.PanelVisible) { StatusOverlay.Hide(); CollapseControls(); return; }
            // The left mouse-up is read before drawing because widgets can consume Event.current
            // during the pass; when it is seen, the finally block collapses all control input.
            var oldEnabled = GUI.enabled; var oldColor = GUI.color; var oldDepth = GUI.depth; bool restoreInput = Event.current is { type: EventType.MouseUp } && Event.current.button == 0;
            try
            {
                // In Unity IMGUI a lower GUI.depth draws on top, so these controls sit above other
                // OnGUI content; the previous values come back in finally.
                GUI.depth = -10000; GUI.color = Color.white; GUI.enabled = true;
                // The base scale is screen height over 900, clamped to 0.45–1.5 before FitScale
                // adjusts it. For example, 1080 gives 1.2, and 360 gives 0.4, which is raised to
                // 0.45.
                float physical = Screen.height / 900f, scale = ProjectionLayout.FitScale(Screen.width, Screen.height, Mathf.Clamp(physical, .45f, 1.5f), state.PanelVisible, state.ExternalPaused, state.PauseButtons);
                var layout = new ProjectionLayout(Screen.width, Screen.height, scale, state.RightSide, state.SongHud, state.TopButtons, state.InGameplay, state.RightSide ? state.RightTrack : state.LeftTrack, state.ExternalPaused, state.SmallPauseFrame, state.PauseButtons);
                Projection.Configure(layout.Left, layout.Top, scale, false); Panel.ClearHover();
                bool editorOpen = state.Shortcuts?.EditorOpen ?? false;
                // Controls are live only in enabled gameplay with a chart, a positive duration and
                // a closed shortcut editor; otherwise pending browsing and gameplay input is
                // cancelled.
                bool activeControl = state.Enabled && state.InGameplay && state.HasChart && state.Duration > 0 && !editorOpen;
                if (!activeControl) { Projection.CancelBrowsingInput(); Panel.CancelGameplayInput(); }
                if (!state.PanelVisible) Panel.ReleaseInput();
                bool drawProjection = state.InGameplay && !state.IntroVisible && !state.ProjectionHidden && layout.ProjectionHeight >= 98;
                // The projection is drawn only when the layout gives it at least 98 units of
                // height, and its area consumes input only while practice is enabled.
                if (drawProjection) { Projection.TrackPointer(Projection.R(0, 0, ProjectionLayout.Width, layout.ProjectionHeight)); Projection.Draw(state, send, activeControl, layout.ProjectionHeight); if (state.Enabled) Projection.ConsumeInput(Projection.R(0, 0, ProjectionLayout.Width, layout.ProjectionHeight)); }
                if (!drawProjection) Projection.ReleaseInput();
                Projection.DrawCenterCountdown(state);
                if (!state.PanelVisible)
                {
                    // With the panel hidden and the projection drawn, no entry button appears;
                    // otherwise a small status button toggles the panel.
                    if (drawProjection) return;
                    var entry = new Rect(layout.EntryLeft, layout.EntryTop, ProjectionLayout.EntryWidth * scale, ProjectionLayout.EntryHeight * scale); Projection.TrackPointer(entry);
                    if (Projection.PracticeStatusButton(entry, state.Enabled, state.HideStatusFromCapture)) send(new PracticeCommand(PracticeCommandType.TogglePanel, 0));
                    if (state.Enabled) Projection.ConsumeInput(entry); return;
                }
                // With a non-positive panel scale, the panel is skipped and the overlay hidden.
                if (layout.PanelScale <= 0) { StatusOverlay.Hide(); return; }
                Panel.Configure(layout.PanelLeft, layout.PanelTop, layout.PanelScale, true); Panel.Draw(state, send, activeControl, layout.PanelHeight, drawProjection);
            }
            finally { if (restoreInput) CollapseControls(); GUI.enabled = oldEnabled; GUI.color = oldColor; GUI.depth = oldDepth; }
        }
        public static bool TryShortcut(ShortcutAction action, PracticeSnapshot state, out PracticeCommand command)
        {
            // Every shortcut is ignored while the shortcut editor is open.
            command = default; if (state == null || state.Shortcuts?.EditorOpen == true) return false;
            if (action == ShortcutAction.ControlPanel) { command = new PracticeCommand(PracticeCommandType.TogglePanel, 0); return true; }
            if (action == ShortcutAction.Practice) { command = new PracticeCommand(PracticeCommandType.TogglePractice, 0); return true; }
            // Panel and practice toggles work anywhere, and the projection toggle needs gameplay.
            // The remaining actions need enabled practice on a loaded chart that is not seeking
            // and has a positive duration.
            if (action == ShortcutAction.Projection) { if (!state.InGameplay) return false; command = new PracticeCommand(PracticeCommandType.ToggleProjection, 0); return true; }
            if (!state.InGameplay || !state.Enabled || !state.HasChart || state.Seeking || state.Duration <= 0) return false;
            switch (action)
            {
                case ShortcutAction.Pause:
                    if (state.ExternalPaused) return false; command = new PracticeCommand(PracticeCommandType.TogglePause, 0); return true;
                case ShortcutAction.ReturnA: if (!state.HasA) return false; command = new PracticeCommand(PracticeCommandType.RestartLoop, 0); return true;
                // A and B are placed at the selection's pointer time, worked out from the current
                // time and the duration.
                case ShortcutAction.SetA: command = new PracticeCommand(PracticeCommandType.SetA, Selection.PointerTime(state.Time, state.Duration)); return true;
                case ShortcutAction.SetB: command = new PracticeCommand(PracticeCommandType.SetB, Selection.PointerTime(state.Time, state.Duration)); return true;
                // Turning the loop off is always allowed; turning it on needs both points with B
                // more than 0.05 past A, so A = 10 with B = 10.03 is refused.
                case ShortcutAction.Loop: if (!state.LoopEnabled && (!state.HasA || !state.HasB || !(state.B > state.A + .05))) return false; command = new PracticeCommand(PracticeCommandType.ToggleLoop, 0); return true;
                // A seek is produced only when the selection confirms a target.
                case ShortcutAction.ConfirmSeek: if (!Selection.TryConfirm(out double target)) return false; command = new PracticeCommand(PracticeCommandType.Seek, target); return true;
                default: return false;
            }
        }
    }
}
