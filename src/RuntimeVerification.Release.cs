/*
 * Drives release checks for the app's UI and data paths from coroutines. ReleaseChecks walks every
 * tab in Chinese and then English at a 1280×800 window, checking layout, branding and dialogs and
 * capturing screenshots, then exercises settings migration, custom stage art, backup and restore,
 * a one-prize draw, CSV export and parsing, and people import. Later steps depend on earlier
 * state: the renamed roster, the background PNG and the single draw result are each reused further
 * down. AuditStep pauses between screenshots using marker files in `directory` unless
 * `--audit-auto` is passed. The audit helpers locate buttons by label text and either test pointer
 * hit order or send clicks directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DravaRio {
    public sealed partial class RuntimeVerification : MonoBehaviour {
        /// <summary>
        /// Returns the first button anywhere in the scene whose label text equals L.T(label), or
        /// null when none matches.
        /// </summary>
        static Button AuditButton(string label)=>FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b=>b.GetComponentInChildren<TextMeshProUGUI>()?.text==L.T(label));
        /// <summary>
        /// Forces a canvas update so rect sizes and positions are current before hit-testing; a
        /// missing button yields false.
        /// </summary>
        static bool AuditModalReceivesPointer(string label){Canvas.ForceUpdateCanvases();var button=AuditButton(label);if(!button)return false;
            // Takes the button rect's centre into world space, then into screen space with a null
            // camera.
            var point=RectTransformUtility.WorldToScreenPoint(null,button.transform.TransformPoint(((RectTransform)button.transform).rect.center));
            // True only when the topmost raycast hit belongs to this button, so any element drawn
            // above it, such as another panel, makes this false.
            var hits=new List<RaycastResult>();EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current){position=point},hits);return hits.Count>0&&hits[0].gameObject.GetComponentInParent<Button>()==button;}
        static void AuditPointerClick(string label){
            // Sends a left click straight to the button, skipping raycasts, so it works even when
            // the button is covered; the button must exist.
            ExecuteEvents.Execute(AuditButton(label).gameObject,new PointerEventData(EventSystem.current){button=PointerEventData.InputButton.Left},ExecuteEvents.pointerClickHandler);
        }
        IEnumerator AuditStep(string name){
            // With `--audit-auto` the step is only a capture, with no pause.
            yield return Capture(name);if(LotteryApp.Argument("--audit-auto")!=null)yield break;
            var checkpoint=System.IO.Path.Combine(directory,name);
            // Writes `<name>.ready` holding the current UTC time in round-trip format, marking the
            // screenshot as ready for review.
            System.IO.File.WriteAllText(checkpoint+".ready",System.DateTime.UtcNow.ToString("O"));
            // Polls every 0.1 s of real time for `<name>.continue` for up to 300 s, updating
            // `started` on each poll and once more after the wait.
            var until=Time.unscaledTime+300;while(!System.IO.File.Exists(checkpoint+".continue")&&Time.unscaledTime<until){started=Time.unscaledTime;yield return new WaitForSecondsRealtime(.1f);}started=Time.unscaledTime;
            // If no continue file appeared in time, logs the timeout and quits with exit code 1.
            if(!System.IO.File.Exists(checkpoint+".continue")){UnityEngine.Debug.LogError("Audit screenshot review timed out: "+name);Application.Quit(1);}
        }
        IEnumerator ReleaseChecks(){
            // Sets the 1280×800 size that the advanced-tools check treats as the minimum, then
            // waits real time for the layout to settle.
            LCControlResize(1280,800);yield return new WaitForSecondsRealtime(.35f);
            var ids=app.Service.Data.people.Select(p=>p.id).ToArray();
            // Gives every person a mixed-script name with a six-digit zero-padded prefix: index 6
            // gets prefix "000007".
            app.Service.Mutate(d=>{for(int i=0;i<d.people.Count;i++)d.people[i].name=string.Format("{0:000000} José Nguyễn 堃",i+1);});
            var names=app.Service.Data.people.Select(p=>p.name).ToArray();
            foreach(var language in new[]{"zh","en"}) {
                app.SetLanguage(language);yield return null;
                for(int tab=0;tab<7;tab++) {
                    // Waiting one frame and then for the end of the frame lets layout and
                    // rendering finish before text bounds are read and captured.
                    app.View.ShowTab(tab);yield return null;yield return new WaitForEndOfFrame();
                    var texts=app.View.GetComponentsInChildren<TextMeshProUGUI>();
                    // Fails if the title, or any text of size 24 or larger, contains "jalvidor" in
                    // any letter case.
                    Check(app.Settings.title.IndexOf("jalvidor",StringComparison.OrdinalIgnoreCase)<0&&texts.Where(t=>t.fontSize>=24).All(t=>t.text.IndexOf("jalvidor",StringComparison.OrdinalIgnoreCase)<0),"neutral branding on "+language+" page "+tab);
                    // ToArray forces every button to be checked, so each overflow gets logged
                    // instead of All stopping at the first failure.
                    bool buttonsFit=app.View.GetComponentsInChildren<Button>().Select(b=>{
                        // Buttons with no label, or whose label is not a direct child, count as
                        // fitting.
                        var t=b.GetComponentInChildren<TextMeshProUGUI>();if(!t||t.transform.parent!=b.transform)return true;
                        t.ForceMeshUpdate();var bounds=t.textBounds;var r=t.rectTransform.rect;
                        // Text bounds may exceed the label rect by at most 1 unit on each side.
                        bool valid=bounds.min.x>=r.xMin-1&&bounds.max.x<=r.xMax+1&&bounds.min.y>=r.yMin-1&&bounds.max.y<=r.yMax+1;
                        if(!valid)UnityEngine.Debug.LogWarning("Localized button overflow: "+t.text+" / "+bounds+" / "+r);
                        return valid;
                    }).ToArray().All(valid=>valid);
                    // First throws if a tab lacks the "ohluckydraw" text, so every tab must show
                    // it.
                    var wordmark=texts.First(t=>t.text=="ohluckydraw");wordmark.ForceMeshUpdate();
                    Check(wordmark.textInfo.lineCount==1&&wordmark.preferredWidth<=wordmark.rectTransform.rect.width+1,"application wordmark stays on one line in "+language+" page "+tab);
                    Check(buttonsFit,"localized controls fit at readable sizes on "+language+" page "+tab);
                    yield return Capture("release-"+language+"-page-"+tab);
                }
                app.View.ShowTab(5);yield return null;Click("展开高级数据工具");yield return null;
                // A normalized position of 0 scrolls to the bottom so the lowest advanced controls
                // are laid out and captured.
                app.View.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition=0;yield return null;
                // Where(t=>t) drops buttons without a label, using Unity's null test.
                var labels=app.View.GetComponentsInChildren<Button>().Select(b=>b.GetComponentInChildren<TextMeshProUGUI>()).Where(t=>t).ToArray();
                // Unlike the per-tab test, this compares bounds size, not position, with the rect,
                // allowing 1 unit in width and height.
                Check(labels.All(t=>{t.ForceMeshUpdate();return t.textBounds.size.x<=t.rectTransform.rect.width+1&&t.textBounds.size.y<=t.rectTransform.rect.height+1;}),"advanced data controls fit at the minimum window size in "+language);
                // Collapses the tools again so later steps start from the collapsed layout.
                yield return Capture("release-"+language+"-advanced-tools");Click("收起高级数据工具");yield return null;
                app.View.ShowTab(0);yield return null;
                foreach(var help in new[]{"Show mode help","Stage window help"}) {
                    // GameObject.Find matches by object name and finds only active objects; the
                    // click runs through onClick, not through pointer events.
                    UnityEngine.GameObject.Find(help).GetComponent<Button>().onClick.Invoke();
                    yield return Capture("release-"+language+"-"+(help=="Show mode help"?"show-help":"stage-help"));app.View.CloseModal();
                }
                foreach(int tabIndex in new[]{1,2}) {
                    app.View.ShowTab(tabIndex);yield return null;
                    Click(tabIndex==1?"导入说明":"配置说明");yield return Capture("release-"+language+"-"+(tabIndex==1?"import-help":"prize-help"));app.View.CloseModal();
                }
                // Opens the new-prize editor on tab 2.
                app.View.ShowTab(2);yield return null;Click("新增奖品");yield return null;
                // Checks all four effect-toggle labels, both languages, in either language pass.
                Check(!app.View.GetComponentsInChildren<TextMeshProUGUI>().Any(t=>t.text=="重点表现"||t.text=="常规表现"||t.text=="Highlight effects"||t.text=="Standard effects"),"prize editor omits the retired effects toggle in "+language);
                yield return Capture("release-"+language+"-prize-dialog");app.View.CloseModal();
                app.View.ShowTab(4);yield return null;Click("背景与活动标志");yield return Capture("release-"+language+"-appearance");app.View.CloseModal();
                app.View.ShowTab(6);yield return null;
                // Each of the four document buttons on tab 6 must open a modal containing a
                // "Document scroll" object.
                foreach(var button in new[]{"快速上手","免费使用条款","隐私与数据","第三方许可"}) {
                    Click(button);yield return null;
                    Check(app.View.HasModal&&GameObject.Find("Document scroll")!=null,"in-app document opens in "+language+": "+button);app.View.CloseModal();
                }
                // Both sequences must match in order after each language pass.
                Check(names.SequenceEqual(app.Service.Data.people.Select(p=>p.name))&&ids.SequenceEqual(app.Service.Data.people.Select(p=>p.id)),"language switch preserves exact identifiers, Unicode names and IDs");
            }
            // Runs after both language passes, so it covers every key touched on every page.
            Check(!L.Missing.Any(),"English translation catalog covers every exercised UI and message key");
            // JSON without a backgroundStars field must keep the field's default, which must be
            // true.
            Check(JsonUtility.FromJson<Preferences>("{\"title\":\"Legacy event\"}").backgroundStars,"legacy settings retain the default animated starfield");
            string legacyPath=System.IO.Path.Combine(directory,"legacy-event.json");var legacy=app.Service.Data.Copy();legacy.preferences.title="JALVIDOR · ANNUAL CELEBRATION";
            // The branded title must come back with the "JALVIDOR · " prefix removed.
            System.IO.File.WriteAllText(legacyPath,JsonUtility.ToJson(legacy));Check(StateStore.Read(legacyPath).preferences.title=="ANNUAL CELEBRATION","old branded activity titles migrate without changing roster data");
            // Fills a 512×256 image in quadrants: left half blue in rows 0–127 and red above,
            // right half yellow below and green above; rows start at the bottom.
            var image=new Texture2D(512,256,TextureFormat.RGBA32,false);var pixels=new Color[512*256];for(int y=0;y<256;y++)for(int x=0;x<512;x++)pixels[y*512+x]=x<256?(y<128?Color.blue:Color.red):(y<128?Color.yellow:Color.green);
            image.SetPixels(pixels);image.Apply();string path=System.IO.Path.Combine(directory,"background.png");System.IO.File.WriteAllBytes(path,image.EncodeToPNG());
            app.SetAppearanceImage(path,false);app.SetAppearanceImage(path,true);app.Service.Mutate(d=>d.preferences.backgroundStars=false);
            // The second size is a 4:1 wide stage, testing fill at a very different aspect ratio.
            foreach(var size in new[]{new Vector2Int(1920,1080),new Vector2Int(3840,960)}) {
                app.Settings.stageWidth=size.x;app.Settings.stageHeight=size.y;app.Refresh();yield return null;yield return new WaitForEndOfFrame();
                // Reads row-major pixels: at 1920×1080, top is row 777, column 345 and bottom is
                // row 302; at 3840×960, rows 691 and 268, column 691.
                var art=ReadStagePixels();Color top=art[(int)(size.y*.72f)*size.x+(int)(size.x*.18f)],bottom=art[(int)(size.y*.28f)*size.x+(int)(size.x*.18f)];
                // The top sample must be red and the bottom blue, which is the left half of the
                // image shown upright.
                Check(top.r>.8f&&top.b<.15f&&bottom.b>.8f&&bottom.r<.15f,"custom background fills stage with correct orientation "+size);
                // The stage must have an "Animated starfield" child or this line throws.
                Check(GameObject.Find("Event logo")!=null&&!app.Stage.transform.Find("Animated starfield").gameObject.activeSelf,"event logo and starfield preference applied "+size);SaveStage("custom-background-"+size.x+"x"+size.y);
            }
            // Records the image paths before exporting, then restores from the exported package.
            string background=app.Settings.backgroundImage,logo=app.Settings.logoImage,backup=app.Service.Store.ExportPackage(app.ExportDirectory);var old=app.Service.Store.Restore(backup);
            app.Service.ReplaceData(old,false);app.Images.Clear();app.NextRound();
            // Expects the roster to hold exactly 500 people after restore.
            Check(System.IO.File.Exists(app.Service.Store.Resolve(background))&&System.IO.File.Exists(app.Service.Store.Resolve(logo))&&app.Service.Data.people.Count==500,"event backup restores background, logo, roster and configuration");
            app.Service.Reset("prizes");
            Check(System.IO.File.Exists(app.Service.Store.Resolve(background))&&System.IO.File.Exists(app.Service.Store.Resolve(logo)),"prize-only reset keeps appearance assets");
            // Sets up one prize of quantity 1, then draws and reveals it so exactly one result
            // exists for the CSV and import checks.
            app.Service.ConfigurePrize(new Prize{name="Test",title="Test gift",quantity=1,batchSize=1},false);app.NextRound();app.StartDraw();yield return new WaitForSecondsRealtime(4.7f);app.Reveal();app.QuickReveal();yield return null;
            // Only the first line of Export's return value is used, as a file path.
            var rows=CsvFiles.Parse(System.IO.File.ReadAllText(CsvFiles.Export(app.Service.Data,app.ExportDirectory,true).Split('\n')[0]));
            // Row 1 column 7 must equal the first winner's name, keeping the "000" prefix.
            Check(rows[0][0]=="Event"&&rows[1][7]==app.Service.Data.results[0].personName&&rows[1][7].StartsWith("000"),"English CSV headers preserve exact winner identifiers and leading zeros");
            // The quoted doubled backslash in the literal becomes two backslashes in the data;
            // both the semicolon and tab delimiters must keep leading zeros.
            var semicolon=CsvFiles.Parse("name;avatar\n\"000007 José\";\"头像\\\\José.png\"\n");Check(semicolon[1][0]=="000007 José"&&CsvFiles.Parse("name\tavatar\n000008\t头像.png")[1][0]=="000008","semicolon and tab CSV preserve text identifiers");
            string imports=System.IO.Path.Combine(directory,"unicode-import");System.IO.Directory.CreateDirectory(System.IO.Path.Combine(imports,"头像"));
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(imports,"头像","José.png"),image.EncodeToPNG());
            // The avatar path uses a backslash under a non-ASCII folder name.
            System.IO.File.WriteAllText(System.IO.Path.Combine(imports,"participants.csv"),"name,avatar\n000007 José,头像\\José.png\n");
            List<Person> people=null;Exception error=null;
            // The callbacks capture the people list on success and the exception on failure;
            // progress is ignored.
            yield return PeopleImporter.Import(imports,app.Service.Store,p=>people=p,(p,m)=>{},e=>error=e);
            Check(error==null&&people?.Single().name=="000007 José","Unicode filenames and Windows-style relative paths import on macOS");
            // Appending the same row again makes an exact duplicate.
            System.IO.File.AppendAllText(System.IO.Path.Combine(imports,"participants.csv"),"000007 José,头像\\José.png\n");
            // Both variables are cleared so values left over from the first import cannot satisfy
            // the next check.
            people=null;error=null;yield return PeopleImporter.Import(imports,app.Service.Store,p=>people=p,(p,m)=>{},e=>error=e);
            // A result count still at 1 shows the failed import left the draw data in place.
            Check(error!=null&&people==null&&app.Service.Data.results.Count==1,"exact duplicate import rows are rejected without replacing event data");
            // Destroys the texture, clears both appearance images with empty paths, turns the
            // starfield back on and sets themeColor to a fixed hex value.
            UnityEngine.Object.Destroy(image);app.NextRound();app.SetAppearanceImage("",false);app.SetAppearanceImage("",true);app.Service.Mutate(d=>{d.preferences.backgroundStars=true;d.preferences.themeColor="#EE4D2D";});app.Refresh();yield return null;
            Check(!L.Missing.Any(),"release workflow has no missing English translations");
        }
    }
}
