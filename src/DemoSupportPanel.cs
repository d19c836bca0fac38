/*
 * Builds a full-screen modal overlay that holds one card with a heading, a wrapping blurb, two
 * side-by-side feature lists, a close button and a support button. Show is the only way to create
 * it, since the constructor is private. Before adding a new panel, Show removes every panel of
 * this type under the host, so repeated calls never stack overlays. Colours, borders and labels
 * come from ScenarioMenuPanel helpers. MakeCard turns the static Unlocked and Upcoming string
 * arrays into the two list columns.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The demo's Patreon support panel: a modal card listing what the full simulator has and what is
/// upcoming, with a close button and a support button.
/// </summary>
public class DemoSupportPanel : VisualElement
{
    /// <summary>
    /// Private so that every panel goes through Show, which clears older panels and wires up the
    /// close callback.
    /// </summary>
    DemoSupportPanel() { }

    public static DemoSupportPanel Show(VisualElement host, System.Action onClose)
    {
        // With no host nothing is built and null is returned, so callers must allow for a null
        // result.
        if (host == null) return null;

        // Only one at a time.
        host.Query<DemoSupportPanel>().ForEach(p => p.RemoveFromHierarchy());

        var panel = new DemoSupportPanel();
        panel.style.position = Position.Absolute;
        // Absolute position with all four edges at zero stretches the scrim over the host's full
        // area, whatever its size.
        panel.style.left = panel.style.top = panel.style.right = panel.style.bottom = 0f;
        panel.style.backgroundColor = new Color(0.094f, 0.094f, 0.086f, 0.92f);   // paper-scrim
        panel.style.alignItems = Align.Center;
        panel.style.justifyContent = Justify.Center;
        // The scrim catches the pointer so nothing behind it can be clicked while the panel is open.
        panel.pickingMode = PickingMode.Position;

        var card = new VisualElement();
        card.style.width = 760f;
        // The 94% cap lets the card shrink on narrow hosts. 760 / 0.94 ≈ 808.5, so any host
        // narrower than about 808px gets a card narrower than 760px.
        card.style.maxWidth = Length.Percent(94f);
        card.style.backgroundColor = ScenarioMenuPanel.Carbon;
        card.style.paddingTop = card.style.paddingBottom = 26f;
        card.style.paddingLeft = card.style.paddingRight = 30f;
        ScenarioMenuPanel.SetBorder(card, ScenarioMenuPanel.BrandYellow, 1f, 3f);

        // The panel is removed before onClose runs, and onClose may be null. Only this button
        // closes the panel.
        var close = new Button(() => { panel.RemoveFromHierarchy(); onClose?.Invoke(); }) { text = "X" };
        // Absolute inside the card, so the button sits in the top-right corner outside the flow
        // and the heading still starts at the card's top padding.
        close.style.position = Position.Absolute;
        close.style.top = 8f;
        close.style.right = 8f;
        close.style.width = close.style.height = 28f;
        // Margins and padding are zeroed so that the "X" centres in the 28px square instead of
        // being pushed by the button's default insets.
        close.style.marginLeft = close.style.marginRight = close.style.marginTop = close.style.marginBottom = 0f;
        close.style.paddingLeft = close.style.paddingRight = close.style.paddingTop = close.style.paddingBottom = 0f;
        close.style.fontSize = 14f;
        close.style.unityFontStyleAndWeight = FontStyle.Bold;
        close.style.color = ScenarioMenuPanel.Ivory;
        close.style.backgroundColor = ScenarioMenuPanel.Steel;
        ScenarioMenuPanel.SetBorder(close, ScenarioMenuPanel.Tungsten, 1f, 2f);
        Color red = ScenarioMenuPanel.Hex("#D64541");
        close.RegisterCallback<MouseEnterEvent>(_ => { close.style.color = red; ScenarioMenuPanel.SetBorder(close, red, 1f, 2f); });
        close.RegisterCallback<MouseLeaveEvent>(_ => { close.style.color = ScenarioMenuPanel.Ivory; ScenarioMenuPanel.SetBorder(close, ScenarioMenuPanel.Tungsten, 1f, 2f); });
        card.Add(close);

        card.Add(ScenarioMenuPanel.MakeLabel("THANKS FOR TRYING THE ENGONE DEMO", 20,
            ScenarioMenuPanel.BrandYellow, FontStyle.Bold, 1.5f));

        var blurb = ScenarioMenuPanel.MakeLabel("Developing this simulator takes a lot of time and resources, and every bit of support helps a long way. By backing the project on Patreon you unlock all the latest content and continued updates.", 13, ScenarioMenuPanel.Ivory, FontStyle.Normal, 0f);
        // Normal white-space lets the long blurb wrap inside the card instead of running past its
        // edge.
        blurb.style.whiteSpace = WhiteSpace.Normal;
        blurb.style.marginTop = 12f;
        card.Add(blurb);

        var cards = new VisualElement();
        // A row with two children. MakeCard gives each a grow of 1 and a basis of 0, so the two
        // columns share the width equally.
        cards.style.flexDirection = FlexDirection.Row;
        cards.style.marginTop = 20f;
        cards.Add(MakeCard("ALREADY IN THE FULL SIMULATOR", Unlocked, ScenarioMenuPanel.ScopeGreen, true));
        cards.Add(MakeCard("UPCOMING", Upcoming, ScenarioMenuPanel.BrandYellow, false));
        card.Add(cards);

        // Opens the support page but leaves the panel open. Only the close button removes it.
        var support = new Button(() => DemoMode.OpenPatreon()) { text = "SUPPORT ON PATREON" };
        support.style.height = 52f;
        support.style.marginLeft = support.style.marginRight = 0f;
        support.style.marginTop = 22f;
        support.style.marginBottom = 0f;
        support.style.fontSize = 16f;
        support.style.letterSpacing = 2f;
        support.style.unityFontStyleAndWeight = FontStyle.Bold;
        support.style.color = ScenarioMenuPanel.Carbon;
        support.style.backgroundColor = ScenarioMenuPanel.BrandYellow;
        ScenarioMenuPanel.SetBorder(support, ScenarioMenuPanel.BrandYellow, 1f, 3f);
        Color hover = ScenarioMenuPanel.Hex("#F5F2E6");
        support.RegisterCallback<MouseEnterEvent>(_ => support.style.backgroundColor = hover);
        support.RegisterCallback<MouseLeaveEvent>(_ => support.style.backgroundColor = ScenarioMenuPanel.BrandYellow);
        card.Add(support);

        panel.Add(card);
        host.Add(panel);
        // Moves the panel to the end of the host's children, so it draws above any sibling added
        // earlier.
        panel.BringToFront();
        return panel;
    }

    /// <summary>
    /// leftCard only chooses which side carries the 8px margin.
    /// </summary>
    static VisualElement MakeCard(string title, string[] items, Color accent, bool leftCard)
    {
        var card = new VisualElement();
        card.style.flexGrow = 1f;
        // A zero basis with grow 1 ignores content size, so a column with longer item text does
        // not get wider than its neighbour.
        card.style.flexBasis = 0f;
        card.style.backgroundColor = ScenarioMenuPanel.Steel;
        card.style.paddingTop = card.style.paddingBottom = 14f;
        card.style.paddingLeft = card.style.paddingRight = 16f;
        // 8px on the right of the left card plus 8px on the left of the right card gives a 16px
        // gap between them.
        if (leftCard) card.style.marginRight = 8f; else card.style.marginLeft = 8f;
        ScenarioMenuPanel.SetBorder(card, ScenarioMenuPanel.Tungsten, 1f, 2f);

        card.Add(ScenarioMenuPanel.MakeLabel(title, 12, accent, FontStyle.Bold, 1.2f));
        // An empty array yields a card with only its title, one row per string otherwise.
        foreach (var item in items)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginTop = 8f;
            var bullet = ScenarioMenuPanel.MakeLabel("-", 13, accent, FontStyle.Bold, 0f);
            bullet.style.width = 14f;
            row.Add(bullet);
            var text = ScenarioMenuPanel.MakeLabel(item, 13, ScenarioMenuPanel.Ivory, FontStyle.Normal, 0f);
            text.style.whiteSpace = WhiteSpace.Normal;
            text.style.flexShrink = 1f;   // bullet keeps its 14px; the text wraps into what is left
            row.Add(text);
            card.Add(row);
        }
        return card;
    }

    /// <summary>
    /// Items are listed in array order under the green "already in" column.
    /// </summary>
    static readonly string[] Unlocked = new[]
    {
        "5.7L SOHC V8 engine (visuals still in development)",
        "4.7L V12 engine (visuals still in development)",
        "Save & Load tune files",
        "Enrichment tables",
        "Idle control",
        "Fuel control",
    };

    /// <summary>
    /// Items are listed in array order under the yellow "upcoming" column.
    /// </summary>
    static readonly string[] Upcoming = new[]
    {
        "Turbochargers",
        "Improved Dyno window",
        "More engine components",
        "Live Log",
    };
}
