/*
 * Shows a title-screen card when `UpdateService.Current` reports a known update, along with a
 * full-screen release-notes dialog that opens from it. `Create` builds the card in the screen's
 * top-right corner and hands off to `Build`, which adds every child, builds the dialog and leaves
 * both hidden. `Refresh` turns the service's current state into visibility, labels, progress and
 * which buttons can be used. It runs on each `UpdateService.Changed` while the component is
 * enabled. Both "Update now" buttons go through `OnUpdatePressed`, and the host calls `HandleBack`
 * so Escape closes the dialog first.
 */
using System;
using HeadPoper.Updates;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    // A quiet notice on the title screen. Created hidden so it stays out of the focus order
    // until there is something to say.
    public sealed class UpdateBanner : MonoBehaviour
    {
        /// <summary>
        /// Card size used as `sizeDelta` in `Create`; child rows are laid out for this width (28
        /// padding each side around a 444-wide row).
        /// </summary>
        public const float Width = 500f;
        public const float Height = 210f;

        UiReveal _reveal;
        Text _version;
        Text _meta;
        Text _status;
        RectTransform _actions;
        Button _update;
        Text _updateLabel;
        Button _notesButton;
        RectTransform _progress;
        RectTransform _fill;
        Button _cancel;

        RectTransform _dialog;
        UiReveal _dialogReveal;
        Text _dialogTitle;
        Text _dialogBody;
        ScrollRect _dialogScroll;
        Button _dialogClose;
        Button _dialogUpdate;

        /// <summary>The control that should take focus when focus lands in here.</summary>
        public Selectable Primary =>
            _reveal != null && _reveal.Shown && _update.gameObject.activeInHierarchy ? _update : null;

        /// <summary>
        /// Anchors and pivots the card at the top-right corner, 96 in from the right edge and `top`
        /// down. The dialog is parented to `screen` rather than the card so it can cover the whole
        /// screen.
        /// </summary>
        public static UpdateBanner Create(RectTransform screen, float top)
        {
            RectTransform card = UiKit.Rect("UpdateBanner", screen);
            UiFactory.Place(card, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-96f, -top), new Vector2(Width, Height));
            Image panel = UiKit.Panel(card, UiTheme.Panel, 16f, "Card");
            UiFactory.Stretch(panel.rectTransform, 0f, 0f, 0f, 0f);
            // When `AddComponent` runs on an active object, `OnEnable` fires here, before `Build`
            // has set `_reveal`. `Refresh` returns early in that case, and `Build` calls it again
            // once everything exists.
            var banner = card.gameObject.AddComponent<UpdateBanner>();
            banner.Build(panel.rectTransform, screen);
            return banner;
        }

        void Build(RectTransform c, RectTransform screen)
        {
            UiKit.Stroke(c, UiTheme.WithAlpha(UiTheme.Accent, 0.45f), 16f, "Stroke");
            Image glow = UiKit.Sprite(c, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.10f), "Glow");
            UiFactory.Stretch(glow.rectTransform, -60f, -60f, -60f, -60f);
            // Moved to first sibling so the glow, which extends 60 past every edge, draws behind
            // the card's contents.
            glow.transform.SetAsFirstSibling();

            Image chip = UiKit.Chip(c, "UPDATE AVAILABLE", UiTheme.Accent, UiTheme.OnAccent,
                out Text chipLabel, 12);
            UiKit.TopLeft(chip.rectTransform, 28f, 24f, chip.rectTransform.sizeDelta.x, chip.rectTransform.sizeDelta.y);

            _meta = UiKit.Text(c, string.Empty, 12, UiFont.Black, UiTheme.TextMute, TextAnchor.MiddleRight, 16f, "Meta");
            UiFactory.Place(_meta.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-28f, -24f), new Vector2(220f, 25f));
            UiKit.FitLine(_meta, 9);

            _version = UiKit.Text(c, string.Empty, 34, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 2f, "Version");
            UiKit.TopLeft(_version.rectTransform, 27f, 60f, 444f, 42f);
            UiKit.FitLine(_version, 20);

            _status = UiKit.Text(c, string.Empty, 14, UiFont.Bold, UiTheme.TextDim, TextAnchor.UpperLeft, 0f, "Status");
            _status.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.TopLeft(_status.rectTransform, 28f, 104f, 444f, 36f);
            UiKit.FitBlock(_status, 10);

            // `_actions` and `_progress` sit at the same position (144 down, 444×44). `Refresh`
            // shows exactly one of them at a time.
            _actions = UiKit.Rect("Actions", c);
            UiKit.TopLeft(_actions, 28f, 144f, 444f, 44f);
            _notesButton = UiKit.Button(_actions, "What's new", ButtonStyle.Secondary, new Vector2(196f, 44f), OpenNotes, 15, "Notes");
            UiKit.TopLeft(_notesButton.transform as RectTransform, 0f, 0f, 196f, 44f);
            _update = UiKit.Button(_actions, "Update now", ButtonStyle.Primary, new Vector2(240f, 44f), OnUpdatePressed, 16, "Update");
            UiFactory.Place(_update.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(240f, 44f));
            // Kept so `Refresh` can relabel the primary button according to state and install
            // mode.
            _updateLabel = _update.GetComponent<UiButtonFx>().label;

            _progress = UiKit.Rect("Progress", c);
            UiKit.TopLeft(_progress, 28f, 144f, 444f, 44f);
            _fill = UiKit.Bar(_progress, new Vector2(294f, 10f), UiTheme.Accent, UiTheme.Track, "Bar");
            // `Bar` returns the fill, so its parent is the track. That parent is placed at the
            // left middle of the progress row, leaving room for Cancel on the right.
            UiFactory.Place(_fill.parent as RectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(294f, 10f));
            _cancel = UiKit.Button(_progress, "Cancel", ButtonStyle.Ghost, new Vector2(128f, 44f),
                () => UpdateService.Current?.Cancel(), 15, "Cancel");
            UiFactory.Place(_cancel.transform as RectTransform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(128f, 44f));
            _cancel.GetComponent<UiButtonFx>().clickSound = UiSound.Back;

            _reveal = UiReveal.On(c, new Vector2(40f, 0f), 1f);
            // Hidden instantly so the card starts out of view and out of focus. The later
            // `Refresh` slides it in only if an update is known.
            _reveal.SetInstant(false);
            BuildDialog(screen);
            Refresh();
        }

        void BuildDialog(RectTransform screen)
        {
            _dialog = UiKit.Rect("UpdateNotes", screen);
            UiFactory.Stretch(_dialog, 0f, 0f, 0f, 0f);
            Image dim = UiKit.Fill(_dialog, new Color(0.010f, 0.012f, 0.020f, 0.82f), "Dim");
            UiFactory.Stretch(dim.rectTransform, 0f, 0f, 0f, 0f);
            // The dim layer takes raycasts so clicks cannot reach the menu underneath while the
            // notes are open.
            dim.raycastTarget = true;

            Image plate = UiKit.Panel(_dialog, UiTheme.PanelSolid, 18f, "Panel");
            UiFactory.Place(plate.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(960f, 700f));
            UiKit.Stroke(plate.rectTransform, UiTheme.Stroke, 18f, "Stroke");

            RectTransform c = plate.rectTransform;
            UiKit.TopLeft(UiKit.SectionLabel(c, "Release notes", "Section").rectTransform, 44f, 38f, 400f, 18f);
            _dialogTitle = UiKit.Text(c, string.Empty, 44, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 2f, "Title");
            UiKit.TopLeft(_dialogTitle.rectTransform, 42f, 62f, 880f, 56f);
            UiKit.FitLine(_dialogTitle, 20);

            RectTransform body = UiKit.Rect("Body", c);
            UiKit.TopLeft(body, 44f, 132f, 872f, 456f);
            RectTransform scroll = UiKit.ScrollList(body, out _dialogScroll, 0f, "Scroll");
            _dialogBody = UiKit.Paragraph(scroll, string.Empty, 19, UiTheme.TextDim, TextAnchor.UpperLeft);
            // Rich text is needed because `NotesToRichText` output and the fallback message are
            // assigned here. Overflow lets long notes draw past the rect instead of being cut off.
            _dialogBody.supportRichText = true;
            _dialogBody.verticalOverflow = VerticalWrapMode.Overflow;
            _dialogBody.lineSpacing = 1.25f;

            _dialogClose = UiKit.Button(c, "Close", ButtonStyle.Secondary, new Vector2(180f, 54f), CloseNotes, 17, "Close");
            UiFactory.Place(_dialogClose.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-330f, 40f), new Vector2(180f, 54f));
            _dialogClose.GetComponent<UiButtonFx>().clickSound = UiSound.Back;
            _dialogUpdate = UiKit.Button(c, "Update now", ButtonStyle.Primary, new Vector2(270f, 54f),
                () => { CloseNotes(); OnUpdatePressed(); }, 18, "UpdateNow");
            UiFactory.Place(_dialogUpdate.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-44f, 40f), new Vector2(270f, 54f));

            _dialogReveal = UiReveal.On(_dialog, Vector2.zero, 0.98f);
            _dialogReveal.SetInstant(false);
        }

        /// <summary>
        /// The static `Changed` event drives updates while enabled. The immediate `Refresh` catches
        /// up on any state changes made while the banner was disabled.
        /// </summary>
        void OnEnable()
        {
            UpdateService.Changed += Refresh;
            Refresh();
        }

        void OnDisable()
        {
            // The event is static, so without this removal it would keep calling `Refresh` on a
            // disabled or destroyed banner. An open dialog is also snapped shut so it is not still
            // showing when the banner comes back.
            UpdateService.Changed -= Refresh;
            if (_dialogReveal != null && _dialogReveal.Shown) _dialogReveal.SetInstant(false);
        }

        // True when it consumed the key, so Escape closes the notes before it can mean "back to the menu".
        public bool HandleBack()
        {
            // Returns false while the dialog is hidden so the caller can treat Escape as its own
            // back action.
            if (_dialogReveal == null || !_dialogReveal.Shown) return false;
            CloseNotes();
            UiAudio.Play(UiSound.Back);
            return true;
        }

        /// <summary>
        /// A failed attempt that cannot install in place opens the download page instead. Every
        /// other state calls `BeginUpdate`, and `Refresh` has already made the button
        /// non-interactable while the service is busy.
        /// </summary>
        void OnUpdatePressed()
        {
            UpdateService service = UpdateService.Current;
            if (service == null) return;
            // The build cannot be replaced in place. Send the player where they can
            // still get it rather than leaving this button dead.
            if (service.State == UpdateState.Failed && !service.CanInstallInPlace)
            {
                service.OpenDownloadPage();
                return;
            }
            service.BeginUpdate();
        }

        void OpenNotes()
        {
            UpdateService service = UpdateService.Current;
            if (service?.Latest == null) return;

            // For example, a manifest version "2.1.0-rc" gives the title "WHAT'S NEW IN
            // V2.1.0-RC".
            _dialogTitle.text = "WHAT'S NEW IN V" + service.Latest.version.ToUpperInvariant();
            string neon = ColorUtility.ToHtmlStringRGB(UiTheme.AccentBright);
            string notes = UpdateText.NotesToRichText(service.Latest.notes, neon);
            _dialogBody.text = string.IsNullOrEmpty(notes) ? "No release notes were published for this version." : notes;
            // A normalized position of 1 is the top of a `ScrollRect`, so each opening starts at
            // the beginning of the notes.
            _dialogScroll.verticalNormalizedPosition = 1f;

            // Over the menu cards.
            _dialog.transform.SetAsLastSibling();
            _dialogReveal.Show(0f, 0.2f);
            UiAudio.Play(UiSound.Whoosh);
            // Focus goes to the dialog's Update button unless `Refresh` disabled it for a busy
            // service, in which case it falls back to Close.
            FrontEnd.Focus(_dialogUpdate.interactable ? _dialogUpdate : _dialogClose);
        }

        void CloseNotes()
        {
            // `hideObject: true` also hides the dialog object once the fade ends.
            _dialogReveal.Hide(0.12f, hideObject: true);
            FrontEnd.Focus(_update);
        }

        /// <summary>
        /// Rebuilds every visible part of the card from the service. It is safe to call on any
        /// state change, and does nothing before `Build` has run.
        /// </summary>
        void Refresh()
        {
            if (_reveal == null) return;
            UpdateService service = UpdateService.Current;
            bool known = service != null && service.UpdateKnown;

            // The reveal animates only when visibility actually changes, so repeated `Changed`
            // events while already shown do not restart it.
            if (known != _reveal.Shown)
            {
                if (known) _reveal.Show(0.1f, 0.4f);
                else _reveal.Hide(0.16f, hideObject: true);
            }
            if (!known) return;

            UpdateManifest latest = service.Latest;
            // For example, latest "1.5.0" with current "1.4.2" gives "v1.5.0" followed by a
            // smaller, muted "YOU HAVE v1.4.2". This is why rich text is turned on below.
            _version.text = "v" + latest.version +
                            "  <size=16><color=#" + ColorUtility.ToHtmlStringRGB(UiTheme.TextMute) + ">YOU HAVE v" +
                            UpdateService.CurrentVersion + "</color></size>";
            _version.supportRichText = true;
            string date = string.IsNullOrEmpty(latest.date) ? string.Empty : latest.date;
            string size = service.LatestFile != null ? "  ·  " + UpdateText.Bytes(service.LatestFile.size) : string.Empty;
            _meta.text = date + size;

            // During download or verification the progress row replaces the action row entirely.
            bool transferring = service.State == UpdateState.Downloading || service.State == UpdateState.Verifying;
            bool busy = service.IsBusy;
            _progress.gameObject.SetActive(transferring);
            _actions.gameObject.SetActive(!transferring);
            // Cancel is visible but disabled while verifying, because only a download can be
            // cancelled.
            _cancel.interactable = service.State == UpdateState.Downloading;
            // Verifying shows a full bar. Downloading shows `Progress`, and for other states the
            // bar is hidden along with its row.
            UiKit.SetFill(_fill, service.State == UpdateState.Verifying ? 1f : service.Progress);
            _update.interactable = !busy;
            _dialogUpdate.interactable = !busy;

            // After a failed attempt this is the way out, so it says so; the status line explains why.
            _updateLabel.text = service.State == UpdateState.Failed
                ? (service.CanInstallInPlace ? "RETRY" : "DOWNLOAD PAGE")
                : (service.CanInstallInPlace ? "UPDATE NOW" : "DOWNLOAD");
            _status.color = service.State == UpdateState.Failed ? UiTheme.Headshot : UiTheme.TextDim;

            switch (service.State)
            {
                case UpdateState.Downloading:
                    // A missing or non-positive file size gives `total` 0, which drops the byte
                    // counts from the line. For example, `Progress` 0.457 with no size shows
                    // "DOWNLOADING  45%", since `FloorToInt(45.7)` is 45.
                    long total = service.LatestFile != null && service.LatestFile.size > 0 ? service.LatestFile.size : 0L;
                    _status.text = "DOWNLOADING  " + Mathf.FloorToInt(service.Progress * 100f) + "%" +
                        (total > 0 ? "  ·  " + UpdateText.Bytes(service.DownloadedBytes) + " / " + UpdateText.Bytes(total) : string.Empty);
                    break;
                case UpdateState.Verifying: _status.text = "VERIFYING DOWNLOAD…"; break;
                case UpdateState.Installing: _status.text = "UNPACKING…"; break;
                case UpdateState.Restarting: _status.text = "RESTARTING INTO THE NEW VERSION…"; break;
                // Uses the service's error text when it has one, otherwise a generic message. The
                // line turns the `Headshot` colour set above.
                case UpdateState.Failed: _status.text = service.Error ?? "The update failed."; break;
                // Any state not listed above (such as idle) explains what pressing the button will
                // do.
                default:
                    _status.text = service.CanInstallInPlace
                        ? "Installs in place and restarts. Your profile and settings stay."
                        : "Get the new build from the download page.";
                    break;
            }
        }
    }
}
