/*
 * Runs an automated QA pass as a startup coroutine against an isolated 500-person demo fixture. It
 * then dispatches to one focused check mode chosen by a command-line flag, or runs a full scenario
 * that covers a draw, a void and replacement, exports, forms, an 800-person import, a package
 * restore and a frame-time sample. Every outcome goes into the shared `checks` counter and
 * `failed` flag, through `Check` and through `OnLog`, which also treats any logged error,
 * exception or assert as a failure. Each mode that ends here writes a JSON summary into the
 * `--qa-run` directory and quits with exit code 1 on failure or 0 otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DravaRio {
public sealed partial class RuntimeVerification : MonoBehaviour {
/// <summary>
/// Unity runs an IEnumerator Start as a coroutine, so every yield below spans real frames of the
/// running app.
/// </summary>
IEnumerator Start(){
 app=GetComponent<LotteryApp>();directory=LotteryApp.Argument("--qa-run");
 // A value of "true" is refused as an output directory, and a run without `--data-root` is
 // refused, so the run never touches a default data location.
 if(directory=="true" || LotteryApp.Argument("--data-root")==null){Debug.LogError("QA requires explicit output and isolated data-root");yield break;}
 // The log hook is attached before the settle wait, so errors raised during startup already count
 // as failures.
 Directory.CreateDirectory(directory);started=Time.unscaledTime;Application.logMessageReceived+=OnLog;
 // Realtime waits ignore `Time.timeScale`.
 yield return new WaitForSecondsRealtime(3f);
 app.StageWindow.enabled=false;
 bool recovery=LotteryApp.Argument("--recover-check")!=null;
 // This fixture guard exits with code 2, which keeps it apart from the code 1 used for failed
 // checks. Results may already exist only on a recovery launch, because that launch follows a
 // crashed run.
 if(!app.Service.Store.Rehearsal || app.Service.Data.people.Count!=500 || app.Service.Data.people.Any(p=>!p.id.StartsWith("demo-")) || (!recovery && app.Service.Data.results.Count!=0)){Debug.LogError("Automatic verification requires a fresh isolated 500-person demo fixture");Application.Quit(2);yield break;}
 // This always passes once the guard above has held; it still adds one to `checks`.
 Check(app.Service.Store.Rehearsal && app.Service.Data.people.Count==500,"500-person rehearsal");
 // `Check(true)` can still end in a failed run, because any error that `Preflight` logs sets
 // `failed` through `OnLog`.
 app.Preflight();Check(true,"full character and avatar preflight");
 Texture2D icon=Resources.Load<Texture2D>("AppIcon");string original=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Library/Application Support/DravaRio/DravaRio/Activities");
 // Both paths go through `GetFullPath`, so separators and relative segments do not affect the
 // comparison.
 Check(Application.productName=="ohluckydraw" && icon && Path.GetFullPath(LotteryApp.DefaultDataRoot)==Path.GetFullPath(original),"renamed app has its icon and preserves the original activity directory");
 // When the icon asset does not load, the Unity object converts to false and its dimensions are
 // written as 0.
 File.WriteAllText(Path.Combine(directory,"app-identity.json"),JsonUtility.ToJson(new AppIdentity{name=Application.productName,defaultDataRoot=LotteryApp.DefaultDataRoot,activeDataRoot=app.DataRoot,iconWidth=icon?icon.width:0,iconHeight=icon?icon.height:0,processId=System.Diagnostics.Process.GetCurrentProcess().Id},true));
 // The mode flags are tested in a fixed order and the first match wins, so any later flag is
 // ignored. This mode quits without writing a summary file.
 if(LotteryApp.Argument("--button-motion-only")!=null){
  yield return CaptureButtonMotion();Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--prize-language-only")!=null){
  yield return PrizeLanguageChecks();
  // The JSON is built by hand, and the boolean is lowercased to make it valid JSON. `checks` also
  // counts the preliminary checks made above.
  File.WriteAllText(Path.Combine(directory,"prize-language-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--audio-only")!=null){
  yield return AudioChecks();
  File.WriteAllText(Path.Combine(directory,"audio-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--audio-loop-only")!=null){
  yield return AudioLoopChecks();
  File.WriteAllText(Path.Combine(directory,"audio-loop-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--production-audit-only")!=null){
  yield return Run();
  File.WriteAllText(Path.Combine(directory,"production-audit.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--release-only")!=null){
  yield return ReleaseChecks();
  File.WriteAllText(Path.Combine(directory,"release-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--control-only")!=null){
  yield return ControlReadabilityChecks();
  File.WriteAllText(Path.Combine(directory,"control-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--input-only")!=null){
  yield return InputChecks();
  File.WriteAllText(Path.Combine(directory,"input-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--intro-only")!=null){
  yield return OpeningChecks();
  File.WriteAllText(Path.Combine(directory,"opening-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--windows-only")!=null){
  yield return WindowChecks();
  File.WriteAllText(Path.Combine(directory,"window-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--scroll-only")!=null){
  yield return ScrollChecks();
  File.WriteAllText(Path.Combine(directory,"scroll-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 if(LotteryApp.Argument("--glyph-only")!=null){
  // `GlyphChecks` runs synchronously, so nothing is yielded.
  GlyphChecks();
  File.WriteAllText(Path.Combine(directory,"glyph-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 // Unlike the other modes, this branch neither writes a summary nor quits here.
 if(LotteryApp.Argument("--acceptance-only")!=null){yield return Acceptance();yield break;}
 // A recovery launch follows a run started with `--crash-after-reveal` and reads that run's
 // checkpoint, so both launches must share the same `--qa-run` directory.
 if(recovery){
  var expected=JsonUtility.FromJson<Checkpoint>(File.ReadAllText(Path.Combine(directory,"crash-checkpoint.json")));
  Check(app.Phase==ShowPhase.Results && app.Service.CurrentBatch.id==expected.batchId,"restart restores unshown batch");
  // `SequenceEqual` requires the same result ids in the same order, not just the same set.
  Check(app.Service.Data.results.Select(r=>r.id).SequenceEqual(expected.resultIds),"restart preserves exact results");
  yield return Capture("recovered-control");
  // The 4.5 s wait matches the wait used after each reveal below.
  app.Replay();yield return new WaitForSecondsRealtime(4.5f);
  Check(app.Service.Data.results.Count==expected.resultIds.Length && app.Service.CurrentBatch.displayed,"replay shows every saved winner without redraw");
  File.WriteAllText(Path.Combine(directory,"recovery-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+"}");
  Application.Quit(failed?1:0);yield break;
 }
 yield return ScrollChecks();
 yield return Capture("01-control");
 // The sizes cover ratios of 16:9, 32:9, 5:1 and 4:1. Settings are left at 3840×960 afterwards.
 foreach(var size in new[]{new Vector2Int(1920,1080),new Vector2Int(2560,720),new Vector2Int(3840,768),new Vector2Int(3840,960)}){app.Settings.stageWidth=size.x;app.Settings.stageHeight=size.y;app.Refresh();yield return new WaitForSecondsRealtime(.5f);SaveStage("stage-ready-"+size.x+"x"+size.y);}
 if(LotteryApp.Argument("--layout-only")!=null){
  // Waiting for end of frame lets the calibration pattern render before `SaveStage` reads the
  // target, and calibration is switched off again afterwards.
  app.Stage.Calibration=true;app.Stage.Refresh();yield return new WaitForEndOfFrame();SaveStage("stage-calibration");app.Stage.Calibration=false;
  foreach(int tab in new[]{0,2,4}){app.View.ShowTab(tab);yield return Capture("layout-tab-"+tab);}
  // This summary has no `checks` field.
  File.WriteAllText(Path.Combine(directory,"layout-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+"}");
  Application.Quit(failed?1:0);yield break;
 }
 var prize=app.Service.Data.prizes[0].Copy();prize.batchSize=30;app.Service.ConfigurePrize(prize,false);app.SelectedId=prize.id;app.View.CloseModal();
 // A reveal 0.2 s into spinning must be rejected and leave the results empty.
 app.StartDraw();yield return new WaitForSecondsRealtime(.2f);app.Reveal();Check(app.Service.Data.results.Count==0,"early reveal rejected");
 // Adding a prize while a 30-person batch is spinning must leave the locked count at 30.
 app.Service.ConfigurePrize(new Prize{name="现场加码",title="追加惊喜",quantity=5,batchSize=1},false);Check(app.Service.LockedCount==30,"live addition preserves current batch");
 yield return new WaitForSecondsRealtime(4.5f);SaveStage("stage-spinning");
 app.Reveal();Check(app.Service.Data.results.Count==30,"30 persisted results");
 // The checkpoint stores the batch id and the ordered result ids. The process is then killed
 // rather than quit, so only what was already persisted survives for the recovery launch.
 if(LotteryApp.Argument("--crash-after-reveal")!=null){File.WriteAllText(Path.Combine(directory,"crash-checkpoint.json"),JsonUtility.ToJson(new Checkpoint{batchId=app.Service.CurrentBatch.id,resultIds=app.Service.Data.results.Select(r=>r.id).ToArray()},true));yield return new WaitForSecondsRealtime(.7f);System.Diagnostics.Process.GetCurrentProcess().Kill();yield break;}
 yield return new WaitForSecondsRealtime(4.5f);Check(app.Phase==ShowPhase.Results && WinnerCardsFit(30) && WinnerNamesFit(),"30 winners visible together on one screen");SaveStage("stage-winners-all");
 yield return Capture("02-grid-control");
 // The null-conditional skips buttons that have no TextMeshPro label.
 Check(!UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Any(b=>new[]{"上一页","下一页"}.Contains(b.GetComponentInChildren<TextMeshProUGUI>()?.text)),"result controls contain no paging buttons");
 var voided=app.Service.Data.results.Last();app.Void(voided,"缺席");
 // 470 is the 500 demo people minus 30 winners, which shows the voided winner stays excluded from
 // the pool.
 Check(app.Service.Data.Voided(prize.id)==1 && app.Service.Data.Eligible().Count==470,"void excludes original");
 app.View.CloseModal();app.StartDraw();yield return new WaitForSecondsRealtime(5f);app.Reveal();yield return new WaitForSecondsRealtime(4.5f);
 // After the replacement draw, 30 of 31 results are active: 30 originals with one voided, plus one
 // replacement.
 Check(app.Service.Data.Active(prize.id)==30 && app.Service.Data.results.Count==31 && app.Service.Data.PendingReplacement==null,"replacement quota and chain");
 SaveStage("stage-single-replacement");
 app.View.ShowTab(3);yield return Capture("03-records");
 app.Export(false,false);app.View.CloseModal();app.Export(true,false);app.View.CloseModal();
 // The two exports are expected to produce two CSV files and one zip in total.
 Check(Directory.GetFiles(app.ExportDirectory,"*.csv").Length==2 && Directory.GetFiles(app.ExportDirectory,"*.zip").Length==1,"CSV and package exports");
 app.View.ShowTab(4);yield return null;Click("3840×960 参考");Click("保存画布与活动设置");yield return null;
 Check(app.Stage.Target.width==3840 && app.Stage.Target.height==960,"4:1 preset saves and updates stage render target");
 yield return Capture("04-settings");
 foreach(int tab in new[]{1,2,5}){app.View.ShowTab(tab);
  yield return Capture("tab-"+tab);
  if(tab==1 || tab==2){Click(tab==1?"导入说明":"配置说明");yield return Capture(tab==1?"people-import-guide":"prize-setup-guide");app.View.CloseModal();}
  if(tab==1){Click("生成名单模板");yield return Capture("people-template-location");app.View.CloseModal();}
 }
 app.View.ShowTab(2);yield return null;int before=app.Service.Data.prizes.Count;Click("新增奖品");yield return Capture("05-prize-dialog");
 // The modal stays open after a rejected save, so the field values carry over into the next
 // attempt.
 Field("奖品名称").text="表单加码奖品";Field("总份数").text="0";Click("保存奖品");
 Check(app.View.HasModal && app.Service.Data.prizes.Count==before,"invalid prize form remains editable");
 Field("总份数").text="1";Field("每轮人数").text="31";Click("保存奖品");
 // A round size of 31 is rejected even though the quantity is now valid.
 Check(app.View.HasModal && app.Service.Data.prizes.Count==before,"31-person round form is rejected and remains editable");
 Field("每轮人数").text="1";Click("保存奖品");yield return null;
 Check(!app.View.HasModal && app.Service.Data.prizes.Count==before+1,"prize form button saves new award");
 Click("激活加码");yield return null;Click("确认激活");yield return null;
 // Exactly one prize must carry a `templateId` after the single activation.
 Check(app.Service.Data.prizes.Count(p=>!string.IsNullOrEmpty(p.templateId))==1,"template UI activates exactly one award");
 var t=DemoFactory.WriteTemplate(app);
 app.Settings.materialDirectory=Path.Combine(t,"avatars");
 Click("素材库");
 yield return new WaitForSecondsRealtime(2f);yield return Capture("06-material-picker");
 app.View.CloseModal();
 app.Service.SwitchMode(false);app.Images.Clear();app.NextRound();yield return null;
 // Avatars alternate between two files: i=1 gives 1%2+1=2 and "002.png", and i=2 gives "001.png".
 // The import completes asynchronously, so the loop yields each frame while `Busy` is set.
 var build="name,avatar\n";for(int i=1;i<=800;i++)build+="验证员工"+i.ToString("000")+",avatars/"+(i%2+1).ToString("000")+".png\n";File.WriteAllText(Path.Combine(t,"participants.csv"),build);app.ImportPeople(t);while(app.Busy)yield return null;
 Check(app.Service.Data.people.Count==800 && app.Service.Data.expectedPeople==800,"800 real image import and configurable headcount");
 var formal=new Prize{name="验证奖",title="正式流程验证奖品",quantity=5,batchSize=2};app.Service.ConfigurePrize(formal,false);app.SelectedId=formal.id;app.Preflight();Check(true,"formal imported image and text preflight");
 // The package is exported and restored, then the restored data replaces the live data, and the
 // image cache is cleared so avatars reload from the restored files.
 var package=app.Service.Store.ExportPackage(app.ExportDirectory);var restored=app.Service.Store.Restore(package);app.Service.ReplaceData(restored,false);app.Images.Clear();app.NextRound();
 // The first person's avatar path must resolve to a file that exists after the restore.
 Check(restored.people.Count==800 && File.Exists(app.Service.Store.Resolve(restored.people[0].avatar)),"formal package restores image files");
 app.View.ShowTab(1);yield return Capture("07-formal-roster");
 app.Settings.stageWidth=3840;app.Settings.stageHeight=960;app.Refresh();app.View.ShowTab(0);app.StartDraw();yield return new WaitForSecondsRealtime(5f);
 // The 15 s sample starts 5 s into spinning and records each frame's unscaled delta.
 var frames=new List<float>();float until=Time.unscaledTime+15f;while(Time.unscaledTime<until){frames.Add(Time.unscaledDeltaTime);yield return null;}
 // The mean FPS is the frame count divided by the summed seconds. The p95 value is the sorted
 // delta at index floor(n·0.95); for 900 frames that is index 855. Invariant culture keeps a dot
 // as the decimal separator.
 var ordered=frames.OrderBy(x=>x).ToArray();File.WriteAllText(Path.Combine(directory,"performance.json"),"{\"width\":"+app.Settings.stageWidth+",\"height\":"+app.Settings.stageHeight+",\"frames\":"+frames.Count+",\"meanFps\":"+(frames.Count/frames.Sum()).ToString("0.00",CultureInfo.InvariantCulture)+",\"p95FrameMs\":"+(ordered[(int)(ordered.Length*.95)]*1000).ToString("0.00",CultureInfo.InvariantCulture)+"}");
 app.Reveal();yield return new WaitForSecondsRealtime(4.5f);
 // Two winners of batch size 2 leave 798 of the 800 imported people eligible.
 Check(app.Service.Data.results.Count==2 && app.Service.Data.Eligible().Count==798,"formal draw after restore");
 File.WriteAllText(Path.Combine(directory,"runtime-verification.json"),"{\"passed\":"+(!failed).ToString().ToLowerInvariant()+",\"checks\":"+checks+",\"note\":\"independent control and stage windows; no external LED test\"}");
 // This log line is the marker of a completed full run, and it carries the check count.
 Debug.Log("DRAVARIO_RUNTIME_VERIFIED "+checks+" checks");
 yield return new WaitForSecondsRealtime(1f);Application.Quit(failed?1:0);
}
/// <summary>
/// Only errors, exceptions and asserts fail the run. Warnings, such as the label-overflow warnings
/// below, are not counted as failures.
/// </summary>
void OnLog(string condition,string stack,LogType type){if(type==LogType.Exception || type==LogType.Error || type==LogType.Assert){failed=true;File.AppendAllText(Path.Combine(directory,"runtime-errors.txt"),condition+"\n"+stack+"\n");}}
/// <summary>
/// Every call adds one to `checks`, whether it passes or fails.
/// </summary>
void Check(bool value,string name){checks++;if(!value){failed=true;Debug.LogError("QA FAILURE: "+name);}else Debug.Log("QA PASS: "+name);}
/// <summary>
/// Waiting for end of frame means the screenshot shows the fully rendered frame. The extra yield
/// gives the capture a frame to complete.
/// </summary>
IEnumerator Capture(string name){yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(Path.Combine(directory,name+".png"));yield return null;}
/// <summary>
/// Reads the stage render texture rather than the screen, because the stage renders to its own
/// target. The previously active RenderTexture is restored, and the temporary texture is destroyed.
/// </summary>
void SaveStage(string name){var previous=RenderTexture.active;RenderTexture.active=app.Stage.Target;var t=new Texture2D(app.Stage.Target.width,app.Stage.Target.height,TextureFormat.RGB24,false);t.ReadPixels(new Rect(0,0,t.width,t.height),0,0);t.Apply();File.WriteAllBytes(Path.Combine(directory,name+".png"),t.EncodeToPNG());Destroy(t);RenderTexture.active=previous;}
/// <summary>
/// Detaching the static log event stops callbacks from reaching a destroyed component.
/// </summary>
void OnDestroy(){Application.logMessageReceived-=OnLog;}

IEnumerator ControlReadabilityChecks(){
 int width,height,minimumWidth,minimumHeight;LCControlSize(out width,out height,out minimumWidth,out minimumHeight);
 // The sizes are in window points, as the check name states.
 Check(width==1440 && height==820 && minimumWidth==1280 && minimumHeight==800,"control opens at a readable default with native 1280 by 800 point minimum");
 yield return Capture("control-default");
 // The stage window's pixel size is recorded here so that each control resize can be checked
 // against it.
 Vector2Int stageSize=app.StageWindow.PixelSize;
 foreach(var size in new[]{new Vector2Int(1280,800),new Vector2Int(1280,840),new Vector2Int(1480,820)}){
  // The wait lets the native resize settle before the size is read back and the layout is
  // measured.
  LCControlResize(size.x,size.y);yield return new WaitForSecondsRealtime(.35f);yield return new WaitForEndOfFrame();
  LCControlSize(out width,out height,out minimumWidth,out minimumHeight);
  Check(width==size.x && height==size.y && minimumWidth==1280 && minimumHeight==800,"native control window resizes with its minimum retained "+size);
  float smallest=float.MaxValue;
  for(int tab=0;tab<6;tab++){
   app.View.ShowTab(tab);yield return null;yield return new WaitForEndOfFrame();var cv=app.View.GetComponent<Canvas>();
   // Takes the smallest point size among visible characters, or the font size when none are
   // visible, and converts it to window points. For example, 16 × scale factor 2 × 800 points /
   // 1600 pixels gives 16.
   foreach(var text in app.View.GetComponentsInChildren<TextMeshProUGUI>()){text.ForceMeshUpdate();smallest=Mathf.Min(smallest,(text.textInfo.characterInfo.Take(text.textInfo.characterCount).Where(c=>c.isVisible).Select(c=>c.pointSize).DefaultIfEmpty(text.fontSize).Min())*cv.scaleFactor*height/Screen.height);}
   // A button without a label counts as fitting, and a 1-unit tolerance is allowed on each edge of
   // the label rect.
   bool labelsFit=app.View.GetComponentsInChildren<Button>().All(button=>{var label=button.GetComponentInChildren<TextMeshProUGUI>();if(!label)return true;Bounds b=label.textBounds;Rect r=label.rectTransform.rect;bool fit=b.min.x>=r.xMin-1 && b.max.x<=r.xMax+1 && b.min.y>=r.yMin-1 && b.max.y<=r.yMax+1;if(!fit)Debug.LogWarning("Control label overflow: "+label.text+" bounds "+b+" rect "+r);return fit;});
   Check(labelsFit,"control button labels remain inside their buttons at "+size+" tab "+tab);
   // Screenshots are saved only at the 1280×800 minimum size.
   if(size.x==1280 && size.y==800)yield return Capture("control-minimum-tab-"+tab);
  }
  Check(smallest>=14f,"all six control pages keep at least 14 actual logical points at "+size);
  Check(app.StageWindow.PixelSize==stageSize,"control resize leaves the independent stage window unchanged "+size);
  File.WriteAllText(Path.Combine(directory,"control-size-"+size.x+"x"+size.y+".json"),"{\"widthPoints\":"+width+",\"heightPoints\":"+height+",\"minimumWidthPoints\":"+minimumWidth+",\"minimumHeightPoints\":"+minimumHeight+",\"minimumRenderedFontPoints\":"+smallest.ToString("0.00",CultureInfo.InvariantCulture)+"}");
 }
 LCControlResize(1280,800);app.View.ShowTab(2);yield return new WaitForSecondsRealtime(.3f);
 Click("新增奖品");yield return null;var input=Field("奖品名称");input.text="未保存的奖品名称";yield return Capture("control-minimum-prize-dialog");
 LCControlResize(1440,820);yield return new WaitForSecondsRealtime(.35f);yield return new WaitForEndOfFrame();
 // The dialog is found by its object name, and its four world corners must all lie inside the
 // screen.
 var rt=(RectTransform)GameObject.Find("Dialog").transform;var c=new Vector3[4];rt.GetWorldCorners(c);
 Check(input.text=="未保存的奖品名称" && app.View.HasModal && c.All(p=>p.x>=0 && p.x<=Screen.width && p.y>=0 && p.y<=Screen.height),"resizing keeps the enlarged prize form fully visible and preserves its unsaved text");
 app.View.CloseModal();yield return ScrollChecks();
 app.View.ShowTab(0);yield return Capture("control-final");
 // These checks must leave the data untouched: no results, the 500 demo people, and no lock.
 Check(app.Service.Data.results.Count==0 && app.Service.Data.people.Count==500 && !app.Service.Locked,"control readability checks leave the roster and draw results unchanged");
}
}
}
