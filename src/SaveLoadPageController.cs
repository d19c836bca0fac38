/*
 * Runs the two-page Save/Load menu and a single shared confirmation overlay inside one UI
 * document. OnEnable looks up named elements and subscribes the buttons, and OnDisable undoes each
 * subscription. The Save page checks the typed name, asks before overwriting an existing name, and
 * hands the save to TuneManager. The Load page rebuilds one card per visible save, and each card's
 * buttons go through the overlay. The overlay keeps up to three pending callbacks in fields. A
 * confirmation request raised by TuneManager uses the same overlay, so a new ShowModal call
 * replaces whatever callbacks were pending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Drives both pages of the Save/Load menu and owns its in-document modal overlay.
// Entries are driven by TuneManager, which handles the actual save/load work.
public class SaveLoadPageController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private UIDocument uiDocument;
    /// <summary>
    /// When this is null, both refresh methods and the save click return early. DoLoad uses it
    /// without a check, but DoLoad is reachable only from cards, and RefreshLoadPage builds no
    /// cards without it.
    /// </summary>
    [SerializeField] private TuneManager tuneManager;

    // Save page.
    private TextField saveNameField;
    private TextField saveAuthorField;
    private TextField saveDescField;
    private Label saveSummaryLabel;
    private Label saveStatusLabel;
    private Button saveConfirmButton;

    // Load page.
    private VisualElement loadListContainer;
    private Label loadStatusLabel;
    private Label loadFolderHint;
    private Button loadRefreshButton;

    // Modal (in-document overlay).
    private VisualElement modal;
    private Label modalTitle;
    private Label modalMessage;
    private Button modalYes;
    private Button modalExtra;
    private Button modalNo;
    /// <summary>
    /// ShowModal sets these three together and HideModal clears them, so only the dialog currently
    /// shown has live callbacks.
    /// </summary>
    private Action _onYes;
    private Action _onExtra;
    private Action _onNo;

    private VisualElement root;

    private void OnEnable()
    {
        // Returning here leaves every element field null, so each later null check turns that
        // handler into a no-op.
        if (uiDocument == null)
        {
            Debug.LogError("SaveLoadPageController: UIDocument not assigned!");
            return;
        }
        root = uiDocument.rootVisualElement;

        saveNameField = root.Q<TextField>("save-name-field");
        saveAuthorField = root.Q<TextField>("save-author-field");
        saveDescField = root.Q<TextField>("save-desc-field");
        saveSummaryLabel = root.Q<Label>("save-summary-label");
        saveStatusLabel = root.Q<Label>("save-status-label");
        saveConfirmButton = root.Q<Button>("save-confirm-button");
        // Each subscription made here has a matching removal in OnDisable, so disabling and
        // re-enabling the component does not subscribe a handler twice.
        if (saveConfirmButton != null) saveConfirmButton.clicked += OnSaveClicked;

        loadListContainer = root.Q<VisualElement>("load-list-container");
        loadStatusLabel = root.Q<Label>("load-status-label");
        loadFolderHint = root.Q<Label>("load-folder-hint");
        loadRefreshButton = root.Q<Button>("load-refresh-button");
        if (loadRefreshButton != null) loadRefreshButton.clicked += RefreshLoadPage;

        modal = root.Q<VisualElement>("sl-modal");
        modalTitle = root.Q<Label>("sl-modal-title");
        modalMessage = root.Q<Label>("sl-modal-message");
        modalYes = root.Q<Button>("sl-modal-yes");
        modalExtra = root.Q<Button>("sl-modal-extra");
        modalNo = root.Q<Button>("sl-modal-no");
        // Capture then hide-and-invoke, so the callback is still the one that was set when clicked.
        // Do NOT clear the callbacks before invoking them — that would wipe what we just fetched.
        if (modalYes != null) modalYes.clicked += OnModalYesClicked;
        if (modalExtra != null) modalExtra.clicked += OnModalExtraClicked;
        if (modalNo != null) modalNo.clicked += OnModalNoClicked;

        if (tuneManager != null)
        {
            tuneManager.OnConfirmRequested += OnTuneManagerConfirm;
        }
    }

    /// <summary>
    /// The TuneManager event and the button handlers are detached; OnEnable attaches them again.
    /// </summary>
    private void OnDisable()
    {
        if (tuneManager != null)
        {
            tuneManager.OnConfirmRequested -= OnTuneManagerConfirm;
        }
        if (saveConfirmButton != null) saveConfirmButton.clicked -= OnSaveClicked;
        if (loadRefreshButton != null) loadRefreshButton.clicked -= RefreshLoadPage;
        if (modalYes != null) modalYes.clicked -= OnModalYesClicked;
        if (modalExtra != null) modalExtra.clicked -= OnModalExtraClicked;
        if (modalNo != null) modalNo.clicked -= OnModalNoClicked;
    }

    /// <summary>
    /// Because hiding happens before the invoke, a callback that opens the modal again leaves the
    /// new dialog visible.
    /// </summary>
    private void OnModalYesClicked() { var cb = _onYes; HideModal(); cb?.Invoke(); }
    private void OnModalExtraClicked() { var cb = _onExtra; HideModal(); cb?.Invoke(); }
    private void OnModalNoClicked() { var cb = _onNo; HideModal(); cb?.Invoke(); }

    // --- Save page ---

    public void RefreshSavePage()
    {
        if (tuneManager == null) return;

        // Pre-fill author from settings and name from the current engine, but only if blank, so
        // we don't clobber something the player already typed.
        TuneFile current = tuneManager.BuildCurrentTuneFile("", tuneManager.DefaultAuthor, "");

        if (saveNameField != null && string.IsNullOrEmpty(saveNameField.value))
        {
            // An engine base name of "V8" yields "V8 Tune", and an empty base name yields "My
            // Tune".
            saveNameField.value = string.IsNullOrEmpty(current.engineBaseName)
                ? "My Tune"
                : current.engineBaseName + " Tune";
        }
        if (saveAuthorField != null && string.IsNullOrEmpty(saveAuthorField.value))
        {
            saveAuthorField.value = current.author;
        }
        if (saveSummaryLabel != null)
        {
            string boostText = current.isBoosted ? "Turbo/Boosted" : "N/A";
            saveSummaryLabel.text =
                $"Saving: {current.engineBaseName}\n" +
                $"{current.fuelType} · {DisplayUnits.Format(UnitQuantity.Displacement, current.displacementL, UnitFormat.Default)} · {current.cylinders}cyl · {boostText}";
        }
        // Clears any message left over from the previous save attempt.
        SetStatus(saveStatusLabel, "", StatusKind.Normal);
    }

    private void OnSaveClicked()
    {
        if (tuneManager == null) return;

        string name = saveNameField != null ? saveNameField.value : "";
        string author = saveAuthorField != null ? saveAuthorField.value : "";
        string desc = saveDescField != null ? saveDescField.value : "";

        // A name made only of spaces is rejected here, but a valid name is passed on untrimmed.
        if (string.IsNullOrWhiteSpace(name))
        {
            SetStatus(saveStatusLabel, "Please enter a tune name.", StatusKind.Error);
            return;
        }

        // The lambda captures the name, author and description as they were at the click. Edits
        // made while the dialog is open therefore do not change what gets saved.
        if (TuneSaveLoadManager.NameExists(name))
        {
            ShowModal(
                "Overwrite Tune?",
                $"A tune named '{name}' already exists. Overwrite it?",
                "Overwrite",
                () => DoSave(name, author, desc, overwrite: true),
                "Cancel", null,
                null, null);
        }
        else
        {
            DoSave(name, author, desc, overwrite: false);
        }
    }

    private void DoSave(string name, string author, string desc, bool overwrite)
    {
        string error;
        // The outcome is shown only in the status label. The Load page list is not rebuilt here.
        if (tuneManager.SaveCurrent(name, author, desc, overwrite, out error))
        {
            SetStatus(saveStatusLabel, $"Saved '{name}'.", StatusKind.Normal);
        }
        else
        {
            SetStatus(saveStatusLabel, $"Save failed: {error}", StatusKind.Error);
        }
    }

    // --- Load page ---

    public void RefreshLoadPage()
    {
        if (loadListContainer == null || tuneManager == null) return;

        // Removes the previous cards together with the button closures bound to their entries.
        loadListContainer.Clear();
        SetStatus(loadStatusLabel, "", StatusKind.Normal);

        if (loadFolderHint != null)
        {
            loadFolderHint.text = $"Drop .tune.json files into: {TuneSaveLoadManager.TunesDirectory}";
        }

        List<TuneSaveLoadManager.TuneFileEntry> entries = tuneManager.GetVisibleSaves();
        // An empty list gets a placeholder label instead of cards.
        if (entries.Count == 0)
        {
            var empty = new Label("No saved tunes yet. Save one from the Save tab.");
            empty.AddToClassList("sl-empty-label");
            loadListContainer.Add(empty);
            return;
        }

        foreach (var entry in entries)
        {
            loadListContainer.Add(BuildCard(entry));
        }
    }

    private VisualElement BuildCard(TuneSaveLoadManager.TuneFileEntry entry)
    {
        var card = new VisualElement();
        card.AddToClassList("sl-card");

        // Header: name + status dot.
        var header = new VisualElement();
        header.AddToClassList("sl-card-header");

        // Falls back to the file name when the file could not be read or has no display name.
        string displayName = entry.file != null && !string.IsNullOrEmpty(entry.file.displayName)
            ? entry.file.displayName
            : entry.fileName;
        var nameLabel = new Label(displayName);
        nameLabel.AddToClassList("sl-card-name");
        header.Add(nameLabel);

        var statusDot = new VisualElement();
        statusDot.AddToClassList("sl-card-status-dot");
        // A card can be loaded only when it was parsed, is not marked corrupt and is not from a
        // newer schema. DELETE stays enabled in every case.
        bool loadable = entry.file != null && !entry.corrupt && !entry.schemaTooNew;
        // An entry with a null file that is not flagged corrupt or too new gets no error dot, yet
        // its LOAD button is still disabled.
        if (entry.corrupt || entry.schemaTooNew)
            statusDot.AddToClassList("sl-card-status-dot--error");
        header.Add(statusDot);
        card.Add(header);

        // Meta line: engine · fuel · disp · boost / author · date · version.
        var meta = new Label(BuildMetaText(entry));
        meta.AddToClassList("sl-card-meta");
        card.Add(meta);

        // Button row: LOAD + DELETE.
        var buttonRow = new VisualElement();
        buttonRow.AddToClassList("sl-card-buttons");

        // Since C# 5 the foreach variable is fresh on each iteration, so each card's closure is
        // bound to its own entry.
        var loadButton = new Button(() => OnLoadClicked(entry)) { text = "LOAD" };
        loadButton.AddToClassList("sl-card-load-button");
        if (!loadable)
        {
            loadButton.SetEnabled(false);
            loadButton.AddToClassList("sl-card-load-button--disabled");
        }
        buttonRow.Add(loadButton);

        var deleteButton = new Button(() => OnDeleteClicked(entry, displayName)) { text = "DELETE" };
        deleteButton.AddToClassList("sl-card-delete-button");
        buttonRow.Add(deleteButton);

        card.Add(buttonRow);
        return card;
    }

    private string BuildMetaText(TuneSaveLoadManager.TuneFileEntry entry)
    {
        // Corrupt takes precedence over an unreadable file. Only a readable entry can add the
        // newer-version line.
        if (entry.corrupt)
        {
            return $"Corrupt file — cannot load. ({entry.error})";
        }
        if (entry.file == null)
        {
            return "Unreadable.";
        }

        TuneFile f = entry.file;
        string boostText = f.isBoosted ? "Boosted" : "N/A";
        string dateText = FormatDate(f.savedUtc);
        // An empty game version shows as "v?".
        string versionText = string.IsNullOrEmpty(f.gameVersion) ? "?" : f.gameVersion;

        string meta = $"{f.engineBaseName} · {f.fuelType} · {DisplayUnits.Format(UnitQuantity.Displacement, f.displacementL, UnitFormat.Default)} · {boostText}" +
                      $"\nby {f.author} · {dateText} · v{versionText}";
        if (entry.schemaTooNew)
        {
            meta += $"\n⚠ Saved with a newer game version — cannot load.";
        }
        return meta;
    }

    private void OnLoadClicked(TuneSaveLoadManager.TuneFileEntry entry)
    {
        if (entry == null || entry.file == null) return;
        // Yes loads the full build, Extra applies only the tune values, and No cancels.
        ShowModal(
            $"Load '{entry.file.displayName}'",
            "Load the full build (components + tune), or just the tune values onto your current parts?",
            "Load Full Build",
            () => DoLoad(entry, TuneManager.LoadMode.FullBuild),
            "Cancel", null,
            "Tune Values Only",
            () => DoLoad(entry, TuneManager.LoadMode.TuneOnly));
    }

    private void DoLoad(TuneSaveLoadManager.TuneFileEntry entry, TuneManager.LoadMode mode)
    {
        bool tooNew;
        string error;
        // The file is read again from its path rather than reusing entry.file, so a file changed
        // on disk since the list was built is what gets applied.
        TuneFile file = TuneSaveLoadManager.Load(entry.filePath, out tooNew, out error);
        if (file == null)
        {
            SetStatus(loadStatusLabel,
                tooNew ? "This tune needs a newer game version." : $"Load failed: {error}",
                StatusKind.Error);
            return;
        }

        // The mode appears in the messages below through the enum's name, for example "FullBuild".
        TuneManager.LoadResult result = tuneManager.ApplyLoadedFile(file, mode);
        if (!result.success)
        {
            SetStatus(loadStatusLabel, $"Load failed: {result.error}", StatusKind.Error);
            return;
        }

        if (result.warnings != null && result.warnings.Count > 0)
        {
            // Two warnings "A" and "B" produce "with notes:" followed by the lines "• A" and "•
            // B".
            string warnText = $"Loaded '{file.displayName}' ({mode}) with notes:\n• " + string.Join("\n• ", result.warnings);
            SetStatus(loadStatusLabel, warnText, StatusKind.Warn);
        }
        else
        {
            SetStatus(loadStatusLabel, $"Loaded '{file.displayName}' ({mode}).", StatusKind.Normal);
        }
    }

    private void OnDeleteClicked(TuneSaveLoadManager.TuneFileEntry entry, string displayName)
    {
        ShowModal(
            "Delete Tune?",
            $"Permanently delete '{displayName}'? This cannot be undone.",
            "Delete",
            () =>
            {
                string error;
                // On success the list is rebuilt, which also clears the status label. On failure
                // the existing cards stay as they are.
                if (TuneSaveLoadManager.Delete(entry.filePath, out error))
                {
                    RefreshLoadPage();
                }
                else
                {
                    SetStatus(loadStatusLabel, $"Delete failed: {error}", StatusKind.Error);
                }
            },
            "Cancel", null,
            null, null);
    }

    // --- Modal ---

    private void OnTuneManagerConfirm(TuneManager.ConfirmRequest req)
    {
        // TuneManager requests never get the extra button, and they share the overlay with this
        // page's own dialogs.
        ShowModal(req.title, req.message, req.yesLabel, req.onYes, req.noLabel, req.onNo, null, null);
    }

    private void ShowModal(string title, string message, string yesLabel, Action onYes,
                           string noLabel, Action onNo, string extraLabel, Action onExtra)
    {
        // Without the overlay, no callback is stored. Overwrite, load and delete confirmations
        // then never run.
        if (modal == null) return;
        if (modalTitle != null) modalTitle.text = title;
        if (modalMessage != null) modalMessage.text = message;

        _onYes = onYes;
        _onNo = onNo;
        _onExtra = onExtra;

        SetButton(modalYes, yesLabel);
        SetButton(modalNo, noLabel);
        // A null or empty label hides that button, so two-choice dialogs show only Yes and No.
        SetButton(modalExtra, extraLabel);

        // Removing the "hidden" class shows the overlay. BringToFront moves it last among its
        // siblings so it draws above them.
        modal.RemoveFromClassList("hidden");
        modal.BringToFront();
    }

    private void HideModal()
    {
        if (modal != null) modal.AddToClassList("hidden");
        // Clearing the callbacks means a later click cannot fire a callback from an earlier
        // dialog.
        _onYes = _onNo = _onExtra = null;
    }

    private static void SetButton(Button btn, string label)
    {
        if (btn == null) return;
        if (string.IsNullOrEmpty(label))
        {
            // The button is hidden through its inline display style, and a later call with a label
            // restores it with Flex.
            btn.style.display = DisplayStyle.None;
        }
        else
        {
            btn.text = label;
            btn.style.display = DisplayStyle.Flex;
        }
    }

    // --- Helpers ---

    private enum StatusKind { Normal, Warn, Error }

    private static void SetStatus(Label label, string text, StatusKind kind)
    {
        if (label == null) return;
        label.text = text;
        // Both modifier classes are removed first so that at most one is present. Normal leaves
        // neither class on the label.
        label.RemoveFromClassList("sl-status--warn");
        label.RemoveFromClassList("sl-status--error");
        if (kind == StatusKind.Warn) label.AddToClassList("sl-status--warn");
        else if (kind == StatusKind.Error) label.AddToClassList("sl-status--error");
    }

    private static string FormatDate(string iso)
    {
        if (string.IsNullOrEmpty(iso)) return "unknown date";
        DateTime dt;
        // RoundtripKind keeps a trailing "Z" marked as UTC, so ToLocalTime converts it to the
        // player's time zone. A string that does not parse is shown as it is.
        if (DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt))
        {
            return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
        return iso;
    }
}
