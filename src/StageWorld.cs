using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DravaRio
{
    /// <summary>
    /// The audience stage: a world-space canvas 1080 units high and as wide as Target's aspect,
    /// drawn by its own perspective camera into Target. The QA code finds its parts by name, so
    /// the names below are part of the contract.
    /// </summary>
    public sealed class StageWorld : MonoBehaviour
    {
        // One canvas unit is 0.01 world units. With a 30° vertical field of view the camera stands
        // 20.15 units in front of the canvas, so the 1080 units fill its height exactly. The photo
        // sphere stands Depth units behind the canvas, so at its full radius it spans 21–74 % of
        // the frame's height, clear of the heading and footer.
        const float Unit = 0.01f, FieldOfView = 30f, SphereRadius = 390f, Depth = 735f;
        public RenderTexture Target { get; private set; }
        public Camera Camera { get; private set; }
        public Material OutputMaterial { get; private set; }
        public bool Calibration { get; set; }
        LotteryApp app;
        RectTransform canvas, content, mosaic, core, starfield, sparkle, chart;
        RawImage background;
        GameObject seams, accretion;
        Material photos, seam, halo;
        ParticleSystem ignition, paper;
        TextMeshProUGUI chartLabel;
        readonly List<RawImage> tiles = new List<RawImage>();
        readonly List<Image> stars = new List<Image>();
        readonly List<RectTransform> sparks = new List<RectTransform>();
        readonly List<Vector4> sparkPaths = new List<Vector4>();
        readonly List<Card> cards = new List<Card>();
        readonly VisualQueue faces = new VisualQueue();
        string source, built;
        ShowPhase seen;
        float seenAt = -1, drawStart, speed, angle, nextFace, celebrateAt = -100;
        int cursor;

        sealed class Card
        {
            public CanvasGroup group; public RectTransform flip; public GameObject front, back; public TextMeshProUGUI label; public float side;
        }

        float Width => canvas.sizeDelta.x;

        public void Initialize(LotteryApp owner)
        {
            app = owner;
            var stage = gameObject.AddComponent<Canvas>();
            stage.renderMode = RenderMode.WorldSpace;
            canvas = (RectTransform)transform;
            canvas.pivot = new Vector2(.5f, .5f);
            canvas.localScale = Vector3.one * Unit;
            Camera = new GameObject("Crisp stage typography").AddComponent<Camera>();
            Camera.fieldOfView = FieldOfView;
            Camera.clearFlags = CameraClearFlags.SolidColor;
            Camera.backgroundColor = Ui.Hex("140C22");
            Camera.transform.position = new Vector3(0f, 0f, -540f * Unit / Mathf.Tan(FieldOfView * Mathf.Deg2Rad / 2f));
            stage.worldCamera = Camera;
            // The LED grade; its floats follow the settings every frame in Update.
            OutputMaterial = Shaded("Stage output grade");

            // Children are drawn in order: background, stars, core, photos, content, sparkle, chart.
            background = Place(Ui.Rect(canvas, "Stage background"), .5f, .5f, .5f, .5f, 0f, 0f).gameObject.AddComponent<RawImage>();
            background.raycastTarget = false;
            starfield = Place(Ui.Rect(canvas, "Animated starfield"), 0f, 0f, 1f, 1f, 0f, 0f);
            var random = new System.Random(7);
            for (int i = 0; i < 90; i++)
            {
                float size = 2f + (float)random.NextDouble() * 3f;
                var star = Ui.Box(starfield, "Star", 0f, 0f, size, size, Color.white, false);
                star.raycastTarget = false;
                Place(star.rectTransform, (float)random.NextDouble(), (float)random.NextDouble(), -1f, 0f, size, size);
                stars.Add(star);
            }
            core = Place(Ui.Rect(canvas, "Orange pearl core"), .5f, .5f, .5f, .5f, 286f, 286f);
            core.gameObject.AddComponent<Image>().raycastTarget = false;
            mosaic = Place(Ui.Rect(canvas, "Curved photo mosaic"), .5f, .5f, .5f, .5f, 0f, 0f);
            // The sphere, its seams and the halo are shaded from the floats that Update sets.
            photos = Shaded("Curved photos");
            // Five rings of square photos on a sphere, each turned to face outward. The rotation
            // (latitude, -longitude) points the tile's forward axis at the centre.
            for (int ring = -2; ring <= 2; ring++)
            {
                int count = Mathf.RoundToInt(14f * Mathf.Cos(ring * 24f * Mathf.Deg2Rad));
                for (int j = 0; j < count; j++)
                {
                    var tile = Place(Ui.Rect(mosaic, "Photo"), .5f, .5f, .5f, .5f, 146f, 146f);
                    tile.localRotation = Quaternion.Euler(ring * 24f, -(j * 360f / count + ring * 9f), 0f);
                    tile.localPosition = tile.localRotation * new Vector3(0f, 0f, -SphereRadius);
                    var photo = tile.gameObject.AddComponent<RawImage>();
                    photo.raycastTarget = false;
                    tile.gameObject.AddComponent<MeshRenderer>().sharedMaterial = photos;
                    tiles.Add(photo);
                }
            }
            seams = Effect("Photo seam particles", seam = Shaded("Photo seams"));
            accretion = Effect("3D accretion particles", halo = Shaded("Accretion halo"));
            halo.SetFloat("_FrontOpacity", .35f);
            ignition = Effect("Ignition sparks", null).AddComponent<ParticleSystem>();
            starfield.gameObject.AddComponent<ParticleSystem>().Play();
            content = Ui.Rect(canvas, "Current stage");
            Ui.Stretch(content);
            sparkle = Place(Ui.Rect(canvas, "Warm celebration sparkle"), 0f, 0f, 1f, 1f, 0f, 0f);
            // Each spark keeps (start x, start y, velocity x, velocity y) in viewport fractions:
            // odd ones fan out from the left edge, even ones from the right.
            for (int i = 0; i < 48; i++)
            {
                float side = i % 2 == 1 ? 1f : -1f, a = (10f + (float)random.NextDouble() * 70f) * Mathf.Deg2Rad, v = .25f + (float)random.NextDouble() * .35f;
                sparkPaths.Add(new Vector4(side > 0 ? .03f : .97f, .2f + (float)random.NextDouble() * .5f, side * Mathf.Cos(a) * v, Mathf.Sin(a) * v));
                var spark = Ui.Box(sparkle, "Spark", 0f, 0f, 9f, 9f, i % 3 == 0 ? Ui.Hex("FFD27A") : Ui.Hex("FF8A4C"), true);
                spark.raycastTarget = false;
                sparks.Add(Place(spark.rectTransform, .5f, .5f, -1f, 0f, 9f, 9f));
            }
            paper = sparkle.gameObject.AddComponent<ParticleSystem>();
            sparkle.gameObject.SetActive(false);
            // The chart fills the frame in mid grey to every edge, with a tenth grid and circles
            // that must stay round on the wall.
            chart = Place(Ui.Rect(canvas, "Calibration chart"), 0f, 0f, 1f, 1f, 0f, 0f);
            chart.gameObject.AddComponent<Image>().color = new Color(.42f, .42f, .44f, 1f);
            for (int i = 0; i <= 10; i++)
            {
                Place(Ui.Box(chart, "Grid", 0f, 0f, 2f, 2f, Color.white, false).rectTransform, i / 10f, 0f, i / 10f, 1f, 3f, 0f);
                Place(Ui.Box(chart, "Grid", 0f, 0f, 2f, 2f, Color.white, false).rectTransform, 0f, i / 10f, 1f, i / 10f, 0f, 3f);
            }
            foreach (var corner in new[] { new Vector4(.5f, .5f, 0f, 0f), new Vector4(0f, 0f, 1f, 1f), new Vector4(1f, 0f, -1f, 1f), new Vector4(0f, 1f, 1f, -1f), new Vector4(1f, 1f, -1f, -1f) })
            {
                float size = corner.z == 0f ? 1000f : 300f;
                var circle = Place(Ui.Rect(chart, "Calibration circle"), corner.x, corner.y, -1f, 0f, size, size);
                circle.anchoredPosition = new Vector2(corner.z, corner.w) * 160f;
                circle.gameObject.AddComponent<CalibrationCircle>().color = Ui.Hex("FFD27A");
            }
            chartLabel = Ui.Text(chart, "", 0f, 0f, 600f, 80f, 44f, Color.white, true, TextAlignmentOptions.Center);
            Place(chartLabel.rectTransform, .5f, .5f, -1f, 0f, 600f, 80f);
            Resize(app.Settings.stageWidth, app.Settings.stageHeight);
        }

        /// <summary>A material whose floats the stage sets for its shader.</summary>
        static Material Shaded(string name) => new Material(Shader.Find("UI/Default")) { name = name };

        /// <summary>A 3D part of the sphere, drawn by its material's shader.</summary>
        GameObject Effect(string name, Material material)
        {
            var effect = new GameObject(name);
            effect.transform.SetParent(canvas, false);
            if (material) effect.AddComponent<MeshRenderer>().sharedMaterial = material;
            return effect;
        }

        /// <summary>
        /// Anchors a rect between (x0, y0) and (x1, y1) in parent fractions, centred, with the given
        /// extra size. x1 below 0 means a point anchor at (x0, y0).
        /// </summary>
        static RectTransform Place(RectTransform rect, float x0, float y0, float x1, float y1, float w, float h)
        {
            rect.anchorMin = new Vector2(x0, y0);
            rect.anchorMax = x1 < 0f ? rect.anchorMin : new Vector2(x1, y1);
            rect.pivot = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(w, h);
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Called with a new list on every refresh, so the contents are compared. The draw and the
        /// rest of the show keep separate shuffle rounds. Images.Revision is part of the key: a
        /// clear destroys the cached textures, so every photo is fetched again.
        /// </summary>
        public void SetSource(IEnumerable<Person> people)
        {
            var list = people.ToList();
            var pool = app.Phase == ShowPhase.Starting || app.Phase == ShowPhase.Spinning ? "eligible" : "all";
            var key = pool + app.Images.Revision + string.Concat(list.Select(p => p.id + p.thumbnail));
            if (key == source) return;
            source = key;
            faces.SetSource(list, pool);
            foreach (var tile in tiles) tile.texture = Face();
        }

        Texture Face()
        {
            var person = faces.Next();
            return person == null ? app.Images.DefaultAvatar : app.Images.Get(string.IsNullOrEmpty(person.thumbnail) ? person.avatar : person.thumbnail);
        }

        public void Resize(int width, int height)
        {
            if (Target && Target.width == width && Target.height == height) return;
            var old = Target;
            Target = new RenderTexture(width, height, 24) { name = "Stage target" };
            Camera.targetTexture = Target;
            Camera.aspect = width / (float)height;
            canvas.sizeDelta = new Vector2(1080f * width / height, 1080f);
            if (old) { old.Release(); Destroy(old); }
            Refresh();
        }

        public void Refresh()
        {
            var s = app.Settings;
            var art = string.IsNullOrEmpty(s.backgroundImage) ? null : app.Images.Get(s.backgroundImage);
            if (art == app.Images.Gift) art = null;
            // Cover fill: the image keeps its aspect, covers the frame and is cropped at the centre.
            background.texture = art;
            background.color = art ? Color.white : Ui.Hex("140C22");
            background.rectTransform.sizeDelta = art ? new Vector2(art.width, art.height) * Mathf.Max(Width / art.width, 1080f / art.height) : new Vector2(Width, 1080f);
            starfield.gameObject.SetActive(s.backgroundStars);
            for (int i = 0; i < stars.Count; i++) stars[i].gameObject.SetActive(!s.lowQuality || i % 3 == 0);
            for (int i = 0; i < tiles.Count; i++) tiles[i].gameObject.SetActive(!s.lowQuality || i % 2 == 0);
            core.GetComponent<Image>().color = Theme;
            // The sphere sits a little below the middle, leaving bands for the heading and footer.
            mosaic.anchoredPosition3D = core.anchoredPosition3D = new Vector3(s.offsetX * Width / 2f, -32f + s.offsetY * 540f, Depth);
            seams.transform.localPosition = accretion.transform.localPosition = ignition.transform.localPosition = mosaic.localPosition;
            chart.gameObject.SetActive(Calibration);
            chartLabel.text = Target.width + " × " + Target.height;
            Build();
        }

        Color Theme => ColorUtility.TryParseHtmlString(app.Settings.themeColor, out var color) ? color : Ui.Orange;

        /// <summary>
        /// The running round's prize during the draw, the batch's own copy in Revealing and Results,
        /// otherwise the selection.
        /// </summary>
        Prize Shown => app.Phase == ShowPhase.Revealing || app.Phase == ShowPhase.Results
            ? app.Service.CurrentBatch?.prize ?? app.SelectedPrize : app.Service.LockedPrize ?? app.SelectedPrize;

        List<Result> Winners => app.Phase == ShowPhase.Revealing || app.Phase == ShowPhase.Results
            ? app.Service.Data.Visible(app.Service.CurrentBatch) : new List<Result>();

        /// <summary>
        /// Rebuilds the phase's content only when something it shows has changed, so refreshes
        /// during a reveal leave the running cards alone.
        /// </summary>
        void Build()
        {
            var s = app.Settings;
            var prize = Shown;
            var winners = Winners;
            var phase = app.Phase;
            var key = string.Join("|", phase, Width, L.Language, prize?.id, prize?.DisplayName, prize?.DisplayTitle, prize?.DisplayDescription, prize?.image,
                s.title, s.subtitle, s.logoImage, s.themeColor, s.margin, s.offsetX, s.offsetY, app.Images.Revision, string.Concat(winners.Select(r => r.id + r.personName + r.avatar)));
            if (key == built) return;
            built = key;
            // Old parts are hidden at once, because Destroy waits for the end of the frame and
            // lookups by name must not find them.
            foreach (Transform child in content) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            cards.Clear();
            float w = Width, m = s.margin * 1080f, x = w / 2f + s.offsetX * w / 2f, y = -s.offsetY * 540f, line = Mathf.Min(w - 2f * m - 720f, 1800f);
            if (phase == ShowPhase.Intro)
            {
                Label("Opening headline", s.title, x - (w - 2f * m - 80f) / 2f, 1080f - m - 130f, w - 2f * m - 80f, 120f, 96f, Color.white, true);
                return;
            }
            if (!string.IsNullOrEmpty(s.logoImage)) Ui.Picture(content, app.Images.Get(s.logoImage), m + 30f, m + 20f, 300f, 110f).name = "Event logo";
            if (phase == ShowPhase.Ended)
            {
                Label("End screen", s.title, x - line / 2f, 360f + y, line, 190f, 110f, Color.white, true);
                Label("End screen subtitle", s.subtitle, x - line / 2f, 570f + y, line, 80f, 40f, Ui.Hex("FFD2B8"));
                return;
            }
            Label("Award eyebrow", prize?.DisplayName ?? "", x - line / 2f, 22f + m + y, line, 44f, 30f, Theme, true);
            Label("Prize headline", prize?.DisplayTitle ?? s.title, x - line / 2f, 68f + m + y, line, 72f, 58f, Color.white, true);
            if (phase == ShowPhase.Ready && prize != null)
            {
                Ui.Picture(content, app.Images.Get(prize.image), x - 235f, 250f + y, 470f, 470f).name = "Prize image";
                float width = Mathf.Min(w - 2f * m - 100f, 1500f);
                Label("Prize description", prize.DisplayDescription, x - width / 2f, 745f + y, width, 150f, 34f, Ui.Hex("FFE4D4"));
            }
            if (winners.Count > 0) Cards(winners, w, m, s.offsetX * w / 2f);
            var information = Ui.Rect(content, "Stage information", m + 30f, 1080f - m - 48f, w - 2f * m - 60f, 44f);
            Ui.Text(information, s.title, 0f, 0f, (w - 2f * m - 60f) / 2f, 44f, 28f, Color.white, true, TextAlignmentOptions.MidlineLeft);
            Ui.Text(information, s.subtitle, (w - 2f * m - 60f) / 2f, 0f, (w - 2f * m - 60f) / 2f, 44f, 22f, Ui.Hex("FFD2B8"), false, TextAlignmentOptions.MidlineRight);
            Pose();
        }

        TextMeshProUGUI Label(string name, string value, float x, float y, float w, float h, float size, Color color, bool bold = false)
        {
            var text = Ui.Text(content, value, x, y, w, h, size, color, bold, TextAlignmentOptions.Center);
            text.name = name;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = size;
            return text;
        }

        /// <summary>
        /// Lays every winner out on one screen inside the band the QA reads (y 185–985 for more
        /// than four, else 235–925; 50 from the sides), choosing the column count that gives the
        /// largest square portrait. A card is the portrait, its identifier below and 3 % padding:
        /// 1.06 portraits wide and 1.44 portraits plus 8 high.
        /// </summary>
        void Cards(List<Result> winners, float w, float m, float shift)
        {
            int n = winners.Count, columns = 1;
            float top = n > 4 ? 189f : 239f, bottom = n > 4 ? 981f : 921f, gap = 12f, best = 0f;
            float left = Mathf.Clamp(m + shift, 54f, w / 2f), right = Mathf.Clamp(w - m + shift, w / 2f, w - 54f), width = right - left, height = bottom - top;
            for (int c = 1; c <= n; c++)
            {
                int r = (n + c - 1) / c;
                float fit = Mathf.Min((width - gap * (c - 1)) / c / 1.06f, ((height - gap * (r - 1)) / r - 8f) / 1.44f);
                if (fit > best) { best = fit; columns = c; }
            }
            float size = Mathf.Min(best, 400f), cw = size * 1.06f, ch = size * 1.44f + 8f;
            int rows = (n + columns - 1) / columns;
            float y0 = top + (height - rows * ch - (rows - 1) * gap) / 2f;
            for (int i = 0; i < n; i++)
            {
                int row = i / columns, inRow = Mathf.Min(columns, n - row * columns);
                float x = left + (width - inRow * cw - (inRow - 1) * gap) / 2f + i % columns * (cw + gap);
                var rect = Ui.Rect(content, "Winner · " + winners[i].personName, x, y0 + row * (ch + gap), cw, ch);
                var card = new Card { group = rect.gameObject.AddComponent<CanvasGroup>(), side = x + cw / 2f < w / 2f ? 1f : -1f };
                Ui.Box(rect, "Card face", 0f, 0f, cw, ch, new Color(1f, 1f, 1f, .08f)).raycastTarget = false;
                card.flip = Ui.Rect(rect, "Winner flip portrait", 0f, 0f, size, size);
                card.flip.pivot = new Vector2(.5f, .5f);
                card.flip.anchoredPosition = new Vector2(cw / 2f, -(size * .03f + size / 2f));
                card.front = Portrait(card.flip, "Portrait front", app.Images.Get(winners[i].avatar, true));
                card.back = Portrait(card.flip, "Portrait back", app.Images.DefaultAvatar);
                // The back is turned half a revolution, so it reads correctly while the flip shows it.
                card.back.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                // The identifier hangs from the card's top-left pivot, so its anchored position plus
                // its text bounds measure directly against the card rect.
                card.label = Ui.Text(rect, winners[i].personName, 0f, 0f, cw - 16f, size * .33f, size * .14f, Color.white, true, TextAlignmentOptions.Center);
                card.label.name = "Winner identifier";
                card.label.enableAutoSizing = true;
                card.label.fontSizeMin = 8f;
                card.label.fontSizeMax = size * .14f;
                card.label.rectTransform.pivot = new Vector2(.5f, 1f);
                card.label.rectTransform.anchoredPosition = new Vector2(cw / 2f, -size * 1.07f);
                cards.Add(card);
            }
        }

        static GameObject Portrait(RectTransform flip, string name, Texture texture)
        {
            var rect = Ui.Rect(flip, name);
            Ui.Stretch(rect);
            var image = rect.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;
            return rect.gameObject;
        }

        /// <summary>
        /// Reveal timing by PhaseAge: cards fade in from 0.8 s showing the default avatar, turn
        /// from 1.3 s to 1.9 s (outer edges away from the camera, so they stay in view), and the
        /// identifiers fade in from 1.95 s. Faces swap by the actual camera angle.
        /// </summary>
        void Pose()
        {
            float age = app.Phase == ShowPhase.Revealing ? app.PhaseAge : 99f;
            foreach (var card in cards)
            {
                card.group.alpha = Mathf.Clamp01((age - .8f) / .25f);
                float t = Mathf.Clamp01((age - 1.3f) / .6f), turn = t * t * (3f - 2f * t);
                card.flip.localRotation = turn >= 1f ? Quaternion.identity : Quaternion.Euler(0f, card.side * 180f * (1f - turn), 0f);
                bool front = Vector3.Dot(card.flip.forward, card.flip.position - Camera.transform.position) >= 0f;
                card.front.SetActive(front);
                card.back.SetActive(!front);
                card.label.alpha = Mathf.Clamp01((age - 1.95f) / .2f);
            }
        }

        /// <summary>
        /// Fires the side bursts once; they show while the winners are on stage.
        /// </summary>
        public void Celebrate() { celebrateAt = Time.unscaledTime; paper.Play(); }

        void Update()
        {
            float now = Time.unscaledTime, dt = Time.unscaledDeltaTime, age = app.PhaseAge;
            var phase = app.Phase;
            if (phase != seen || Mathf.Abs(now - age - seenAt) > .01f)
            {
                if (phase == ShowPhase.Starting) drawStart = now - age;
                if (phase == ShowPhase.Revealing) celebrateAt = -100f;
                seen = phase; seenAt = now - age;
            }
            bool drawing = phase == ShowPhase.Starting || phase == ShowPhase.Spinning, revealing = phase == ShowPhase.Revealing;
            // The draw speeds up evenly to 100°/s over 3 s from its start, across the switch to
            // Spinning; the reveal brakes to a stop within 0.3 s.
            speed = revealing ? Mathf.MoveTowards(speed, 0f, dt * 340f) : drawing ? 100f * Mathf.Clamp01((now - drawStart) / 3f) : phase == ShowPhase.Intro ? 24f : 0f;
            angle = (angle + speed * dt) % 360f;
            mosaic.localRotation = Quaternion.Euler(0f, angle, 0f);
            float grow = phase == ShowPhase.Intro ? Mathf.Clamp01(age / 3f) : 1f;
            mosaic.localScale = Vector3.one * (.3f + .7f * grow * grow * (3f - 2f * grow));
            // Photos, halo and core leave together at 1.3 s, before any identifier is readable; the
            // seams shine only while the draw runs, the sparks only in the intro.
            mosaic.gameObject.SetActive(drawing || phase == ShowPhase.Intro || revealing && age < 1.3f);
            accretion.SetActive(mosaic.gameObject.activeSelf);
            seams.SetActive(drawing);
            core.gameObject.SetActive(drawing || revealing && age < 1.3f);
            if (phase == ShowPhase.Intro && !ignition.isPlaying) ignition.Play();
            if (phase != ShowPhase.Intro && ignition.isPlaying) ignition.Stop();
            // The shaders take world units and turns: the halo lies just outside the sphere, is
            // full once the opening is, and opens its curtain as the reveal brakes.
            float radius = SphereRadius * Unit * mosaic.localScale.x;
            photos.SetFloat("_Radius", radius);
            halo.SetFloat("_Radius", radius * 1.15f);
            halo.SetFloat("_Visibility", grow);
            halo.SetFloat("_Curtain", revealing ? Mathf.Clamp01(age / .6f) : 0f);
            halo.SetFloat("_Orbit", now * .05f % 1f);
            seam.SetFloat("_Flow", now * .3f % 1f);
            if (mosaic.gameObject.activeSelf && now >= nextFace && tiles.Count > 0)
            {
                tiles[cursor++ % tiles.Count].texture = Face();
                nextFace = now + .08f;
            }
            Pose();
            for (int i = 0; i < stars.Count; i++)
                stars[i].color = new Color(1f, .93f, .85f, .25f + .5f * (.5f + .5f * Mathf.Sin(now * (.6f + i % 7 * .2f) + i * 1.7f)));
            float burst = now - celebrateAt;
            sparkle.gameObject.SetActive((revealing || phase == ShowPhase.Results) && burst < 5f);
            if (sparkle.gameObject.activeSelf)
                for (int i = 0; i < sparks.Count; i++)
                {
                    var p = sparkPaths[i];
                    sparks[i].anchorMin = sparks[i].anchorMax = new Vector2(p.x + p.z * burst, p.y + p.w * burst - .09f * burst * burst);
                }
            var s = app.Settings;
            OutputMaterial.SetFloat("_Brightness", s.brightness);
            OutputMaterial.SetFloat("_Contrast", s.contrast);
            OutputMaterial.SetFloat("_Saturation", s.saturation);
        }
    }
}
