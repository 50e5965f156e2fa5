using Il2CppInterop.Runtime.InteropTypes;

namespace InFalsusPractice;

/// <summary>
/// 识别游戏开局展示是否结束：开局 overlay 或开局提示仍在展示时视为等待中。
/// </summary>
public sealed class GameIntroObserver {
    bool _finished;
    nint _scenePointer;
    public void Reset() { _finished = false; _scenePointer = IntPtr.Zero; }
    /// <summary>
    /// A missing or inactive scene always counts as waiting.
    /// </summary>
    public bool Waiting(ifapp.Game.Scenes.GameScene scene) {
        if (scene == null || !scene.isActiveAndEnabled) return true;
        return Waiting(scene, (int)scene._lN);
    }
    public bool Waiting(ifapp.Game.Scenes.GameScene scene, int sceneState) {
        if (scene == null || !scene.isActiveAndEnabled) return true;
        // Il2Cpp 会对同一 C# 对象返回新的 managed wrapper；引用比较会把发车态
        // 误判为换局，使练习被关闭后无法重新开。指针才能表达同一场景实例。
        if (scene.Pointer != _scenePointer) { _scenePointer = scene.Pointer; _finished = false; }
        // 只有 sceneState == 3（OnOpening）时才检查开局 overlay 与提示；
        // 它们消失之后才算开局结束。
        if (sceneState != 3) {
            // Any state other than 3 reports waiting. Only states below 3 reset the finished flag,
            // so returning to 3 from a higher state skips the overlay check.
            if ((uint)sceneState < 3u) _finished = false;
            return true;
        }
        // Once the overlays have cleared, the result is cached until the scene changes or its
        // state drops below 3.
        if (_finished) return false;
        var conflict = scene.startingConflictOverlayContainer;
        var meditation = scene.startingMeditationOverlayContainer;
        if (conflict?._zmA == true && conflict.isActiveAndEnabled
            || meditation?._zmA == true && meditation.isActiveAndEnabled) return true;
        if (scene.introHandPopupContainer?._Ml() == true) return true;
        _finished = true;
        return false;
    }
}
