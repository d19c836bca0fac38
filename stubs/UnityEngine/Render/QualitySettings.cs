// Stand-in for the Unity engine API (not Unity's code): quality settings held as set, with four
// presets ("Low", "Medium", "High", "Ultra") that set VSync, shadows and
// antialiasing.
namespace UnityEngine
{
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public enum ShadowResolution { Low = 0, Medium = 1, High = 2 }

    public sealed class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static float shadowDistance { get; set; } = 50f;

        /// <summary>Applies the preset: VSync, shadows, shadow resolution and antialiasing.</summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index < 0 || index >= 4) return;
            vSyncCount = index == 0 ? 0 : 1;
            shadows = index == 0 ? ShadowQuality.HardOnly : ShadowQuality.All;
            shadowResolution = (ShadowResolution)index;
            antiAliasing = index == 0 ? 0 : 1 << index;
            shadowDistance = 25f * (index + 1);
        }
    }
}
