/*
 * Runs a live prize-draw show as one Unity component that adds itself after scene load. Start
 * wires together the data service, image cache, stage, audio, operator UI and stage window. Update
 * then drives a phase machine (Intro, Ready, Starting, Spinning, Revealing, Results, Ended) on
 * unscaled time. Operator actions such as drawing, voiding, importing, exporting, resetting and
 * switching mode run through Attempt, which turns an exception into a status line and a message
 * box. Service changes and phase switches only set a dirty flag, so Update calls Refresh at most
 * once per frame to redraw the stage, audio and operator UI.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DravaRio
{
    public sealed class LotteryApp : MonoBehaviour
    {
        /// <summary>
        /// Seconds the Intro phase lasts before Update moves it to Ready on its own.
        /// </summary>
        public const float IntroDuration = 7.2f;
        public LotteryService Service { get; private set; }
        public Images Images { get; private set; }
        public StageWorld Stage { get; private set; }
        public StageWindow StageWindow { get; private set; }
        public OperatorUi View { get; private set; }
        public StageAudio Audio { get; private set; }
        /// <summary>
        /// Preferences live inside the service's event data, so replacing that data in a mode
        /// switch or reset changes what this returns.
        /// </summary>
        public Preferences Settings => Service.Data.preferences;
        public ShowPhase Phase { get; private set; }
        /// <summary>
        /// Seconds since the last SetPhase. It uses unscaled time, so a Time.timeScale change does
        /// not stretch the show timings.
        /// </summary>
        public float PhaseAge => Time.unscaledTime - phaseAt;
        /// <summary>
        /// Guard window after spinning starts: 2 seconds minus the phase age, floored at zero. For
        /// example, 0.5 s into Spinning gives 1.5. Outside Spinning it is 0. Space, Return and
        /// Reveal act only once it reaches 0.
        /// </summary>
        public float Cooldown
        {
            get
            {
                if (Phase != ShowPhase.Spinning) return 0;
                return Mathf.Max(0, 2f - PhaseAge);
            }
        }

        /// <summary>
        /// Falls back to the first prize when SelectedId matches no prize, including when it is
        /// empty. It is null only when there are no prizes.
        /// </summary>
        public Prize SelectedPrize => Service.Data.prizes.FirstOrDefault(p => p.id == SelectedId) ?? Service.Data.prizes.FirstOrDefault();
        public bool Presentation, Busy;
        /// <summary>
        /// True while the draw sequence runs or while the service reports itself locked. Most setup
        /// actions refuse to run while this holds.
        /// </summary>
        public bool Drawing => Phase == ShowPhase.Starting || Phase == ShowPhase.Spinning || Phase == ShowPhase.Revealing || Service.Locked;
        public string Status = L.T("已就绪 · 建议先使用彩排数据完成演练");
        public string SelectedId = "";
        public string BusyText = "";
        /// <summary>
        /// Unscaled time of the last SetPhase; the base of PhaseAge.
        /// </summary>
        float phaseAt;
        public event Action Refreshed;
        /// <summary>
        /// dirty asks for a Refresh on the next Update. celebrated limits the reveal celebration to
        /// once per phase and is cleared by SetPhase.
        /// </summary>
        bool dirty, celebrated;
        public string DataRoot { get; private set; }
        /// <summary>
        /// Per-user data folder used when no --data-root argument is given.
        /// </summary>
        public static string DefaultDataRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "DravaRio", "DravaRio", "Activities");

        /// <summary>
        /// Runs after the first scene loads and adds the component only if none exists yet, so a
        /// scene that already holds one gets no duplicate.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (!FindAnyObjectByType<LotteryApp>())
                new GameObject("DravaRio · Application").AddComponent<LotteryApp>();
        }

        void Start()
        {
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Ui.Initialize();
            // A camera with an empty culling mask draws only its solid background. Depth -100
            // makes it render before other cameras, so the window is cleared to a fixed colour.
            var backbuffer = new GameObject("Operator window backbuffer").AddComponent<Camera>();
            backbuffer.cullingMask = 0;
            backbuffer.clearFlags = CameraClearFlags.SolidColor;
            backbuffer.backgroundColor = Ui.Hex("0A1020");
            backbuffer.depth = -100;
            if (!FindAnyObjectByType<EventSystem>())
                new GameObject("Event System", typeof(EventSystem), typeof(StandaloneInputModule));
            // The root is made absolute before any file under it is combined or written.
            // CreateDirectory does nothing if the folder already exists.
            DataRoot = Path.GetFullPath(Argument("--data-root") ?? DefaultDataRoot);
            Directory.CreateDirectory(DataRoot);
            var languagePath = Path.Combine(DataRoot, "language.txt");
            // A saved language.txt wins. Otherwise any Chinese system language picks "zh" and
            // every other language picks "en".
            var language = File.Exists(languagePath) ? File.ReadAllText(languagePath).Trim() :
                (Application.systemLanguage is SystemLanguage.Chinese or SystemLanguage.ChineseSimplified or SystemLanguage.ChineseTraditional ? "zh" : "en");
            // Under --qa-run the saved choice is ignored and --qa-language is used, defaulting to
            // "zh".
            L.Use(Argument("--qa-run") != null ? Argument("--qa-language") ?? "zh" : language);
            // The field initializer ran before the language was chosen, so its text is translated now.
            Status = L.T(Status);
            NativeBridge.SetLanguage(L.English ? 1 : 0);
            var store = new StateStore(DataRoot);
            // Rehearsal is the default. Only a mode.txt whose whole content equals "formal", with
            // no trimming, selects formal data.
            var rehearsal = !File.Exists(Path.Combine(DataRoot, "mode.txt")) || File.ReadAllText(Path.Combine(DataRoot, "mode.txt")) != "formal";
            Service = new LotteryService(store, rehearsal);
            // Changes only set the flag. The Refresh waits for Update, so several changes in one
            // frame cause a single refresh.
            Service.Changed += () => dirty = true;
            Service.Data.preferences.title = Preferences.CleanTitle(Service.Data.preferences.title);
            Images = new Images(store);
            Stage = new GameObject("DravaRio · Stage").AddComponent<StageWorld>();
            Stage.Initialize(this);
            Audio = gameObject.AddComponent<StageAudio>();
            Audio.Initialize(Settings);
            View = new GameObject("DravaRio · Operator").AddComponent<OperatorUi>();
            View.Initialize(this);
            // Demo data is created only on a rehearsal run with no state file yet.
            if (!File.Exists(store.StatePath) && rehearsal) DemoFactory.Create(this);
            // Selection order: the prize of a pending replacement draw, then the first prize with
            // places left, then empty, which SelectedPrize maps to the first prize.
            SelectedId = Service.Data.PendingReplacement?.prizeId ??
                         Service.Data.prizes.FirstOrDefault(p => Service.Data.Remaining(p.id) > 0)?.id ?? "";
            // A batch that was drawn but never marked displayed means the previous session stopped
            // mid-show. It is reopened directly in Results so its winners appear again.
            var pending = Service.Data.batches.LastOrDefault(b => !b.displayed);
            if (pending != null)
            {
                Service.SelectBatch(pending.id);
                SetPhase(ShowPhase.Results);
                Status = L.T("已恢复未完成批次，本批中奖者将全部同屏展示，可直接继续或重播");
            }
            else SetPhase(ShowPhase.Ready);
            Refresh();
            // The recovery notice replaces any status set above and is also shown as a message
            // box.
            if (Service.Store.RecoveryRequired)
            {
                Status = Service.Store.RecoveryNotice;
                View.Message(L.T("数据需要恢复核对"), Status);
            }
            StageWindow = gameObject.AddComponent<StageWindow>();
            StageWindow.Initialize(this);
            // The verification component is attached only under --qa-run.
            if (Argument("--qa-run") != null) gameObject.AddComponent<RuntimeVerification>();
        }

        /// <summary>
        /// Returns the token after the first occurrence of flag. Returns "true" when the flag is
        /// last or followed by another "--" token, and null when the flag is absent. For example,
        /// "--qa-run --qa-language en" gives "true" for --qa-run and "en" for --qa-language.
        /// </summary>
        public static string Argument(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, flag);
            if (index < 0) return null;
            return index + 1 < args.Length && !args[index + 1].StartsWith("--") ? args[index + 1] : "true";
        }

        void Update()
        {
            if (Service == null) return;
            // The flag is cleared before Refresh, so a change raised during Refresh schedules
            // another refresh on the next frame.
            if (dirty) { dirty = false; Refresh(); }
            // Timed transitions: Intro to Ready after 7.2 s, Starting to Spinning after 2.3 s.
            if (Phase == ShowPhase.Intro && PhaseAge >= IntroDuration) SetPhase(ShowPhase.Ready);
            if (Phase == ShowPhase.Starting && PhaseAge >= 2.3f) SetPhase(ShowPhase.Spinning);
            // In Revealing, the celebration and its cue fire once at 1.85 s. At 3.1 s the batch is
            // completed, and the phase moves to Results only if CompleteDisplay does not throw.
            if (Phase == ShowPhase.Revealing)
            {
                if (!celebrated && PhaseAge >= 1.85f) { celebrated = true; Stage.Celebrate(); Audio.Cue(true); }
                if (PhaseAge >= 3.1f) Attempt(() => { Service.CompleteDisplay(); SetPhase(ShowPhase.Results); });
            }
            // Keys forwarded from the stage window arrive as codes: 1 acts like Space, 2 like
            // Return and 5 like M.
            var remote = StageWindow ? StageWindow.TakeKey() : 0;
            if (Input.GetKeyDown(KeyCode.F1)) Attempt(StageWindow.Show);
            // After any focus change, the show keys stay blocked until both Space and Return are
            // up. A key held while switching windows therefore cannot trigger a draw step.
            if (releaseKeys && !Input.GetKey(KeyCode.Space) && !Input.GetKey(KeyCode.Return)) releaseKeys = false;
            // Show keys are ignored while a modal is open, while an import is busy, or while a
            // text field has focus. A space typed into a text box therefore does not start a draw.
            if (View && View.AllowShowKeys && !View.HasModal && !Busy && !Typing() && !releaseKeys)
            {
                // Space is a single advance button: in Ready it starts a draw, and in Spinning
                // after the cooldown it reveals.
                if (Input.GetKeyDown(KeyCode.Space) || remote == 1)
                {
                    if (Phase == ShowPhase.Ready) StartDraw();
                    else if (Phase == ShowPhase.Spinning && Cooldown <= 0) Reveal();
                }
                // One press goes from Spinning straight to Results. QuickReveal first reveals,
                // then sees Revealing and completes in the same call.
                if (Input.GetKeyDown(KeyCode.Return) || remote == 2)
                {
                    if (Phase == ShowPhase.Spinning && Cooldown <= 0 || Phase == ShowPhase.Revealing) QuickReveal();
                }
                if (Input.GetKeyDown(KeyCode.M) || remote == 5) Audio.Duck();
            }
        }
        /// <summary>
        /// True when the focused UI object carries a TMP_InputField.
        /// </summary>
        static bool Typing() => EventSystem.current && EventSystem.current.currentSelectedGameObject &&
            EventSystem.current.currentSelectedGameObject.GetComponent<TMPro.TMP_InputField>();
        bool releaseKeys;
        void OnApplicationFocus(bool focus) => releaseKeys = true;

        /// <summary>
        /// Each phase change restarts the phase clock and clears the celebration flag. It pins the
        /// current batch's avatars only for Revealing and Results, and passes an empty set
        /// otherwise. It also switches the stage source to eligible people during Starting and
        /// Spinning, and to everyone otherwise. The null-conditional calls tolerate parts not
        /// created yet.
        /// </summary>
        void SetPhase(ShowPhase phase)
        {
            Phase = phase; phaseAt = Time.unscaledTime; celebrated = false;
            Images?.PinResults(phase == ShowPhase.Revealing || phase == ShowPhase.Results
                ? Service.Data.Visible(Service.CurrentBatch).Select(r => r.avatar) : Enumerable.Empty<string>());
            Audio?.Transition(phase);
            Stage?.SetSource(phase == ShowPhase.Starting || phase == ShowPhase.Spinning ? Service.Data.Eligible() : Service.Data.people);
            dirty = true;
        }

        /// <summary>
        /// Does nothing before the stage exists. When the stage window is enabled, the canvas is
        /// fitted to that window; otherwise the stage takes the width and height from preferences.
        /// Refreshed is raised after the operator UI rebuilds.
        /// </summary>
        public void Refresh()
        {
            if (!Stage) return;
            Stage.SetSource(Phase == ShowPhase.Starting || Phase == ShowPhase.Spinning ? Service.Data.Eligible() : Service.Data.people);
            if (StageWindow && StageWindow.enabled) StageWindow.FitCanvas();
            else Stage.Resize(Settings.stageWidth, Settings.stageHeight);
            Stage.Refresh();
            Audio.Apply(Settings);
            View?.Rebuild();
            Refreshed?.Invoke();
        }

        /// <summary>
        /// Refused during a draw or import. The choice is written to language.txt, which Start
        /// reads on the next launch.
        /// </summary>
        public void SetLanguage(string language)
        {
            if (Drawing || Busy) { Status = L.T("请完成本轮后再切换语言"); return; }
            View.CloseModal();
            L.Use(language);
            NativeBridge.SetLanguage(L.English ? 1 : 0);
            File.WriteAllText(Path.Combine(DataRoot, "language.txt"), L.Language);
            Status = L.T("语言已切换，示例奖品跟随切换，自定义内容保持原文");
            Refresh();
        }

        /// <summary>
        /// An empty file clears the image by storing "". Otherwise the picture is converted into a
        /// new uniquely named PNG under assets/appearance, with 1024 passed for a logo and 4096 for
        /// a background. Refusal is signalled by throwing, so the message reaches the operator
        /// through the caller's error handling.
        /// </summary>
        public void SetAppearanceImage(string file, bool logo)
        {
            if (Drawing || Presentation || Busy) throw new InvalidOperationException(L.T("请在会前准备阶段更换背景和标志"));
            var relative = "";
            if (!string.IsNullOrEmpty(file))
            {
                relative = "assets/appearance/" + Guid.NewGuid().ToString("N") + ".png";
                NativeBridge.Prepare(file, Service.Store.Resolve(relative), logo ? 1024 : 4096, false, 0f, 0f, 1f);
            }
            Service.Mutate(d => { if (logo) d.preferences.logoImage = relative; else d.preferences.backgroundImage = relative; });
            Status = L.T("活动外观已保存");
        }

        /// <summary>
        /// Central error boundary. On success it marks the views dirty. On any exception it shows
        /// the message in Status, logs a warning and opens a message box. Work the action did
        /// before throwing is not rolled back.
        /// </summary>
        public void Attempt(Action action)
        {
            try { action(); dirty = true; }
            catch (Exception error) { Status = error.Message; Debug.LogWarning(error.Message); View?.Message(L.T("操作未完成"), error.Message); }
        }

        /// <summary>
        /// Busy and the CanStartDraw checks throw so the operator sees the reason, while a wrong
        /// phase returns silently. Preflight runs before Service.Begin, so a failed check leaves
        /// the phase at Ready.
        /// </summary>
        public void StartDraw() => Attempt(() =>
        {
            if (Busy) throw new InvalidOperationException(L.T("请等待当前资料处理完成"));
            if (Phase != ShowPhase.Ready) return;
            if (!CanStartDraw) throw new InvalidOperationException(string.IsNullOrEmpty(PreparationIssue) ? L.T("当前奖品已抽完或无可抽人员") : PreparationIssue);
            Preflight();
            Service.Begin(SelectedPrize?.id);
            Stage.Calibration = false; Audio.Cue(false); SetPhase(ShowPhase.Starting);
            Status = L.T("抽奖已启动 · 启动过渡后有 2 秒防误触保护");
        });

        /// <summary>
        /// The batch's avatars are pinned and requested as soon as the service produces it, and
        /// before Revealing begins. SetPhase then pins the same set again from the current batch.
        /// </summary>
        public void Reveal() => Attempt(() =>
        {
            if (Phase != ShowPhase.Spinning || Cooldown > 0) return;
            var batch = Service.Reveal();
            Images.PinResults(Service.Data.Visible(batch).Select(r => r.avatar));
            foreach (var item in Service.Data.Visible(batch)) Images.Get(item.avatar, true);
            SetPhase(ShowPhase.Revealing); Status = L.T("本批 ") + batch.slots.Count + L.T(" 位结果已安全保存");
        });

        public void QuickReveal()
        {
            if (Phase == ShowPhase.Spinning && Cooldown <= 0) Reveal();
            if (Phase == ShowPhase.Revealing) Attempt(() =>
            {
                // The cue plays here only if the timed celebration in Update has not already
                // played it.
                Service.CompleteDisplay(); if (!celebrated) Audio.Cue(true); SetPhase(ShowPhase.Results); Stage.Celebrate();
            });
        }

        /// <summary>
        /// Replays the current batch from the start of Revealing. At 3.1 s Update calls
        /// CompleteDisplay again and returns to Results.
        /// </summary>
        public void Replay()
        {
            if (Service.CurrentBatch == null || Drawing) return;
            Stage.Calibration = false; SetPhase(ShowPhase.Revealing);
        }

        /// <summary>
        /// First marks the shown batch as displayed. If any batch is still undisplayed, the oldest
        /// one is shown; Start instead picks the newest. Otherwise the prize is chosen: a pending
        /// replacement first, then the current prize unless it has no places left, then the first
        /// prize with places.
        /// </summary>
        public void NextRound()
        {
            if (Drawing) return;
            Attempt(() =>
            {
                if (Phase == ShowPhase.Results) Service.CompleteDisplay();
                var pending = Service.Data.batches.FirstOrDefault(b => !b.displayed);
                if (pending != null)
                {
                    Service.SelectBatch(pending.id);
                    SetPhase(ShowPhase.Results);
                    return;
                }
                SelectedId = Service.Data.PendingReplacement?.prizeId ?? SelectedPrize?.id ?? "";
                if (Service.Data.PendingReplacement == null && SelectedPrize != null && Service.Data.Remaining(SelectedPrize.id) == 0)
                    SelectedId = Service.Data.prizes.FirstOrDefault(p => Service.Data.Remaining(p.id) > 0)?.id ?? "";
                SetPhase(ShowPhase.Ready);
            });
        }

        public void SelectPrize(string id)
        {
            if (Drawing) return;
            // A prize cannot be chosen while any batch is undisplayed, so those winners are shown
            // before the next draw.
            if (Service.Data.batches.Any(b => !b.displayed)) { Status = L.T("请先完成未展示批次"); return; }
            SelectedId = id; SetPhase(ShowPhase.Ready);
        }
        /// <summary>
        /// EndShow, Intro and SkipIntro are ignored during a draw. Intro also restarts the 7.2 s
        /// auto-advance.
        /// </summary>
        public void EndShow() { if (!Drawing) SetPhase(ShowPhase.Ended); }
        public void Intro() { if (!Drawing) { Stage.Calibration = false; Audio.Cue(false); SetPhase(ShowPhase.Intro); } }
        public void SkipIntro() { if (Phase == ShowPhase.Intro) SetPhase(ShowPhase.Ready); }

        /// <summary>
        /// After invalidating the result, its prize is selected and the phase returns to Ready, so
        /// the next draw fills the freed place.
        /// </summary>
        public void Void(Result result, string reason) => Attempt(() =>
        {
            Service.Invalidate(result.id, reason);
            SelectedId = result.prizeId;
            SetPhase(ShowPhase.Ready);
            Status = L.T("作废已保存，该人员不再入池；准备补抽原名额 1 位");
        });

        /// <summary>
        /// Refused during a draw, an import or presentation. After confirmation the store switches
        /// sides and the image cache is emptied. mode.txt records the new side for the next launch.
        /// Results reopens if the other side's current batch is undisplayed.
        /// </summary>
        public void SwitchMode()
        {
            if (Drawing || Busy || Presentation) { Status = L.T("请先完成当前批次并退出演出模式"); return; }
            View.Confirm(Service.Store.Rehearsal ? L.T("切换至正式活动") : L.T("切换至彩排模式"),
                L.T("正式与彩排使用独立数据。切换不会清空任何一侧记录。"), () => Attempt(() =>
                {
                    Service.SwitchMode(!Service.Store.Rehearsal);
                    Images.Clear();
                    File.WriteAllText(Path.Combine(DataRoot, "mode.txt"), Service.Store.Rehearsal ? "rehearsal" : "formal");
                    SelectedId = Service.Data.PendingReplacement?.prizeId ?? Service.Data.prizes.FirstOrDefault()?.id ?? "";
                    SetPhase(Service.CurrentBatch != null && !Service.CurrentBatch.displayed ? ShowPhase.Results : ShowPhase.Ready);
                    Status = Service.Store.Rehearsal ? L.T("已进入彩排，正式记录保持完整") : L.T("已进入正式活动数据");
                }));
        }

        /// <summary>
        /// Returns the first failing check, in a fixed order; an empty string means ready. For
        /// example, 50 people, 50 expected and prize places totalling 60 stop at the total-places
        /// check.
        /// </summary>
        public string PreparationIssue
        {
            get
            {
                var data = Service.Data;
                if (Service.Store.RecoveryRequired) return L.T("待核对恢复副本");
                if (data.people.Count == 0) return L.T("待导入人员名单");
                if (data.prizes.Count == 0) return L.T("待设置奖品");
                if (data.people.Count != data.expectedPeople) return L.T("待核对参与人数");
                if (data.prizes.Sum(p => p.quantity) > data.people.Count) return L.T("待调整奖品总名额");
                return "";
            }
        }
        /// <summary>
        /// Also needs fewer results than people, and either a pending replacement or a selected
        /// prize with places left.
        /// </summary>
        public bool CanStartDraw => Phase == ShowPhase.Ready && !Busy && string.IsNullOrEmpty(PreparationIssue) &&
            Service.Data.results.Count < Service.Data.people.Count && (Service.Data.PendingReplacement != null || (SelectedPrize != null && Service.Data.Remaining(SelectedPrize.id) > 0));
        /// <summary>
        /// A stricter check than PreparationIssue. It walks every person: demo avatars are refused
        /// in formal mode, and for the others the avatar and thumbnail files must exist. Every
        /// thumbnail must load as something other than the Gift placeholder. The first failure
        /// throws. On success Status shows the head count.
        /// </summary>
        public void Preflight()
        {
            var data = Service.Data;
            if (Service.Store.RecoveryRequired) throw new InvalidOperationException(L.T("恢复副本尚未核对确认"));
            if (data.people.Count != data.expectedPeople || data.people.Count == 0) throw new InvalidOperationException(L.T("参与人数与有效名单不一致"));
            if (data.prizes.Count == 0) throw new InvalidOperationException(L.T("待设置奖品"));
            if (data.prizes.Sum(p => p.quantity) > data.people.Count) throw new InvalidOperationException(L.T("全场名额超过人员总数"));
            foreach (var person in data.people)
            {
                if (!Service.Store.Rehearsal && person.avatar.StartsWith("demo:")) throw new InvalidOperationException(L.T("正式模式不使用演示头像，请导入真实人员资料"));
                if (!person.avatar.StartsWith("demo:") && (!File.Exists(Service.Store.Resolve(person.avatar)) || !File.Exists(Service.Store.Resolve(person.thumbnail)))) throw new IOException(L.T("头像缺失：") + person.name);
                // A thumbnail that comes back as the Gift image counts as unreadable.
                if (Images.Get(person.thumbnail, false) == Images.Gift) throw new IOException(L.T("头像缓存无法读取：") + person.name);
                CheckText(person.name, person.name);
            }
            CheckText(Settings.title + Settings.subtitle, L.T("活动文案"));
            foreach (var path in new[] { Settings.backgroundImage, Settings.logoImage }.Where(s => !string.IsNullOrEmpty(s)))
                if (!File.Exists(Service.Store.Resolve(path))) throw new IOException(L.T("背景或标志图片缺失，请重新选择图片"));
            foreach (var prize in data.prizes) CheckText(prize.DisplayName + prize.DisplayTitle + prize.DisplayDescription, prize.DisplayTitle);
            Status = L.F("自检通过 · 人员 {0} 位 · 字形与头像资料可用", data.people.Count);
        }

        /// <summary>
        /// Throws when Ui.Missing returns a non-empty string, and quotes both the context and that
        /// string.
        /// </summary>
        public static void CheckText(string text, string context)
        {
            var missing = Ui.Missing(text);
            if (missing.Length > 0) throw new InvalidOperationException(L.F("字形缺失：{0} / {1}", context, missing));
        }

        /// <summary>
        /// Refused during presentation or a draw, or once any result exists. Busy is set before the
        /// coroutine starts and cleared in both the success and failure callbacks. The progress
        /// callback copies its label into BusyText.
        /// </summary>
        public void ImportPeople(string directory)
        {
            if (Presentation || Drawing || Service.Data.results.Count > 0)
            {
                View.Message(L.T("不可导入"), L.T("请在会前准备阶段导入；已有正式记录时需先明确重置开奖结果。"));
                return;
            }
            Busy = true;
            StartCoroutine(PeopleImporter.Import(directory, Service.Store,
                people =>
                {
                    Attempt(() =>
                    {
                        foreach (var person in people) CheckText(person.name, person.name);
                        // Names are glyph-checked before the list is replaced. expectedPeople is
                        // set to the imported count, so the head-count checks pass right after
                        // import.
                        Service.Mutate(d => { d.people = people; d.expectedPeople = people.Count; });
                        Images.Clear();
                        Stage.SetSource(people);
                        // Counts names used more than once. For example, A, A, B, B, B, C gives 2
                        // groups.
                        var duplicates = people.GroupBy(p => p.name).Count(g => g.Count() > 1);
                        Status = L.T("成功导入 ") + people.Count + L.T(" 位") + (duplicates > 0 ? L.T("；发现同名 ") + duplicates + L.T(" 组，请搜索姓名核对头像和编号") : L.T("；姓名与头像已处理"));
                    });
                    // Runs even when Attempt caught an error, so a failed check does not leave the
                    // app stuck in Busy.
                    Busy = false;
                    dirty = true;
                }, (_, label) => BusyText = label, error =>
                {
                    Busy = false;
                    View.Message(L.T("导入失败，原名单保持不变"), error.Message);
                    dirty = true;
                }));
        }

        public void Export(bool package, bool current = false) => Attempt(() =>
        {
            var directory = ExportDirectory;
            // A package first saves current state, so it contains the latest data. CSV export is
            // limited to the selected prize when current is true, and covers all prizes otherwise.
            if (package) Service.Store.Save(Service.Data);
            var message = package ? Service.Store.ExportPackage(directory) :
                CsvFiles.Export(Service.Data, directory, Service.Store.Rehearsal, current ? SelectedPrize?.id : null);
            Status = L.T("导出成功：") + message;
            View.ExportCompleted(message);
        });

        /// <summary>
        /// Falls back to an Exports folder under the data root when no directory is set.
        /// </summary>
        public string ExportDirectory => string.IsNullOrEmpty(Settings.exportDirectory) ? Path.Combine(DataRoot, "Exports") : Settings.exportDirectory;
        /// <summary>
        /// Toggles presentation mode. Leaving is refused during a draw. Entering needs a passing
        /// Preflight, and a probe file is written to and deleted from the export folder, so an
        /// unwritable folder fails now rather than at export time.
        /// </summary>
        public void SetPresentation() => Attempt(() =>
        {
            if (Presentation)
            {
                if (Drawing) throw new InvalidOperationException(L.T("请完成当前批次后退出演出模式"));
                Presentation = false;
                Status = L.T("已退出演出模式，可准备资料");
                return;
            }
            Preflight();
            Directory.CreateDirectory(ExportDirectory);
            var probe = Path.Combine(ExportDirectory, ".write-test");
            File.WriteAllText(probe, "ok"); File.Delete(probe);
            StageWindow.Show(); Presentation = true;
            Status = L.T("演出模式 · 舞台窗口可自行拖动，素材选择与导出均在应用内完成");
        });

        /// <summary>
        /// Scope "all", "people", "prizes" or "appearance", with anything else treated as results
        /// only. During presentation only "appearance" may proceed. For "all", the other mode's
        /// event.json is read to show its counts, and a read failure shows a warning instead.
        /// </summary>
        public void ResetScope(string scope)
        {
            if (Drawing || Busy) { Status = L.T("请先完成当前批次"); return; }
            if (Presentation && scope != "appearance")
            {
                View.Message(L.T("请先退出演出模式"), L.T("为避免演出中误清空资料，请退出演出模式后再重置数据。"));
                return;
            }
            var otherInfo = "";
            if (scope == "all")
            {
                var otherPath = Path.Combine(DataRoot, Service.Store.Rehearsal ? "Formal" : "Rehearsal", "event.json");
                try
                {
                    var other = File.Exists(otherPath) ? StateStore.Read(otherPath) : new EventData();
                    otherInfo = L.F("\n另一模式：人员 {0} · 奖品 {1} · 历史抽出 {2}", other.people.Count, other.prizes.Count, other.results.Count);
                }
                catch { otherInfo = L.T("\n另一模式数据无法读取，也将一并覆盖；建议先检查备份。"); }
            }
            var message = scope == "all" ? L.T("清空正式与彩排的名单、奖品、图片、设置和开奖结果。可先备份两种模式再清空。") :
                scope == "people" ? L.T("清空当前模式的人员、人员图片及中奖、作废和补抽记录。奖品和显示设置保留。") :
                scope == "prizes" ? L.T("清空当前模式的奖品、加码模板及中奖、作废和补抽记录。人员名单和显示设置保留。") :
                scope == "appearance" ? L.T("恢复画面、声音与校准参数。名单、奖品和开奖结果保留。") :
                L.T("清空当前模式的中奖、作废和补抽记录。名单、奖品和图片保留，可重新抽奖。");
            if (scope != "appearance") message += "\n\n" + L.F("当前模式：人员 {0} · 奖品 {1} · 历史抽出 {2}", Service.Data.people.Count, Service.Data.prizes.Count, Service.Data.results.Count) + otherInfo + L.T("\n\n外部原图和已导出的文件保留。");
            var confirmLabel = scope == "all" ? L.T("直接清空两种模式") : scope == "people" ? L.T("清空人员与关联记录") :
                scope == "prizes" ? L.T("清空奖项与关联记录") : scope == "appearance" ? L.T("恢复默认设置") : L.T("清空开奖结果");
            // For "all", the other mode is reset too: the store switches over, resets, then
            // switches back, so the operator stays on the original side.
            Action apply = () =>
            {
                Service.Reset(scope);
                if (scope == "all")
                {
                    var original = Service.Store.Rehearsal;
                    Service.SwitchMode(!original);
                    Service.Reset("all");
                    Service.SwitchMode(original);
                }
                Images.Clear(); SelectedId = ""; SetPhase(ShowPhase.Ready);
                Status = L.T("重置完成");
            };
            // The second callback backs up both modes before applying, and it is offered only for
            // "all". If the backup throws, Attempt catches it and apply does not run.
            View.ConfirmReset(scope == "appearance" ? L.T("恢复显示与声音默认值") : L.T("确认清空数据"), message, confirmLabel,
                () => Attempt(apply), scope == "all" ? () => Attempt(() => { BackupBothModes(); apply(); }) : null, scope != "appearance");
        }

        /// <summary>
        /// Saves and exports the current mode. A second StateStore on the same root then loads the
        /// opposite side. If that side needs recovery, this throws after the current export is
        /// already written.
        /// </summary>
        public void BackupBothModes()
        {
            if (Drawing || Busy || Service.Store.RecoveryRequired) throw new InvalidOperationException(L.T("请先完成批次并核对数据恢复状态"));
            Service.Store.Save(Service.Data);
            Service.Store.ExportPackage(ExportDirectory);
            var other = new StateStore(DataRoot);
            var otherData = other.Load(!Service.Store.Rehearsal);
            if (other.RecoveryRequired) throw new InvalidOperationException(L.T("另一模式数据损坏，请先恢复；当前模式备份已导出"));
            other.Save(otherData);
            other.ExportPackage(ExportDirectory);
        }

        /// <summary>
        /// Saves on quit only when data exists, no recovery is pending and no commit is pending.
        /// Any save error is swallowed because quitting continues regardless.
        /// </summary>
        void OnApplicationQuit()
        {
            if (Service?.Data != null && !Service.Store.RecoveryRequired && !Service.HasPendingCommit)
                try { Service.Store.Save(Service.Data); } catch { }
        }
    }
}
