/*
 * Runs scripted end-to-end checks as coroutines against the live LotteryApp held in app, writing
 * recordings, timelines and JSON or CSV artifacts under directory. Each coroutine drives the app
 * through public actions such as StartDraw, Reveal, QuickReveal, Replay and SetLanguage, waits
 * real time for transitions to play out, then passes a condition and a description to Check. The
 * audio coroutines switch to a batch size of one before drawing, so each reveal adds exactly one
 * result. The language coroutine snapshots the event data first and puts it back in a finally
 * block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace DravaRio{public sealed partial class RuntimeVerification : MonoBehaviour{
/// <summary>
/// Native library name shared by both DllImport declarations below.
/// </summary>
const string Plugin="LuckyNative";
private LotteryApp app;
private string directory;
private int checks;
private bool failed;
private float started;
[DllImport(Plugin,EntryPoint="LCControlSize")]static extern void LCControlSize(out int width,out int height,out int minimumWidth,out int minimumHeight);
/// <summary>
/// Asks the native host to resize the control window; the language checks call it with 1280×800
/// before taking screenshots.
/// </summary>
[DllImport(Plugin,EntryPoint="LCControlResize")]static extern void LCControlResize(int width,int height);

/// <summary>
/// Proves that each looping track plays through at least two natural loop ends. It counts wraps
/// while a recording captures the real mix, then leaves the draw running unrevealed.
/// </summary>
private IEnumerator AudioLoopChecks(){
AudioSource[] sources=app.Audio.GetComponents<AudioSource>();
// Single throws unless exactly one source carries this clip, so a duplicate or missing music
// source stops the coroutine here.
AudioSource presentation=sources.Single(s=>s.clip&&s.clip.name=="PresentationLoop");
AudioSource draw=sources.Single(s=>s.clip&&s.clip.name=="DrawLoop");
Prize single=app.SelectedPrize.Copy();
single.batchSize=1;
app.Service.ConfigurePrize(single,false);
foreach(AudioSource source in new[]{presentation,draw}){
// Draw music only starts with a draw, so the presentation loop is measured first while the show is
// still in its presentation state.
if(source==draw)app.StartDraw();
source.time=0f;
// SilenceOutput lets the capture record the mix while keeping the speakers quiet during the long
// continuous run.
VerificationAudioCapture recording=app.Stage.Camera.gameObject.AddComponent<VerificationAudioCapture>();
recording.SilenceOutput=true;
recording.Begin(Path.Combine(directory,source.clip.name+"-continuous.wav"),AudioSettings.outputSampleRate);
float start=Time.unscaledTime;
float previous=0f;
List<float> wraps=new List<float>();
bool continuous=true;
// Polling for 2.2 clip lengths from time zero crosses two loop boundaries with margin; for a 30 s
// clip it runs 66 s and should see wraps near 30 s and 60 s.
while(Time.unscaledTime-start<source.clip.length*2.2f){
// The &= makes one stopped or pitch-shifted frame fail the whole run.
continuous&=source.isPlaying&&source.pitch==1f;
float time=source.time;
// A wrap shows as the play position jumping back, for example from 29.98 s to 0.01 s; the 0.2 s
// slack ignores small frame-to-frame jitter.
if(time<previous-0.2f)wraps.Add(Time.unscaledTime-start);
previous=time;
yield return null;
}
recording.Finish();
Check(continuous&&wraps.Count>=2,source.clip.name+" stays playing through two natural loop boundaries without pitch changes");
Check(recording.Bytes>0L&&recording.Rms>0.0001,source.clip.name+" continuous run produces real mixed audio");
// Invariant culture keeps a dot decimal separator in the JSON whatever the machine locale is.
File.WriteAllText(Path.Combine(directory,source.clip.name+"-wraps.json"),
"{\"clipSeconds\":"+source.clip.length.ToString("0.000000",CultureInfo.InvariantCulture)+
",\"elapsedSeconds\":"+(Time.unscaledTime-start).ToString("0.000000",CultureInfo.InvariantCulture)+
",\"wrapSeconds\":["+string.Join(",",wraps.Select(t=>t.ToString("0.000000",CultureInfo.InvariantCulture)))+"]}");
// Removing the capture lets the next iteration add a fresh one to the same camera.
Destroy(recording);
}
// The draw was started but never revealed, so results must still be empty and the service still
// locked.
Check(app.Service.Data.results.Count==0&&app.Service.Locked,"continuous draw music does not reveal or change winners");
}

/// <summary>
/// Walks one full show while recording the listener output and logging a timeline. The sequence
/// covers volume settings, ducking, loop wraps, the opening-to-draw-to-reveal-to-results music
/// handoffs, quick reveal and replay. Each wait is sized to land inside a specific fade or cue.
/// </summary>
private IEnumerator AudioChecks(){
AudioSource[] sources=app.Audio.GetComponents<AudioSource>();
AudioSource opening=sources.Single(s=>s.clip&&s.clip.name=="PresentationLoop");
AudioSource drawing=sources.Single(s=>s.clip&&s.clip.name=="DrawLoop");
// The effects source is whichever source is neither music track; Single requires there to be
// exactly one.
AudioSource effects=sources.Single(s=>s!=opening&&s!=drawing);
foreach(string clipName in new[]{"PresentationLoop","DrawLoop","StartCue","WinnerCelebration"}){
AudioClip clip=Resources.Load<AudioClip>("Audio/"+clipName);
Check(clip&&clip.channels==2&&clip.frequency==44100&&clip.loadState==AudioDataLoadState.Loaded,clipName+" loads as a local 44.1 kHz stereo asset");
}
Check(opening.isPlaying&&opening.loop&&drawing.loop&&opening.volume>0f&&drawing.volume==0f,"initial prize presentation plays only the approved opening music");
// The current volumes are saved here and written back once the mute and duck checks are done.
float previousMusic=app.Settings.music;
float previousSound=app.Settings.sound;
app.Settings.music=0.4f;
app.Settings.sound=0.6f;
// Apply pushes the changed settings onto the sources before any volumes are read.
app.Audio.Apply(null);
float fullVolume=opening.volume;
// Duck acts as a toggle: the first call drops music to 20 % of fullVolume and the second call
// restores it, while effects stay at the 0.6 sound setting.
app.Audio.Duck();
Check(Mathf.Abs(opening.volume-fullVolume*0.2f)<0.001f&&effects.volume==0.6f,"M ducks music without changing celebration effects");
app.Audio.Duck();
Check(Mathf.Abs(opening.volume-fullVolume)<0.001f,"M restores the previous music level");
app.Settings.music=0f;
app.Audio.Apply(null);
Check(opening.volume==0f&&drawing.volume==0f&&effects.volume==0.6f,"music mute leaves sound effects available");
app.Settings.music=0.4f;
app.Settings.sound=0f;
app.Audio.Apply(null);
Check(opening.volume>0f&&effects.volume==0f,"sound-effect mute leaves background music available");
app.Settings.music=previousMusic;
app.Settings.sound=previousSound;
app.Audio.Apply(null);
// Seeking to 0.15 s before the end and waiting 0.4 s should put a looping clip about 0.25 s into
// its next pass, hence the check for under 0.6 s.
opening.time=opening.clip.length-0.15f;
yield return new WaitForSecondsRealtime(0.4f);
Check(opening.isPlaying&&opening.time<0.6f,"presentation music wraps without stopping");
opening.time=0f;
Prize original=app.SelectedPrize.Copy();
Prize single=original.Copy();
single.batchSize=1;
app.Service.ConfigurePrize(single,false);
// No SilenceOutput here, so the staged mix is audible while it is recorded.
VerificationAudioCapture recording=app.Stage.Camera.gameObject.AddComponent<VerificationAudioCapture>();
recording.Begin(Path.Combine(directory,"stage-audio.wav"),AudioSettings.outputSampleRate);
float start=Time.unscaledTime;
string events=Path.Combine(directory,"audio-timeline.tsv");
// Appends the elapsed seconds, a tab and the event name to a TSV file, giving a timeline that
// lines up with the WAV.
Action<string> mark=name=>File.AppendAllText(events,(Time.unscaledTime-start).ToString("0.000",CultureInfo.InvariantCulture)+"\t"+name+"\n");
app.Intro();
mark("opening");
yield return new WaitForSecondsRealtime(1.5f);
// The position is taken before skipping the intro; a larger value afterwards shows the music
// carried on rather than restarting.
float position=opening.time;
app.SkipIntro();
yield return new WaitForSecondsRealtime(0.5f);
Check(opening.isPlaying&&opening.time>position&&drawing.volume==0f,"opening to prize display keeps the same music position");
mark("prize presentation");
yield return new WaitForSecondsRealtime(2f);
app.StartDraw();
mark("draw start, three-second rise");
yield return new WaitForSecondsRealtime(0.45f);
// The draw volume is sampled 0.45 s into the rise. After 2.9 s more (3.35 s total) it must exceed
// 1.6 times this value while the track is past 3 s.
float quiet=drawing.volume;
Check(drawing.isPlaying&&drawing.clip!=opening.clip&&opening.volume==0f,"draw switches to a distinct track and fades out presentation music");
yield return new WaitForSecondsRealtime(2.9f);
Check(app.Phase==ShowPhase.Spinning&&drawing.time>3f&&drawing.volume>quiet*1.6f&&drawing.pitch==1f,"three-second music rise preserves pitch and does not restart on entering steady spin");
yield return new WaitForSecondsRealtime(1.4f);
mark("steady draw");
yield return new WaitForSecondsRealtime(1f);
app.Reveal();
mark("reveal transition");
yield return new WaitForSecondsRealtime(0.45f);
// 0.45 s after reveal, all three sources must be silent, ahead of the impact cue.
Check(!opening.isPlaying&&!drawing.isPlaying&&!effects.isPlaying,"reveal clears the music before the firework impact");
yield return new WaitForSecondsRealtime(1.6f);
mark("confetti bursts and congratulations");
// At 2.05 s after reveal, the celebration is playing once and exactly one winner has been saved.
Check(effects.isPlaying&&effects.clip.name=="WinnerCelebration"&&!effects.loop&&app.Service.Data.results.Count==1,"saved winner impact plays a single non-looping confetti-and-cheer cue");
float cueTime=effects.time;
yield return new WaitForSecondsRealtime(1.4f);
// A play position more than 1 s further on shows that the cue continued into Results rather than
// restarting.
Check(app.Phase==ShowPhase.Results&&effects.time>cueTime+1f&&opening.volume==0f&&drawing.volume==0f,"results continue the existing cue without restarting music or celebration");
// After a further 4.8 s the non-looping cue has ended, leaving silence on the results screen.
yield return new WaitForSecondsRealtime(4.8f);
mark("quiet results");
Check(!effects.isPlaying&&!opening.isPlaying&&!drawing.isPlaying,"celebration fades to silence for reading winner identifiers");
yield return new WaitForSecondsRealtime(0.5f);
recording.Finish();
Check(recording.Bytes>0L&&recording.Rms>0.0001,"actual AudioListener recording contains the staged mix");
Destroy(recording);
app.NextRound();
yield return new WaitForSecondsRealtime(0.5f);
Check(opening.isPlaying&&opening.volume>0f&&!effects.isPlaying,"next prize restores presentation music and clears old effects");
app.StartDraw();
drawing.time=drawing.clip.length-0.15f;
yield return new WaitForSecondsRealtime(0.4f);
Check(drawing.isPlaying&&drawing.time<0.6f,"draw music wraps without stopping");
// Waits long enough for the draw to be underway before skipping to the result; this second reveal
// brings the saved results to two.
yield return new WaitForSecondsRealtime(4.1f);
app.QuickReveal();
yield return new WaitForSecondsRealtime(0.2f);
Check(app.Phase==ShowPhase.Results&&effects.isPlaying&&effects.clip.name=="WinnerCelebration"&&app.Service.Data.results.Count==2,"quick reveal also plays the celebration once");
cueTime=effects.time;
// A second QuickReveal while already in Results must leave the running cue untouched, so its time
// keeps rising.
app.QuickReveal();
yield return new WaitForSecondsRealtime(0.2f);
Check(effects.time>cueTime,"repeated quick reveal in results does not restart the celebration");
// Winner ids are captured so the replay can be shown not to redraw.
string[] ids=app.Service.Data.results.Select(r=>r.id).ToArray();
app.Replay();
yield return new WaitForSecondsRealtime(0.4f);
Check(!effects.isPlaying,"replay clears the previous celebration before its new impact");
// 0.4 s + 1.65 s puts the replay at the same 2.05 s point where the first impact cue was
// confirmed.
yield return new WaitForSecondsRealtime(1.65f);
cueTime=effects.time;
app.QuickReveal();
yield return new WaitForSecondsRealtime(0.2f);
Check(effects.isPlaying&&effects.time>cueTime&&ids.SequenceEqual(app.Service.Data.results.Select(r=>r.id)),"skipping replay after impact preserves the cue position and exact saved winners");
// Restores the prize configuration from before the single-winner batch and moves on to a fresh
// round.
app.Service.ConfigurePrize(original,false);
app.NextRound();
}

/// <summary>
/// Checks prize text localization end to end. It builds old-format files from a separate fixture
/// service, switches the UI between English and Chinese, and edits, exports and restores data.
/// Stored winners and participants must stay byte-identical throughout, and the finally block
/// restores the initial data, selection, language and tab.
/// </summary>
private IEnumerator PrizeLanguageChecks(){
EventData initial=app.Service.Data.Copy();
try{
// Audio is muted so the screenshots and language switching run silently.
app.Settings.music=0f;
app.Settings.sound=0f;
app.Audio.Apply(null);
LCControlResize(1280,800);
// Gives the resized window time to lay out before anything is captured.
yield return new WaitForSecondsRealtime(0.35f);
// A separate service backed by its own store folder produces a one-winner legacy fixture without
// touching the app's live data.
LotteryService legacyService=new LotteryService(new StateStore(Path.Combine(directory,"legacy-fixture")),true);
legacyService.ReplaceData(app.Service.Data.Copy(),false);
Prize gift=legacyService.Data.prizes[0].Copy();
gift.batchSize=1;
legacyService.ConfigurePrize(gift,false);
legacyService.Begin(gift.id);
legacyService.Reveal();
legacyService.CompleteDisplay();
EventData legacy=legacyService.Data.Copy();
// Version 0 together with blank text keys makes the fixture look like data written before text
// keys were stored.
legacy.prizeTextVersion=0;
foreach(Prize prize in legacy.prizes.Concat(legacy.templates).Concat(legacy.batches.Select(b=>b.prize)))
prize.nameKey=prize.titleKey=prize.descriptionKey="";
// Strips each empty nameKey, titleKey or descriptionKey field followed by a comma, so the file
// lacks those fields entirely, like an older save.
string legacyJson=Regex.Replace(JsonUtility.ToJson(legacy),"\\\"(?:nameKey|titleKey|descriptionKey)\\\":\\\"\\\",","");
string path=Path.Combine(directory,"legacy-chinese.json");
File.WriteAllText(path,legacyJson);
EventData chinese=StateStore.Read(path);
Check(chinese.prizes.Concat(chinese.templates).All(p=>!string.IsNullOrEmpty(p.descriptionKey)),"old Chinese sample prizes and templates gain default text provenance");
Check(File.ReadAllText(path)==legacyJson,"legacy reading leaves the source file unchanged");
// Translating the stored strings to English simulates an old file that was saved while the UI was
// in English.
L.Use("en");
foreach(Prize prize in legacy.prizes.Concat(legacy.templates).Concat(legacy.batches.Select(b=>b.prize))){
prize.name=L.T(prize.name);
prize.title=L.T(prize.title);
prize.description=L.T(prize.description);
}
foreach(Result result in legacy.results){
result.prizeName=L.T(result.prizeName);
result.prizeTitle=L.T(result.prizeTitle);
}
path=Path.Combine(directory,"legacy-english.json");
File.WriteAllText(path,JsonUtility.ToJson(legacy));
L.Use("zh");
EventData english=StateStore.Read(path);
// Reading back under Chinese must show the Chinese display title while the raw stored title stays
// English.
Check(english.prizes[0].DisplayTitle=="好运礼盒"&&english.prizes[0].title=="Lucky gift box","old English samples switch back to Chinese without rewriting their stored text");
Check(english.PrizeTitle(english.results[0])=="好运礼盒","old English result snapshots switch back to Chinese");
EventData customPeople=legacy.Copy();
customPeople.prizeTextVersion=0;
// A non-demo participant id should stop RestoreLegacyKeys from treating the prizes as built-in
// samples.
customPeople.people[0].id="person-custom";
customPeople.results.Clear();
customPeople.batches.Clear();
DefaultPrizes.RestoreLegacyKeys(customPeople);
Check(customPeople.prizes.All(p=>string.IsNullOrEmpty(p.titleKey)),"legacy activities with non-demo participants are not treated as built-in sample prizes");
app.Service.ReplaceData(chinese,false);
app.SelectedId=gift.id;
app.NextRound();
// The first result's JSON and each participant's id|name are snapshotted so every language switch
// can be compared against them exactly.
string firstResultJson=JsonUtility.ToJson(app.Service.Data.results[0]);
string[] people=app.Service.Data.people.Select(p=>p.id+"|"+p.name).ToArray();
Texture2D image=app.Images.Gift;
// Switching en, zh, then en again also covers returning to a language already shown.
foreach(string language in new[]{"en","zh","en"}){
app.SetLanguage(language);
app.View.ShowTab(0);
yield return null;
foreach(Prize prize in app.Service.Data.prizes){
app.SelectPrize(prize.id);
yield return null;
TextMeshProUGUI[] stageTexts=GameObject.Find("Current stage").GetComponentsInChildren<TextMeshProUGUI>();
Check(GameObject.Find("Prize headline").GetComponent<TextMeshProUGUI>().text==L.T(prize.titleKey)
&&GameObject.Find("Award eyebrow").GetComponent<TextMeshProUGUI>().text==L.T(prize.nameKey)
&&stageTexts.Any(t=>t.text==L.T(prize.descriptionKey)),"stage prize name, award and description follow "+language+": "+prize.titleKey);
TextMeshProUGUI[] controlTexts=app.View.GetComponentsInChildren<TextMeshProUGUI>();
Check(controlTexts.Any(t=>t.text==prize.DisplayName+" · "+prize.DisplayTitle)&&controlTexts.Any(t=>t.text==prize.DisplayDescription),"control prize details follow "+language+": "+prize.titleKey);
// Screenshots are taken only for the gift prize and the headphone sample.
if(prize.id==gift.id||prize.titleKey=="无线降噪耳机")
SaveStage("prize-"+language+"-"+(prize.id==gift.id?"gift":"headphones"));
}
app.View.ShowTab(2);
yield return null;
TextMeshProUGUI[] rows=app.View.GetComponentsInChildren<TextMeshProUGUI>();
Check(app.Service.Data.prizes.Concat(app.Service.Data.templates).All(p=>
rows.Any(t=>t.text==p.DisplayName+" / "+p.DisplayTitle)&&rows.Any(t=>t.text==p.DisplayDescription.Replace("\n"," "))),"prize list and both extra-prize templates follow "+language);
yield return Capture("prizes-"+language);
Check(JsonUtility.ToJson(app.Service.Data.results[0])==firstResultJson&&people.SequenceEqual(app.Service.Data.people.Select(p=>p.id+"|"+p.name)),"language switch preserves exact stored winners and participant identifiers in "+language);
Check(app.Images.Gift==image,"language switch reuses the text-free gift artwork in "+language);
}
Prize first=app.Service.Data.prizes[0];
// Finds the row named after the first prize's display title and clicks its button whose label is
// the localized edit text.
app.View.GetComponentsInChildren<Transform>().First(t=>t.name==first.DisplayTitle)
.GetComponentsInChildren<Button>().First(b=>b.GetComponentInChildren<TextMeshProUGUI>()?.text==L.T("编辑"))
.onClick.Invoke();
yield return null;
Check(Field("奖品名称").text==first.DisplayTitle&&Field("建议 1～3 行，介绍页完整展示").text==first.DisplayDescription,"sample editor opens with localized values");
yield return Capture("sample-editor-en");
// The saved description becomes custom text while the title is left on its default key.
Field("建议 1～3 行，介绍页完整展示").text="自定义礼品说明，请联系现场工作人员。";
Click("保存奖品");
yield return null;
foreach(string language in new[]{"zh","en"}){
app.SetLanguage(language);
yield return null;
Prize saved=app.Service.Data.prizes.First(p=>p.id==gift.id);
Check(saved.DisplayDescription=="自定义礼品说明，请联系现场工作人员。"&&saved.DisplayTitle==L.T(saved.titleKey),"edited description stays verbatim while unchanged default title follows "+language);
}
string imagePath="assets/prizes/localization-test.png";
Directory.CreateDirectory(Path.GetDirectoryName(app.Service.Store.Resolve(imagePath)));
// A demo image is written as a PNG at the store-resolved asset path, so the custom prize points at
// a real file.
File.WriteAllBytes(app.Service.Store.Resolve(imagePath),app.Images.Get("demo:16",true).EncodeToPNG());
Prize custom=new Prize{name="一等奖",title="好运礼盒",description="自定义礼品说明，请联系现场工作人员。",quantity=1,batchSize=1,image=imagePath};
app.Service.ConfigurePrize(custom,false);
Texture2D customImage=app.Images.Get(custom.image,false);
// This prize copies the first sample award's text but clears its keys; after reloading from disk
// it must not regain a key and switch language.
Prize identical=DefaultPrizes.Awards()[0];
identical.nameKey=identical.titleKey=identical.descriptionKey="";
identical.quantity=identical.batchSize=1;
app.Service.ConfigurePrize(identical,false);
EventData reloaded=StateStore.Read(app.Service.Store.StatePath);
Check(reloaded.prizes.First(p=>p.id==identical.id).DisplayTitle=="好运礼盒","new custom text identical to a sample is not relabeled on restart");
Check(reloaded.prizes.First(p=>p.id==custom.id).DisplayName=="一等奖"
&&reloaded.prizes.First(p=>p.id==custom.id).DisplayDescription=="自定义礼品说明，请联系现场工作人员。"
&&app.Images.Get(custom.image,false)==customImage,"custom award, description and chosen image remain unchanged in English");
Prize template=app.Service.Data.templates[0];
app.Service.ActivateTemplate(template.id,1);
Check(app.Service.Data.prizes.First(p=>p.templateId==template.id).DisplayTitle==template.DisplayTitle,"activated extra-prize template retains its localized text");
string package=app.Service.Store.ExportPackage(directory);
EventData restored=app.Service.Store.Restore(package);
// The language is English at this point, so the gift's restored title is expected in English while
// the key-less prize stays Chinese.
Check(restored.prizes.First(p=>p.id==gift.id).DisplayTitle=="Lucky gift box"
&&restored.prizes.First(p=>p.id==identical.id).DisplayTitle=="好运礼盒"
&&JsonUtility.ToJson(restored.results[0])==firstResultJson,"event package preserves default localization, custom text and exact saved winners");
// Export returns newline-separated file paths: the winner CSV first and the summary CSV second.
string[] exported=CsvFiles.Export(app.Service.Data,Path.Combine(directory,"export-en"),true,null).Split('\n');
List<string[]> winnerRows=CsvFiles.Parse(File.ReadAllText(exported[0]));
List<string[]> summaryRows=CsvFiles.Parse(File.ReadAllText(exported[1]));
Check(winnerRows[1][2]=="Lucky prize"&&winnerRows[1][3]=="Lucky gift box"&&winnerRows[1][7]==app.Service.Data.results[0].personName,"English winner CSV localizes only sample prize labels and preserves the winner name");
Check(summaryRows.Any(r=>r.Length>2&&r[0]=="Lucky prize"&&r[2]=="自定义礼品说明，请联系现场工作人员。")
&&summaryRows.Any(r=>r.Length>2&&r[0]=="一等奖"&&r[1]=="好运礼盒"),"English summary keeps custom text beside translated sample labels");
// Renaming the current prize must not alter what saved results display, because results resolve
// titles from their batch snapshot.
Prize renamed=app.Service.Data.prizes.First(p=>p.id==gift.id).Copy();
renamed.title="下一轮自定义礼盒";
app.Service.ConfigurePrize(renamed,false);
Check(app.Service.Data.PrizeTitle(app.Service.Data.results[0])=="Lucky gift box","saved results use the original batch snapshot after the current prize is edited");
app.Replay();
// Waits 3.3 s for the replay's prize headline to appear.
yield return new WaitForSecondsRealtime(3.3f);
Check(GameObject.Find("Prize headline").GetComponent<TextMeshProUGUI>().text=="Lucky gift box"&&JsonUtility.ToJson(app.Service.Data.results[0])==firstResultJson,"English replay shows the original translated prize without changing saved results");
SaveStage("replay-en");
app.View.ShowTab(3);
yield return null;
Check(app.View.GetComponentsInChildren<TextMeshProUGUI>().Any(t=>t.text=="Lucky prize / Lucky gift box"),"winner records show localized sample prize labels");
yield return Capture("records-en");
Check(!L.Missing.Any(),"prize language flow has no missing English translation keys");
}finally{
// Runs when the iterator finishes or an exception escapes it, restoring the snapshot taken on
// entry.
app.Service.ReplaceData(initial,false);
app.SelectedId=initial.prizes[0].id;
app.NextRound();
app.SetLanguage("en");
app.View.ShowTab(2);
}
}
}}
