/*
 * Run is a coroutine that drives the app through a complete formal-mode event in a set order:
 * leave demo mode, import a generated roster, configure a prize, draw in presentation mode,
 * export, back up and restore, reset, and then repeat the failure paths in English. After each
 * action it yields frames or real-time seconds so the UI can settle. It then records a result
 * through Check and captures evidence through AuditStep or SaveStage. Later steps rely on state
 * built earlier, namely eight people, one prize, three winners and the zip path held in backup, so
 * the steps cannot be reordered independently.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DravaRio{public sealed partial class RuntimeVerification:MonoBehaviour{
/// <summary>
/// Sets the language and window size before the first capture, then waits 0.35 real seconds so
/// layout completes regardless of time scale.
/// </summary>
IEnumerator Run(){app.SetLanguage("zh");LCControlResize(1280,800);yield return new WaitForSecondsRealtime(.35f);
 app.View.ShowTab(0);yield return AuditStep("01-first-launch");
 // Switching mode opens a confirmation, which is captured before it is confirmed; one extra frame
 // lets the switch apply.
 app.SwitchMode();yield return AuditStep("02-switch-confirm");Click("确认");yield return null;
 Check(!app.Service.Store.Rehearsal&&app.Service.Data.people.Count==0,"formal mode starts empty and separate from demo data");
 // The preparation issue must equal the localized missing-roster message, and all three numbered
 // preparation buttons must be present.
 Check(!app.CanStartDraw&&app.PreparationIssue==L.T("待导入人员名单")&&AuditButton("1. 导入名单")&&AuditButton("2. 设置奖品")&&AuditButton("3. 开始前检查"),"empty formal event offers three preparation steps instead of an enabled draw action");yield return null;
 Check(!app.Stage.transform.Find("Orange pearl core").gameObject.activeSelf,"empty formal stage hides the bare sphere");SaveStage("03-formal-preparation-stage");yield return AuditStep("03-formal-empty");
 app.View.ShowTab(1);yield return null;Click("导入说明");yield return AuditStep("04-import-guide");
 // Builds a fixture of eight rows named with six-digit zero padding, each with a PNG encoded from
 // the matching demo image; for example, i=1 appends "000001,avatars/000001.png".
 app.View.CloseModal();string roster=Path.Combine(directory,"ImportInput");Directory.CreateDirectory(Path.Combine(roster,"avatars"));StringBuilder csv=new StringBuilder("name,avatar\n");for(int i=1;i<=8;i++){string sample=i.ToString("000000");File.WriteAllBytes(Path.Combine(roster,"avatars",sample+".png"),app.Images.Get("demo:"+i,true).EncodeToPNG());csv.Append(sample).Append(",avatars/").Append(sample).Append(".png\n");}
 // UTF8Encoding(false) writes no byte-order mark. The import runs while Busy is set, so the loop
 // yields until it ends, plus one frame for the UI.
 File.WriteAllText(Path.Combine(roster,"participants.csv"),csv.ToString(),new UTF8Encoding(false));app.ImportPeople(roster);while(app.Busy)yield return null;yield return null;
 // Preserving leading zeros means the first name stays the string "000001" rather than a number.
 Check(app.Service.Data.people.Count==8&&app.Service.Data.people[0].name=="000001"&&app.Service.Data.people.All(x=>x.hasAvatar),"formal CSV import preserves leading zero identifiers and processes actual portrait files");
 app.View.ShowTab(1);yield return AuditStep("05-formal-imported");
 Check(!app.View.GetComponentsInChildren<TextMeshProUGUI>().Any(t=>t.text.Contains("8B9E5F0E")),"roster displays employee identifiers without internal UUIDs");
 // The check passes only if Preflight throws InvalidOperationException carrying the localized
 // missing-prize message; another message leaves the flag false, and other exception types escape
 // the coroutine.
 bool preflightBlocked=false;try{app.Preflight();}catch(InvalidOperationException ex){preflightBlocked=ex.Message==L.T("待设置奖品");}Check(!app.CanStartDraw&&preflightBlocked,"a roster without prizes cannot start or pass preflight");
 app.View.ShowTab(2);yield return null;Click("新增奖品");yield return null;
 // Form fields are located by their label or placeholder text, giving a quota of 5 and a round
 // size of 3.
 Field("如一等奖 / 机动加码").text="幸运奖";Field("奖品名称").text="活动礼盒";Field("总份数").text="5";Field("每轮人数").text="3";
 Check(!app.View.GetComponentsInChildren<TextMeshProUGUI>().Any(t=>t.text==L.T("抽取特效")),"formal prize setup contains no effects tier toggle");yield return AuditStep("06-prize-setup");
 Click("保存奖品");yield return null;
 Check(app.Service.Data.prizes.Count==1&&app.Service.Data.prizes[0].quantity==5&&app.Service.Data.prizes[0].batchSize==3,"prize form saves the configured quota and round size");
 Check(app.CanStartDraw,"complete formal setup makes the draw available");
 // The stage window is enabled before presentation mode starts, and presentation mode is given 0.3
 // real seconds to open it.
 app.View.ShowTab(0);app.StageWindow.enabled=true;app.SetPresentation();yield return new WaitForSecondsRealtime(.3f);
 Check(app.Presentation&&app.StageWindow.Visible,"formal show mode passes preflight and opens its own stage window");
 // Resetting results during a show must be refused with a modal and leave results at zero.
 app.ResetScope("results");yield return null;
 Check(app.View.HasModal&&AuditModalReceivesPointer("知道了")&&app.Service.Data.results.Count==0,"show protection reports blocked reset in a visible modal");
 app.View.CloseModal();yield return AuditStep("07-show-ready");
 // Waits 4.5 seconds after the start and 3.3 seconds after the reveal; three winners is the round
 // size configured earlier.
 app.StartDraw();yield return new WaitForSecondsRealtime(4.5f);app.Reveal();yield return new WaitForSecondsRealtime(3.3f);
 Check(app.Phase==ShowPhase.Results&&app.Service.Data.results.Count==3&&app.Service.Data.results.Select(x=>x.personId).Distinct().Count()==3,"formal round reveals three distinct saved winners with the unified timing");
 SaveStage("08-formal-stage-results");
 app.View.ShowTab(3);yield return AuditStep("08-formal-results");app.Export(false,false);yield return null;
 // At least two CSV files are expected in the export folder: results and prize totals.
 Check(Directory.GetFiles(app.ExportDirectory,"*.csv").Length>=2,"formal results and prize totals export to CSV");
 Check(AuditModalReceivesPointer("知道了")&&!AuditButton("打开文件夹").interactable,"export modal stays above the refreshed page and protects native folder opening during a show");
 // The clipboard is saved and restored in finally, so it returns to its prior content even if the
 // click or check throws.
 string clipboard=GUIUtility.systemCopyBuffer;
 try{Click("复制路径");Check(GUIUtility.systemCopyBuffer==app.ExportDirectory,"export completion copies the actual output folder");}finally{GUIUtility.systemCopyBuffer=clipboard;}
 // Resizes to 1440x820 and refreshes while the export modal is open, then checks the modal still
 // takes pointer input.
 LCControlResize(1440,820);app.Refresh();yield return new WaitForSecondsRealtime(.35f);
 Check(AuditModalReceivesPointer("知道了"),"export dialog remains clickable after refresh and window resize");yield return AuditStep("09-export-confirmation");
 AuditPointerClick("知道了");yield return null;
 Check(!app.View.HasModal,"actual pointer click dismisses export confirmation and releases modal input blocking");
 app.SetPresentation();LCControlResize(1280,800);yield return new WaitForSecondsRealtime(.35f);
 // A rare destructive tool remains reachable only through an explicit expansion.
 app.View.ShowTab(5);yield return AuditStep("10-backup-tools");
 Check(AuditButton("展开高级数据工具")&&!AuditButton("全部重置（正式与彩排）"),"rare data-clearing tools are collapsed by default");
 Click("展开高级数据工具");yield return null;
 // A ScrollRect vertical position of 0 is the bottom, which brings the expanded tools into view.
 app.View.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition=0;yield return null;
 Check(AuditButton("全部重置（正式与彩排）")&&AuditButton("重置人员与关联结果"),"advanced tools expand and remain reachable by scrolling");
 yield return AuditStep("10-advanced-tools");
 // Export(true,false) writes a zip; Single() on the next line throws unless exactly one zip exists
 // at this point.
 app.Export(true,false);yield return null;app.View.CloseModal();
 // Winner ids are kept in order, and SequenceEqual later compares that order too.
 string backup=Directory.GetFiles(app.ExportDirectory,"*.zip").Single();string[] expectedWinners=app.Service.Data.results.Select(x=>x.id).ToArray();
 // Restore the exact complete formal package, including winners and remaining candidates rather than only the roster.
 var restored=app.Service.Store.Restore(backup);app.Service.ReplaceData(restored,false);app.Images.Clear();app.NextRound();
 // Five eligible people equals the eight restored people minus the three winners.
 Check(expectedWinners.SequenceEqual(app.Service.Data.results.Select(x=>x.id))&&app.Service.Data.people.Count==8&&app.Service.Data.Eligible().Count==5,"formal activity package restores exact winners, portraits and remaining candidates");
 // The all-scope reset only opens a confirmation; closing it must leave the three results intact.
 app.View.ShowTab(5);app.ResetScope("all");yield return AuditStep("11-reset-confirmation");
 app.View.CloseModal();Check(app.Service.Data.results.Count==3,"dismissing the reset confirmation preserves all formal records");
 app.ResetScope("results");yield return null;
 Check(AuditModalReceivesPointer("取消")&&AuditButton("清空开奖结果")&&!AuditButton("先备份再清空"),"result reset has an explicit action and keeps the common confirmation simple");
 yield return AuditStep("11-results-reset-confirmation");Click("取消");
 // English coverage: language, contextual help, all-reset safeguards and backup actions are exercised interactively.
 app.SetLanguage("en");app.View.ShowTab(2);yield return null;Click("新增奖品");yield return AuditStep("12-english-prize-help");
 app.View.CloseModal();app.View.ShowTab(5);yield return null;app.ResetScope("all");yield return null;
 Check(AuditModalReceivesPointer("取消")&&AuditButton("先备份再清空")&&AuditButton("直接清空两种模式"),"all-reset offers backup-first and explicit destructive choices in English");
 yield return AuditStep("12-english-reset-help");Click("取消");Check(!L.Missing.Any(),"formal workflow has no missing English translations");
 // Failure evidence from the public popup flow must also be translated.
 app.Service.Reset("results");app.NextRound();string malformed=Path.Combine(directory,"MalformedInput");Directory.CreateDirectory(malformed);
 File.WriteAllText(Path.Combine(malformed,"participants.csv"),"name,avatar\n\"unterminated");app.ImportPeople(malformed);while(app.Busy)yield return null;yield return null;
 Check(app.View.HasModal&&app.Service.Data.people.Count==8,"malformed CSV import preserves the original formal roster and reports the error");
 // Gathers all dialog text except the close glyph for the English checks.
 string malformedText=string.Join("\n",GameObject.Find("Dialog").GetComponentsInChildren<TextMeshProUGUI>().Where(t=>t.text!="×").Select(t=>t.text));
 // The close glyph × is left out; any other character at or above 0x80, such as leftover Chinese
 // text, fails the English check.
 Check(AuditModalReceivesPointer("知道了")&&malformedText.Contains("quoted field")&&!malformedText.Any(c=>c>=0x80),"English malformed-CSV error is translated and receives pointer input above the main UI");
 File.WriteAllText(Path.Combine(directory,"english-error-evidence.txt"),malformedText);yield return AuditStep("13-english-csv-error");app.View.CloseModal();
 // All invalid-portrait, invalid-format and export-location failures likewise use the public UI callbacks.
 string[] malformedCsvs={"wrong,header\nx,y\n","name,avatar\n000001,missing.png\n"};for(int i=0;i<malformedCsvs.Length;i++){File.WriteAllText(Path.Combine(malformed,"participants.csv"),malformedCsvs[i]);app.ImportPeople(malformed);while(app.Busy)yield return null;yield return null;malformedText=string.Join("\n",GameObject.Find("Dialog").GetComponentsInChildren<TextMeshProUGUI>().Where(t=>t.text!="×").Select(t=>t.text));Check(app.Service.Data.people.Count==8&&AuditModalReceivesPointer("知道了")&&!malformedText.Any(c=>c>=0x80),"English invalid header or missing portrait reports a visible error and preserves the roster");Click("知道了");}
 // Points the export setting at an existing file, so the export cannot use it as a folder.
 string blocking=Path.Combine(directory,"not-a-folder");File.WriteAllText(blocking,"fixture");app.Settings.exportDirectory=blocking;app.Export(false,false);yield return null;
 Check(AuditModalReceivesPointer("知道了")&&app.Service.Data.people.Count==8,"failed CSV export reports a visible error without changing activity data");
 // Counts the zips before the all-scope reset so the backup-first action can be measured against
 // that count.
 Click("知道了");app.Settings.exportDirectory="";int backupsBeforeReset=Directory.GetFiles(app.ExportDirectory,"*.zip").Length;app.ResetScope("all");yield return null;
 // Reloads through a new StateStore so the check covers what was persisted, not just the in-memory
 // data.
 Click("先备份再清空");yield return null;var emptyFormal=new StateStore(app.DataRoot).Load(true);
 // Two new zips are expected, one per mode.
 Check(app.Service.Data.people.Count==0&&app.Service.Data.prizes.Count==0&&emptyFormal.people.Count==0&&emptyFormal.prizes.Count==0&&Directory.GetFiles(app.ExportDirectory,"*.zip").Length==backupsBeforeReset+2,"backup-first reset exports both isolated modes before clearing their data");
 app.View.ShowTab(0);yield return AuditStep("14-english-empty");
 // Restores the zip captured before the resets, proving an older package survives an all-scope
 // reset.
 app.Service.ReplaceData(app.Service.Store.Restore(backup),false);app.Images.Clear();app.NextRound();
 Check(app.Service.Data.people.Count==8&&expectedWinners.SequenceEqual(app.Service.Data.results.Select(x=>x.id)),"previous formal package restores the exact recorded winners after all-reset");
 // Closes the stage window before ending the coroutine.
 Check(!L.Missing.Any(),"regression failure paths have complete English translations");app.StageWindow.Close();yield break;}
}}
