/*
 * Builds the operator control window for a live prize draw as a screen-space overlay canvas made
 * entirely in code. Initialize creates the canvas and scaler, then calls Rebuild. Rebuild throws
 * away the previous hierarchy, draws the sidebar, header and status line, and hands off to one of
 * seven tab builders. Update runs every frame to keep the busy overlay, clock, status, phase
 * label, phase buttons, cooldown bar and stage preview current, and it calls Rebuild again when
 * the canvas size changes. Dialogs share one modal slot that Dialog replaces, and form dialogs use
 * FormSave so an exception message is shown inside the dialog and the dialog stays open.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DravaRio
{
    /// <summary>
    /// Update does nothing until Initialize has supplied both the app and the canvas. Widget fields
    /// only point into the latest Rebuild output, so every per-frame access checks for null first.
    /// </summary>
    public sealed class OperatorUi : MonoBehaviour
    {
        /// <summary>
        /// Native entry point taking minimum and default window sizes. Initialize calls it once,
        /// outside the editor only.
        /// </summary>
        [DllImport("LuckyNative")]
        static extern void LCControlConfigure(int minimumWidth, int minimumHeight, int defaultWidth, int defaultHeight);

        /// <summary>
        /// The index into this array is the tab field, and it must match the switch in Rebuild:
        /// index 0 is the live dashboard, which AllowShowKeys relies on. Entries are passed through
        /// L.T when drawn, so they also act as translation keys.
        /// </summary>
        readonly string[] tabs = {
            "现场控台", "参与人员", "奖品与加码", "开奖结果", "屏幕与声音", "资料与备份", "关于与帮助"
        };
        /// <summary>
        /// Shared floor for body text sizes, and the lower auto-size limit for prize titles in the
        /// dashboard queue.
        /// </summary>
        public const float MinimumFontSize = 16f;
        LotteryApp app;
        Canvas canvas;
        /// <summary>
        /// root holds everything Rebuild recreates. modal and busyOverlay are parented directly to
        /// the canvas instead, so they survive a Rebuild and are only moved back to the front.
        /// </summary>
        RectTransform root, body, modal, busyOverlay;
        TextMeshProUGUI busyLabel;
        /// <summary>
        /// status and clock are reassigned on every Rebuild. phaseLabel exists only on the
        /// dashboard, so it stays null on other tabs.
        /// </summary>
        TextMeshProUGUI status, clock, phaseLabel;
        /// <summary>
        /// These stay null when the dashboard shows its setup steps or another tab is open.
        /// PhaseButton then skips them.
        /// </summary>
        Button draw, reveal, next;
        Image cooldown;
        RawImage stagePreview;
        AspectRatioFitter previewFit;
        /// <summary>
        /// peoplePage and recordsPage are zero-based and persist across rebuilds. Each builder
        /// clamps them again in case its filtered list has shrunk.
        /// </summary>
        int tab = 0, peoplePage, recordsPage;
        /// <summary>
        /// lastWidth and lastHeight hold the canvas size seen by the last successful Rebuild. tick
        /// is the unscaled time at which the clock may next be redrawn.
        /// </summary>
        float lastWidth, lastHeight, tick;
        /// <summary>
        /// Expands the advanced section of the data tab. Setup step 3 on the dashboard sets it
        /// before switching tabs.
        /// </summary>
        bool showAdvancedData;
        /// <summary>
        /// Both filters start empty. IndexOf with an empty string returns 0, so an empty filter
        /// matches every name.
        /// </summary>
        string peopleSearch = "", recordFilter = "";

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a modal that has already been destroyed also
        /// reads as false.
        /// </summary>
        public bool HasModal => modal;
        public bool AllowShowKeys => tab == 0;
        /// <summary>
        /// Measured in canvas units after the CanvasScaler, not in screen pixels. Every layout
        /// coordinate in this class uses the same units.
        /// </summary>
        float Width => ((RectTransform)canvas.transform).rect.width;
        float Height => ((RectTransform)canvas.transform).rect.height;
        /// <summary>
        /// Tab builders use this as their working width.
        /// </summary>
        float BodyWidth => Width - 262f;

        /// <summary>
        /// Order matters here. The canvas and scaler must exist before Rebuild, because Width and
        /// Height read the canvas rect. ForceUpdateCanvases makes that rect reflect the scaler
        /// before the first layout. With a 1440×900 reference and Expand mode, the canvas is never
        /// smaller than the reference in either direction.
        /// </summary>
        public void Initialize(LotteryApp owner)
        {
            if(!Application.isEditor)LCControlConfigure(1280,800,1440,820);
            app = owner;
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.targetDisplay = 0;
            // A higher sorting order draws this overlay above overlay canvases that use a lower
            // order.
            canvas.sortingOrder = 50;
            gameObject.AddComponent<GraphicRaycaster>();
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1440, 900);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            Canvas.ForceUpdateCanvases();
            Rebuild();
        }

        /// <summary>
        /// Runs every frame and only updates existing widgets, except for two cases: the busy
        /// overlay is created or removed, and a full Rebuild happens when the canvas size has
        /// moved.
        /// </summary>
        void Update()
        {
            if(!app || !canvas) return;
            // Creates the busy overlay the first time the app reports busy. It goes under the
            // canvas, not root, so a Rebuild cannot remove it. The backdrop is stretched to cover
            // the whole canvas.
            if(app.Busy && !busyOverlay)
            {
                busyOverlay = Ui.Rect(canvas.transform, "Import in progress", 0, 0, 100, 40);
                Ui.Stretch(busyOverlay, 0, 0, 0, 0);
                var shade=Ui.Box(busyOverlay,"Busy backdrop",0,0,Width,Height,new Color(1,.97f,.94f,.98f));
                Ui.Stretch(shade.rectTransform,0,0,0,0);
                Ui.Text(busyOverlay,L.T("正在处理活动资料"),(Width-700)/2,Height/2-110,700,60,32,Ui.Ink,true,TextAlignmentOptions.Center);
                busyLabel=Ui.Text(busyOverlay,app.BusyText,(Width-700)/2,Height/2-25,700,60,25,Ui.Gold,align:TextAlignmentOptions.Center);
                Ui.Text(busyOverlay,L.T("保持当前窗口，处理完成后再继续操作。"),(Width-700)/2,Height/2+70,700,50,19,Ui.Muted,align:TextAlignmentOptions.Center);
            }
            // The progress text keeps changing while the overlay is up, so the label is refreshed
            // every frame.
            if(app.Busy&&busyLabel) busyLabel.text=app.BusyText;
            // The overlay is deactivated before Destroy because Destroy only takes effect at the
            // end of the frame. This hides it immediately. The same pattern is used for root and
            // the modal.
            if(!app.Busy&&busyOverlay)
            {
                busyOverlay.gameObject.SetActive(false);
                Destroy(busyOverlay.gameObject);
                busyOverlay=null;
            }
            // A tolerance of 2 canvas units stops tiny size jitter from rebuilding. For example,
            // 1440 to 1441 is ignored, but 1440 to 1443 rebuilds. Before Rebuild first gets past
            // its guard, lastWidth stays 0, so this retries every frame.
            if(Mathf.Abs(lastWidth - Width) > 2 || Mathf.Abs(lastHeight - Height) > 2) Rebuild();
            // When the stage swaps its render target, the preview follows and its aspect is
            // recomputed. For example, a 3840×960 target gives a ratio of 4.
            if(stagePreview && stagePreview.texture != app.Stage.Target)
            {
                stagePreview.texture = app.Stage.Target;
                previewFit.aspectRatio = (float)app.Stage.Target.width/app.Stage.Target.height;
            }
            if(status)status.text = app.Busy?app.BusyText:app.Status;
            // Throttles the wall-clock text to two updates per second, based on unscaled time.
            if(clock && Time.unscaledTime > tick)
            {
                clock.text = System.DateTime.Now.ToString("HH:mm:ss");
                tick = Time.unscaledTime + .5f;
            }
            // draw follows CanStartDraw. reveal opens only while spinning once the cooldown has
            // run out. next opens only on the results screen.
            PhaseButton(draw, app.CanStartDraw);
            PhaseButton(reveal, app.Phase == ShowPhase.Spinning && app.Cooldown <= 0f);
            PhaseButton(next, app.Phase == ShowPhase.Results);
            // The fill rises from 0 to 1 as Cooldown falls from 2 to 0. For example, Cooldown 1.5
            // gives 0.25. Image clamps the fill to the 0..1 range, and it drops to 0 outside the
            // spinning phase.
            if(cooldown) cooldown.fillAmount = app.Phase == ShowPhase.Spinning ? 1f - app.Cooldown/2f : 0f;
            if(phaseLabel) phaseLabel.text = PhaseText();
        }

        /// <summary>
        /// Tolerates missing buttons, because they exist only in the dashboard's normal layout. The
        /// label lookup expects the button to contain a TextMeshProUGUI child.
        /// </summary>
        static void PhaseButton(Button button, bool available)
        {
            if(!button) return;
            button.interactable = available;
            button.targetGraphic.color = available ? Ui.Orange : Ui.Hex("F3EFEB");
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.color = available ? Color.white : Ui.Hex("A3978E");
            label.fontStyle = available ? FontStyles.Bold : FontStyles.Normal;
        }

        /// <summary>
        /// In the lobby, the first applicable message wins: a preparation issue, then nothing left
        /// to draw, then a pending replacement, then rehearsal. The intro countdown is
        /// LotteryApp.IntroDuration minus PhaseAge, floored at 0. For example, a PhaseAge of 3.4 shows 4.
        /// </summary>
        string PhaseText()
        {
            // Ready-phase messages return early. If none applies, Ready falls through the chain
            // below to its final default text.
            if(app.Phase==ShowPhase.Ready)
            {
                if(!string.IsNullOrEmpty(app.PreparationIssue))return app.PreparationIssue;
                if(!app.CanStartDraw)return L.T("当前奖品已抽完或无可抽人员");
                if(app.Service.Data.PendingReplacement!=null)return L.T("原名额待补抽 · 1 位");
                if(app.Service.Store.Rehearsal)return L.T("彩排就绪 · 使用虚构人员");
            }
            // The remaining guard time uses one decimal place. For example, 1.24 displays as 1.2
            // followed by a seconds unit.
            if(app.Phase==ShowPhase.Spinning&&app.Cooldown>0)return L.T("防误触保护  ")+app.Cooldown.ToString("0.0")+" s";
            return app.Phase==ShowPhase.Intro?L.T("开场点亮 · ")+Mathf.Max(0,LotteryApp.IntroDuration-app.PhaseAge).ToString("0")+" s"
                :app.Phase==ShowPhase.Starting?L.T("正在启动能量核心")
                :app.Phase==ShowPhase.Spinning?L.T("抽奖进行中 · 可以揭晓")
                :app.Phase==ShowPhase.Revealing?L.T("结果已保存 · 正在揭晓")
                :app.Phase==ShowPhase.Results?L.F("结果停留 · 本轮 {0} 位全部同屏",app.Service.Data.Visible(app.Service.CurrentBatch).Count)
                :app.Phase==ShowPhase.Ended?L.T("活动结束 · 仍可现场加码")
                :L.T("准备就绪 · 等待开始");
        }

        /// <summary>
        /// Rebuilds the whole interface from scratch. It leaves lastWidth untouched until the
        /// service and stage exist, so Update keeps retrying until they do.
        /// </summary>
        public void Rebuild()
        {
            if(!canvas || app.Service == null || !app.Stage) return;
            lastWidth = Width; lastHeight = Height;
            // Destroying root removes every widget of the previous tab in one step. Dialogs and
            // the busy overlay are not under root.
            if(root)
            {
                root.gameObject.SetActive(false);
                Destroy(root.gameObject);
            }
            // Clears cached widgets that belonged to the old root, so Update never refreshes
            // widgets from the discarded hierarchy.
            draw = reveal = next = null;
            cooldown = null;
            phaseLabel = null;
            stagePreview = null;
            previewFit = null;
            root = Ui.Rect(canvas.transform, "Operator interface", 0, 0, 100, 40);
            Ui.Stretch(root, 0, 0, 0, 0);
            Ui.Stretch(Ui.Box(root, "Background", 0, 0, Width, Height, Ui.Hex("FFF7F1")).rectTransform, 0, 0, 0, 0);

            var sidebar = Ui.Box(root, "Navigation", 0, 0, 184, Height, Ui.Panel);
            Ui.Box(sidebar.transform,"Sidebar edge",183,0,1,Height,Ui.Border);
            Ui.Picture(sidebar.transform,Resources.Load<Texture2D>("AppIcon"),23,27,36,36);
            Ui.Text(sidebar.transform,"ohluckydraw",64,29,110,34,MinimumFontSize,Ui.Ink,true,TextAlignmentOptions.MidlineLeft);
            Ui.Text(sidebar.transform,L.T("离线 · 免费使用"),26,76,145,25,13,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            // Selection index 1 marks English as active, and 0 marks Chinese.
            Ui.ButtonGroup(sidebar.transform,"中文","EN",24,111,136,34,67,()=>app.SetLanguage("zh"),()=>app.SetLanguage("en"),L.English?1:0);
            Ui.Text(sidebar.transform,L.T("菜单"),26,155,145,24,13,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            // selected is copied per iteration because a C# for-loop variable is shared by every
            // lambda. Without the copy, every entry would capture the final value of i, which is
            // 7.
            for(int i = 0; i < tabs.Length; i++)
            {
                int selected = i;
                // Entries are 51 units apart from y 185, so the seven tabs span down to about 537.
                float y=185+i*51;
                Ui.Navigation(sidebar.transform, L.T(tabs[i]), 10, y, 164, 46, tab == i, () => { tab=selected; Rebuild(); });
            }
            // The mode block is anchored to the bottom of the canvas through Height, so it follows
            // vertical resizes on the next Rebuild.
            Ui.Box(sidebar.transform,"Mode separator",24,Height-170,136,1,Ui.Border).raycastTarget=false;
            Ui.Text(sidebar.transform,app.Service.Store.Rehearsal?L.T("●  彩排模式"):L.T("●  正式活动"),26,Height-150,145,28,14,app.Service.Store.Rehearsal?Ui.Orange:Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(sidebar.transform,L.T("数据独立保存"),26,Height-118,140,22,11,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            // Switching between live and rehearsal data is blocked while in presentation mode,
            // drawing or busy. interactable is evaluated at build time, so it reflects the state
            // at the last Rebuild.
            Ui.Button(sidebar.transform, app.Service.Store.Rehearsal ? L.T("切换至正式"):L.T("切换至彩排"), 24, Height-76, 136, 34,
                app.SwitchMode).interactable = !app.Presentation && !app.Drawing && !app.Busy;

            Ui.Text(root, L.T(tabs[tab]), 216, 31, 560, 45, 27, Ui.Ink, true);
            clock = Ui.Text(root,"",Width-285,12,255,22,11,Ui.Muted,align:TextAlignmentOptions.MidlineRight);
            // The group returns its buttons in order. Index 1 is the help button, and it gets its
            // own name.
            Ui.ButtonGroup(root,app.Presentation?L.T("演出模式 · 已开启"):L.T("进入演出模式"),"?",Width-492,44,224,36,36,app.SetPresentation,()=>HeaderHelp(false),-1,app.Presentation)[1].name="Show mode help";
            // F1's action is routed through app.Attempt, like most actions that can throw.
            Ui.ButtonGroup(root,L.T("F1 打开舞台窗口"),"?",Width-252,44,224,36,36,()=>app.Attempt(app.StageWindow.Show),()=>HeaderHelp(true))[1].name="Stage window help";

            // All tab builders draw into body. They use BodyWidth and Height for their own sizes.
            body = Ui.Rect(root, "Body", 0, 0, 100, 40);
            Ui.Stretch(body, 216, 112, 28, 58);
            Ui.Box(root,"Status rule",216,Height-45,Width-244,1,Ui.Border).raycastTarget=false;
            // Kept to one line and cut with an ellipsis, so long status messages cannot push into
            // the layout above.
            status = Ui.Text(root, app.Status, 216, Height-36, Width-244, 28, 12, Ui.Muted);
            status.textWrappingMode=TextWrappingModes.NoWrap;
            status.overflowMode=TextOverflowModes.Ellipsis;

            // Any tab index outside 0–6 would leave body empty. ShowTab clamps to prevent that.
            switch(tab)
            {
                case 0: Dashboard(); break;
                case 1: People(); break;
                case 2: Prizes(); break;
                case 3: Records(); break;
                case 4: Settings(); break;
                case 5: Files(); break;
                case 6: About(); break;
            }
            // The new root was added after the modal, so the modal has to be moved back to the
            // front. Its dialog is recentred for the current size, and the top offset never goes
            // below 12. For example, an 840-tall dialog on a 900-tall canvas sits 30 units down.
            if(modal)
            {
                modal.SetAsLastSibling();
                var mr=modal.Find("Dialog") as RectTransform;
                mr.anchoredPosition=new Vector2((Width-mr.rect.width)/2,-Mathf.Max(12,(Height-mr.rect.height)/2));
            }
            // The busy overlay goes last so it covers even an open dialog.
            if(busyOverlay)busyOverlay.SetAsLastSibling();
        }
        /// <summary>
        /// Label and value share one row. The label is left-aligned and the value is right-aligned
        /// 24 units short of the cell edge, with a thin divider near that edge.
        /// </summary>
        void Metric(Transform parent,string label,string value,float x,float width)
        {
            Ui.Text(parent,label,x,0,width-80,34,13,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(parent,value,x,0,width-24,34,24,Ui.Ink,align:TextAlignmentOptions.MidlineRight);
            Ui.Box(parent,"Metric separator",x+width-10,7,1,20,Ui.Border).raycastTarget=false;
        }

        /// <summary>
        /// The dashboard has four metrics, a clickable prize queue on the left, the stage preview
        /// with phase controls on the right, and details of the current prize below.
        /// </summary>
        void Dashboard()
        {
            var d = app.Service.Data;
            float w = BodyWidth;
            // The four metrics split BodyWidth evenly. For example, a width of 1180 gives 295 per
            // cell.
            float metricWidth=w/4;
            Metric(body,L.T("参与人员"),d.people.Count.ToString("N0"),0,metricWidth);
            Metric(body,L.T("可参与"),d.Eligible().Count.ToString("N0"),metricWidth,metricWidth);
            Metric(body,L.T("已中奖"),d.results.Count(r=>r.valid).ToString("N0"),metricWidth*2,metricWidth);
            Metric(body,L.T("剩余名额"),d.Unfilled().ToString("N0"),metricWidth*3,metricWidth);
            Ui.Box(body,"Workspace separator",0,50,w,1,Ui.Border).raycastTarget=false;
            Ui.Text(body,L.T("奖项"),0,73,140,28,MinimumFontSize,Ui.Ink,true);
            Ui.Button(body,L.T("加码 / 管理"),158,72,112,29,()=>{tab=2;Rebuild();});
            // Each prize row takes 106 units including its gap, plus 8 of padding. For example, 5
            // prizes need 538. The visible height follows the canvas height.
            var prizeList=Ui.Scroll(Ui.Rect(body,"Scrollable prize queue",0,118,270,Height-308),d.prizes.Count*106+8);
            for(int i=0;i<d.prizes.Count;i++)
            {
                var p=d.prizes[i];
                // Matches by id. When nothing is selected, the null-conditional yields null, and
                // no row is highlighted.
                bool selected=app.SelectedPrize?.id==p.id;
                var row=Ui.Box(prizeList,p.DisplayTitle,0,i*106,252,96,selected?Ui.Hex("FFEADB"):Ui.Panel,true);
                Ui.Elevate(row);
                if(selected)Ui.Box(row.transform,"Current prize indicator",0,12,2,72,Ui.Orange).raycastTarget=false;
                Ui.Picture(row.transform, app.Images.Get(p.image), 11, 23, 46, 46);
                Ui.Text(row.transform, p.DisplayName, 69, 8, 170, 28, 16, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
                var title=Ui.Text(row.transform, p.DisplayTitle, 69, 35, 170, 28, 18, Ui.Ink, align:TextAlignmentOptions.MidlineLeft);
                // The title shrinks from 18 down to the minimum font size before it is cut with an
                // ellipsis.
                title.enableAutoSizing=true;title.fontSizeMin=MinimumFontSize;title.fontSizeMax=18;
                title.textWrappingMode=TextWrappingModes.NoWrap;title.overflowMode=TextOverflowModes.Ellipsis;
                Ui.Text(row.transform, app.Service.Data.Active(p.id) + " / " + p.quantity + L.T(" 份"), 69, 66, 170, 24,
                    MinimumFontSize, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
                // The row becomes clickable by adding a Button. The id is copied into a local so
                // each listener selects its own prize.
                var click=row.gameObject.AddComponent<Button>();string id=p.id;click.onClick.AddListener(()=>app.SelectPrize(id));
            }
            if(d.prizes.Count==0)Ui.Text(prizeList,L.T("请先配置奖项"),0,10,252,50,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            float mainX=302, mainW=w-mainX;
            // The preview height is a quarter of the main width, clamped to 190–240. For example,
            // a width of 880 gives 220, and 1200 gives 240.
            float previewH=Mathf.Clamp(mainW/4f,190,240);
            Ui.Text(body,L.T("舞台画面"),mainX,73,180,28,15,Ui.Ink,align:TextAlignmentOptions.MidlineLeft);
            // The four action buttons are placed from the right edge, 164 units apart, so they
            // stay right-aligned at any width.
            Ui.Button(body,L.T("播放开场点亮"),w-644,73,152,36,app.Intro);
            Ui.Button(body,L.T("跳过开场"),w-480,73,152,36,app.SkipIntro);
            Ui.Button(body,L.T("结束画面"),w-316,73,152,36,app.EndShow);
            Ui.Button(body,L.T("导出全场结果"),w-152,73,152,36,()=>app.Export(false,false));
            var viewport=Ui.Box(body,"Program viewport",mainX,116,mainW,previewH,Ui.Hex("FFE5D5")).rectTransform;
            // FitInParent keeps the stage aspect inside the viewport, letterboxing where needed.
            // Update refreshes the ratio if the render target changes.
            stagePreview=Ui.Picture(viewport,app.Stage.Target,0,0,mainW,previewH);
            stagePreview.material=app.Stage.OutputMaterial;
            stagePreview.rectTransform.pivot=new Vector2(.5f,.5f);
            previewFit=stagePreview.gameObject.AddComponent<AspectRatioFitter>();
            previewFit.aspectMode=AspectRatioFitter.AspectMode.FitInParent;
            previewFit.aspectRatio=(float)app.Stage.Target.width/app.Stage.Target.height;
            // Every row below the preview is placed relative to its height, so a taller preview
            // pushes the controls down.
            float phaseY=134+previewH;
            phaseLabel=Ui.Text(body,PhaseText(),mainX,phaseY,mainW,36,23,Ui.Ink,align:TextAlignmentOptions.MidlineLeft);
            // Three equal buttons with two 12-unit gaps. For example, a main width of 900 gives
            // buttons 292 wide.
            float buttonY=phaseY+48,buttonGap=12,buttonW=(mainW-buttonGap*2)/3f;
            // While Ready with a preparation issue, setup shortcuts replace the draw controls.
            // draw, reveal, next and cooldown then stay null, as Rebuild left them, so Update
            // skips them.
            bool showSetupSteps=app.Phase==ShowPhase.Ready&&!string.IsNullOrEmpty(app.PreparationIssue);
            if(showSetupSteps)
            {
                // The trailing flag is true for step 1 only when the roster is empty, and for step
                // 2 only when there are people but no prizes. This marks the next step to take.
                Ui.Button(body,L.T("1. 导入名单"),mainX,buttonY,buttonW,54,()=>ShowTab(1),d.people.Count==0);
                Ui.Button(body,L.T("2. 设置奖品"),mainX+(buttonW+buttonGap),buttonY,buttonW,54,()=>ShowTab(2),d.people.Count>0&&d.prizes.Count==0);
                // Sets the flag before ShowTab, so the rebuilt data tab opens with its advanced
                // tools visible.
                Ui.Button(body,L.T("3. 开始前检查"),mainX+(buttonW+buttonGap)*2,buttonY,buttonW,54,() => { showAdvancedData=true; ShowTab(5); });
            }
            else
            {
                draw = Ui.Button(body,L.T("开始抽奖   SPACE"),mainX,buttonY,buttonW,54,app.StartDraw,true);
                reveal = Ui.Button(body,L.T("揭晓幸运   SPACE"),mainX+(buttonW+buttonGap),buttonY,buttonW,54,app.Reveal);
                next = Ui.Button(body,L.T("下一轮 / 继续"),mainX+(buttonW+buttonGap)*2,buttonY,buttonW,54,app.NextRound);
            }
            if(!showSetupSteps)
            {
                // The cooldown track sits just under the middle (reveal) button and matches its
                // width. Update drives the horizontal fill.
                var cooldownTrack=Ui.Box(body, "Cooldown track", mainX+buttonW+buttonGap, buttonY+60, buttonW, 2,
                    Ui.Border);
                cooldown = Ui.Box(cooldownTrack.transform, "Cooldown progress", 0, 0, buttonW, 2, Ui.Orange, true);
                cooldown.type = Image.Type.Filled; cooldown.fillMethod = Image.FillMethod.Horizontal;
            }
            Ui.Text(body,showSetupSteps?L.T("先准备名单与奖品，再完成开始前检查。"):L.T("SPACE 开始 / 揭晓    ENTER 快速显示    M 音乐"),mainX,buttonY+70,mainW,26,11,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            // Replay is enabled only if the results phase is showing at build time.
            Ui.Button(body,L.T("重播揭晓"),302,buttonY+105,152,36,app.Replay).interactable=app.Phase==ShowPhase.Results;
            Ui.Text(body,L.T("中奖者全部同屏 · 每轮最多 30 位"),470,buttonY+102,mainW-508,40,12,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(body,L.T("快速显示当前结果"),w-316,buttonY+105,152,36,app.QuickReveal);
            Ui.Button(body,L.T("压低 / 恢复音乐"),w-152,buttonY+105,152,36,app.Audio.Duck);
            float detailY=buttonY+155;
            Ui.Box(body,"Prize detail separator",mainX,detailY,mainW,1,Ui.Border).raycastTarget=false;
            // A locked prize takes precedence over the operator's selection. The details below
            // always show the prize actually in play.
            var selectedPrize=app.Service.LockedPrize??app.SelectedPrize;
            if(selectedPrize!=null)
            {
                Ui.Picture(body, app.Images.Get(selectedPrize.image,true), mainX, detailY + 25, 64, 64);
                Ui.Text(body, selectedPrize.DisplayName+" · "+selectedPrize.DisplayTitle, mainX + 86, detailY+18,
                    mainW - 100, 33, 20, Ui.Ink, align:TextAlignmentOptions.MidlineLeft);
                // The remaining count comes from the service data, so it accounts for results
                // already drawn.
                Ui.Text(body, L.T("每轮 ") + selectedPrize.batchSize + L.T(" 位   /   剩余 ") + d.Remaining(selectedPrize.id) + L.T(" 份"),
                    mainX + 86, detailY+56, mainW - 100, 25, 13, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
                Ui.Text(body,selectedPrize.DisplayDescription,mainX,detailY+97,mainW,54,14,Ui.Muted,align:TextAlignmentOptions.MidlineLeft).overflowMode=TextOverflowModes.Ellipsis;
            }
        }

        /// <summary>
        /// One dialog serves both header help buttons. The flag chooses between stage-window text
        /// and presentation-mode text.
        /// </summary>
        void HeaderHelp(bool stageWindow)
        {
            var d=Dialog(stageWindow?L.T("舞台窗口与 F1"):L.T("演出模式说明"),650,860);
            Ui.Text(d,stageWindow?L.T("显示观众舞台画面"):L.T("开启现场操作保护"),30,88,800,34,22,Ui.Orange,true,TextAlignmentOptions.MidlineLeft);
            var help=stageWindow?L.T("打开、重开或将舞台窗口显示到前面。\n\n请自行将舞台拖到扩展屏，再用绿色窗口按钮全屏。\n\nF1 仅显示窗口，不会开始抽奖、重新抽取或改变已保存结果。需要现场操作保护时，请另行开启演出模式。")
                :L.T("开启前会检查名单、头像、字形及导出目录，并显示舞台窗口。\n\n开启后，限制导入名单、恢复活动、更换目录和背景等会前操作；抽奖、临时加码和导出仍可使用。\n\n再次点击演出模式按钮可退出，请先完成当前抽奖批次。");
            Ui.Text(d,help,30,144,800,260,19,Ui.Ink,align:TextAlignmentOptions.TopLeft);
            var note=Ui.Box(d,"Help mode note",30,425,800,112,Ui.Field,true);
            Ui.Text(note.transform,L.T("演出模式与正式 / 彩排是独立设置"),16,12,768,28,19,Ui.Ink,true,TextAlignmentOptions.MidlineLeft);
            Ui.Text(note.transform,L.T("这两个入口都会沿用当前数据。正式活动前，请在左下角确认已切换至正式活动。"),16,48,768,50,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d,L.T("知道了"),595,574,235,48,CloseModal,true);
        }

        /// <summary>
        /// Generic message box that other flows reuse for results and errors. Opening it replaces
        /// any dialog already open.
        /// </summary>
        public void Message(string title, string message)
        {
            var d = Dialog(title, 430, 720);
            Ui.Text(d, message, 30, 85, 660, 245, 20, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d, L.T("知道了"), 480, 350, 205, 48, CloseModal, true);
        }

        /// <summary>
        /// Refuses during presentation by throwing inside Attempt. It creates the folder first, so
        /// opening a missing export path does not fail. It converts the full path to a file URI,
        /// whose AbsoluteUri escapes spaces and similar characters.
        /// </summary>
        void OpenExportFolder()
        {
            app.Attempt(()=>{
                if(app.Presentation)throw new InvalidOperationException(L.T("请退出演出模式后打开文件夹"));
                Directory.CreateDirectory(app.ExportDirectory);
                Application.OpenURL(new System.Uri(Path.GetFullPath(app.ExportDirectory)).AbsoluteUri);
            });
        }

        /// <summary>
        /// paths is newline-separated, and only the file names are listed. The folder is shown once
        /// underneath.
        /// </summary>
        public void ExportCompleted(string paths)
        {
            var d = Dialog(L.T("导出完成"), 430, 900);
            string fileNames=string.Join("\n",paths.Split('\n').Select(Path.GetFileName));
            Ui.Text(d, fileNames, 30, 85, 840, 80, 22, Ui.Ink, true);
            Ui.Text(d, L.T("保存位置：")+"\n"+app.ExportDirectory, 30, 181, 840, 85, MinimumFontSize, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
            var note=Ui.Text(d, app.Presentation ? L.T("演出期间可复制路径；退出演出模式后可打开文件夹。") :L.T("文件已保存在本机，可打开文件夹查看。"), 30, 278, 840, 42, MinimumFontSize, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d, L.T("打开文件夹"), 30, 340, 270, 44, OpenExportFolder).interactable = !app.Presentation;
            // Updates the note in place instead of rebuilding, so the dialog stays open after
            // copying.
            Ui.Button(d, L.T("复制路径"), 315, 340, 270, 44, () => { GUIUtility.systemCopyBuffer=app.ExportDirectory; note.text=L.T("文件夹路径已复制"); });
            Ui.Button(d, L.T("知道了"), 600, 340, 270, 44, CloseModal, true);
        }

        /// <summary>
        /// When a backup option is given, Cancel moves to the left slot and the backup button takes
        /// the middle. Each action button closes the modal before running its callback, so the
        /// callback can open its own dialog.
        /// </summary>
        public void ConfirmReset(string title, string description, string confirmLabel, Action confirmed, Action backupFirst = null, bool danger = true)
        {
            var d = Dialog(title, 500, 900);
            Ui.Text(d, description, 30, 85, 840, 275, 18, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d, L.T("取消"), backupFirst == null ? 315 : 30, 410, 270, 44, CloseModal);
            if(backupFirst != null)Ui.Button(d, L.T("先备份再清空"), 315, 410, 270, 44, () => { CloseModal(); backupFirst(); });
            Ui.Button(d, confirmLabel, 600, 410, 270, 44, () => { CloseModal(); confirmed(); }, !danger, danger);
        }

        /// <summary>
        /// The modal closes before confirmed runs. If it closed afterwards, any dialog opened by
        /// confirmed would be closed at once.
        /// </summary>
        public void Confirm(string title, string description, Action confirmed)
        {
            var d = Dialog(title, 420, 720);
            Ui.Text(d, description, 30, 85, 660, 230, 20, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d, L.T("取消"), 250, 340, 210, 48, CloseModal);
            Ui.Button(d, L.T("确认"), 475, 340, 210, 48, () => { CloseModal(); confirmed(); }, true);
        }

        /// <summary>
        /// Only one modal exists at a time, so opening a dialog first closes the current one. A
        /// full-canvas shade sits behind a centred panel with a title and close button. Callers
        /// place content on the returned rect in panel-local coordinates.
        /// </summary>
        RectTransform Dialog(string title, float height,float width=720)
        {
            CloseModal();
            modal = Ui.Rect(canvas.transform, "Modal", 0, 0, 100, 40);
            Ui.Stretch(modal, 0, 0, 0, 0);
            Ui.Stretch(Ui.Box(modal, "Shade", 0, 0, Width, Height, new Color(.36f,.12f,.05f,.3f)).rectTransform, 0, 0, 0, 0);
            var d = Ui.Box(modal, "Dialog", (Width - width) / 2, Mathf.Max(12,(Height-height)/2), width, height, Ui.Panel, true);
            Ui.Elevate(d);
            Ui.Text(d.transform, title, 30, 22, width - 110, 43, 27, Ui.Ink, true);
            Ui.Button(d.transform, "×", width - 67, 22, 36, 36, CloseModal);
            return d.rectTransform;
        }
        /// <summary>
        /// Safe to call repeatedly. With no modal it just leaves the field null.
        /// </summary>
        public void CloseModal() { if(modal) { modal.gameObject.SetActive(false); Destroy(modal.gameObject); } modal = null; }
        /// <summary>
        /// Out-of-range values are clamped. For example, 9 opens tab 6 and -1 opens tab 0.
        /// </summary>
        public void ShowTab(int value){tab=Mathf.Clamp(value,0,tabs.Length-1);Rebuild();}
        /// <summary>
        /// Accepts only integers of 1 or more. Inputs such as "0", "-3", "abc", "", or a number too
        /// large for int all throw an error prefixed with the field label.
        /// </summary>
        static int Number(TMP_InputField input, string label)
        {
            if(!int.TryParse(input.text, out int value) || value < 1) throw new InvalidOperationException(label + L.T("必须是正整数"));
            return value;
        }
        /// <summary>
        /// The dialog closes and the interface rebuilds only when action finishes without throwing.
        /// Otherwise the exception message replaces the dialog's error line and the entered values
        /// stay on screen.
        /// </summary>
        void FormSave(Action action, TextMeshProUGUI error)
        {
            try{action();CloseModal();Rebuild();}catch(Exception e){error.text=e.Message;}
        }

        void People()
        {
            // Case-insensitive substring match on the display name.
            var people = app.Service.Data.people.Where(p=>p.name.IndexOf(peopleSearch,StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            float w=BodyWidth;
            // 20 people per page, always at least one page. For example, 45 matches give 3 pages,
            // and a stored page of 5 is clamped to 2.
            int pages=Mathf.Max(1,Mathf.CeilToInt(people.Count/20f));peoplePage=Mathf.Clamp(peoplePage,0,pages-1);
            // The scroll height covers the 238-unit header area plus 86 per visible row, with at
            // most 20 rows.
            var rows=Ui.Scroll(body,238+Mathf.Min(20,people.Count)*86);
            var search=Ui.Input(rows,peopleSearch,L.T("搜索编号或姓名"),0,0,300,48);
            // The filter applies when editing ends, not on every keystroke. It resets to the first
            // page and rebuilds.
            search.onEndEdit.AddListener(v=>{peopleSearch=v;peoplePage=0;Rebuild();});
            Ui.ButtonGroup(rows,L.T("导入名单"),"?",318,0,204,44,44,ImportDialog,PeopleImportGuide)[1].name=L.T("导入说明");
            Ui.Button(rows,L.T("新增人员"),538,0,160,44,()=>PersonDialog(null));
            Ui.Text(rows,L.T("有效 ") + app.Service.Data.people.Count + L.T(" / 目标 ")+app.Service.Data.expectedPeople+L.T(" 位"),w-280,0,280,48,19,Ui.Gold,align:TextAlignmentOptions.MidlineRight);
            Ui.Button(rows,L.T("生成名单模板"),0,64,160,36,PeopleTemplate);
            Ui.Text(rows,L.T("准备 CSV 和头像文件夹，导入时选择整个资料文件夹。"),178,64,w-178,36,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(rows,L.T("表头 name,avatar；例如 000001,avatars/000001.jpg。name 填展示编号 / 姓名，avatar 填对应图片的相对路径。\nCSV 使用 UTF-8，编号按文本保存以保留前导 0；导入会替换当前模式名单，需在开奖前完成。"),0,116,w,54,15,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            int row=0;
            foreach(var person in people.Skip(peoplePage*20).Take(20))
            {
                // Rows are stacked 86 apart starting at y 190. row counts the rows drawn so the
                // pager can go below them.
                var r=Ui.Box(rows,person.name,0,190+row++*86,w,76,Ui.Panel,true);
                Ui.Picture(r.transform, app.Images.Get(person.thumbnail), 12, 8, 60, 60);
                Ui.Text(r.transform, person.name, 90, 18, w-400, 40, 21, Ui.Ink, true);
                Ui.Button(r.transform, L.T("编辑 / 裁切"), w-290, 15, 130, 44, () => PersonDialog(person));
                // The delete path rechecks RosterEditable inside Attempt. It removes the person by
                // id, resets the expected count to the new roster size, and clears the image
                // cache.
                Ui.Button(r.transform, L.T("删除"), w-145, 15, 130, 44, () => Confirm(L.T("删除人员"), person.name + L.T("\n只允许在没有抽取记录时删除。"),
                    () => app.Attempt(()=>{RosterEditable();app.Service.Mutate(d=>{d.people.RemoveAll(p=>p.id==person.id);d.expectedPeople=d.people.Count;});app.Images.Clear();})), false, true);
            }
            // The pager sits just below the last drawn row.
            Pager(rows,192+row*86,peoplePage,pages,p=>{peoplePage=p;Rebuild();});
        }

        /// <summary>
        /// Reuses the template folder when a participants.csv already exists there. Otherwise it
        /// writes a new template and shows the folder that DemoFactory returns.
        /// </summary>
        void PeopleTemplate()
        {
            app.Attempt(()=>{
                string folder=Path.Combine(app.ExportDirectory,"EventInputTemplate");
                if(!File.Exists(Path.Combine(folder,"participants.csv")))folder=DemoFactory.WriteTemplate(app);
                Message(L.T("名单模板已准备"),folder+L.T("\n\n已有的 CSV 和头像文件会保留。按导入说明填写后，选择这个资料文件夹导入。"));
            });
        }

        /// <summary>
        /// Static guide dialog. Its template button runs the same template flow as the people tab.
        /// </summary>
        void PeopleImportGuide()
        {
            var d=Dialog(L.T("名单导入与头像关联"),740,900);
            Ui.Text(d,L.T("1. 准备资料文件夹"),30,82,840,32,21,Ui.Ink,true);
            Ui.Text(d,L.T("每位员工一行。将 participants.csv 和头像子文件夹放在一起；员工头像随名单一并导入。"),30,123,840,42,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            var files=Ui.Box(d,"Roster import example",30,181,840,170,Ui.Field);
            Ui.Text(files.transform,L.T("年会人员/\n  participants.csv\n  avatars/\n    000001.jpg\n    000002.jpg"),18,14,310,144,17,Ui.Ink,align:TextAlignmentOptions.TopLeft);
            Ui.Text(files.transform,L.T("participants.csv 内容：\n\nname,avatar\n000001,avatars/000001.jpg\n000002,avatars/000002.jpg"),350,14,472,144,17,Ui.Ink,align:TextAlignmentOptions.TopLeft);
            Ui.Text(d,L.T("2. 每行关联一位员工和一张照片"),30,372,840,32,21,Ui.Ink,true);
            Ui.Text(d,L.T("name 填大屏显示的编号 / 姓名；avatar 填照片相对路径。\n示例中，000001 对应 avatars 文件夹里的 000001.jpg。表头保留 name,avatar。"),30,414,840,58,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(d,L.T("3. 选择整个资料文件夹导入"),30,492,840,32,21,Ui.Ink,true);
            Ui.Text(d,L.T("正式名单先切换至正式。点击「导入名单」，选择「年会人员」文件夹并确认；\n导入完成后，在「资料与备份」点击「开始前检查」。"),30,534,840,58,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(d,L.T("CSV 使用 UTF-8；编号含前导 0 时先将表格列设为文本。每位员工只保留一行。\n导入会替换当前模式的整份名单，需要在开奖前完成。"),30,607,840,44,15,Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d,L.T("生成名单模板"),30,666,190,42,PeopleTemplate);
            Ui.Button(d,L.T("知道了"),680,666,190,42,CloseModal,true);
        }

        /// <summary>
        /// Precondition for every roster change. It throws while drawing, while busy, once any
        /// result exists, or during presentation mode.
        /// </summary>
        void RosterEditable()
        {
            if(app.Drawing||app.Busy||app.Service.Data.results.Count>0||app.Presentation)throw new InvalidOperationException(L.T("请在准备阶段维护名单，已有结果时需先明确重置结果"));
        }
        /// <summary>
        /// Checks the roster lock, then asks for a folder. An empty selection, such as a cancelled
        /// picker, does nothing. The actual import runs only after confirmation.
        /// </summary>
        void ImportDialog()
        {
            app.Attempt(()=>{
                RosterEditable();
                string dir = NativeBridge.ChooseFolder();
                if(!string.IsNullOrEmpty(dir)) Confirm(L.T("替换当前人员名单"), L.T("从以下目录读取 participants.csv，并处理头像：\n") + dir + L.T("\n成功后替换当前名单，失败保持原资料。"), () => app.ImportPeople(dir));
            });
        }

        /// <summary>
        /// A locked roster is reported in a message box instead of opening the editor. source,
        /// avatar and thumb are locals captured by the closures below, so the save handler sees
        /// whatever the picker and preview last assigned.
        /// </summary>
        void PersonDialog(Person person)
        {
            try{RosterEditable();}catch(Exception e){Message(L.T("名单已锁定"),e.Message);return;}
            var d = Dialog(person == null ? L.T("新增人员") : L.T("编辑人员与头像"), 700, 720);
            var name = Ui.Input(d, person?.name ?? "", L.T("姓名"), 30, 90, 660, 48);
            string source=person?.source??"", avatar=person?.avatar??"", thumb=person?.thumbnail??"";
            var picture=Ui.Picture(d,app.Images.Get(avatar),255,160,210,210);
            Ui.Button(d,L.T("选择本地头像（准备阶段）"),30,170,210,48,()=>{
                // Copies the chosen image into the event store under a new GUID-based path at size
                // 1536. Failures go to the status line, not to the dialog's error text.
                try{string path=NativeBridge.ChooseImage();if(!string.IsNullOrEmpty(path)){source="assets/people/"+Guid.NewGuid().ToString("N")+"_source.png";NativeBridge.Prepare(path,app.Service.Store.Resolve(source),1536,false,0,0);}}
                catch(Exception e){app.Status=e.Message;}});
            // Crop parameters start centred at zoom 1, and the three sliders overwrite them.
            float x=0,y=0,zoom=1;
            Ui.Slider(d,L.T("左右构图"),0,-1,1,30,390,195,value=>x=value);
            Ui.Slider(d,L.T("上下构图"),0,-1,1,250,390,195,value=>y=value);
            Ui.Slider(d,L.T("缩放"),1,1,3,470,390,215,value=>zoom=value);
            var error=Ui.Text(d,L.T("先选择图片，再点击预览裁切。"),30,530,660,65,MinimumFontSize,Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            // Needs a local source that does not start with the demo prefix. Each preview writes
            // new GUID-named 512 and 128 files from the same crop, so earlier previews are not
            // overwritten.
            Action preview=()=>{
                if(string.IsNullOrEmpty(source)||source.StartsWith("demo:"))throw new InvalidOperationException(L.T("请先选择本地图片"));
                string prefix="assets/people/"+Guid.NewGuid().ToString("N");avatar=prefix+".png";thumb=prefix+"_128.png";
                NativeBridge.Prepare(app.Service.Store.Resolve(source),app.Service.Store.Resolve(avatar),512,true,x,y,zoom);
                NativeBridge.Prepare(app.Service.Store.Resolve(source),app.Service.Store.Resolve(thumb),128,true,x,y,zoom);
                picture.texture=app.Images.Get(avatar,true);error.text=L.T("裁切已预览，保存后生效");
            };
            Ui.Button(d,L.T("预览裁切"),30,475,160,44,()=>{try{preview();}catch(Exception e){error.text=e.Message;}});
            // Save validates the name, then reruns the crop whenever there is no avatar yet or a
            // source is set. A new person without a chosen image therefore fails with the "choose
            // a local image" message.
            Ui.Button(d, L.T("保存人员"), 475, 615, 210, 50, () => FormSave(() => {
                RosterEditable();LotteryApp.CheckText(name.text,L.T("姓名"));if(string.IsNullOrWhiteSpace(name.text))throw new InvalidOperationException(L.T("姓名不能为空"));
                if(string.IsNullOrEmpty(avatar)||!string.IsNullOrEmpty(source))preview();
                // Editing keeps the existing id, and new entries get a fresh GUID. Mutate removes
                // any entry with that id and appends the edited one, so an edited person moves to
                // the end of the roster.
                var edited=new Person{id=person?.id??Guid.NewGuid().ToString("N"),name=name.text.Trim(),source=source,avatar=avatar,thumbnail=thumb};
                app.Service.Mutate(data=>{data.people.RemoveAll(p=>p.id==edited.id);data.people.Add(edited);data.expectedPeople=data.people.Count;});
                app.Images.Clear();
            }, error), true);
        }

        /// <summary>
        /// page is zero-based and shown one-based. On page 0 of 3, the label reads "1 / 3" and the
        /// previous button is disabled. On page 2, next is disabled.
        /// </summary>
        void Pager(Transform parent,float y,int page,int pages,Action<int> select)
        {
            Ui.Text(parent,(page+1)+" / "+pages+L.T(" 页"),0,y,140,40,MinimumFontSize,Ui.Muted);
            var previousPage=Ui.Button(parent,L.T("上一页"),150,y,110,40,()=>select(page-1));previousPage.interactable=page>0;
            var nextPage=Ui.Button(parent,L.T("下一页"),275,y,110,40,()=>select(page+1));nextPage.interactable=page<pages-1;
        }

        /// <summary>
        /// Most actions here reopen this dialog afterwards. Because Dialog replaces the current
        /// modal, that redraws it with the updated settings.
        /// </summary>
        void AppearanceDialog()
        {
            var d=Dialog(L.T("背景与活动标志"),750,940);
            Ui.Text(d,L.T("背景基色（HEX）"),30,78,240,28,18,null,false,TextAlignmentOptions.MidlineLeft);
            var color=Ui.Input(d,app.Settings.themeColor,"#EE4D2D",30,112,220,48);
            Ui.Button(d,app.Settings.backgroundStars?L.T("动态星点：开启"):L.T("动态星点：关闭"),275,112,260,48,()=>app.Attempt(()=>{app.Service.Mutate(p=>p.preferences.backgroundStars=!p.preferences.backgroundStars);AppearanceDialog();}));
            Ui.Picture(d,app.Stage.Target,30,185,880,240).name="Appearance live preview";
            Action saveColor=()=>{
                // Adds a missing leading #, requires exactly seven characters and a parsable
                // colour, and stores it in upper case. For example, "ee4d2d" is saved as
                // "#EE4D2D", while shorthand "#fff" is rejected.
                string value=color.text.Trim();if(!value.StartsWith("#"))value="#"+value;
                if(value.Length!=7||!ColorUtility.TryParseHtmlString(value,out _))throw new InvalidOperationException(L.T("请输入六位 HEX 颜色，例如 #EE4D2D"));
                app.Service.Mutate(p=>p.preferences.themeColor=value.ToUpperInvariant());
            };
            // Refused during presentation or a draw. The typed colour is saved first so reopening
            // the dialog doesn't lose it. Then either the gallery or the system picker supplies
            // the file, and the logo flag picks background or logo.
            Action<bool,bool> choose=(logo,gallery)=>app.Attempt(()=>{if(app.Presentation||app.Drawing)throw new InvalidOperationException(L.T("请在会前准备阶段更换背景和标志"));saveColor();if(gallery)Gallery(file=>app.Attempt(()=>{app.SetAppearanceImage(file,logo);AppearanceDialog();}));else{string file=NativeBridge.ChooseImage();if(!string.IsNullOrEmpty(file)){app.SetAppearanceImage(file,logo);AppearanceDialog();}}});
            Ui.Button(d,L.T("选择本地背景"),30,448,280,44,()=>choose(false,false));
            Ui.Button(d,L.T("从素材库选背景"),330,448,280,44,()=>choose(false,true));
            // An empty path with logo false restores the default background. The same empty path
            // with logo true, two lines below, removes the logo.
            Ui.Button(d,L.T("恢复默认背景"),630,448,280,44,()=>app.Attempt(()=>{saveColor();app.SetAppearanceImage("",false);AppearanceDialog();}));
            Ui.Button(d,L.T("选择活动标志"),30,508,280,44,()=>choose(true,false));
            Ui.Button(d,L.T("移除活动标志"),330,508,280,44,()=>app.Attempt(()=>{app.SetAppearanceImage("",true);AppearanceDialog();}));
            Ui.Text(d,L.T("支持 JPG / PNG。图片会复制到本地活动资料，随活动包备份。\n背景等比铺满并居中裁切；动态星点可关闭，奖品与中奖信息保持清晰。"),30,578,880,76,17,Ui.Muted);
            Ui.Button(d,L.T("保存并关闭"),665,672,245,48,()=>app.Attempt(()=>{saveColor();CloseModal();}),true);
        }

        /// <summary>
        /// Fixed-height scroll page with the application version, document links, support actions
        /// and notes.
        /// </summary>
        void About()
        {
            float w=BodyWidth;var content=Ui.Scroll(body,1150);
            Ui.Picture(content,Resources.Load<Texture2D>("AppIcon"),0,0,82,82);
            Ui.Text(content,"ohluckydraw",108,0,w-108,54,34,Ui.Ink,true,TextAlignmentOptions.MidlineLeft);
            Ui.Text(content,"Alex Morgan  ·  "+Application.version,110,57,w-110,30,18,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(content,L.T("免费商用 · 离线运行 · 无需账号"),0,115,w,45,24,Ui.Orange,true);
            Ui.Text(content,L.T("姓名、照片和开奖结果保存在本机。应用不上传这些资料，不接入广告或云端抽奖服务。"),0,180,w,70,19,Ui.Muted);
            Ui.Button(content,L.T("快速上手"),0,282,235,48,()=>LegalDocument("QuickStart",L.T("快速上手")));
            Ui.Button(content,L.T("免费使用条款"),250,282,235,48,()=>LegalDocument("UsageTerms",L.T("免费使用条款")));
            Ui.Button(content,L.T("隐私与数据"),500,282,235,48,()=>LegalDocument("Privacy",L.T("隐私与数据")));
            Ui.Button(content,L.T("第三方许可"),750,282,235,48,()=>LegalDocument("ThirdParty",L.T("第三方许可")));
            Ui.Text(content,L.T("反馈与支持"),0,380,w,44,25,Ui.Ink,true);
            Ui.Text(content,"support@ohluckydraw.example",0,440,w,38,22,Ui.Ink);
            Ui.Text(content,L.T("请说明系统版本、操作步骤和问题现象。问题报告仅包含版本、设备与数量信息，不包含姓名、照片、路径或活动文案。"),0,495,w,80,18,Ui.Muted);
            // The diagnostics file gets a UTC timestamp name, made unique by
            // StateStore.UniquePath. It records platform details and counts only.
            Ui.Button(content,L.T("导出问题报告"),0,602,260,48,()=>app.Attempt(()=>{Directory.CreateDirectory(app.ExportDirectory);string path=StateStore.UniquePath(app.ExportDirectory,"ohluckydraw-diagnostics-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"),".txt");
                File.WriteAllText(path,"ohluckydraw "+Application.version+"\nOS: "+SystemInfo.operatingSystem+"\nGPU: "+SystemInfo.graphicsDeviceName+"\nMemory MB: "+SystemInfo.systemMemorySize+"\nLanguage: "+L.Language+"\nMode: "+(app.Service.Store.Rehearsal?"rehearsal":"live")+"\nParticipants: "+app.Service.Data.people.Count+"\nPrizes: "+app.Service.Data.prizes.Count+"\nResults: "+app.Service.Data.results.Count+"\nCanvas: "+app.Stage.Target.width+"x"+app.Stage.Target.height+"\n");
                Message(L.T("问题报告已导出"),path);}));
            // Both buttons hand their targets to the operating system through Application.OpenURL.
            Ui.Button(content,L.T("打开反馈邮件"),280,602,260,48,()=>Application.OpenURL("mailto:support@ohluckydraw.example?subject=ohluckydraw%20feedback"));
            Ui.Button(content,L.T("访问官网"),560,602,260,48,()=>Application.OpenURL("https://ohluckydraw.example"));
            Ui.Text(content,L.T("活动资料与备份"),0,710,w,44,25,Ui.Ink,true);
            Ui.Text(content,L.T("CSV 用于核对中奖名单和发奖；活动包包含配置、照片和结果，用于备份或换机。\n开始前检查会核对人数、头像、缺字和名额。资料页的重置操作只在确认后执行。"),0,774,w,100,18,Ui.Muted);
            Ui.Text(content,L.T("本版本面向 macOS Apple Silicon。现场请提前彩排，并在演出前完成所有升级和素材准备。"),0,925,w,80,18,Ui.Muted);
        }

        /// <summary>
        /// Loads a text resource named after file plus a language suffix. After ForceMeshUpdate it
        /// measures the text and resizes the scroll content to fit, with a minimum of the 605-unit
        /// viewport. For example, a preferred height of 2000 gives 2035.
        /// </summary>
        void LegalDocument(string file,string title)
        {
            var d=Dialog(title,800,1000);
            var scrollRect=Ui.Rect(d,"Document scroll",30,85,940,605);
            var asset=Resources.Load<TextAsset>("Legal/"+file+(L.English?".en":".zh"));
            var rect=Ui.Scroll(scrollRect,1800);
            var text=Ui.Text(rect,asset.text,0,0,900,1800,18,Ui.Ink,align:TextAlignmentOptions.TopLeft);
            text.ForceMeshUpdate();
            float height=Mathf.Max(605,text.preferredHeight+35);
            rect.sizeDelta=new Vector2(rect.sizeDelta.x,height);text.rectTransform.sizeDelta=new Vector2(900,height);
            Ui.Button(d,L.T("知道了"),735,720,235,48,CloseModal,true);
        }

        void Prizes()
        {
            var d = app.Service.Data;float w=BodyWidth;
            // Each prize and template row takes 148 units below a 310-unit header allowance.
            var list = Ui.Scroll(body,310+(d.prizes.Count+d.templates.Count)*148);
            Ui.Text(list,L.T("现场加码，也能从容不迫。"),0,0,w-570,42,25,Ui.Ink,true);
            var setupGroup=Ui.ButtonGroup(list,L.T("新增奖品"),"?",w-556,0,204,44,44,()=>PrizeDialog(null,false),PrizeSetupGuide,-1,true);
            setupGroup[1].name=L.T("配置说明");
            Ui.Button(list,L.T("新增机动模板"),w-336,0,160,44,()=>PrizeDialog(null,true));
            // The gallery is opened only for browsing here, and its callback just redraws this
            // tab.
            Ui.Button(list,L.T("素材库"),w-160,0,160,44,()=>Gallery(_=>{tab=2;Rebuild();}));
            Ui.Text(list,L.T("新增奖品后填写总份数与每轮人数（1～30）；在奖品编辑窗点「从素材库选择」关联图片，最后保存。\n会前在「素材库 → 选择素材目录」准备 JPG / PNG；已有奖品加量点「追加」，预设模板点「激活加码」。"),0,64,w,60,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            float y=152;
            // Prizes come first, then a heading 68 units tall, then templates, all stacked 148
            // apart.
            foreach(var p in d.prizes){PrizeRow(list,p,y,false);y+=148;}
            Ui.Text(list,L.T("机动加码模板 · 激活前不占正式名额"),0,y+8,w,45,23,Ui.Gold,true);y+=68;
            foreach(var p in d.templates){PrizeRow(list,p,y,true);y+=148;}
        }

        void PrizeSetupGuide()
        {
            var d=Dialog(L.T("奖品配置与图片关联"),740,900);
            Ui.Text(d,L.T("1. 新增并填写奖品信息"),30,82,840,32,21,Ui.Ink,true);
            Ui.Text(d,L.T("点击「新增奖品」，填写奖项名称、奖品名称、描述、总份数和每轮人数。\n保存后，就可以回到现场控台选择该奖品抽取。"),30,124,840,60,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(d,L.T("2. 在奖品编辑窗关联图片"),30,206,840,32,21,Ui.Ink,true);
            Ui.Text(d,L.T("会前先在「素材库 → 选择素材目录」选择放有 JPG / PNG 的文件夹。\n进入奖品编辑窗，点「从素材库选择」并点选图片，最后点击「保存奖品」。\n员工头像由名单 CSV 关联；这里的素材库用于奖品图片。"),30,248,840,88,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(d,L.T("3. 区分总份数和每轮人数"),30,358,840,32,21,Ui.Ink,true);
            Ui.Text(d,L.T("总份数：这个奖品计划发出的总数量。每轮人数：一次开始抽奖抽出的数量（1～30）。\n例如总份数 30、每轮 10 位，分 3 轮抽完；每轮中奖者全部同屏显示。"),30,400,840,60,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(d,L.T("4. 现场追加与机动加码"),30,482,840,32,21,Ui.Ink,true);
            Ui.Text(d,L.T("已有奖品加量，点击「追加」；临时增加新奖品，点击「新增奖品」并保存。\n会前可用「新增机动模板」备好图片和文案，现场点击「激活加码」投入抽取。"),30,524,840,60,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(d,L.T("演出前准备好素材目录；演出期间直接在应用内选图。\n机动模板激活前不占正式名额；新增加码继续排除本场已抽出人员。"),30,608,840,44,15,Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d,L.T("知道了"),680,666,190,42,CloseModal,true);
        }
        /// <summary>
        /// The template flag changes the summary line and swaps the quantity, move and select
        /// buttons for a single activate button.
        /// </summary>
        void PrizeRow(Transform parent,Prize p,float y,bool template)
        {
            float w=BodyWidth;
            var row=Ui.Box(parent,p.DisplayTitle,0,y,w,132,Ui.Panel,true);
            Ui.Picture(row.transform,app.Images.Get(p.image),14,16,98,98);
            Ui.Text(row.transform,p.DisplayName+" / "+p.DisplayTitle,132,10,w-540,40,22,Ui.Ink,true,TextAlignmentOptions.MidlineLeft);
            Ui.Text(row.transform,p.DisplayDescription.Replace("\n"," "),132,55,w-540,35,15,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Text(row.transform,template?L.F("共 {0} 份 · 每轮 {1} 位",p.quantity,p.batchSize):L.F("共 {0} 份 · 每轮 {1} 位 · 有效 {2} · 待填 {3}",p.quantity,p.batchSize,app.Service.Data.Active(p.id),app.Service.Data.Remaining(p.id)),132,96,w-350,25,14,Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(row.transform,L.T("编辑"),w-285,15,80,40,()=>PrizeDialog(p,template));
            Ui.Button(row.transform,L.T("删除"),w-95,15,80,40,()=>Confirm(L.T("删除")+(template?L.T("模板"):L.T("奖品")),p.DisplayTitle,()=>app.Attempt(()=>app.Service.DeletePrize(p.id,template))),false,true);
            if(template)
            {
                // A template counts as active once any prize carries its id as templateId. Its
                // button is then disabled.
                bool active=app.Service.Data.prizes.Any(x=>x.templateId==p.id);
                var activate=Ui.Button(row.transform,active?L.T("已激活"):L.T("激活加码"),w-285,74,270,42,()=>ActivateTemplate(p),true);
                activate.interactable=!active;
            }
            else
            {
                Ui.Button(row.transform,L.T("追加"),w-190,15,80,40,()=>AddQuantity(p));
                // Swaps the prize with the one above it. The first prize, or an id no longer
                // present, leaves the order unchanged.
                Ui.Button(row.transform,L.T("上移"),w-285,74,80,40,()=>app.Attempt(()=>app.Service.Mutate(q=>{int i=q.prizes.FindIndex(x=>x.id==p.id);if(i>0){var item=q.prizes[i];q.prizes.RemoveAt(i);q.prizes.Insert(i-1,item);}})));
                // Selecting a prize here also jumps back to the dashboard.
                Ui.Button(row.transform,L.T("选择此奖品"),w-190,74,175,42,()=>{app.SelectPrize(p.id);tab=0;Rebuild();});
            }
        }
        /// <summary>
        /// Works on a copy and adds the entered amount. For example, 10 plus 5 gives 15. The
        /// service applies the copy, so the listed prize changes only if ConfigurePrize succeeds.
        /// </summary>
        void AddQuantity(Prize p)
        {
            var d=Dialog(L.T("追加奖品数量"),360,720);
            Ui.Text(d,p.DisplayTitle+L.T(" · 当前共 ")+p.quantity+L.T(" 份"),30,82,660,44,22,Ui.Ink,align:TextAlignmentOptions.MidlineLeft);
            var amount=Ui.Input(d,"1",L.T("追加多少份"),30,143,660,48);
            var error=Ui.Text(d,L.T("已有中奖记录保持不变。"),30,204,660,50,MinimumFontSize,Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d,L.T("保存加码"),475,281,210,48,()=>FormSave(()=>{Prize copy=p.Copy();copy.quantity+=Number(amount,L.T("追加数量"));app.Service.ConfigurePrize(copy,false);app.Status=L.T("追加已保存，从后续轮次生效");},error),true);
        }
        /// <summary>
        /// The amount field starts at the template's own quantity. Number rejects anything below 1.
        /// </summary>
        void ActivateTemplate(Prize template)
        {
            var d=Dialog(L.T("激活机动加码"),390,720);
            Ui.Text(d,template.DisplayName+" / "+template.DisplayTitle,30,82,660,50,22,Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            var amount=Ui.Input(d,template.quantity.ToString(),L.T("本次奖品总份数"),30,150,660,48);
            var error=Ui.Text(d,L.T("确认份数后立即进入可抽奖品列表，仍排除全部曾抽出人员。"),30,215,660,60,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d,L.T("确认激活"),475,310,210,48,()=>FormSave(()=>{app.Service.ActivateTemplate(template.id,Number(amount,L.T("数量")));app.Status=L.T("机动加码已激活");},error),true);
        }
        /// <summary>
        /// Always edits a copy. A null original starts a fresh Prize. Reopening the dialog with p
        /// from the gallery callback copies it again.
        /// </summary>
        void PrizeDialog(Prize original, bool template)
        {
            var p = original?.Copy() ?? new Prize();
            var d = Dialog(template ? L.T("机动加码模板") : L.T("设置奖品"), 840, 820);
            Ui.Text(d, L.T("奖项名称"), 30, 82, 350, 27, MinimumFontSize, Ui.Muted);
            var name = Ui.Input(d, p.DisplayName, L.T("如一等奖 / 机动加码"), 30, 115, 355, 48);
            Ui.Text(d, L.T("奖品名称"), 410, 82, 370, 27, MinimumFontSize, Ui.Muted);
            var title = Ui.Input(d, p.DisplayTitle, L.T("奖品名称"), 410, 115, 375, 48);
            Ui.Text(d, L.T("奖品描述"), 30, 180, 700, 27, MinimumFontSize, Ui.Muted);
            var description = Ui.Input(d, p.DisplayDescription, L.T("建议 1～3 行，介绍页完整展示"), 30, 215, 755, 115, true);
            Ui.Text(d, L.T("总份数 / 总中奖人数"), 30, 350, 350, 28, MinimumFontSize, Ui.Muted);
            var quantity = Ui.Input(d, p.quantity.ToString(), L.T("总份数"), 30, 385, 355, 48);
            Ui.Text(d, L.T("每轮抽取人数（1～30）"), 410, 350, 370, 28, MinimumFontSize, Ui.Muted);
            // The displayed batch size is capped at LotteryService.MaxBatchSize.
            var batch = Ui.Input(d, Mathf.Min(p.batchSize,LotteryService.MaxBatchSize).ToString(), L.T("每轮人数"), 410, 385, 375, 48);
            var picture = Ui.Picture(d, app.Images.Get(p.image,true), 30, 461, 180, 180);
            // Field values are copied into p before the gallery opens, because the gallery
            // replaces this modal and the callback rebuilds the dialog from p. Numbers are kept
            // only when they parse.
            Ui.Button(d, L.T("从素材库选择"), 235, 475, 210, 46, () => {
                p.name=name.text; p.title=title.text; p.description=description.text;
                if(int.TryParse(quantity.text,out int q))p.quantity=q;
                if(int.TryParse(batch.text,out int b))p.batchSize=b;
                Gallery(path => {
                    try {
                        if(!string.IsNullOrEmpty(path)) {
                            // The chosen picture is converted to a 1024 PNG under a new GUID name.
                            // An empty path, the gallery's generic choice, clears the image
                            // instead.
                            string relative="assets/prizes/"+Guid.NewGuid().ToString("N")+".png";
                            NativeBridge.Prepare(path,app.Service.Store.Resolve(relative),1024,false,0,0);p.image=relative;
                        }
                        else p.image="";
                        PrizeDialog(p,template);
                    } catch(Exception e) { Message(L.T("选图失败"),e.Message); }
                });
            });
            // Switches to the built-in gift image immediately, without reopening the dialog.
            Ui.Button(d, L.T("使用通用奖品图"), 235, 536, 210, 44, () => { p.image = ""; picture.texture = app.Images.Gift; });
            Ui.Text(d, L.T("总份数决定该奖品整场的中奖名额。\n每轮人数决定一次揭晓多少位，最多 30 位；头像和编号自动排版。"), 475, 475, 310, 162, MinimumFontSize, Ui.Muted, align:TextAlignmentOptions.MidlineLeft);
            var error=Ui.Text(d, L.T("演出时从素材库选图；本轮奖品不变，修改从后续轮次生效。"), 30, 665, 755, 76, 17, Ui.Gold, align:TextAlignmentOptions.MidlineLeft);
            // Trims the text fields, requires both counts to be at least 1, and checks the
            // combined text before the service applies the prize. A thrown error stays in the
            // dialog through FormSave.
            Ui.Button(d, L.T("保存奖品"), 555, 758, 230, 50, () => FormSave(() => {
                p.name=name.text.Trim();p.title=title.text.Trim();p.description=description.text.Trim();
                p.quantity=Number(quantity,L.T("总份数"));p.batchSize=Number(batch,L.T("每轮人数"));LotteryApp.CheckText(p.name+p.title+p.description,p.title);
                app.Service.ConfigurePrize(p,template);app.Status=L.T("奖品设置已保存");}, error), true);
        }

        /// <summary>
        /// Lists .png, .jpg and .jpeg files (extension compared case-insensitively) directly inside
        /// the chosen material folder, sorted by path. A missing folder gives an empty list. A read
        /// error is shown in place of the grid and stops the build.
        /// </summary>
        void Gallery(Action<string> selected)
        {
            string folder=app.Settings.materialDirectory;var d=Dialog(L.T("奖品素材库"),800,940);
            Ui.Text(d,string.IsNullOrEmpty(folder)?L.T("会前指定一个文件夹，放入备用 JPG / PNG 图片。"):folder,30,80,860,56,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            var choose=Ui.Button(d,L.T("选择素材目录"),30,148,170,44,()=>{
                // Blocked in two ways during presentation: the button is disabled, and the handler
                // also returns early with a status message.
                if(app.Presentation){app.Status=L.T("演出期间不打开系统文件选择器，请使用已准备的素材");return;}
                // Stores the new folder, then reopens the gallery so the list reflects it.
                app.Attempt(()=>{string directoryPath=NativeBridge.ChooseFolder();if(!string.IsNullOrEmpty(directoryPath)){app.Service.Mutate(data=>data.preferences.materialDirectory=directoryPath);Gallery(selected);}});});
            choose.interactable=!app.Presentation;
            Ui.Button(d,L.T("刷新目录"),215,148,170,44,()=>Gallery(selected));
            // Passes an empty string to mean the generic image. PrizeDialog treats that as
            // clearing the prize image.
            Ui.Button(d,L.T("通用奖品图"),400,148,170,44,()=>{CloseModal();selected("");});
            var listParent=Ui.Rect(d,"Material list",0,0,100,40);Ui.Stretch(listParent,30,215,30,30);string[] files;
            try{files=Directory.Exists(folder)?Directory.GetFiles(folder).Where(p=>new[]{".png",".jpg",".jpeg"}.Contains(Path.GetExtension(p).ToLowerInvariant())).OrderBy(p=>p).ToArray():Array.Empty<string>();}
            catch(Exception e){Ui.Text(listParent,e.Message,0,0,860,100,18,Ui.Gold);return;}
            // Five cells per 180-unit row, with a minimum height of 500. For example, 12 files
            // need 3 rows, or 540.
            var grid=Ui.Scroll(listParent,Mathf.Max(500,Mathf.Ceil(files.Length/5f)*180));
            if(files.Length==0)Ui.Text(grid,L.T("还没有备用图片。可使用通用图继续配置，或在会前指定素材目录。"),0,30,850,100,21,Ui.Muted);
            // Cells are filled by a coroutine so large folders don't stall the frame.
            StartCoroutine(PopulateGallery(grid,files,selected));
        }
        /// <summary>
        /// The coroutine checks before each file, and again after any thumbnail wait, that the grid
        /// and a modal still exist. Closing or replacing the dialog destroys the grid and ends the
        /// loop.
        /// </summary>
        IEnumerator PopulateGallery(RectTransform scroll,string[] files,Action<string> selected)
        {
            for(int i=0;i<files.Length;i++)
            {
                if(!scroll||!HasModal)yield break;string file=files[i];
                // Column i%5 at 174-unit steps, row i/5 at 180-unit steps. For example, file 7
                // lands at x 348, y 180.
                var cell=Ui.Box(scroll,Path.GetFileName(file),i%5*174,i/5*180,160,168,Ui.Field,true);
                string key;
                // The thumbnail cache name is the SHA-256 hex of the path plus its last-write
                // ticks. Editing the file changes the name, so an old thumbnail is not reused.
                using(var sha=SHA256.Create())
                    key="assets/material-thumbs/"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(file+File.GetLastWriteTimeUtc(file).Ticks))).Replace("-","")+".png";
                string destination=app.Service.Store.Resolve(key);
                if(!File.Exists(destination))
                {
                    // Thumbnails are generated on a worker thread while the coroutine yields each
                    // frame until the task finishes.
                    var task=Task.Run(()=>NativeBridge.Prepare(file,destination,128,false,0,0));
                    while(!task.IsCompleted)yield return null;
                    if(!scroll||!HasModal)yield break;
                    // A failed conversion leaves an unreadable label and no click handler, and the
                    // loop moves on.
                    if(task.IsFaulted){Ui.Text(cell.transform,L.T("无法读取"),10,30,140,50,MinimumFontSize,Ui.Gold);continue;}
                }
                Ui.Picture(cell.transform,app.Images.Get(key),12,10,136,116);
                Ui.Text(cell.transform,Path.GetFileName(file),10,128,140,32,13,Ui.Muted);
                var button=cell.gameObject.AddComponent<Button>();
                // Closes the gallery before handing over the full source path, so the callback can
                // open its own dialog.
                button.onClick.AddListener(()=>{CloseModal();selected(file);});
                // Yields one frame per file to spread the work out.
                yield return null;
            }
        }

        void Records()
        {
            var d = app.Service.Data;float w=BodyWidth;
            // Filters by name with the same empty-matches-all rule, and reverses so the newest
            // results come first.
            var list = d.results.Where(r=>string.IsNullOrEmpty(recordFilter)||r.personName.IndexOf(recordFilter,StringComparison.OrdinalIgnoreCase)>=0).Reverse().ToList();
            // 15 results per page, with the page clamped as in the people tab.
            int pages=Mathf.Max(1,Mathf.CeilToInt(list.Count/15f));recordsPage=Mathf.Clamp(recordsPage,0,pages-1);
            var content=Ui.Scroll(body,220+Mathf.Min(15,list.Count)*94);
            var search=Ui.Input(content,recordFilter,L.T("按编号或姓名搜索"),0,0,300,48);
            search.onEndEdit.AddListener(v=>{recordFilter=v;recordsPage=0;Rebuild();});
            Ui.Button(content,L.T("导出全部"),w-365,0,175,46,()=>app.Export(false,false));
            Ui.Button(content,L.T("导出当前奖项"),w-175,0,175,46,()=>app.Export(false,true));
            // Open replacements are those without a resolvedResultId. The history total counts
            // valid and voided results together.
            Ui.Text(content,L.T("有效 ")+d.results.Count(r=>r.valid)+L.T("  /  作废 ")+d.results.Count(r=>!r.valid)+
                L.T("  /  历史抽出 ")+d.results.Count+L.T("  /  待补任务 ")+d.replacements.Count(r=>string.IsNullOrEmpty(r.resolvedResultId)),0,65,w,38,20,Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            int i=0;
            foreach(var r in list.Skip(recordsPage*15).Take(15))
            {
                var row=Ui.Box(content,r.personName,0,120+i++*94,w,84,Ui.Panel,true);
                Ui.Picture(row.transform,app.Images.Get(r.thumbnail),12,10,64,64);
                Ui.Text(row.transform,r.personName,96,7,240,34,22,r.valid?Ui.Ink:Ui.Muted,true);
                Ui.Text(row.transform,app.Service.Data.PrizeName(r)+" / "+app.Service.Data.PrizeTitle(r),96,45,w-440,28,15,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
                Ui.Text(row.transform,r.valid?L.T("有效中奖"):L.T("作废 · ")+r.invalidReason,w-410,5,220,36,MinimumFontSize,r.valid?Ui.Gold:Ui.Orange,align:TextAlignmentOptions.MidlineLeft);
                // The stored timestamp is parsed as a DateTimeOffset and shown in local time.
                Ui.Text(row.transform,DateTimeOffset.Parse(r.time).LocalDateTime.ToString("MM-dd HH:mm:ss"),w-410,43,220,28,13,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
                var voidButton=Ui.Button(row.transform,L.T("作废并补抽"),w-175,20,160,44,()=>VoidDialog(r));
                // Only valid results can be voided, and not while a draw is running.
                voidButton.interactable=r.valid&&!app.Drawing;
            }
            Pager(content,130+i*94,recordsPage,pages,p=>{recordsPage=p;Rebuild();});
        }

        /// <summary>
        /// The reason is read before the dialog closes. Voiding then switches to the dashboard,
        /// where the replacement draw is prepared.
        /// </summary>
        void VoidDialog(Result result)
        {
            var d=Dialog(L.T("确认作废并补抽"),500,720);
            Ui.Picture(d,app.Images.Get(result.avatar,true),30,85,120,120);
            Ui.Text(d,result.personName+"\n"+app.Service.Data.PrizeName(result)+" / "+app.Service.Data.PrizeTitle(result),175,85,510,120,23,Ui.Ink,true,TextAlignmentOptions.MidlineLeft);
            var reason=Ui.Input(d,L.T("缺席"),L.T("作废原因"),30,235,655,48);
            Ui.Text(d,L.T("该人员本场不再入池。保留作废记录，奖品总份数保持不变，准备从剩余候选池单抽 1 位。"),30,300,655,90,18,Ui.Gold,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(d,L.T("取消"),240,420,215,48,CloseModal);
            Ui.Button(d,L.T("确认作废并准备补抽"),470,420,215,48,()=>{string text=reason.text;CloseModal();app.Void(result,text);tab=0;Rebuild();},true);
        }

        /// <summary>
        /// The framing, colour and audio sliders write straight into the settings object and
        /// refresh the stage or audio live. They don't go through Service.Mutate. The save button
        /// below covers only canvas size and titles.
        /// </summary>
        void Settings()
        {
            var s = app.Settings;float w=BodyWidth;var content=Ui.Scroll(body,1150);
            Ui.Text(content,L.T("舞台自适应与渲染清晰度"),0,0,w,44,25,Ui.Ink,true);
            Ui.Text(content,L.T("舞台随窗口比例自动铺满；下方参考像素仅控制清晰度。自行拖到扩展屏，绿色按钮全屏。"),0,52,w,35,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            var width = Ui.Input(content, s.stageWidth.ToString(), L.T("参考像素宽度"), 0, 105, 210, 48);
            var height = Ui.Input(content, s.stageHeight.ToString(), L.T("参考像素高度"), 226, 105, 210, 48);
            Ui.Button(content,L.T("显示 / 隐藏校准图"),452,105,220,48,()=>{app.Stage.Calibration=!app.Stage.Calibration;app.Stage.Refresh();});
            // Only fills the two fields. Nothing is stored until the save button is pressed.
            Ui.Button(content,L.T("3840×960 参考"),688,105,220,48,()=>{width.text="3840";height.text="960";app.Status=L.T("已填入参考清晰度，请点击保存；画面比例始终跟随窗口");});
            Ui.Button(content,L.T("背景与活动标志"),924,105,220,48,AppearanceDialog);
            var title = Ui.Input(content, s.title, L.T("活动标题"), 0, 176, w, 48);
            var sub = Ui.Input(content, s.subtitle, L.T("活动副标题"), 0, 240, w, 48);
            // Three sliders per row: each is (w-40)/3 wide and starts (w+20)/3 apart, leaving
            // 20-unit gaps. For example, w 1180 gives 380 wide at x 0, 400 and 800.
            Ui.Slider(content,L.T("安全边距"),s.margin,0,0.15f,0,325,(w-40)/3,v=>{s.margin=v;app.Stage.Refresh();});
            Ui.Slider(content,L.T("水平中心偏移"),s.offsetX,-0.5f,0.5f,(w+20)/3,325,(w-40)/3,v=>{s.offsetX=v;app.Stage.Refresh();});
            Ui.Slider(content,L.T("垂直中心偏移"),s.offsetY,-0.2f,0.2f,(w+20)*2/3,325,(w-40)/3,v=>{s.offsetY=v;app.Stage.Refresh();});
            Ui.Text(content,L.T("LED 画面微调"),0,430,w,44,25,Ui.Ink,true);
            Ui.Slider(content,L.T("输出亮度"),s.brightness,.4f,1.3f,0,492,(w-40)/3,v=>{s.brightness=v;});
            Ui.Slider(content,L.T("对比度"),s.contrast,.65f,1.3f,(w+20)/3,492,(w-40)/3,v=>{s.contrast=v;});
            Ui.Slider(content,L.T("饱和度"),s.saturation,.3f,1.4f,(w+20)*2/3,492,(w-40)/3,v=>{s.saturation=v;});
            Ui.Text(content,L.T("只调整观众画面，屏体物理亮度仍由现场校准。"),0,572,w,30,15,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Slider(content,L.T("背景音乐"),s.music,0,1,0,635,(w-30)/2,v=>{s.music=v;app.Audio.Apply();});
            Ui.Slider(content,L.T("音效"),s.sound,0,1,(w+30)/2,635,(w-30)/2,v=>{s.sound=v;app.Audio.Apply();});
            Ui.Button(content,s.lowQuality?L.T("画质：精简"):L.T("画质：标准"),0,743,220,46,()=>app.Attempt(()=>app.Service.Mutate(d=>d.preferences.lowQuality=!d.preferences.lowQuality)));
            Ui.Button(content,L.T("打开舞台窗口"),235,743,220,46,()=>app.Attempt(app.StageWindow.Show));
            Ui.Button(content, L.T("保存画布与活动设置"), 0, 815, 300, 52, () => app.Attempt(() => {
                // Canvas changes are refused during a draw, while the colour sliders remain
                // usable.
                if(app.Drawing)throw new InvalidOperationException(L.T("抽奖过程中可以调色和加码，修改画布请等待本批结束"));
                int sw=Number(width,L.T("宽度")), sh=Number(height,L.T("高度"));
                // Width must be 960–8192 and height 360–4320. For example, 3840×960 passes, while
                // 800 wide or 5000 high is rejected.
                if(sw<960||sw>8192||sh<360||sh>4320)throw new InvalidOperationException(L.T("画布范围为宽 960～8192、高 360～4320"));
                LotteryApp.CheckText(title.text+sub.text,L.T("活动文案"));
                // The title is cleaned with Preferences.CleanTitle, but the subtitle is stored as
                // typed.
                app.Service.Mutate(data => { data.preferences.stageWidth=sw; data.preferences.stageHeight=sh; data.preferences.title = Preferences.CleanTitle(title.text); data.preferences.subtitle = sub.text; });
                app.Status=L.T("设置已保存 · 舞台随窗口比例自动铺满");
            }), true);
            Ui.Button(content,L.T("恢复显示与声音默认值"),320,815,300,52,()=>app.ResetScope("appearance"));
            // Saving copies the current brightness, contrast and saturation into the calibrated
            // fields. Restoring copies them back.
            Ui.Button(content,L.T("保存当前校准"),640,815,210,52,()=>app.Attempt(()=>app.Service.Mutate(data=>{data.preferences.calibratedBrightness=data.preferences.brightness;data.preferences.calibratedContrast=data.preferences.contrast;data.preferences.calibratedSaturation=data.preferences.saturation;})));
            Ui.Button(content,L.T("恢复已保存校准"),870,815,210,52,()=>app.Attempt(()=>app.Service.Mutate(data=>{data.preferences.brightness=data.preferences.calibratedBrightness;data.preferences.contrast=data.preferences.calibratedContrast;data.preferences.saturation=data.preferences.calibratedSaturation;})));
            Ui.Text(content,L.T("舞台窗口关闭后，可在这里或按 F1 重新打开。移动或关闭窗口不改变当前抽奖和已保存结果。"),0,920,w,75,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
        }

        void Files()
        {
            // The initial scroll height is only a starting value. The last line sets the real
            // height from the accumulated layout.
            float w=BodyWidth;var content=Ui.Scroll(body,showAdvancedData?1900:970);
            Ui.Text(content,L.T("资料、自检与恢复"),0,0,w,44,25,Ui.Ink,true);
            Ui.Text(content,L.T("CSV 用于核对和发奖；活动包包含名单、头像、奖品和结果，用于备份、恢复或换机。"),0,54,w,66,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(content,L.T("开始前检查"),0,138,200,44,()=>app.Attempt(()=>{app.Preflight();Message(L.T("自检通过"),app.Status);}));
            Ui.Button(content,L.T("导出名单与统计"),216,138,200,44,()=>app.Export(false,false));
            Ui.Button(content,L.T("导出完整活动包"),432,138,200,44,()=>app.Export(true,false));
            Ui.Button(content,L.T("恢复活动包"),648,138,200,44,RestorePackage).interactable=!app.Presentation&&!app.Drawing&&!app.Busy;
            Ui.Text(content,L.T("开始前检查会核对人数、头像和名额；恢复活动包会替换当前模式的数据，请先备份。"),0,198,w,56,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            float yy=272;
            // The recovery confirmation appears only when the store reports a recovery is
            // required, and it pushes later sections down by 66.
            if(app.Service.Store.RecoveryRequired)
            {
                Ui.Button(content,L.T("核对并确认恢复副本"),0,yy,300,44,()=>Confirm(L.T("核对恢复副本"),L.T("恢复副本可能缺少最后一批结果。请对照主持记录与已导出文件确认，避免重复抽取。"),()=>app.Attempt(()=>app.Service.Store.ConfirmRecovery(app.Service.Data))));
                yy+=66;
            }
            Ui.Text(content,L.T("导出文件夹"),0,yy,w,32,20,Ui.Ink,true);
            Ui.Text(content,app.ExportDirectory,0,yy+40,w,54,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            Ui.Button(content,L.T("打开导出文件夹"),0,yy+106,220,44,OpenExportFolder).interactable=!app.Presentation;
            Ui.Button(content,L.T("复制导出路径"),236,yy+106,220,44,()=>{GUIUtility.systemCopyBuffer=app.ExportDirectory;app.Status=L.T("文件夹路径已复制");});
            // Refused during presentation. An empty folder choice leaves the export directory
            // unchanged.
            var set=Ui.Button(content,L.T("设置导出文件夹"),472,yy+106,220,44,()=>app.Attempt(()=>{if(app.Presentation)throw new InvalidOperationException(L.T("请在会前准备阶段修改导出目录"));string directory=NativeBridge.ChooseFolder();if(!string.IsNullOrEmpty(directory))app.Service.Mutate(data=>data.preferences.exportDirectory=directory);}));
            set.interactable=!app.Presentation;
            Ui.Text(content,app.Presentation?L.T("演出期间可继续导出和复制路径；打开或更换文件夹请先退出演出模式。"):L.T("导出文件保存在上面的文件夹。外部原图和已导出文件不受重置影响。"),0,yy+166,w,56,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            yy+=250;
            Ui.Text(content,L.T("重新抽奖"),0,yy,w,36,23,Ui.Ink,true);
            Ui.Text(content,L.T("只清空当前模式的开奖结果，保留名单、奖品和图片。清空后可以重新开始抽奖。"),0,yy+46,w,60,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            // Every reset is delegated to ResetScope with a scope name, and each is disabled
            // during presentation, drawing or busy work.
            var reset=Ui.Button(content,L.T("仅重置开奖结果"),0,yy+122,260,44,()=>app.ResetScope("results"),false,true);
            reset.interactable=!app.Presentation&&!app.Drawing&&!app.Busy;
            yy+=208;
            Ui.Button(content,showAdvancedData?L.T("收起高级数据工具"):L.T("展开高级数据工具"),0,yy,280,44,()=>{showAdvancedData=!showAdvancedData;Rebuild();});
            Ui.Text(content,L.T("人员与奖项清理、全部清空、人数核对和数据目录信息放在这里，需要时再展开。"),0,yy+56,w,60,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
            yy+=144;
            if(showAdvancedData)
            {
                Ui.Text(content,L.T("预计参与人数（用于开始前检查）"),0,yy,w,32,18,Ui.Ink,align:TextAlignmentOptions.MidlineLeft);
                var count=Ui.Input(content,app.Service.Data.expectedPeople.ToString(),L.T("目标参与人数"),0,yy+44,210,48);
                // Requires an editable roster and a count of at least 1.
                var saveCount=Ui.Button(content,L.T("保存目标人数"),226,yy+44,210,44,()=>app.Attempt(()=>{RosterEditable();var value=Number(count,L.T("目标人数"));app.Service.Mutate(d=>d.expectedPeople=value);}));
                saveCount.interactable=!app.Presentation&&!app.Drawing;
                yy+=126;
                Ui.Text(content,L.T("人员与奖项清理"),0,yy,w,36,23,Ui.Gold,true);
                Ui.Text(content,L.T("这些操作会清空关联的中奖、作废和补抽记录。全部清空会同时影响正式与彩排，确认前可先备份。"),0,yy+48,w,70,17,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
                var people=Ui.Button(content,L.T("重置人员与关联结果"),0,yy+136,300,44,()=>app.ResetScope("people"),false,true);
                people.interactable=!app.Presentation&&!app.Drawing&&!app.Busy;
                var prizes=Ui.Button(content,L.T("重置奖项与关联结果"),316,yy+136,300,44,()=>app.ResetScope("prizes"),false,true);
                prizes.interactable=!app.Presentation&&!app.Drawing&&!app.Busy;
                var all=Ui.Button(content,L.T("全部重置（正式与彩排）"),0,yy+198,330,44,()=>app.ResetScope("all"),false,true);
                all.interactable=!app.Presentation&&!app.Drawing&&!app.Busy;
                yy+=280;
                // Only enabled in rehearsal mode. After rebuilding the demo data it clears the
                // image cache and moves to the next round.
                var demo=Ui.Button(content,L.T("重建 500 人彩排资料"),0,yy,300,44,()=>Confirm(L.T("重建彩排资料"),L.T("仅替换彩排空间，不影响正式数据。"),()=>app.Attempt(()=>{DemoFactory.Create(app);app.Images.Clear();app.NextRound();})));
                demo.interactable = app.Service.Store.Rehearsal && !app.Drawing && !app.Presentation && !app.Busy;
                Ui.Text(content,L.T("仅用于恢复内置演示名单，不影响正式活动。"),0,yy+58,w,44,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
                Ui.Text(content,L.T("当前数据目录\n")+app.Service.Store.ActiveDirectory,0,yy+126,w,90,MinimumFontSize,Ui.Muted,align:TextAlignmentOptions.MidlineLeft);
                yy+=240;
            }
            // The final yy already includes every section that was drawn, so the scroll height
            // fits both the collapsed and the expanded layout.
            content.sizeDelta=new Vector2(content.sizeDelta.x,yy+12);
        }
        /// <summary>
        /// Refused during presentation or a draw. A cancelled package picker returns quietly. After
        /// confirmation it restores the package into the service, clears cached images and the
        /// selected id, moves to the next round, and asks for a new preflight check.
        /// </summary>
        void RestorePackage()
        {
            app.Attempt(()=>{
                if(app.Presentation||app.Drawing)throw new InvalidOperationException(L.T("恢复活动需在准备阶段且没有进行中批次"));
                string package=NativeBridge.ChoosePackage();if(string.IsNullOrEmpty(package))return;
                Confirm(L.T("用活动包替换当前模式数据"),package+L.T("\n将替换当前名单、奖项与开奖结果。请先导出当前活动备份。"),()=>app.Attempt(()=>{var restored=app.Service.Store.Restore(package);app.Service.ReplaceData(restored);app.Images.Clear();app.SelectedId="";app.NextRound();app.Status=L.T("活动包已恢复，请重新自检");}));
            });
        }
    }
}
