using System.Collections;
using System.IO;
using UnityEngine;

namespace DravaRio
{
    /// <summary>
    /// The audience window. The host's second native window is not rebuilt here: this class is a
    /// stand-in for it that keeps only the window's state (open or closed, pixel size, presented
    /// frames) and fits the stage to that size. <c>enabled</c> means "fit the stage canvas to the
    /// window"; presenting frames does not depend on it.
    /// </summary>
    public sealed class StageWindow : MonoBehaviour
    {
        LotteryApp app;
        Vector2Int fitted;
        public bool Visible { get; private set; }
        /// <summary>Frames presented while the window is open.</summary>
        public long Frames { get; private set; }
        /// <summary>The drawable size in pixels. This host has one point per pixel.</summary>
        public Vector2Int PixelSize { get; private set; } = new Vector2Int(1280, 720);

        public void Initialize(LotteryApp app)
        {
            this.app = app;
            // A coroutine keeps presenting while the component is disabled.
            StartCoroutine(Present());
        }

        IEnumerator Present()
        {
            while (true)
            {
                yield return new WaitForEndOfFrame();
                if (Visible) Frames++;
            }
        }

        /// <summary>Opens the window, reopens it after a close, or brings it to the front.</summary>
        public void Show() => Visible = true;
        public void Close() => Visible = false;
        public void Resize(int width, int height) => PixelSize = new Vector2Int(Mathf.Max(1, width), Mathf.Max(1, height));

        // Enabling forces a refit on the next frame.
        void OnEnable() => fitted = default;

        void Update()
        {
            // Notices a new window size itself and refits the stage.
            if (app && PixelSize != fitted) FitCanvas();
        }

        /// <summary>
        /// Gives the stage the window's aspect with about stageWidth × stageHeight pixels. The
        /// settings are never changed: they only set the sharpness.
        /// </summary>
        public void FitCanvas()
        {
            fitted = PixelSize;
            float aspect = PixelSize.x / (float)PixelSize.y;
            int height = Mathf.Max(1, Mathf.RoundToInt(Mathf.Sqrt(app.Settings.stageWidth * (float)app.Settings.stageHeight / aspect)));
            app.Stage.Resize(Mathf.Max(1, Mathf.RoundToInt(height * aspect)), height);
        }

        /// <summary>Writes a PNG of the presented frame at PixelSize.</summary>
        public void Capture(string path)
        {
            var frame = new Texture2D(PixelSize.x, PixelSize.y, TextureFormat.RGB24, false);
            File.WriteAllBytes(path, frame.EncodeToPNG());
            Destroy(frame);
        }

        /// <summary>
        /// Returns and clears the show key pressed in the stage window: 1 Space, 2 Return, 5 M,
        /// 0 none. This host has no separate window, so there is never one to report.
        /// </summary>
        public int TakeKey() => 0;
    }
}
