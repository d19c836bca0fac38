/*
 * Builds modal overlays for the scenario feature: a first-run prompt, a demo welcome, and a
 * scrollable picker listing every catalogue entry. Each public entry point creates a full-screen
 * panel, fills a bordered box with labels and buttons from the shared static helpers, attaches it
 * to the given host and brings it to the front. Scenario data and completion state come from
 * ScenarioSession. Every choice removes the panel from the hierarchy before invoking the start
 * callback with the chosen ScenarioDefinition. The two welcome dialogs also record that the
 * first-run prompt was shown.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class ScenarioMenuPanel : VisualElement {
    /// <summary>
    /// Palette parsed once at type initialisation through Hex and kept internal so other UI code
    /// can reuse the same colours.
    /// </summary>
    internal static readonly Color Carbon = Hex("#181816");
    internal static readonly Color Steel = Hex("#262523");
    internal static readonly Color Tungsten = Hex("#3E3D39");
    internal static readonly Color Ivory = Hex("#E3E0D1");
    internal static readonly Color LabelGrey = Hex("#7A7870");
    internal static readonly Color BrandYellow = Hex("#E0A852");
    internal static readonly Color ScopeGreen = Hex("#6B9E77");

    /// <summary>
    /// Kept for the picker cards built in MakeCard; the welcome dialogs' buttons capture their
    /// onStart parameter directly instead.
    /// </summary>
    private readonly Action<ScenarioDefinition> _onStart;

    private ScenarioMenuPanel(Action<ScenarioDefinition> onStart) {
        _onStart = onStart;
        style.position = Position.Absolute;
        // Zero offsets on all four sides stretch the absolutely positioned overlay over the whole
        // host.
        style.left = 0f; style.top = 0f; style.right = 0f; style.bottom = 0f;
        // An alpha of 0.88 dims the scene behind the dialog while leaving it faintly visible.
        style.backgroundColor = new Color(0.094f, 0.094f, 0.086f, 0.88f);
        style.alignItems = UnityEngine.UIElements.Align.Center;
        style.justifyContent = Justify.Center;
        // Makes the overlay itself pickable, so pointer events land on it instead of on the
        // elements underneath.
        pickingMode = PickingMode.Position;
    }

    // ---- Public entry points ----

    /// <summary>Shown only the very first time the app is opened: offer the learning scenarios.</summary>
    public static void ShowFirstRunPrompt(VisualElement host, Action<ScenarioDefinition> onStart) {
        var cat = ScenarioSession.Catalog;
        // With no host or no scenarios, nothing is built and the first-run flag is left unmarked.
        if (host == null || cat == null || cat.Count == 0) return;

        ScenarioMenuPanel panel = new ScenarioMenuPanel(onStart);
        VisualElement box = panel.MakeBox(460f);

        box.Add(MakeLabel("FIRST TIME?", 20, BrandYellow, FontStyle.Bold, 1.5f));
        Label blurb = MakeLabel(
            "ENGONE has a Scenarios mode that walks you through the basics — starting the engine, reading the " +
            "gauges, and fixing a few things that are deliberately wrong.\n\nIt is a much gentler start than the " +
            "full sandbox. Begin there?",
            13, Ivory, FontStyle.Normal, 0f);
        blurb.style.whiteSpace = WhiteSpace.Normal;
        blurb.style.marginTop = 14f;
        box.Add(blurb);

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.justifyContent = Justify.FlexEnd;
        row.style.marginTop = 22f;

        // Both choices mark the prompt as shown. The dialog has no other way to close, so any
        // dismissal counts as seen.
        Button no = MakeButton("NO, SANDBOX", delegate {
            ScenarioSession.MarkFirstRunPromptShown();
            panel.RemoveFromHierarchy();
        }, false);
        Button yes = MakeButton("YES, START HERE", delegate {
            ScenarioSession.MarkFirstRunPromptShown();
            panel.RemoveFromHierarchy();
            // Starts the first catalogue entry. This relies on the non-empty check made when the
            // dialog was built.
            if (onStart != null) onStart(cat.Get(0));
        }, true);
        row.Add(no);
        row.Add(yes);
        box.Add(row);

        panel.Add(box);
        host.Add(panel);
        panel.BringToFront();
    }

    /// <summary>The first-launch welcome for the DEMO build: point new visitors at the guided
    /// introduction, or let them explore on their own. Distinct from the learning-scenarios prompt so
    /// the two messages don't overlap.</summary>
    public static void ShowDemoWelcome(VisualElement host, Action<ScenarioDefinition> onStart) {
        ScenarioCatalog cat = ScenarioSession.Catalog;
        // Only the host is required here. The catalogue is checked when the button is clicked, so
        // the welcome still appears with no scenarios installed, and START INTRODUCTION then just
        // closes it.
        if (host == null) return;

        ScenarioMenuPanel panel = new ScenarioMenuPanel(onStart);
        VisualElement box = panel.MakeBox(480f);

        box.Add(MakeLabel("WELCOME TO THE ENGONE DEMO", 20, BrandYellow, FontStyle.Bold, 1.5f));
        Label blurb = MakeLabel(
            "It's recommended to play the Introduction first. It teaches you how to navigate the user interface: " +
            "starting the engine, reading the gauges and making your first tuning changes.\n\n" +
            "Or head straight to the main menu and explore on your own.",
            13, Ivory, FontStyle.Normal, 0f);
        blurb.style.whiteSpace = WhiteSpace.Normal;
        blurb.style.marginTop = 14f;
        box.Add(blurb);

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.justifyContent = Justify.FlexEnd;
        row.style.marginTop = 22f;

        Button menu = MakeButton("MAIN MENU", delegate {
            ScenarioSession.MarkFirstRunPromptShown();
            panel.RemoveFromHierarchy();
        }, false);
        Button intro = MakeButton("START INTRODUCTION", delegate {
            ScenarioSession.MarkFirstRunPromptShown();
            panel.RemoveFromHierarchy();
            if (onStart != null && cat != null && cat.Count > 0) onStart(cat.Get(0));
        }, true);
        // Overrides the 130 minimum set in MakeButton so the longer caption fits.
        intro.style.minWidth = 170f;

        row.Add(menu);
        row.Add(intro);
        box.Add(row);

        panel.Add(box);
        host.Add(panel);
        panel.BringToFront();
    }

    /// <summary>Lists the catalogue and lets the player start (or replay) one.</summary>
    public static void ShowPicker(VisualElement host, Action<ScenarioDefinition> onStart) {
        ScenarioCatalog cat = ScenarioSession.Catalog;
        if (host == null) return;

        ScenarioMenuPanel panel = new ScenarioMenuPanel(onStart);
        VisualElement box = panel.MakeBox(560f);

        box.Add(MakeLabel("SCENARIOS", 20, BrandYellow, FontStyle.Bold, 2f));

        // A missing or empty catalogue shows a notice in place of the list, but the CLOSE button
        // is still added.
        if (cat == null || cat.Count == 0) {
            Label empty = MakeLabel("No scenarios are installed.", 13, LabelGrey, FontStyle.Italic, 0f);
            empty.style.marginTop = 16f;
            box.Add(empty);
        } else {
            ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.marginTop = 14f;
            scroll.style.maxHeight = 380f;

            // The raw index is passed to MakeCard, so numbers follow catalogue positions. For
            // example, if entry 1 is null, the cards read 1 and 3.
            for (int i = 0; i < cat.Count; i++) {
                ScenarioDefinition def = cat.Get(i);
                if (def == null) continue;
                scroll.Add(panel.MakeCard(def, i));
            }
            box.Add(scroll);
        }

        // Closing the picker starts nothing and records nothing in the session.
        Button close = MakeButton("CLOSE", delegate { panel.RemoveFromHierarchy(); }, false);
        close.style.alignSelf = UnityEngine.UIElements.Align.FlexEnd;
        close.style.marginTop = 18f;
        box.Add(close);

        panel.Add(box);
        host.Add(panel);
        panel.BringToFront();
    }

    // ---- Layout helpers ----

    private VisualElement MakeCard(ScenarioDefinition def, int index) {
        // Completion status drives the green border, the green title and the extra COMPLETE tag
        // below.
        bool complete = ScenarioSession.IsComplete(def.scenarioId);

        // As with the dialog buttons, the panel is removed before the callback runs. The card uses
        // the instance field, so it must be built on the panel constructed with the caller's
        // callback.
        Button card = new Button(delegate {
            RemoveFromHierarchy();
            if (_onStart != null) _onStart(def);
        });
        card.style.flexDirection = FlexDirection.Column;
        card.style.alignItems = UnityEngine.UIElements.Align.FlexStart;
        card.style.backgroundColor = Steel;
        card.style.marginBottom = 8f;
        card.style.marginLeft = 0f; card.style.marginRight = 0f; card.style.marginTop = 0f;
        card.style.paddingTop = 10f; card.style.paddingBottom = 10f;
        card.style.paddingLeft = 14f; card.style.paddingRight = 14f;
        SetBorder(card, complete ? ScopeGreen : Tungsten, 1f, 2f);

        VisualElement top = new VisualElement();
        top.style.flexDirection = FlexDirection.Row;
        top.style.alignItems = UnityEngine.UIElements.Align.Center;

        // Displayed one-based: index 0 shows as 1.
        Label number = MakeLabel((index + 1).ToString(), 13, LabelGrey, FontStyle.Bold, 1f);
        top.Add(number);

        Label title = MakeLabel(def.displayName, 14, complete ? ScopeGreen : Ivory, FontStyle.Bold, 1.2f);
        title.style.marginLeft = 10f;
        top.Add(title);

        if (complete) {
            Label done = MakeLabel("COMPLETE", 10, ScopeGreen, FontStyle.Bold, 1f);
            done.style.marginLeft = 10f;
            top.Add(done);
        }

        card.Add(top);

        // Cards for entries without a summary show only the number and title row.
        if (!string.IsNullOrEmpty(def.summary)) {
            Label summary = MakeLabel(def.summary, 12, LabelGrey, FontStyle.Normal, 0f);
            summary.style.whiteSpace = WhiteSpace.Normal;
            summary.style.marginTop = 5f;
            card.Add(summary);
        }

        return card;
    }

    private VisualElement MakeBox(float width) {
        // The fixed width is capped at 92% of the parent. On a 400-pixel-wide host, a 560 box
        // shrinks to 368.
        VisualElement box = new VisualElement {
            style = {
                width = width,
                maxWidth = Length.Percent(92f),
                backgroundColor = Carbon,
                paddingTop = 24f, paddingBottom = 24f, paddingLeft = 26f, paddingRight = 26f,
            },
        };
        SetBorder(box, BrandYellow, 1f, 3f);
        return box;
    }

    /// <summary>
    /// Zeroes Label's default margins and horizontal padding so the spacing set by callers is
    /// exact. A spacing of 0 or less leaves letter spacing at its default.
    /// </summary>
    internal static Label MakeLabel(string text, int size, Color color, FontStyle style, float spacing) {
        Label l = new Label(text);
        l.style.fontSize = size;
        l.style.color = color;
        l.style.unityFontStyleAndWeight = style;
        if (spacing > 0f) l.style.letterSpacing = spacing;
        l.style.marginLeft = 0f; l.style.marginRight = 0f; l.style.marginTop = 0f; l.style.marginBottom = 0f;
        l.style.paddingLeft = 0f; l.style.paddingRight = 0f;
        return l;
    }

    /// <summary>
    /// A primary button gets a yellow fill with dark text; any other gets the steel fill with light
    /// text. The 8-pixel left margin separates buttons in a row, and the zero right margin keeps
    /// the last one flush with a right-aligned row.
    /// </summary>
    internal static Button MakeButton(string text, Action onClick, bool primary) {
        Button b = new Button(onClick);
        b.text = text;
        b.style.fontSize = 12;
        b.style.height = 32;
        b.style.minWidth = 130;
        b.style.marginLeft = 8;
        b.style.marginRight = 0;
        b.style.marginTop = 0;
        b.style.marginBottom = 0;
        b.style.letterSpacing = 1f;
        b.style.color = primary ? Carbon : Ivory;
        b.style.backgroundColor = primary ? BrandYellow : Steel;
        SetBorder(b, primary ? BrandYellow : Tungsten, 1f, 2f);
        return b;
    }

    /// <summary>
    /// Applies one colour, width w and corner radius r to all four sides and corners.
    /// </summary>
    internal static void SetBorder(VisualElement e, Color c, float w, float r) {
        e.style.borderTopColor = c; e.style.borderBottomColor = c; e.style.borderLeftColor = c; e.style.borderRightColor = c;
        e.style.borderTopWidth = w; e.style.borderBottomWidth = w; e.style.borderLeftWidth = w; e.style.borderRightWidth = w;
        e.style.borderTopLeftRadius = r; e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = r; e.style.borderBottomRightRadius = r;
    }

    internal static Color Hex(string hex) {
        Color c;
        // Returns magenta when the string cannot be parsed.
        return ColorUtility.TryParseHtmlString(hex, out c) ? c : Color.magenta;
    }
}
