#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;

/// <summary>
/// Demo build gating: early access ships the pipe system + a subset of the parts browser,
/// with rewards available to supporters on Patreon.
/// </summary>
public static class DemoMode
{
    public const string PatreonUrl = "https://patreon.com/DorroRex?utm_medium=unknown&utm_source=join_link&utm_campaign=creatorshare_creator&utm_content=copyLink";

    /// <summary>Editor-only override: flip via Engine Simulation → Demo Mode toggle to test both states</summary>
    public const string EditorPrefKey = "EngineSim.DemoMode";

    /// <summary>
    /// True for early-access builds. Release builds are always in demo mode and can't be toggled.
    /// </summary>
    public static bool IsActive =>
#if UNITY_EDITOR
        EditorPrefs.GetBool(EditorPrefKey, true);
#else
        true;
#endif

    public static void OpenPatreon() => Application.OpenURL(PatreonUrl);
}
