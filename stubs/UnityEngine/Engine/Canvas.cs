// Stand-in for the Unity engine (core): Canvas, CanvasGroup and CanvasScaler.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    public sealed partial class Canvas : Behaviour
    {
        float scale = 1;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public int targetDisplay { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>The CanvasScaler's factor when there is one on this canvas.</summary>
        public float scaleFactor
        {
            get => renderMode != RenderMode.WorldSpace && go.GetComponent<UI.CanvasScaler>() is UI.CanvasScaler s && s.enabled ? s.Factor : scale;
            set => scale = value;
        }

        /// <summary>A root canvas not in world space is sized and placed to the screen.</summary>
        internal bool DrivesScreen => renderMode != RenderMode.WorldSpace && (transform.parent is null || transform.parent.GetComponentInParent<Canvas>() is null);

        /// <summary>Layout is computed on read, so there is nothing to flush.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }

        /// <summary>Expand fits the reference resolution inside the screen; matching (weight 0) follows the width.</summary>
        internal float Factor
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1;
                float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
                return screenMatchMode == ScreenMatchMode.Expand ? Math.Min(w, h) : w;
            }
        }
    }
}
