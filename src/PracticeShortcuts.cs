/*
 * Holds ten keyboard shortcut bindings, reads raw key state through an injected reader, and turns
 * fresh presses into at most one ShortcutAction. It also runs an editor that records a new chord
 * for one action at a time. Bindings live in _bindings, and Refresh derives the display labels and
 * the _wanted set of polled keys from them, so it must follow every change to the bindings. Poll
 * fills _current, then either passes it to Capture or matches it against the bindings, and always
 * copies it into _previous so presses are detected on their edges. Edits go through the injected
 * save callback before _bindings is touched.
 */
using System;
using UnityEngine;

namespace InFalsusPractice
{
    public sealed class PracticeShortcuts
    {
        public const int Count = 10;
        /// <summary>
        /// Names and ConfigKeys share the index order of _bindings, and Poll casts a binding index
        /// directly to ShortcutAction, so all three orders must agree.
        /// </summary>
        public static readonly string[] Names = { "控制面板", "练习开关", "隐藏 / 恢复界面", "暂停 / 继续练习", "回到 A", "确认预览跳转", "预览位置设为 A", "预览位置设为 B", "A/B 循环开关", "隐藏 / 显示预览" };
        public static readonly string[] ConfigKeys = { "ControlPanel", "Practice", "Visibility", "Pause", "ReturnA", "ConfirmSeek", "SetA", "SetB", "Loop", "Projection" };
        private readonly Func<int, bool> _read;
        private readonly Func<ShortcutChord[], bool> _save;
        private readonly ShortcutChord[] _bindings = new ShortcutChord[Count];
        private readonly string[] _labels = new string[Count];
        /// <summary>
        /// Indexed by key code; Poll reads codes 8 to 255, and _wanted marks the codes read outside
        /// capture and release waits.
        /// </summary>
        private readonly bool[] _current = new bool[256], _previous = new bool[256], _wanted = new bool[256];
        /// <summary>
        /// _needRelease blocks shortcut matching until a poll sees no key held, so a key still down
        /// after loading, focusing or editing cannot fire an action. _phase drives Capture: 0 waits
        /// for a full release, 1 waits for a main key, and 2 holds _candidate until all keys are
        /// up.
        /// </summary>
        private bool _focused, _needRelease = true; private int _phase; private ShortcutChord _candidate; private string _candidateLabel = "";
        public bool EditorOpen { get; private set; }
        public int CapturingAction { get; private set; } = -1;
        public bool Capturing => CapturingAction >= 0;
        /// <summary>
        /// Increases whenever bindings are saved or the editor opens or closes, so a change can be
        /// spotted by comparing values.
        /// </summary>
        public int Epoch { get; private set; }
        public string Message { get; private set; } = "前三项需保留绑定；其余可留空。";
        public string PanelHint { get; private set; }
        public string VisibilityHint => _labels[2]; public string PanelKey => _labels[0]; public string PracticeKey => _labels[1];
        public PracticeShortcuts(Func<int, bool> read = null, Func<ShortcutChord[], bool> save = null)
        { _read = read; _save = save; for (int i = 0; i < Count; i++) _bindings[i] = Default(i); Refresh(); }
        /// <summary>
        /// Only the first three actions have defaults, keys 119, 120 and 121 without modifiers; the
        /// rest default to an unbound chord with Key 0.
        /// </summary>
        public static ShortcutChord Default(int index) => index < 3 ? new(119 + index, ShortcutModifiers.None) : default;
        public ShortcutChord Binding(int index) => index >= 0 && index < Count ? _bindings[index] : default;
        /// <summary>
        /// The row being captured shows the recognised candidate in phase 2 and a waiting prompt
        /// otherwise.
        /// </summary>
        public string Label(int index) => index != CapturingAction ? _labels[index] : _phase == 2 ? _candidateLabel : "等待按键…";
        public void Load(string[] values)
        {
            // An entry falls back to its default when it is missing or unparsable, or when it is
            // unbound for one of the first three actions, which must stay bound.
            for (int i = 0; i < Count; i++) _bindings[i] = values != null && i < values.Length && ShortcutChord.TryParse(values[i], out var c) && (i >= 3 || c.Key != 0) ? c : Default(i);
            bool reset;
            // Any two actions sharing a bound chord are both reset to their defaults, and this
            // repeats because a restored default can collide again. Example: actions 0 and 3 share
            // a chord while action 1 holds key 119. Pass one resets action 0 to 119, and pass two
            // finds actions 0 and 1 equal and resets them to 119 and 120.
            for (int attempt = 0; attempt < Count; attempt++)
            {
                reset = false; var conflicted = new bool[Count];
                for (int i = 0; i < Count; i++) for (int j = i + 1; j < Count; j++) if (_bindings[i].Key != 0 && _bindings[i].Equals(_bindings[j])) { reset = conflicted[i] = conflicted[j] = true; }
                if (!reset) break;
                for (int i = 0; i < Count; i++) if (conflicted[i]) _bindings[i] = Default(i);
            }
            // Load replaces only the in-memory bindings and does not call the save callback.
            Refresh(); _needRelease = true;
        }
        private void Refresh()
        {
            Array.Clear(_wanted, 0, _wanted.Length);
            for (int i = 0; i < Count; i++) { _labels[i] = _bindings[i].DisplayText; if (_bindings[i].Key != 0) _wanted[_bindings[i].Key] = true; }
            // Keys 16, 17 and 18 feed Modifiers, 27 closes or cancels the editor, and 91 and 92
            // suppress matching and capture, so they are always read.
            foreach (int k in new[] { 16, 17, 18, 27, 91, 92 }) _wanted[k] = true;
            PanelHint = $"{_labels[0]} 控制 · {_labels[1]} 练习开关 · {_labels[2]} 隐藏 / 恢复";
        }
        public void OpenEditor() { EditorOpen = true; CancelCapture(); Epoch++; _needRelease = true; }
        public void CloseEditor() { if (!EditorOpen && !Capturing) return; EditorOpen = false; CancelCapture(); Epoch++; _needRelease = true; }
        public void CancelCapture() { CapturingAction = -1; _phase = 0; _candidate = default; _needRelease = true; }
        public void BeginCapture(int index, bool canEdit) { if (!EditorOpen || index < 0 || index >= Count) return; if (!canEdit) { Message = "请先暂停歌曲，再修改按键。"; return; } CapturingAction = index; _phase = 0; _candidate = default; Message = "先按修饰键，再按一个主键；松开整组后保存。"; }
        /// <summary>
        /// Only actions from index 3 on can be cleared, and only while the editor is open and idle
        /// and editing is allowed.
        /// </summary>
        public bool Clear(int index, bool canEdit) => EditorOpen && !Capturing && canEdit && index >= 3 && index < Count && Commit(index, default);
        public bool ResetDefaults(bool canEdit)
        {
            if (!EditorOpen || Capturing || !canEdit) return false;
            var values = new ShortcutChord[Count];
            for (int i = 0; i < Count; i++) values[i] = Default(i);
            if (!Save(values)) { Message = "保存失败，原绑定已保留。"; return false; }
            Array.Copy(values, _bindings, Count); Refresh(); _needRelease = true; Epoch++; Message = "已恢复默认 F8 / F9 / F10。"; return true;
        }
        /// <summary>
        /// A missing callback counts as success, and one that throws counts as failure.
        /// </summary>
        private bool Save(ShortcutChord[] values) { try { return _save?.Invoke(values) ?? true; } catch { return false; } }
        private bool Commit(int index, ShortcutChord chord)
        {
            // The changed copy is saved first, and _bindings is updated only after a successful
            // save, so a failure leaves the old bindings and labels in place.
            var values = (ShortcutChord[])_bindings.Clone(); values[index] = chord; if (!Save(values)) { Message = "保存失败，原绑定已保留。"; CancelCapture(); return false; }
            _bindings[index] = chord; Refresh(); Message = "已保存：" + Names[index]; CancelCapture(); Epoch++; return true;
        }
        /// <summary>
        /// Poll compares this with equality, so holding an extra modifier prevents a match.
        /// </summary>
        private ShortcutModifiers Modifiers => (_current[17] ? ShortcutModifiers.Ctrl : ShortcutModifiers.None) | (_current[18] ? ShortcutModifiers.Alt : ShortcutModifiers.None) | (_current[16] ? ShortcutModifiers.Shift : ShortcutModifiers.None);
        public ShortcutAction? Poll(bool focused, bool canEdit)
        {
            if (!focused) { if (Capturing) { CancelCapture(); Message = "失去焦点，本次修改已取消。"; } _focused = false; _needRelease = true; return null; }
            // During capture or a release wait every key from 8 up is read, so any held key sets
            // any; otherwise only _wanted keys are read and the rest stay false.
            if (_read == null) return null; bool refresh = Capturing || _needRelease, any = false; Array.Clear(_current, 0, _current.Length);
            for (int i = 8; i < 256; i++) if (refresh || _wanted[i]) { _current[i] = _read(i); any |= _current[i]; }
            try
            {
                if (!_focused) { _focused = true; _needRelease = true; }
                if (EditorOpen)
                {
                    if (Capturing && !canEdit) { CancelCapture(); Message = "歌曲已继续，本次修改已取消。"; return null; }
                    // Key 27 acts on its press edge: it cancels a running capture, or closes the
                    // editor when nothing is being captured.
                    if (_current[27] && !_previous[27]) { if (Capturing) { CancelCapture(); Message = "已取消，原绑定保持。"; } else CloseEditor(); return null; }
                    if (Capturing) Capture(any); else if (!any) _needRelease = false; return null;
                }
                if (_needRelease) { if (!any) _needRelease = false; return null; }
                if (_current[91] || _current[92]) return null;
                ShortcutAction? action = null;
                // A binding fires on the press edge of its key with exactly matching modifiers; if
                // two bindings fire in the same poll, nothing is returned.
                for (int i = 0; i < Count; i++) { var c = _bindings[i]; if (c.Key != 0 && _current[c.Key] && !_previous[c.Key] && Modifiers == c.Modifiers) { if (action.HasValue) return null; action = (ShortcutAction)i; } }
                return action;
            }
            finally { Array.Copy(_current, _previous, 256); }
        }
        private void Capture(bool any)
        {
            // Phase 0 moves to 1 only after a poll with no key held, so keys still down from
            // before the capture are not recorded.
            if (_phase == 0) { if (!any) _phase = 1; return; }
            // Counts newly pressed non-modifier keys; key ends up holding the highest such code.
            int key = 0, count = 0; for (int i = 8; i < 256; i++) if (_current[i] && !_previous[i] && !ShortcutChord.IsModifier(i)) { key = i; count++; }
            // In phase 2, another main-key press restarts the wait, and releasing every key
            // commits the candidate.
            if (_phase == 2) { if (count > 0) { _phase = 0; Message = "一次只按一个主键；松键后重试。"; return; } if (!any) Commit(CapturingAction, _candidate); return; }
            if (count == 0) return; var candidate = new ShortcutChord(key, Modifiers);
            // A rejected chord sends capture back to phase 0, so a full release is required before
            // the next try.
            if (count > 1 || _current[91] || _current[92] || !ShortcutChord.Allowed(candidate)) { _phase = 0; Message = "组合不可用；Esc、截图键和系统组合保留。"; return; }
            for (int i = 0; i < Count; i++) if (i != CapturingAction && candidate.Equals(_bindings[i])) { _phase = 0; Message = $"与“{Names[i]}”冲突；松键后重试。"; return; }
            _candidate = candidate; _candidateLabel = candidate.DisplayText; _phase = 2; Message = "组合已识别；松开全部按键保存。";
        }
    }
}
