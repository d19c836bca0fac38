using System.Collections.Generic;
using UnityEngine.UIElements;

/// <summary>
/// Semantic key → VisualElement name for the scenario spotlight, plus the resolution rule.
///
/// Names rather than object references: element names survive UXML edits that object references
/// would silently break.
/// </summary>
public static class ScenarioAnchors
{
    public const string ViewportKey = "viewport";

    /// <summary>key → element name.</summary>
    static readonly Dictionary<string, string> Map = new Dictionary<string, string>
    {
        { "viewport", "viewport" },
        // ---- shell and passive panels ----
        { "root", "root-container" },
        { "maincontent", "main-content" },
        { "footer", "footer-strip" },
        { "start.box", "ignition-box" },
        { "start.ignition", "ignition-button" },
        { "start.crank", "crank-button" },
        { "start.state", "engine-state-window" },
        { "start.log", "engine-log-container" },
        { "throttle.box", "throttle-box" },
        { "throttle.control", "throttle-control-box" },
        { "throttle.slider", "throttle-slider" },
        { "load.control", "dyno-control-box" },
        { "load.ramp", "dyno-ramp-start" },
        { "load.estop", "dyno-estop" },
        { "gear.box", "gear-box" },
        { "gear.clutch", "clutch-button" },
        { "gear.up", "gear-up-button" },
        { "gear.down", "gear-down-button" },
        { "rpm.box", "rpm-box" },
        { "temps.box", "temp-box" },
        { "values.box", "values-box" },
        { "values.lambda", "lambda-deviation-section" },
        { "values.fueltrim", "value-fuel-trim" },
        { "values.enrich", "value-enrich" },
        { "values.fuelpress", "value-fuel-pressure" },
        { "values.timing", "value-timing" },
        { "damage.box", "damage-box" },
        { "dyno.graph", "dyno-box" },
        { "turbo.box", "turbo-box" },
        // ---- topbar ----
        { "topbar", "top-bar" },
        { "tab.setup", "setup-button" },
        { "tab.fuel", "fuel-button" },
        { "tab.ignition", "ignition-table-button" },
        { "tab.lambda", "lambda-table-button" },
        { "tab.options", "options-button" },
        { "tab.boost", "boost-page-button" },
        { "tab.reset", "utility-button-reset" },
        // ---- pages ----
        { "page.setup", "setup-page" },
        { "setup.head", "head-dropdown" },
        { "setup.cam", "camshaft-dropdown" },
        { "setup.intake", "intake-dropdown" },
        { "setup.exhaust", "exhaust-dropdown" },
        { "setup.injector", "fuelinjector-dropdown" },
        { "knock.panel", "knock-panel" },
        { "page.fuel", "fuel-page" },
        { "page.lambda", "lambda-table-page" },
        { "page.ignition", "ignition-table-page" },
        { "page.boost", "boost-page" },
        { "page.reset", "reset-page" },
        { "reset.damage", "reset-damage-button" },
        { "grid.ve", "ve-grid-element" },
        { "grid.lambda", "lambda-grid-element" },
        { "grid.ignition", "ignition-grid-element" },
        { "grid.boost", "boost-grid-element" },
        { "page.options", "options-page" },
        { "options.units", "options-units-section" },
        { "options.workingtemp", "opt-set-operating-temp" },
        { "options.controls", "options-tab-controls" },
        { "options.audio", "options-tab-audio" },
        { "options.graphics", "options-tab-graphics" },
        { "options.close", "close-options-button" },
    };

    /// <summary>Every known key.</summary>
    public static IEnumerable<KeyValuePair<string, string>> All { get { return Map; } }

    public static bool IsKnown(string key)
    {
        // Null or empty keys are rejected before lookup, since Dictionary throws on a null key.
        return !string.IsNullOrEmpty(key) && Map.ContainsKey(key);
    }

    /// <summary>Element name for a key, or null for an unknown key. NEVER a synthesized name.</summary>
    public static string ElementName(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        string name;
        return Map.TryGetValue(key, out name) ? name : null;
    }

    /// <summary>
    /// Resolve to the live element, or null for an unregistered key or an element absent from the
    /// tree. Visibility is checked separately by <see cref="IsSpotlightable"/>.
    /// </summary>
    public static VisualElement Resolve(VisualElement root, string key)
    {
        if (root == null) return null;
        string name = ElementName(key);
        if (name == null) return null;
        // Q returns the first element with this name, so duplicate names in the UXML resolve to
        // the first one.
        return root.Q(name);
    }

    /// <summary>
    /// Resolvability plus "actually on screen" — an element with display:none is still found by Q.
    /// </summary>
    public static bool IsSpotlightable(VisualElement e)
    {
        if (e == null) return false;
        // Hidden elements can still resolve, so display:none is checked here.
        if (e.resolvedStyle.display == DisplayStyle.None) return false;
        var b = e.worldBound;
        // Before the first layout worldBound can be NaN or zero-sized; the 1px minimum rejects
        // both.
        return b.width > 1f && b.height > 1f && !float.IsNaN(b.x) && !float.IsNaN(b.y);
    }
}
