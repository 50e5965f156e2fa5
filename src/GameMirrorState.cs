namespace InFalsusPractice;

public sealed class GameMirrorState {
    readonly MirrorPresentation _presentation=new MirrorPresentation();
    bool _warned;
    public bool Mirrored=>_presentation.Mirrored;
    public void Reset() { _presentation.Reset(); _warned=false; }
    public void Observe() {
        // Once resolved, the setting is never read again. Failed reads retry on every call but log
        // only once until Reset.
        if(_presentation.Known) return;
        try { var setting = _k._kG._xyA; if(setting != null) _presentation.Resolve(setting._okA(_k._kG._lyA,0)!=0); }
        catch (System.Exception error) { if (!_warned) { _warned=true; Plugin.Logger.LogWarning("镜像状态暂未就绪，稍后重试读取："+error.Message); } }
    }
    public System.Collections.Generic.IReadOnlyList<PracticeNote> Preview(System.Collections.Generic.IReadOnlyList<PracticeNote> notes)=>_presentation.Preview(notes);
}
