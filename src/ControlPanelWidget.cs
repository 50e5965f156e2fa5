using System;
using System.Globalization;
using UnityEngine;

namespace InFalsusPractice;

/// <summary>
/// Draws the practice panel. Game-side changes go out as PracticeCommand through send; only the
/// preview selection (mode, clear) is changed in place.
/// </summary>
public sealed class ControlPanelWidget:PracticeWidget{
 public ControlPanelWidget(IPreviewSelection selection):base(selection){}
 public void Draw(PracticeSnapshot state,Action<PracticeCommand>send,bool canControl,float panelHeight,bool projectionVisible){
  TrackPointer(R(0,0,ProjectionLayout.ControlWidth,panelHeight));TechPanel(R(0,0,ProjectionLayout.ControlWidth,panelHeight),Cyan,.92f);Fill(R(14,39,720,1),new Color(.25f,.53f,.64f,.30f));
  Label(14,12,104,24,"练习控制",_title,Ink,true);
  bool editing=state.Shortcuts?.EditorOpen==true;
  // While the shortcut editor is open, the preview toggle is disabled. Enabled is restored before
  // the settings button so it stays usable as the way back.
  GUI.enabled=!editing;
  if(Button(432,10,78,25,state.ProjectionHidden?"显示预览":"隐藏预览",state.ProjectionHidden?Muted:Mint))Emit(send,PracticeCommandType.ToggleProjection);
  GUI.enabled=true;if(Button(516,10,78,25,editing?"返回控制":"设置",editing?Mint:Ink))Emit(send,PracticeCommandType.ToggleShortcuts);
  if(Button(600,10,30,25,state.RightSide?"←":"→"))Emit(send,PracticeCommandType.ToggleSide);
  if(Button(636,10,56,25,"截图隐藏"))Emit(send,PracticeCommandType.HideInterface);
  if(Button(698,10,34,25,"收起"))Emit(send,PracticeCommandType.TogglePanel);
  // The practice status button only shows when the projection is hidden. The song title label
  // shifts right (130 to 246) to make room for it.
  if(!projectionVisible&&PracticeStatusButton(R(120,11,116,23),state.Enabled,state.HideStatusFromCapture))
   Emit(send,PracticeCommandType.TogglePractice);
  Label(projectionVisible?130:246,14,projectionVisible?296:180,20,state.SongTitle,_small,Muted,false);
  // The editor replaces the control view entirely. Panel mouse input is consumed here too, so
  // clicks on the editor do not reach the game.
  if(editing){DrawShortcutEditor(state,send,panelHeight);ConsumePanelMouse(R(0,0,ProjectionLayout.ControlWidth,panelHeight));return;}
  // Clamping keeps the time readout inside 0..duration even if the reported time overshoots or
  // goes negative.
  double duration=ValidDuration(state.Duration),now=Clamp(state.Time,0,duration);
  DrawSeekBar(R(14,46,720,3),state,canControl,true);
  Label(14,61,204,18,FormatTime(now)+" / "+FormatTime(duration),_small,Ink);
  Label(258,61,232,18,Selection.SelectedTime.HasValue?"预览  "+FormatTime(Selection.SelectedTime.Value):"点击／滚轮选择预览位置",_small,Selection.SelectedTime.HasValue?Mint:Muted);
  DrawPreviewActions(send,canControl);
  DrawControls(state,send,canControl,panelHeight);
  Label(14,panelHeight-16,720,14,state.Shortcuts?.PanelHint??"F8 控制 · F9 练习开关 · F10 隐藏 / 恢复",_tiny,Muted);
  // Mouse input over the panel is only swallowed while practice is enabled; otherwise clicks pass
  // through to the game.
  if(state.Enabled)ConsumePanelMouse(R(0,0,ProjectionLayout.ControlWidth,panelHeight));
 }
 void MapModeButton(float x,float y,float width,string title,ProjectionSelectionMode mode){if(Button(x,y,width,25,title,Selection.Mode==mode?Cyan:Muted))Selection.SelectMode(mode);}
 void DrawPreviewActions(Action<PracticeCommand>send,bool canControl){
  // Confirming needs control, a selected time and no pending confirm. Cancelling skips the
  // canControl check so a stale preview can always be dropped. The caller's enabled state is
  // restored at the end.
  var old=GUI.enabled;GUI.enabled=canControl&&Selection.SelectedTime.HasValue&&!Selection.ConfirmPending;
  if(Button(502,57,112,23,"确认跳转",Mint)&&Selection.TryConfirm(out double target))Emit(send,PracticeCommandType.Seek,target);
  GUI.enabled=Selection.SelectedTime.HasValue&&!Selection.ConfirmPending;
  if(Button(622,57,112,23,"取消预览"))ClearPreview();
  GUI.enabled=old;
 }
 void DrawControls(PracticeSnapshot state,Action<PracticeCommand>send,bool canControl,float panelHeight){
  // 列的纵向分隔线：低于次要灰的极淡蓝，只分列不抢眼。
  Fill(R(251,89,1,148),new Color(.25f,.53f,.64f,.22f));Fill(R(495,89,1,148),new Color(.25f,.53f,.64f,.22f));
  // 左列：先倍速、再变调、再播/停。
  GUI.enabled=canControl;
  Label(14,91,110,20,state.Enabled?"播放倍速":"已记忆倍速",_small,Muted);
  Label(162,88,84,24,Clamp(state.Speed,PracticeSession.MinimumSpeed,PracticeSession.MaximumSpeed).ToString("0.00",CultureInfo.InvariantCulture)+"×",_number,Cyan);
  // 倍速滑块：连续可调（0.4~1.2）。
  float nextSpeed=SafeSlider(R(14,114,232,17),(float)Clamp(state.Speed,PracticeSession.MinimumSpeed,PracticeSession.MaximumSpeed),(float)PracticeSession.MinimumSpeed,(float)PracticeSession.MaximumSpeed);
  // Differences under half a hundredth are treated as slider noise. The sent value is rounded to
  // two decimals, e.g. 0.7462 becomes 0.75.
  if(canControl&&Math.Abs(nextSpeed-state.Speed)>.0049)Emit(send,PracticeCommandType.SetSpeed,Math.Round(nextSpeed,2));
  if(Button(14,140,72,23,"0.50×"))Emit(send,PracticeCommandType.SetSpeed,.5);
  if(Button(94,140,72,23,"0.75×"))Emit(send,PracticeCommandType.SetSpeed,.75);
  if(Button(174,140,72,23,"1.00×"))Emit(send,PracticeCommandType.SetSpeed,1);
  GUI.enabled=true;
  if(Button(14,172,232,23,state.PreservePitch?"音高：不变调":"音高：随速度变调",state.PreservePitch?Gold:Mint))Emit(send,PracticeCommandType.TogglePreservePitch);
  Label(14,199,232,14,state.PreservePitch?"保留原音高 · 慢速可能发毛":"慢放音高降低 · 减少处理杂音",_tiny,Muted);
  // Label priority: external pause first, then countdown, then normal pause. An external pause
  // also disables the button.
  string pause=state.ExternalPaused?"游戏暂停中":state.CountdownRemaining>0?state.IsPaused?"继续倒计时":"暂停倒计时":state.IsPaused?"继续播放":"暂停";GUI.enabled=canControl&&!state.ExternalPaused;
  if(Button(14,219,112,23,pause))Emit(send,PracticeCommandType.TogglePause);
  GUI.enabled=canControl&&state.HasA;
  if(Button(134,219,112,23,"回到 A"))Emit(send,PracticeCommandType.RestartLoop);
  // 中列 · 区间：A / B 设置，开循环是这列的动作收口。
  Label(258,91,232,20,"A / B 循环区间",_small,Muted);
  Label(258,122,116,23,"A  "+(state.HasA?FormatTime(state.A):"未设置"),_number,Mint);
  GUI.enabled=canControl;if(Button(382,119,108,23,"设为预览"))Emit(send,PracticeCommandType.SetA,PreviewPointerTime(state));
  Label(258,153,116,23,"B  "+(state.HasB?FormatTime(state.B):"未设置"),_number,Pink);
  if(Button(382,150,108,23,"设为预览"))Emit(send,PracticeCommandType.SetB,PreviewPointerTime(state));
  // B must be more than 0.05 s after A, A not negative, and B no more than 0.1 s past the end. For
  // example, A=10 and B=10.04 is not a loop.
  bool validLoop=state.HasA&&state.HasB&&state.B>state.A+.05&&state.A>=0&&state.B<=state.Duration+.1;
  Label(258,180,232,18,validLoop?"区间 "+Math.Max(0,state.B-state.A).ToString("0.0",CultureInfo.InvariantCulture)+" 秒 · 循环 "+state.LoopCount+" 次":"本局 A/B 区间未设置",_small,Muted);
  // The toggle stays enabled while a loop is on, so it can still be switched off after the range
  // becomes invalid.
  GUI.enabled=canControl&&(validLoop||state.LoopEnabled);if(Button(258,205,232,25,state.LoopEnabled?"● A–B 循环中":"开启 A–B 循环",state.LoopEnabled?Mint:Ink))Emit(send,PracticeCommandType.ToggleLoop);
  Label(258,234,232,11,"延迟 "+state.CalibrationMs+" → "+state.EffectiveCalibrationMs+" ms",_tiny,Muted);
  // 右列 · 选择：预览时长 + 地图选点模式 + 循环间倒计时 + 截图隐藏。
  GUI.enabled=true;Label(502,91,102,20,"预览时长",_small,Muted);
  // The step is ±0.5 s per click; no range is enforced here.
  if(Button(628,88,24,23,"−"))Emit(send,PracticeCommandType.SetProjectionSeconds,state.ProjectionSeconds-.5);
  Label(657,92,51,18,state.ProjectionSeconds.ToString("0.##",CultureInfo.InvariantCulture)+" 秒",_small,Ink);
  if(Button(710,88,24,23,"+"))Emit(send,PracticeCommandType.SetProjectionSeconds,state.ProjectionSeconds+.5);
  GUI.enabled=canControl;
  MapModeButton(502,119,72,"预览",ProjectionSelectionMode.Preview);MapModeButton(582,119,72,"设置 A",ProjectionSelectionMode.SetA);MapModeButton(662,119,72,"设置 B",ProjectionSelectionMode.SetB);
  Label(502,151,232,14,"滚轮预览 · Shift 选 A · Ctrl 选 B",_tiny,Muted);
  Label(502,175,146,18,"循环间倒计时",_small,Muted);Label(675,175,59,18,state.CountdownSeconds.ToString("0.0",CultureInfo.InvariantCulture)+" 秒",_small,Ink);
  // 0~5 秒 · 0.5 秒粒度，滑块值量化后才下发。
  double nextCountdown=Math.Round(SafeSlider(R(502,195,232,16),(float)Clamp(state.CountdownSeconds,0,5),0,5)*2,MidpointRounding.AwayFromZero)/2;
  if(canControl&&Math.Abs(nextCountdown-state.CountdownSeconds)>.001)Emit(send,PracticeCommandType.SetCountdown,nextCountdown);
  GUI.enabled=true;if(Button(502,219,232,23,state.HideOnScreenshot?"截图自动隐藏：开":"截图自动隐藏：关",state.HideOnScreenshot?Ink:Muted))Emit(send,PracticeCommandType.ToggleHideOnScreenshot);
  string note;
  // The first unmet condition decides the hint, in order: disabled, not in a song, chart loading,
  // invalid loop.
  if(!state.Enabled)note=string.IsNullOrWhiteSpace(state.Status)?"开启后可调整倍速、选择区间和循环练习。":state.Status;
  else if(!state.InGameplay)note="进入歌曲后可设置 A / B 点。";
  else if(!state.HasChart)note="正在读取当前谱面…";
  else if(!validLoop)note="请设置 B > A 的循环区间。";
  else note=Selection.SelectedTime.HasValue?"已预览 "+FormatTime(Selection.SelectedTime.Value)+"；点面板“确认跳转”定位。":(state.Status??"");
  Label(14,246,720,14,note,_tiny,Muted);
 }
 void DrawShortcutEditor(PracticeSnapshot state,Action<PracticeCommand>send,float panelHeight){
  var bindings=state.Shortcuts;
  Label(14,53,232,25,"设置",_title,Cyan);Label(14,82,232,18,"语言",_small,Muted);GUI.enabled=!bindings.Capturing;
  // Button index i is compared with LocalText.Language cast to int, so this order must match that
  // enum.
  for(int i=0;i<3;i++){float x=14+i*78;if(Button(x,103,74,24,i==0?"中文":i==1?"English":"日本語",(int)LocalText.Language==i?Mint:Muted))Emit(send,PracticeCommandType.SetLanguage,i);}
  GUI.enabled=true;Label(14,135,232,72,"点击“修改”，按下新组合。\n支持 Ctrl / Alt / Shift。\n松开整组保存；Esc 取消。\n设置页内暂停快捷键。",_wrap,Muted);
  var canEdit=state.CanEditShortcuts&&!bindings.Capturing;GUI.enabled=canEdit;
  if(Button(14,224,112,23,"恢复默认"))Emit(send,PracticeCommandType.ResetShortcuts);
  GUI.enabled=true;if(Button(134,224,112,23,bindings.Capturing?"取消修改":"返回控制"))Emit(send,bindings.Capturing?PracticeCommandType.CancelShortcutCapture:PracticeCommandType.ToggleShortcuts);
  Fill(R(251,50,1,198),new Color(.25f,.53f,.64f,.22f));
  Label(258,53,150,20,"功能",_small,Muted);Label(420,53,172,20,"对应按键",_small,Muted);
  // 快捷键列表随面板拉高而均分行距/字号，最高到 18.5px 行距：
  // 面板的额外高度全部用在快捷键上，这里按行填到底，不留底部空白。
  float rowH=Math.Min(18.5f,(panelHeight-104)/PracticeShortcuts.Count),textH=Math.Min(18f,rowH-.5f);
  for(int i=0;i<PracticeShortcuts.Count;i++){
   float y=80+i*rowH;
   Label(258,y,157,textH,PracticeShortcuts.Names[i],_small,Ink);
   string binding=bindings.Label(i);Label(420,y,174,textH,binding,binding.Length>16?_tiny:_small,i==bindings.CapturingAction?Gold:Cyan);
   // During capture, only the row being captured stays clickable, so it can be cancelled.
   GUI.enabled=state.CanEditShortcuts&&(!bindings.Capturing||bindings.CapturingAction==i);
   if(Button(600,y-1,74,textH,bindings.CapturingAction==i?"取消":"修改"))Emit(send,bindings.CapturingAction==i?PracticeCommandType.CancelShortcutCapture:PracticeCommandType.BeginShortcutCapture,i);
   // The first three shortcuts are required and cannot be cleared. Clear is also off when the
   // action is unbound (Key 0) or a capture is running.
   GUI.enabled=canEdit&&i>=3&&bindings.Binding(i).Key!=0;
   if(i<3)Label(684,y,48,textH,"必选",_tiny,Muted);
   else if(Button(680,y-1,54,textH,"清除",Muted))Emit(send,PracticeCommandType.ClearShortcut,i);
  }
  GUI.enabled=true;Label(14,panelHeight-20,720,18,state.CanEditShortcuts?bindings.Message:"请先暂停歌曲，再修改绑定。",_small,state.CanEditShortcuts?Mint:Gold);
  // 消费设置页上的按键事件，避免游戏本体同时响应同一个按键。
  if(Event.current?.type==EventType.KeyDown||Event.current?.type==EventType.KeyUp)Event.current.Use();
 }
}
