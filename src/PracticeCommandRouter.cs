/*
 * Buffers practice commands in arrival order, tagging each with the run, panel epoch and shortcut
 * epoch current when it was queued, and hands them out one at a time. Enqueue rejects unknown
 * command types and non-finite values up front. TryTake discards items from another run or
 * shortcut epoch, and while the shortcut editor is open it also discards all but editor and panel
 * commands.
 */
using System;
using System.Collections.Generic;

namespace InFalsusPractice;

public sealed class PracticeCommandRouter {
    private readonly Queue<QueuedPracticeCommand> _queue = new();

    public int Count => _queue.Count;

    public void Clear() => _queue.Clear();

    public bool Enqueue(PracticeCommand command, int run, int panelEpoch, int shortcutEpoch) {
        if (!Enum.IsDefined(typeof(PracticeCommandType), command.Type) || !double.IsFinite(command.Value)) return false;
        _queue.Enqueue(new QueuedPracticeCommand(command, run, panelEpoch, shortcutEpoch));
        return true;
    }

    /// <summary>
    /// Skipped items are dropped for good, not requeued. PanelEpoch is not compared here; it
    /// travels with the returned item.
    /// </summary>
    public bool TryTake(int run, int shortcutEpoch, bool editorOpen, out QueuedPracticeCommand queued) {
        while (_queue.Count > 0) {
            queued = _queue.Dequeue();
            if (queued.RunId != run || queued.ShortcutEpoch != shortcutEpoch) continue;
            var t = queued.Command.Type;
            var editCommand = t is PracticeCommandType.ToggleShortcuts or PracticeCommandType.BeginShortcutCapture or PracticeCommandType.CancelShortcutCapture or PracticeCommandType.ClearShortcut or PracticeCommandType.ResetShortcuts or PracticeCommandType.SetLanguage;
            if (editorOpen && !editCommand && !(t is PracticeCommandType.TogglePanel or PracticeCommandType.PanelClosed or PracticeCommandType.HideInterface)) continue;
            return true;
        }
        queued = default;
        return false;
    }
}
