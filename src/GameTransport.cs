/*
 * Drives practice-mode speed, pitch, pause and seek changes in the running game scene. It does
 * this by rewriting the audio player's requested clock state and then polling until the native
 * cache reports the same values back. Setters and Seek only record a target and send a pause
 * command. AdvanceControls, called repeatedly, then runs the sequence: a budgeted chart reset, a
 * one-ulp pause probe, the exact pause, and finally a resume anchored ahead of output latency.
 * Flags such as seeking, transition, feedbackPending, resumeIssued and pauseProbe carry that
 * progress between calls. Restore and CancelSeek return speed, calibration and the flag saved in
 * originalHardFail to their starting values.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using ifapp.Game.Scenes;
using ifapp.NativeTime;
using UnityEngine;

namespace InFalsusPractice;

public sealed partial class GameTransport:IPracticeTransport{
 /// <summary>
 /// Both are built from the values read at construction; BaseCalibrationMs and
 /// EffectiveCalibrationMs report them negated.
 /// </summary>
 readonly CalibrationOffset judgementCalibration,visualCalibration;
 readonly PitchPreserver pitch=new();
 readonly BudgetedWork seekWork=new();
 readonly GameScene?scene;
 readonly _J._Dg?audio;
 /// <summary>
 /// target is chart seconds; pauseAudioBase and resumeAudioBase are audio-clock seconds (target
 /// minus Offset); resumeAt is in native stopwatch ticks; controlStarted is a TickCount64
 /// millisecond mark for the 2.5 s timeouts.
 /// </summary>
 readonly IntPtr controllerPointer; readonly bool originalHardFail; double speed=1; bool changed,seeking,transition,pauseAfterControl,restoreAfterControl,prepared,resumeIssued,detached,preservePitch,feedbackPending,waitingNativeResume; double target,resumeAudioBase,pauseAudioBase; long resumeAt,controlStarted;
 bool pauseProbe;
 int skippedJudgements;
 public bool Seeking=>seeking; public bool Busy=>seeking||transition;
 /// <summary>
 /// feedbackPending can outlive seeking: a seek that lands while the game is externally paused
 /// keeps gameplay blocked until a later AdvanceControls restarts control and calls scene._sk.
 /// </summary>
 public bool BlocksGameplay=>Busy||feedbackPending;
 bool IPracticeTransport.Busy=>BlocksGameplay;
 public nint AudioPointer=>audio?.Pointer??IntPtr.Zero;
 public double SeekTarget=>target;
 public Exception?SeekError{get;private set;}
 public GameTransport(GameScene scene){this.scene=scene;audio=scene?._gN;originalHardFail=GameScene._DN?._UEA?._aCb??false;controllerPointer=GameScene._DN?.Pointer??IntPtr.Zero;judgementCalibration=new(GameScene._DN?._VEA??0);visualCalibration=new(scene?.track?._rnA??0);}
 /// <summary>
 /// Requires the same audio and controller objects captured at construction, so a replaced scene
 /// makes every setter a no-op; any exception while reading them counts as not ready.
 /// </summary>
 public bool Ready{get{try{return!detached&&scene!=null&&scene.isActiveAndEnabled&&audio!=null&&scene._gN?.Pointer==audio.Pointer&&audio._GiA()&&GameScene._DN?.Pointer==controllerPointer&&GameScene._DN._UEA!=null&&ifapp.Game.LogicalNotePlayer._Qe?._ve!=null&&scene._lN==GameScene._nB._AA;}catch{return false;}}}
 /// <summary>
 /// Calibration is stored in milliseconds; chart time is audio time plus this, so audio positions
 /// are computed as target minus Offset.
 /// </summary>
 double Offset=>GameScene._DN._VEA*.001;
 public int BaseCalibrationMs=>-judgementCalibration.Baseline;
 public int EffectiveCalibrationMs=>-judgementCalibration.Applied;
 void ApplyCalibration(double speed){var control=GameScene._DN;int judgement=judgementCalibration.AtSpeed(control._VEA,speed);if(control._VEA!=judgement)control._VEA=judgement;var visual=scene!.track;if(visual!=null){var value=visualCalibration.AtSpeed(visual._rnA,speed);if(visual._rnA!=value)visual._rnA=value;}}
 public void RefreshCalibration(){if(changed&&Ready)ApplyCalibration(speed);}
 nint SystemHandle=>_J._IF._ZSA.handle;
 nint ChannelHandle=>audio?._bvA?._iwA?._rUA??IntPtr.Zero;
 /// <summary>
 /// While busy the audio is still being paused and moved, so the requested target is reported
 /// instead of the audio clock.
 /// </summary>
 public double Time{get{if(!Ready)return 0;return Busy?target:(audio!._miA()+Offset);}}
 public double ObservedTime=>Ready?GameScene._DN._WEA:0;
 public double Duration{get{try{return Math.Max(0,ifapp.Game.LogicalNotePlayer._Qe._Vb()*.001);}catch{return 0;}}}
 public bool ExternalPaused=>(scene?.pauseLayer as Behaviour)?.isActiveAndEnabled==true;
 public bool IsPaused=>!Ready||ExternalPaused||(Busy?pauseAfterControl:!audio!._IiA());
 bool OwnsController=>controllerPointer!=IntPtr.Zero&&GameScene._DN?.Pointer==controllerPointer&&GameScene._xn?.Pointer==scene?.Pointer;
 void ApplyPitch()=>pitch.Apply(SystemHandle,ChannelHandle,speed,preservePitch);
 public void SetPreservePitch(bool preservePitch){if(this.preservePitch==preservePitch)return;this.preservePitch=preservePitch;if(!Ready)return;changed=true;restoreAfterControl=false;if(Busy){RestartAudioPreparation();return;}if(feedbackPending)return;if(Math.Abs(speed-1)<.0001||HasScheduledStart())ApplyPitch();else BeginControl(audio!._miA()+Offset,!audio._IiA());}
 /// <summary>
 /// Calibration is first re-applied at the old speed. The early return is taken only with no error,
 /// an unchanged speed, and either control in progress or audio already at that speed. Otherwise a
 /// busy control restarts with the new speed, a pending future start only has its speed changed,
 /// and anything else restarts control from the current chart time with its paused state kept.
 /// </summary>
 public void SetSpeed(double speed){speed=Math.Clamp(speed,PracticeSession.MinimumSpeed,PracticeSession.MaximumSpeed);if(!Ready)return;changed=true;restoreAfterControl=false;GameScene._DN._UEA._aCb=false;ApplyCalibration(this.speed);if(SeekError==null&&Math.Abs(speed-this.speed)<.0001&&(!Busy&&Math.Abs(audio!._dvA._IvA-speed)<.0001||Busy))return;this.speed=speed;ApplyCalibration(this.speed);if(Busy){RestartAudioPreparation();return;}if(feedbackPending)return;if(HasScheduledStart()){ApplyPitch();ChangeScheduledSpeed();return;}BeginControl(audio!._miA()+Offset,!audio._IiA());}
 /// <summary>
 /// While busy only the post-control pause choice changes; a resume already sent has to be redone
 /// with the new choice.
 /// </summary>
 public void SetPaused(bool paused){paused|=ExternalPaused;if(Busy){if(pauseAfterControl!=paused){pauseAfterControl=paused;if(resumeIssued)RestartAudioPreparation();}return;}if(feedbackPending)return;if(!Ready||paused==!audio!._IiA())return;changed=true;BeginControl(audio._miA()+Offset,paused);}
 /// <summary>
 /// When not ready, only the pitch and, if the controller is still ours, calibration and the
 /// hard-fail flag can be reverted. Otherwise FinishRestore runs when AdvanceControls completes
 /// control, except with a scheduled start, where it runs at once.
 /// </summary>
 public void Restore(){if(!changed&&!BlocksGameplay)return;if(!Ready){pitch.Dispose();if(OwnsController){ApplyCalibration(1);GameScene._DN._UEA._aCb=originalHardFail;}changed=false;return;}restoreAfterControl=true;if(Busy){speed=1;ApplyCalibration(1);RestartAudioPreparation();}else if(HasScheduledStart()){speed=1;ApplyCalibration(1);pitch.Dispose();ChangeScheduledSpeed();FinishRestore();}else{speed=1;ApplyCalibration(1);BeginControl(audio!._miA()+Offset,IsPaused);restoreAfterControl=true;}}
 void FinishRestore(){if(!restoreAfterControl)return;GameScene._DN._UEA._aCb=originalHardFail;restoreAfterControl=false;changed=false;}
 /// <summary>
 /// The target is clamped to [0, Duration − 1 ms]; for example, a 120 s chart and a 130 s request
 /// give 119.999. Audio is paused at the target before controller._sz rebuilds the judging state.
 /// The per-note reset is left to seekWork, which AdvanceControls steps.
 /// </summary>
 public void Seek(double time){if(!Ready)return;seekWork.Cancel();changed=true;bool wasPaused=IsPaused;target=Math.Clamp(time,0,Math.Max(0,Duration-.001));seeking=true;transition=false;pauseAfterControl=wasPaused;restoreAfterControl=false;
  feedbackPending=true;waitingNativeResume=false;
  prepared=false;skippedJudgements=0;SeekError=null;RestartAudioPreparation();try{var controller=GameScene._DN;var core=controller._UEA;var detail=core._BCb;scene!._NN.Clear();controller._sz(core._bCb,ref detail,false,_K._ch._ylA(GameScene._dN._mYA),core._Zcb,RebuildBattleActor(core._Ycb),RebuildBattleActor(core._zcb),scene._NN);scene._NN.Clear();AnchorChart();seekWork.Start(ResetBefore(ifapp.Game.LogicalNotePlayer._Qe,target*1000));}catch(Exception error){SeekError=error;throw;}}

 /// <summary>
 /// Gives the new actor its own deck array with the same elements, so it holds no reference to the
 /// previous array object.
 /// </summary>
 static _K._ph RebuildBattleActor(_K._ph previous){
  if(previous?._hBb==null)throw new InvalidOperationException("Missing battle deck during practice seek");
  var actor=_E._xD._zz();
  var previousDeck=previous._hBb;
  var deck=new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<ifapp.Game.Data.CardInstance>(previousDeck.Length);
  for(var i=0;i<deck.Length;i++)deck[i]=previousDeck[i];
  actor._hBb=deck;
  return actor;
 }
 /// <summary>
 /// prepared is set because only the audio has to move; no chart reset runs for speed or pause
 /// changes.
 /// </summary>
 void BeginControl(double chartTime,bool paused){target=chartTime;transition=true;prepared=true;pauseAfterControl=paused||ExternalPaused;SeekError=null;RestartAudioPreparation();AnchorChart();}
 void RestartAudioPreparation()=>RestartAudioPreparation(false);
 /// <summary>
 /// The pause position is nudged one ulp above the wanted audio time, or below it if that equals
 /// the cached native value. This forces the cache to change before PauseAcknowledged can pass, and
 /// pauseProbe then makes AdvanceControls send the exact value. keepDeadline keeps retries inside
 /// the same 2.5 s window.
 /// </summary>
 void RestartAudioPreparation(bool keepDeadline){resumeIssued=false;resumeAt=0;SeekError=null;if(!keepDeadline)controlStarted=Environment.TickCount64;double state=target-Offset;pauseAudioBase=Math.BitIncrement(state);if(pauseAudioBase==audio!._DvA._ivA)pauseAudioBase=Math.BitDecrement(state);pauseProbe=true;Command(pauseAudioBase,true);scene!._Xn?._uHA();scene._yn?._uHA();scene._Yn?._uHA();}
 /// <summary>
 /// Any exception is stored in SeekError, which stops later calls here, after trying to leave the
 /// audio paused at the target.
 /// </summary>
 public void AdvanceControls(bool allowResume,bool requestedPaused){if(!BlocksGameplay||!Ready||SeekError!=null)return;try{
   if(feedbackPending&&scene!._jN!=null){waitingNativeResume=true;return;}
   // Once scene._jN is gone, preparation is issued again before continuing.
   if(waitingNativeResume){waitingNativeResume=false;if(Busy)RestartAudioPreparation();}
  // Only feedbackPending is left at this point; control restarts at the target only when resuming
  // is allowed and nothing external pauses the game.
  if(!Busy){if(!allowResume||ExternalPaused||scene!._jN!=null)return;BeginControl(target,requestedPaused);}
   if(ExternalPaused&&!pauseAfterControl){pauseAfterControl=true;RestartAudioPreparation();}
  // The chart reset is spread across calls until seekWork.Step reports it done. Then the skipped
  // count, clamped to [0, _cCb], is written to core._CCb before _XMA runs.
  if(seeking&&!prepared){if(!seekWork.Step(1,4096))return;GameScene._DN._PEA.Clear();prepared=true;var controller=GameScene._DN;controller._UEA._CCb=Math.Clamp(skippedJudgements,0,controller._UEA._cCb);_K._Vh._XMA(controller._UEA);AnchorChart();}
  if(!allowResume)return;
  // Output latency is _TiA() divided by the sample rate, plus 25 ms; for example, 1024 at 48000 Hz
  // gives about 0.0463 s. A paused result is anchored now at the exact target. The deadline clock
  // restarts once the command is sent.
  if(!resumeIssued){if(!OwnsAudioCommand(true,pauseAudioBase))Command(pauseAudioBase,true);if(!PauseAcknowledged()){if(Environment.TickCount64-controlStarted>2500)throw ControlTimeout("音乐暂停／定位未完成");return;}if(pauseProbe){pauseProbe=false;pauseAudioBase=target-Offset;Command(pauseAudioBase,true);return;}ApplyPitch();pitch.ResetBuffers();long now=NativeStopwatch.GetTimestamp();double outputPipe=(double)_J._Gg._TiA()/PitchPreserver.SampleRate(SystemHandle)+.025;var plan=PlaybackPlan.Resume(target-Offset,speed,now,NativeStopwatch.Frequency,outputPipe);resumeAudioBase=pauseAfterControl?target-Offset:plan.AudioBase;resumeAt=pauseAfterControl?now:plan.Anchor;Command(resumeAudioBase,pauseAfterControl,resumeAt);resumeIssued=true;controlStarted=Environment.TickCount64;return;}
  // The requested state no longer matches what was sent, so preparation is redone within the
  // current deadline.
  if(!OwnsAudioCommand(pauseAfterControl,resumeAudioBase,resumeAt)){RestartAudioPreparation(true);return;}
  // Compares the native cache, not the request, with the commanded mode, position and speed.
  var state=audio!._DvA;bool ready=state._hvA==(pauseAfterControl?_J._Dg._eg._hA:_J._Dg._eg._iA)&&state._ivA==resumeAudioBase&&state._IvA==(float)speed;
  if(pauseAfterControl&&ready&&!PauseAcknowledged()){RestartAudioPreparation(true);return;}
  // A playing resume also needs the native anchor to match and that moment to have passed.
  if(!pauseAfterControl)ready&=state._HvA._hwA==resumeAt&&NativeStopwatch.GetTimestamp()>=resumeAt;
  if(!ready){if(NativeStopwatch.GetTimestamp()>resumeAt+2.5*NativeStopwatch.Frequency)throw ControlTimeout("音乐时钟未同步恢复");return;}
  // If the game is externally paused here, seeking ends but feedbackPending stays set, so a later
  // call re-enters through the not-busy branch.
  AnchorChart();if(feedbackPending&&!ExternalPaused){scene!._sk();feedbackPending=false;Plugin.LogInfo($"练习回跳完成，时钟与显示复位已同步：{target:F2} 秒，跳过 {skippedJudgements} / {GameScene._DN._UEA._cCb} 个判定{(ExternalPaused?"，保持游戏暂停":"")}");}else if(seeking)Plugin.LogInfo($"练习已定位：{target:F2} 秒，等待官方继续完成后恢复判定显示。");
  seeking=false;transition=false;resumeIssued=false;FinishRestore();
 }catch(Exception error){SeekError=error;try{Command(target-Offset,true);}catch{}throw;}}
 bool OwnsAudioCommand(bool paused,double audioBase,long?anchor=null){var state=audio!._dvA;return state._hvA==(paused?_J._Dg._eg._hA:_J._Dg._eg._iA)&&state._ivA==audioBase&&state._IvA==(float)speed&&(anchor==null||state._HvA._hwA==anchor);}
 /// <summary>
 /// The cache must show a pause whose position and speed equal the request, and both the channel
 /// and the stream must agree.
 /// </summary>
 bool PauseAcknowledged(){var state=audio!._dvA;var cache=audio._DvA;return cache._hvA==_J._Dg._eg._hA&&state._ivA==cache._ivA&&state._IvA==cache._IvA&&PitchPreserver.ChannelPaused(ChannelHandle)&&audio._bvA._UiA();}
 TimeoutException ControlTimeout(string stage){string diagnostics;try{var state=audio!._dvA;var cache=audio._DvA;diagnostics=$"；请求 {(int)state._hvA} / {state._ivA:R} / {state._IvA:R}，原生缓存 {(int)cache._hvA} / {cache._ivA:R} / {cache._IvA:R}，通道暂停={PitchPreserver.ChannelPaused(ChannelHandle)}，流就绪={audio._bvA._UiA()}，准备阶段={(pauseProbe?"刷新":"目标")}";}catch{diagnostics="；读取音频确认状态失败";}return new TimeoutException(stage+diagnostics);}
 void AnchorChart(){var controller=GameScene._DN;controller._WEA=target;controller._xEA=new _J._gg{_hwA=NativeStopwatch.GetTimestamp()};scene!.track?._CBA(target);}
 /// <summary>
 /// State is snapshotted before the flags are cleared. detached is set in finally, so Ready stays
 /// false from then on even if restoring throws.
 /// </summary>
 public void CancelSeek(){seekWork.Cancel();bool ownsController=Ready;bool restoreChanged=changed||Busy;double restoreAudio=ownsController?(Busy?target-Offset:audio!._miA()):0;bool restorePaused=IsPaused;bool restoreScheduled=ownsController&&HasScheduledStart();seeking=false;transition=false;resumeIssued=false;feedbackPending=false;waitingNativeResume=false;SeekError=null;try{pitch.Dispose();if(restoreChanged&&ownsController){speed=1;ApplyCalibration(1);if(restoreScheduled)ChangeScheduledSpeed();else if(restorePaused)Command(restoreAudio,true);else{double outputPipe=(double)_J._Gg._TiA()/PitchPreserver.SampleRate(SystemHandle)+.025;var plan=PlaybackPlan.Resume(restoreAudio,1,NativeStopwatch.GetTimestamp(),NativeStopwatch.Frequency,outputPipe);Command(plan.AudioBase,false,plan.Anchor);}GameScene._DN._UEA._aCb=originalHardFail;}else if(restoreChanged&&OwnsController){ApplyCalibration(1);GameScene._DN._UEA._aCb=originalHardFail;}}finally{changed=false;restoreAfterControl=false;detached=true;}}
 /// <summary>
 /// Yields once per note and once per 64-record batch so that seekWork can spread the reset over
 /// frames.
 /// </summary>
 IEnumerable<bool>ResetBefore(ifapp.Game.LogicalNotePlayer logical,double targetMs){
  var chart=logical._ve;
  foreach(var group in chart._vC.Values){
   var notes=group._ye;var count=Math.Min(group._ze,notes.Length);
   // Notes before the target get _Ge set and the others cleared; each modified note is written
   // back into the array.
   for(int i=0;i<count;i++){var note=notes[i];note._Ge=note._ce<targetMs;note._Ee=0;note._fe=note._Fe=-1.8e6;note._ge=-1;notes[i]=note;yield return true;}
  }
  var memory=chart._cd;var owner=memory?._object??throw new InvalidOperationException("游戏判定数组尚未就绪");
  NativeJudgementArray.Validate(owner.Pointer);
  var array=new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<_K._cH>(owner.Pointer);
  int offset=memory._index,length=chart._Dd,visible=memory._length&0x7FFFFFFF;
  // Any inconsistent range or a total different from _cCb throws before the judgement array is
  // written.
  if(offset<0||length<0||length>visible||length>array.Length-offset||length!=GameScene._DN._UEA._cCb)throw new InvalidOperationException("游戏判定数组范围或总数不匹配");
  try{
   var next=0;
   while(next<length){
    next=ResetEventBatch(array,offset,next,length,targetMs);
    yield return true;
   }
  }finally{GC.KeepAlive(array);GC.KeepAlive(owner);}
 }

 int ResetEventBatch(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<_K._cH>array,int offset,int start,int length,double targetMs){
  // Batches are at most 64 records; a length of 150 gives the ranges 0–64, 64–128 and 128–150.
  int end=Math.Min(length,start+64);
  try{
   var span=NativeJudgementArray.Writable(array).Slice(offset,length);
   skippedJudgements+=JudgementBuffer.Reset(span,start,end,targetMs);
  }finally{GC.KeepAlive(array);}
  return end;
 }

 bool HasScheduledStart(){var state=audio!._dvA;return PlaybackPlan.IsFutureStart((int)state._hvA,state._ivA,state._HvA._hwA,NativeStopwatch.GetTimestamp());}
 /// <summary>
 /// Only the speed changes, so a future start keeps its base position and anchor.
 /// </summary>
 void ChangeScheduledSpeed(){LockAudio();try{var state=audio!._dvA;state._IvA=(float)speed;audio._dvA=state;}finally{UnlockAudio();}audio._cvA?.Set();}
 static readonly int AudioLockOffset=GetAudioLockOffset();
 /// <summary>
 /// Adds IntPtr.Size to the IL2CPP offset of _fvA; a missing field throws during type
 /// initialization.
 /// </summary>
 static int GetAudioLockOffset(){var field=typeof(_J._Dg).GetField("NativeFieldInfoPtr__fvA",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);if(field==null)throw new MissingFieldException("Audio clock lock was not found");return checked((int)IL2CPP.il2cpp_field_get_offset((IntPtr)field.GetValue(null)!)+IntPtr.Size);}

 /// <summary>
 /// Overwrites mode, position, speed and anchor together under the lock; the anchor defaults to
 /// now. _cvA is signalled after unlocking.
 /// </summary>
 void Command(double audioSeconds,bool paused,long?anchor=null){LockAudio();try{var state=audio!._dvA;state._ivA=audioSeconds;state._IvA=(float)speed;state._HvA=new()
{_hwA=anchor??NativeStopwatch.GetTimestamp()
};state._hvA=paused?_J._Dg._eg._hA:_J._Dg._eg._iA;audio._dvA=state;}finally{UnlockAudio();}audio._cvA?.Set();}
}
