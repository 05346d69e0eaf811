/*
 * Rearranges the title list of the game's texts dialog by a stored layout that callers persist
 * through Plugin.State and Plugin.SaveLayout: rows can be reordered by dragging, and collapsed
 * rows move into a group header at the bottom of the list. Callers first call Schedule, which arms
 * a one-frame delay. LateUpdate then captures the dialog's rows into entries with stable keys and
 * lays them out. ApplyLayout rewrites the dialog's private text list and selected index so they
 * match the visible order. BeforeFill and Shutdown put the captured order back. Row drag callbacks
 * feed the pointer position, and LateUpdate turns it into auto-scroll and a drop target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ReferToCompendium
{
    /// <summary>
    /// One controller per TextsDialog, added by the first Schedule call for that dialog; static
    /// entry points find it again with GetComponent.
    /// </summary>
    internal sealed class CompendiumController : MonoBehaviour
    {
        /// <summary>
        /// Writable reference to the dialog's private row list; ApplyLayout replaces its contents
        /// with the visible rows, and ReleaseRows restores the captured order.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts =
            AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");
        /// <summary>
        /// The dialog's private selected index counts positions in the Texts list, so it is reset
        /// every time that list is reordered.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextsDialog, int> SelectionIndex =
            AccessTools.FieldRefAccess<TextsDialog, int>("m_selectionIndex");
        /// <summary>
        /// Minimum height of the list content; every height this class sets uses it as a floor
        /// through Mathf.Max.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextsDialog, float> BaseListSize =
            AccessTools.FieldRefAccess<TextsDialog, float>("m_baseListSize");
        /// <summary>
        /// Looked up once by reflection; Select invokes it with a single TextInfo argument.
        /// </summary>
        private static readonly MethodInfo ShowText = AccessTools.Method(typeof(TextsDialog), "ShowText", new[] { typeof(TextsDialog.TextInfo) });
        /// <summary>
        /// Every controller created by Schedule, removed again in OnDestroy. The static methods
        /// loop over a ToArray copy so the set may change while they run.
        /// </summary>
        private static readonly HashSet<CompendiumController> Instances = new HashSet<CompendiumController>();

        /// <summary>
        /// Captured rows in capture order, with each Id unique within one capture; ReleaseRows
        /// writes this order back into the dialog.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Rows in the order ApplyLayout placed them, including the group header; BeginDrag sorts
        /// by these positions.
        /// </summary>
        private readonly List<TextsDialog.TextInfo> _displayed = new List<TextsDialog.TextInfo>();
        private TextsDialog _dialog;
        private ScrollRect _listScroll;
        /// <summary>
        /// Tracked by reference rather than by index, because indexes shift whenever rows are
        /// reordered, collapsed or restored.
        /// </summary>
        private TextsDialog.TextInfo _selection;
        /// <summary>
        /// Synthetic row with no counterpart in _entries; CaptureRows skips it, and
        /// ClearDecorations destroys it and sets it back to null.
        /// </summary>
        private TextsDialog.TextInfo _collapsedHeader;
        private GameObject _toolbar;
        private TMP_Text _guideLabel;
        private TMP_Text _resetLabel;
        /// <summary>
        /// Whether collapsed rows are listed below the header; ToggleHeader flips it, and Reset
        /// clears it.
        /// </summary>
        private bool _expanded;
        /// <summary>
        /// While set, LateUpdate waits for _readyFrame and then captures and lays out the rows
        /// instead of running drag or gamepad handling.
        /// </summary>
        private bool _pending;
        private int _readyFrame;
        /// <summary>
        /// Starts at -1 so the toggle guard never blocks the first toggle, even on frame 0.
        /// </summary>
        private int _lastHeaderToggleFrame = -1;
        private bool _disposed;
        /// <summary>
        /// Non-null exactly while a drag is running; IsDragging and LateUpdate test it.
        /// </summary>
        private Entry _dragEntry;
        private int _dragPointerId;
        private Vector2 _dragPosition;
        private Camera _dragCamera;
        private RectTransform _dragViewport;
        private RectTransform _dragGhost;
        private RectTransform _dropLine;
        private Color _dragLabelColor;
        /// <summary>
        /// Positions inside _dragGroup: the source counts all group rows, while the target counts
        /// only the rows other than the dragged one that lie above the drop point, so their
        /// difference is the offset passed to Move.
        /// </summary>
        private int _dragSource;
        private int _dragTarget;
        private bool _validDrop;
        /// <summary>
        /// Visible rows that share the dragged row's collapsed state, in displayed order; a drag
        /// never crosses between the active rows and the collapsed group.
        /// </summary>
        private readonly List<Entry> _dragGroup = new List<Entry>();

        /// <summary>
        /// Creates and registers the controller on first use, then (re)arms the deferred layout.
        /// Called during frame 100, it sets _readyFrame to 101, so LateUpdate applies the layout no
        /// earlier than frame 101; a second call in a later frame pushes that frame back again.
        /// </summary>
        internal static void Schedule(TextsDialog dialog)
        {
            var controller = dialog.GetComponent<CompendiumController>();
            if (controller == null)
            {
                controller = dialog.gameObject.AddComponent<CompendiumController>();
                controller._dialog = dialog;
                Instances.Add(controller);
            }

            controller._pending = true;
            controller._readyFrame = Time.frameCount + 1;
        }

        /// <summary>
        /// Called before the dialog refills, so the old layout is undone and the refill sees the
        /// original list; the layout is applied again the next frame.
        /// </summary>
        internal static void BeforeFill(TextsDialog dialog)
        {
            var controller = dialog.GetComponent<CompendiumController>();
            if (controller != null)
            {
                // False keeps row positions but restores the captured order and matching index in
                // Texts, and strips all added controls before the refill runs.
                controller.ReleaseRows(false);
                Schedule(dialog);
            }
        }

        /// <summary>
        /// Records the selection by reference and maps it to its index in the current Texts list;
        /// when the row is not in the list (index -1), the dialog's index is left unchanged. Calls
        /// for dialogs with no live controller are ignored.
        /// </summary>
        internal static void Selected(TextsDialog dialog, TextsDialog.TextInfo text)
        {
            var controller = dialog.GetComponent<CompendiumController>();
            if (controller == null || controller._disposed)
            {
                return;
            }

            controller._selection = text;
            var index = Texts(dialog).IndexOf(text);
            if (index >= 0)
            {
                SelectionIndex(dialog) = index;
            }
        }

        /// <summary>
        /// Gives each live controller its full row list back, with rows restacked and visible, and
        /// marks it disposed so LateUpdate and Selected ignore it before Destroy takes effect. Then
        /// it destroys the component.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (var controller in Instances.ToArray())
            {
                if (controller != null)
                {
                    controller.ReleaseRows(true);
                    controller._disposed = true;
                    Destroy(controller);
                }
            }

            Instances.Clear();
        }

        /// <summary>
        /// Reapplies localized captions to the toolbar and header without rebuilding the layout.
        /// The header count is recounted from the stored collapsed flags, and if the header is the
        /// current selection, its title and help text are copied straight into the dialog's text
        /// areas.
        /// </summary>
        internal static void RefreshTranslations()
        {
            foreach (var controller in Instances.ToArray())
            {
                if (controller == null || controller._disposed)
                {
                    continue;
                }

                controller.CancelDrag();
                if (controller._guideLabel != null)
                {
                    controller._guideLabel.text = UiLocalization.Get(UiLocalization.DragHint);
                }

                if (controller._resetLabel != null)
                {
                    controller._resetLabel.text = UiLocalization.Get(UiLocalization.Reset);
                }

                if (controller._collapsedHeader?.m_listElement != null)
                {
                    controller.UpdateHeader(controller._entries.Count(entry => Plugin.State.IsCollapsed(entry.Id)));
                    if (controller._selection == controller._collapsedHeader)
                    {
                        controller._dialog.m_textAreaTopic.text = controller._collapsedHeader.m_topic;
                        controller._dialog.m_textArea.text = controller._collapsedHeader.m_text;
                    }
                }
            }
        }

        /// <summary>
        /// Runs in two modes. With no layout pending, it advances an active drag every frame, so
        /// edge auto-scroll continues while the pointer is still; otherwise it handles the gamepad
        /// A button on a selected header. With a layout pending, it waits for the ready frame and
        /// then captures and lays out the rows.
        /// </summary>
        private void LateUpdate()
        {
            if (_disposed || _dialog == null)
            {
                return;
            }

            if (!_pending)
            {
                if (_dragEntry != null)
                {
                    UpdateDrag(true);
                }
                else if (_collapsedHeader != null && _selection == _collapsedHeader
                    && ZInput.IsExclusiveGamepadActive() && ZInput.GetButtonDown("JoyButtonA"))
                {
                    ToggleHeader();
                }

                return;
            }

            if (Time.frameCount < _readyFrame)
            {
                return;
            }

            // Cleared before the attempt, so a layout that throws is not retried every frame; the
            // failure path restores the unmodified list instead.
            _pending = false;
            try
            {
                CaptureRows();
                ApplyLayout();
            }
            catch (Exception exception)
            {
                Plugin.LogWarning("Compendium layout could not be applied: " + exception);
                ReleaseRows(true);
            }
        }

        private void OnDestroy()
        {
            CancelDrag();
            Instances.Remove(this);
        }

        /// <summary>
        /// Hiding the dialog ends any drag, so no ghost or faded label survives into the next time
        /// it is shown.
        /// </summary>
        private void OnDisable()
        {
            CancelDrag();
        }

        /// <summary>
        /// The dialog's spacing with a floor of 32: a spacing of 40 gives 40, and a spacing of 20
        /// gives 32.
        /// </summary>
        private float RowHeight => Mathf.Max(32f, _dialog.m_spacing);

        /// <summary>
        /// 55% of the row height, clamped to 24..42: a RowHeight of 40 gives 22, raised to 24, and
        /// a RowHeight of 60 gives 33.
        /// </summary>
        private float ButtonSize => Mathf.Clamp(RowHeight * 0.55f, 24f, 42f);

        /// <summary>
        /// Collects the rows to manage. Collapsed rows hidden by an earlier ApplyLayout are no
        /// longer in Texts, so entries whose row object still exists are appended back. Otherwise a
        /// second Schedule without a BeforeFill would lose them.
        /// </summary>
        private void CaptureRows()
        {
            var rows = Texts(_dialog).Where(text => text != _collapsedHeader).ToList();
            foreach (var entry in _entries)
            {
                if (entry.Info.m_listElement != null && !rows.Contains(entry.Info))
                {
                    rows.Add(entry.Info);
                }
            }

            // Must run before _entries is cleared below, because it walks the old entries to
            // remove their buttons and drag components.
            ClearDecorations();
            // Searches the list root's ancestors first, then the dialog's children, for the
            // ScrollRect whose content is the list root; without one, rows get no drag component.
            _listScroll = _dialog.m_listRoot.GetComponentsInParent<ScrollRect>(true)
                .FirstOrDefault(scroll => scroll.content == _dialog.m_listRoot)
                ?? _dialog.GetComponentsInChildren<ScrollRect>(true)
                .FirstOrDefault(scroll => scroll.content == _dialog.m_listRoot);
            if (_listScroll == null)
            {
                Plugin.LogWarning("Compendium title list scroll area was not found; drag ordering is unavailable.");
            }

            _entries.Clear();
            // Titles may repeat, so each key carries the number of earlier rows
            // that produced the same base key.
            var knownTopics = BuildKnownTopicKeys();
            var occurrencesByKey = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var info in rows)
            {
                if (info == null)
                {
                    continue;
                }

                var baseKey = StableTopicKey(info.m_topic ?? string.Empty, knownTopics);
                // Rows that use a subclass of TextInfo are keyed by assembly and type name as
                // well, so they never share a key with a plain row that has the same title.
                if (info.GetType() != typeof(TextsDialog.TextInfo))
                {
                    baseKey = "provider:" + info.GetType().Assembly.GetName().Name
                        + ":" + info.GetType().FullName + ":" + baseKey;
                }

                occurrencesByKey.TryGetValue(baseKey, out var occurrence);
                occurrencesByKey[baseKey] = occurrence + 1;
                // The length prefix makes the key unambiguous, and the occurrence suffix makes
                // duplicates distinct. The first "title:Foo" becomes "9:title:Foo:0" and the
                // second becomes "9:title:Foo:1". That uniqueness is what lets ApplyLayout build
                // its dictionary by Id.
                var key = baseKey.Length.ToString(CultureInfo.InvariantCulture) + ":" + baseKey
                    + ":" + occurrence.ToString(CultureInfo.InvariantCulture);
                EnsureRow(info);
                _entries.Add(new Entry(key, info));
                // The row whose selected marker is showing becomes the tracked selection; if
                // several are showing, the last one in capture order wins.
                if (info.m_selected != null && info.m_selected.activeSelf)
                {
                    _selection = info;
                }
            }

            // CreateToolbar takes its font template from the first entry, so it is only called
            // when there is at least one entry.
            if (_entries.Count > 0)
            {
                CreateToolbar();
            }
        }

        private static Dictionary<string, string> BuildKnownTopicKeys()
        {
            var known = new Dictionary<string, string>(StringComparer.Ordinal);
            if (Player.m_localPlayer == null || Localization.instance == null)
            {
                return known;
            }

            foreach (var pair in Player.m_localPlayer.GetKnownTexts())
            {
                var baseKey = pair.Key.Replace("\u0016", string.Empty);
                var displayText = Localization.instance.Localize(baseKey);
                if (!known.ContainsKey(displayText))
                {
                    known.Add(displayText, baseKey);
                }
                else if (known[displayText] != baseKey)
                {
                    // Several keys share this displayed title; mark it as ambiguous.
                    known[displayText] = string.Empty;
                }
            }

            return known;
        }

        /// <summary>
        /// Picks a key prefix in fixed priority. The three built-in topics match either raw or
        /// localized. A raw token starting with "$" comes next, then a title that maps to exactly
        /// one known key. Anything else is keyed by its displayed text.
        /// </summary>
        private static string StableTopicKey(string topic, Dictionary<string, string> knownTopics)
        {
            foreach (var key in new[] { "$inventory_activeeffects", "$inventory_logs", "$inventory_stats" })
            {
                if (topic == key || (Localization.instance != null && topic == Localization.instance.Localize(key)))
                {
                    return "builtin:" + key;
                }
            }

            if (topic.StartsWith("$", StringComparison.Ordinal))
            {
                return "token:" + topic;
            }

            if (knownTopics.TryGetValue(topic, out var baseKey) && baseKey.Length > 0)
            {
                return "known:" + baseKey;
            }

            return "title:" + topic;
        }

        /// <summary>
        /// Rows that arrive without a list element get one from the dialog's prefab, showing the
        /// localized title and selecting on click. Every row gets its "selected" marker located and
        /// hidden if it was not set yet. Entry's constructor depends on the element existing.
        /// </summary>
        private void EnsureRow(TextsDialog.TextInfo info)
        {
            if (info.m_listElement == null)
            {
                info.m_listElement = Instantiate(_dialog.m_elementPrefab, _dialog.m_listRoot, false);
                info.m_listElement.SetActive(true);
                var name = Utils.FindChild(info.m_listElement.transform, "name", Utils.IterativeSearchType.DepthFirst);
                if (name != null)
                {
                    name.GetComponent<TMP_Text>().text = Localization.instance.Localize(info.m_topic);
                }

                info.m_listElement.GetComponent<Button>().onClick.AddListener(() => Select(info));
            }

            var selected = Utils.FindChild(info.m_listElement.transform, "selected", Utils.IterativeSearchType.DepthFirst);
            if (info.m_selected == null && selected != null)
            {
                info.m_selected = selected.gameObject;
                info.m_selected.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds the visible list from stored state. Rows follow the stored order, with active
        /// rows first, then the header, then the collapsed rows if expanded; each row takes one
        /// RowHeight. With three active rows, a height of 40 and two collapsed rows expanded, the
        /// header sits at y 120 and the content height becomes max(base, 240). Texts is then
        /// replaced with exactly these rows.
        /// </summary>
        private void ApplyLayout()
        {
            CancelDrag();
            if (_entries.Count == 0)
            {
                return;
            }

            var byId = _entries.ToDictionary(entry => entry.Id, StringComparer.Ordinal);
            // The stored order may list ids that are absent from this capture; those are dropped
            // here.
            var orderedEntries = Plugin.State.GetOrderedIds(_entries.Select(entry => entry.Id))
                .Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            var activeEntries = orderedEntries.Where(entry => !Plugin.State.IsCollapsed(entry.Id)).ToList();
            var collapsedEntries = orderedEntries.Where(entry => Plugin.State.IsCollapsed(entry.Id)).ToList();

            _displayed.Clear();
            var y = 0f;
            for (var i = 0; i < activeEntries.Count; i++)
            {
                var entry = activeEntries[i];
                ArrangeRow(entry, y, false);
                _displayed.Add(entry.Info);
                y += RowHeight;
            }

            if (collapsedEntries.Count > 0)
            {
                EnsureHeader();
                UpdateHeader(collapsedEntries.Count);
                SetRowPosition(_collapsedHeader.m_listElement, y);
                _collapsedHeader.m_listElement.SetActive(true);
                _displayed.Add(_collapsedHeader);
                y += RowHeight;

                for (var i = 0; i < collapsedEntries.Count; i++)
                {
                    var entry = collapsedEntries[i];
                    if (_expanded)
                    {
                        ArrangeRow(entry, y, true);
                        _displayed.Add(entry.Info);
                        y += RowHeight;
                    }
                    else
                    {
                        // Hidden collapsed rows also lose their selected marker, so no highlight
                        // stays on an invisible row.
                        entry.Info.m_listElement.SetActive(false);
                        if (entry.Info.m_selected != null)
                        {
                            entry.Info.m_selected.SetActive(false);
                        }
                    }
                }
            }
            else if (_collapsedHeader != null)
            {
                // No collapsed rows remain, so an existing header is hidden rather than left over
                // the list.
                _collapsedHeader.m_listElement.SetActive(false);
            }

            var texts = Texts(_dialog);
            texts.Clear();
            texts.AddRange(_displayed);

            _dialog.m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(BaseListSize(_dialog), y));

            // Selection is stored as a row index into the displayed order.
            if (_selection != null && _displayed.Contains(_selection))
            {
                SelectionIndex(_dialog) = _displayed.IndexOf(_selection);
            }
            else if (_displayed.Count > 0)
            {
                // If the selected row was just collapsed out of view, the header takes the
                // selection; otherwise the first visible row does.
                Select(collapsedEntries.Any(entry => entry.Info == _selection) ? _collapsedHeader : _displayed[0]);
            }

            LayoutRebuilder.MarkLayoutForRebuild(_dialog.m_listRoot);
        }

        /// <summary>
        /// Positions and shows one row, creating its collapse button on first use and its drag
        /// component only when a scroll area was found. The label's right edge is recomputed from
        /// the saved original each time, moved left by ButtonSize plus 8, so repeated layouts do
        /// not keep shrinking it.
        /// </summary>
        private void ArrangeRow(Entry entry, float y, bool collapsed)
        {
            entry.Info.m_listElement.SetActive(true);
            SetRowPosition(entry.Info.m_listElement, y);

            if (entry.Controls == null)
            {
                CreateRowControls(entry);
            }

            if (entry.Drag == null && _listScroll != null)
            {
                entry.Drag = entry.Info.m_listElement.AddComponent<CompendiumRowDrag>();
                entry.Drag.Scroll = _listScroll;
                entry.Drag.Controls = entry.Controls.transform;
                entry.Drag.Begin = data => BeginDrag(entry, data);
                entry.Drag.Track = data => TrackDrag(entry, data);
                entry.Drag.Finish = data => FinishDrag(entry, data);
                entry.Drag.Cancel = CancelDrag;
            }

            // "+" restores a collapsed row, and "-" collapses an active one; this also replaces
            // the placeholder caption set by CreateRowControls.
            entry.CollapseLabel.text = collapsed ? "+" : "-";
            if (entry.Label != null)
            {
                var offsetMax = entry.OriginalOffsetMax;
                offsetMax.x -= ButtonSize + 8f;
                entry.Label.rectTransform.offsetMax = offsetMax;
            }
        }

        /// <summary>
        /// Only the vertical position changes; rows stack downward from the top, so y is negated.
        /// </summary>
        private static void SetRowPosition(GameObject row, float y)
        {
            var rect = (RectTransform)row.transform;
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -y);
        }

        /// <summary>
        /// Builds a 32-unit bar just above the scroll area: anchored to the parent's top edge, with
        /// a bottom pivot and raised by 8. The drag hint fills the left 78% and the Reset button
        /// spans 80% to 100%. Reset clears stored order and collapse for the current ids, saves,
        /// closes the group and lays out again.
        /// </summary>
        private void CreateToolbar()
        {
            _toolbar = new GameObject("ReferToCompendium.Toolbar", typeof(RectTransform));
            _toolbar.layer = _dialog.m_listRoot.gameObject.layer;
            var rect = (RectTransform)_toolbar.transform;
            var parent = _listScroll != null ? _listScroll.transform.parent : _dialog.m_listRoot.parent.parent;
            rect.SetParent(parent != null ? parent : _dialog.transform, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(-8f, 32f);
            rect.anchoredPosition = new Vector2(0f, 8f);

            var template = _entries[0].Label ?? _dialog.m_textAreaTopic;

            var guide = new GameObject("DragGuide", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI))
            {
                layer = _toolbar.layer
            };
            guide.transform.SetParent(rect, false);
            var guideText = guide.GetComponent<TMP_Text>();
            guideText.font = template.font;
            guideText.fontSharedMaterial = template.fontSharedMaterial;
            // The hint is 55% of the template size, clamped to 14..16: a 30-point template gives
            // 16, and a 20-point one gives 14.
            guideText.fontSize = Mathf.Clamp(template.fontSize * .55f, 14f, 16f);
            guideText.enableAutoSizing = true;
            guideText.fontSizeMin = 12f;
            guideText.fontSizeMax = guideText.fontSize;
            guideText.textWrappingMode = TextWrappingModes.Normal;
            guideText.alignment = TextAlignmentOptions.MidlineLeft;
            guideText.color = new Color(1f, .77f, .40f, 1f);
            guideText.raycastTarget = false;
            guideText.text = UiLocalization.Get(UiLocalization.DragHint);
            _guideLabel = guideText;
            SetStretch(guideText.rectTransform, Vector2.zero, new Vector2(.78f, 1f));
            guideText.rectTransform.offsetMin = new Vector2(2f, 0f);
            guideText.rectTransform.offsetMax = new Vector2(-6f, 0f);

            var reset = MakeButton(rect, "Reset", UiLocalization.Get(UiLocalization.Reset), template, () =>
            {
                Plugin.State.Reset(_entries.Select(entry => entry.Id));
                Plugin.SaveLayout();
                _expanded = false;
                ApplyLayout();
            });
            var resetRect = (RectTransform)reset.transform;
            SetStretch(resetRect, new Vector2(.80f, .5f), new Vector2(1f, .5f));
            resetRect.sizeDelta = new Vector2(0f, Mathf.Min(ButtonSize, 28f));
            _resetLabel = reset.GetComponentInChildren<TMP_Text>();
        }

        /// <summary>
        /// Adds a square button of ButtonSize at the row's right middle, inset by 4. A click flips
        /// the row's stored collapsed flag, saves, and rebuilds the layout immediately.
        /// </summary>
        private void CreateRowControls(Entry entry)
        {
            entry.Controls = new GameObject("ReferToCompendium.Controls", typeof(RectTransform));
            entry.Controls.layer = entry.Info.m_listElement.layer;
            var rect = (RectTransform)entry.Controls.transform;
            rect.SetParent(entry.Info.m_listElement.transform, false);
            rect.anchorMin = new Vector2(1f, .5f);
            rect.anchorMax = new Vector2(1f, .5f);
            rect.pivot = new Vector2(1f, .5f);
            rect.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            rect.anchoredPosition = new Vector2(-4f, 0f);

            var template = entry.Label ?? _dialog.m_textAreaTopic;

            var collapse = MakeButton(rect, "CollapseRestore", "-", template, () =>
            {
                Plugin.State.SetCollapsed(entry.Id, !Plugin.State.IsCollapsed(entry.Id));
                Plugin.SaveLayout();
                ApplyLayout();
            });
            entry.CollapseLabel = collapse.GetComponentInChildren<TMP_Text>();
            SetStretch((RectTransform)collapse.transform, Vector2.zero, Vector2.one);
        }

        /// <summary>
        /// Reuses the header while its row object exists; otherwise it builds a fresh one from the
        /// row prefab. Its click listener toggles the group, and the toggle also selects the
        /// header.
        /// </summary>
        private void EnsureHeader()
        {
            if (_collapsedHeader != null && _collapsedHeader.m_listElement != null)
            {
                return;
            }

            _collapsedHeader = new TextsDialog.TextInfo(string.Empty, string.Empty);
            var row = Instantiate(_dialog.m_elementPrefab, _dialog.m_listRoot, false);
            row.name = "ReferToCompendium.CollapsedGroup";
            _collapsedHeader.m_listElement = row;
            _collapsedHeader.m_selected = Utils.FindChild(row.transform, "selected", Utils.IterativeSearchType.DepthFirst).gameObject;
            _collapsedHeader.m_selected.SetActive(false);
            row.GetComponent<Button>().onClick.AddListener(ToggleHeader);
        }

        private void ToggleHeader()
        {
            // Toggle at most once per frame.
            if (_collapsedHeader == null || _lastHeaderToggleFrame == Time.frameCount)
            {
                return;
            }

            _lastHeaderToggleFrame = Time.frameCount;
            // The selection moves to the header on every toggle, so its help text shows and
            // ApplyLayout never has to pick a replacement for a row that just vanished.
            _expanded = !_expanded;
            Select(_collapsedHeader);
            ApplyLayout();
        }

        /// <summary>
        /// Writes the localized title and help text into the header and shows its state and count,
        /// for example "[+] " plus the title plus " (3)" while closed.
        /// </summary>
        private void UpdateHeader(int count)
        {
            _collapsedHeader.m_topic = UiLocalization.Get(UiLocalization.CollapsedTitle);
            _collapsedHeader.m_text = UiLocalization.Get(UiLocalization.CollapsedHelp);
            var text = Utils.FindChild(_collapsedHeader.m_listElement.transform, "name", Utils.IterativeSearchType.DepthFirst)
                .GetComponent<TMP_Text>();
            text.text = (_expanded ? "[-] " : "[+] ") + _collapsedHeader.m_topic + " (" + count + ")";
            text.color = new Color(1f, .76f, .37f, 1f);
        }

        /// <summary>
        /// Ignores null rows and rows without a list element. Otherwise it shows the text through
        /// the dialog's own method, then syncs the tracked selection and index.
        /// </summary>
        private void Select(TextsDialog.TextInfo info)
        {
            if (info == null || info.m_listElement == null)
            {
                return;
            }

            ShowText.Invoke(_dialog, new object[] { info });
            Selected(_dialog, info);
        }

        /// <summary>
        /// Undoes the layout: the captured order goes back into Texts, followed by any rows the
        /// dialog gained that were never captured, and the header is removed. With restoreLayout
        /// true, every row is restacked at i times RowHeight and shown again, and the height and
        /// selection are reset. With false, positions stay for the refill that follows. In both
        /// cases the entries are forgotten, so the next Schedule captures from scratch.
        /// </summary>
        private void ReleaseRows(bool restoreLayout)
        {
            CancelDrag();
            _pending = false;
            if (_dialog == null)
            {
                return;
            }

            var texts = Texts(_dialog);
            if (_entries.Count > 0)
            {
                // Computed before the Clear below, which would otherwise discard these rows.
                var unknown = texts.Where(info => info != _collapsedHeader
                    && !_entries.Any(entry => entry.Info == info)).ToArray();
                texts.Clear();
                texts.AddRange(_entries.Select(entry => entry.Info));
                texts.AddRange(unknown);
            }
            else if (_collapsedHeader != null)
            {
                texts.Remove(_collapsedHeader);
            }

            if (!restoreLayout && _selection != null && texts.Contains(_selection))
            {
                // The refill keeps the selected index, so it must count in the restored order.
                SelectionIndex(_dialog) = texts.IndexOf(_selection);
            }

            ClearDecorations();
            if (restoreLayout)
            {
                for (var i = 0; i < texts.Count; i++)
                {
                    if (texts[i].m_listElement != null)
                    {
                        texts[i].m_listElement.SetActive(true);
                        SetRowPosition(texts[i].m_listElement, i * RowHeight);
                    }
                }

                _dialog.m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    Mathf.Max(BaseListSize(_dialog), texts.Count * RowHeight));
                if (_selection != null && texts.Contains(_selection))
                {
                    SelectionIndex(_dialog) = texts.IndexOf(_selection);
                }
                else if (texts.Count > 0 && _dialog.gameObject.activeInHierarchy)
                {
                    Select(texts[0]);
                }
            }

            _entries.Clear();
            _displayed.Clear();
            _selection = null;
        }

        /// <summary>
        /// Removes everything this class added to existing rows and the dialog, and puts each
        /// label's right edge back. The header row is destroyed and set to null, so EnsureHeader
        /// builds a new one next time.
        /// </summary>
        private void ClearDecorations()
        {
            CancelDrag();

            foreach (var entry in _entries)
            {
                if (entry.Drag != null)
                {
                    // Disabled first because Unity destroys components only at the end of the
                    // frame, and the component should receive no more events before then.
                    entry.Drag.enabled = false;
                    Destroy(entry.Drag);
                    entry.Drag = null;
                }

                if (entry.Label != null)
                {
                    entry.Label.rectTransform.offsetMax = entry.OriginalOffsetMax;
                }

                RemoveObject(entry.Controls);
                entry.Controls = null;
            }

            RemoveObject(_toolbar);
            _toolbar = null;
            _guideLabel = null;
            _resetLabel = null;

            if (_collapsedHeader != null)
            {
                RemoveObject(_collapsedHeader.m_listElement);
                _collapsedHeader = null;
            }
        }

        /// <summary>
        /// Deactivated first so the object disappears immediately, even though Destroy only
        /// completes at the end of the frame.
        /// </summary>
        private static void RemoveObject(GameObject gameObject)
        {
            if (gameObject != null)
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Builds a dark image button with a centred label styled from an existing text. The label
        /// is 75% of the style's size, clamped to 16..28, so a 30-point style gives 22.5.
        /// Navigation is None, so keyboard or gamepad navigation does not move onto these buttons.
        /// </summary>
        private static Button MakeButton(Transform parent, string name, string caption, TMP_Text style,
            Action onClick)
        {
            var buttonObject = new GameObject("ReferToCompendium." + name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            buttonObject.layer = parent.gameObject.layer;
            buttonObject.transform.SetParent(parent, false);
            var image = buttonObject.GetComponent<Image>();
            image.color = new Color(.12f, .09f, .055f, .93f);
            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            colors.normalColor = Color.white;
            // A tint above 1 brightens the image on hover instead of darkening it.
            colors.highlightedColor = new Color(1.6f, 1.5f, 1.2f, 1f);
            colors.pressedColor = new Color(.8f, .65f, .4f, 1f);
            colors.disabledColor = new Color(.55f, .55f, .55f, .65f);
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => onClick());

            var labelObject = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI))
            {
                layer = buttonObject.layer
            };
            labelObject.transform.SetParent(buttonObject.transform, false);
            var label = labelObject.GetComponent<TMP_Text>();
            label.font = style.font;
            label.fontSharedMaterial = style.fontSharedMaterial;
            label.fontSize = Mathf.Clamp(style.fontSize * .75f, 16f, 28f);
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f;
            label.fontSizeMax = label.fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(1f, .77f, .40f, 1f);
            label.raycastTarget = false;
            label.text = caption;
            SetStretch(label.rectTransform, Vector2.zero, Vector2.one);
            label.rectTransform.offsetMin = new Vector2(3f, 1f);
            label.rectTransform.offsetMax = new Vector2(-3f, -1f);
            return button;
        }

        private static void SetStretch(RectTransform rect, Vector2 min, Vector2 max)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        internal static bool IsDragging(TextsDialog dialog)
        {
            var controller = dialog.GetComponent<CompendiumController>();
            return controller != null && controller._dragEntry != null;
        }

        /// <summary>
        /// Reports whether a drag started. It refuses while a layout is pending, a drag is running,
        /// no scroll area exists, the button is not the left one, or the application is unfocused.
        /// It also refuses when the row has no other visible row with the same collapsed state to
        /// swap with.
        /// </summary>
        private bool BeginDrag(Entry entry, PointerEventData data)
        {
            if (_pending || _disposed || _dragEntry != null || _listScroll == null
                || data.button != PointerEventData.InputButton.Left || !Application.isFocused)
            {
                return false;
            }

            _dragViewport = _listScroll.viewport != null ? _listScroll.viewport : (RectTransform)_listScroll.transform;
            var collapsed = Plugin.State.IsCollapsed(entry.Id);
            _dragGroup.AddRange(_entries.Where(item => item.Info.m_listElement.activeInHierarchy
                    && Plugin.State.IsCollapsed(item.Id) == collapsed)
                .OrderBy(item => _displayed.IndexOf(item.Info)));
            _dragSource = _dragGroup.IndexOf(entry);
            if (_dragSource < 0 || _dragGroup.Count < 2)
            {
                CancelDrag();
                return false;
            }

            _dragEntry = entry;
            _dragPointerId = data.pointerId;
            _dragPosition = data.position;
            _dragCamera = data.pressEventCamera;
            _dragTarget = _dragSource;
            _listScroll.StopMovement();
            // Prevent Unity from completing the press as a title click/double-click.
            data.eligibleForClick = false;

            CreateDragVisuals(entry);
            if (entry.Label != null)
            {
                _dragLabelColor = entry.Label.color;
                var fade = _dragLabelColor;
                // The dragged row's label drops to 40% alpha; the original colour is saved for
                // CancelDrag to restore.
                fade.a *= .4f;
                entry.Label.color = fade;
            }

            // Places the ghost and drop line for the starting position without scrolling.
            UpdateDrag(false);
            return true;
        }

        /// <summary>
        /// Each call cancels the drag if focus was lost or any grouped row disappeared; otherwise
        /// it recomputes the ghost, the drop line and whether a drop is valid. The ghost shows only
        /// while the pointer is inside the viewport, and the drop line only while the pointer lies
        /// within the group's span.
        /// </summary>
        private void UpdateDrag(bool autoScroll = true)
        {
            if (_dragEntry == null || _dragViewport == null)
            {
                return;
            }

            // Cancel when focus is lost or the list changed underneath the drag.
            if (!Application.isFocused || _listScroll == null || _listScroll.content != _dialog.m_listRoot
                || _dragGroup.Any(entry => entry.Info.m_listElement == null
                    || !entry.Info.m_listElement.activeInHierarchy))
            {
                CancelDrag();
                return;
            }

            _validDrop = false;
            var inside = RectTransformUtility.ScreenPointToLocalPointInRectangle(_dragViewport,
                _dragPosition, _dragCamera, out var viewportPoint) && _dragViewport.rect.Contains(viewportPoint);
            _dragGhost.gameObject.SetActive(inside);
            _dropLine.gameObject.SetActive(false);
            if (!inside)
            {
                return;
            }

            _listScroll.StopMovement();
            if (autoScroll)
            {
                var viewRect = _dragViewport.rect;
                // The edge zone is the smaller of 80% of a row and a quarter of the viewport. With
                // a row height of 40 and a viewport of 400, it is 32; a pointer 16 units below the
                // top edge gives a direction of 0.5, so the list scrolls up at half speed.
                var threshold = Mathf.Min(RowHeight * 0.8f, viewRect.height * 0.25f);
                var scrollDirection = Mathf.Clamp01((viewportPoint.y - (viewRect.yMax - threshold)) / threshold)
                    - Mathf.Clamp01(((viewRect.yMin + threshold) - viewportPoint.y) / threshold);
                // The viewport's height measured in the list root's own space, so any scale
                // between the two does not distort the scrollable range.
                var contentViewHeight = Mathf.Abs(_dialog.m_listRoot.InverseTransformPoint(
                        _dragViewport.TransformPoint(new Vector3(0f, viewRect.yMax))).y
                    - _dialog.m_listRoot.InverseTransformPoint(
                        _dragViewport.TransformPoint(new Vector3(0f, viewRect.yMin))).y);
                var scrollableHeight = _dialog.m_listRoot.rect.height - contentViewHeight;
                if (scrollableHeight > 0f && scrollDirection != 0f)
                {
                    // The top speed is eight rows per second, with the frame time capped at 0.05
                    // s. Dividing by the scrollable height converts the distance into a normalized
                    // step, where 1 is the top of the list.
                    _listScroll.verticalNormalizedPosition = Mathf.Clamp01(_listScroll.verticalNormalizedPosition
                        + scrollDirection * RowHeight * 8f * Mathf.Min(Time.unscaledDeltaTime, .05f)
                        / scrollableHeight);
                }
            }

            // The ghost is anchored to the viewport's top edge, so its y is the pointer's offset
            // from that edge.
            _dragGhost.anchoredPosition = new Vector2(6f, viewportPoint.y - _dragViewport.rect.yMax);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_dialog.m_listRoot,
                _dragPosition, _dragCamera, out var contentPoint))
            {
                return;
            }

            // The pointer is above the first group row's top or below the last one's bottom, so no
            // drop point is shown.
            if (contentPoint.y > RowY(_dragGroup[0], 1f) || contentPoint.y < RowY(_dragGroup[_dragGroup.Count - 1], 0f))
            {
                return;
            }

            // Exclude the source row, then insert before the first other row whose
            // vertical midpoint lies below the pointer. The local y grows upward.
            var targetOrder = 0;
            // Example: dragging A in group A, B, C (source 0), with the pointer below B's middle
            // but above C's. B is passed, so targetOrder becomes 1, and the loop stops at C. The
            // target is 1, the offset is +1, and the line sits at C's top.
            Entry insertBefore = null;
            Entry previousDisplayed = null;
            foreach (var entry in _dragGroup)
            {
                if (entry == _dragEntry)
                {
                    continue;
                }

                if (contentPoint.y > RowY(entry, .5f))
                {
                    insertBefore = entry;
                    break;
                }

                targetOrder++;
                previousDisplayed = entry;
            }

            _dragTarget = targetOrder;
            // The line marks the top of the row it will land before, or the bottom of the last
            // other row when dropping at the end.
            var lineY = insertBefore != null ? RowY(insertBefore, 1f) : RowY(previousDisplayed, 0f);
            _dropLine.anchoredPosition = new Vector2(0f, lineY - _dialog.m_listRoot.rect.yMax);
            _dropLine.gameObject.SetActive(true);
            _validDrop = true;
        }

        /// <summary>
        /// Vertical position in the list root's space of a point inside the row: fraction 0 is its
        /// bottom, 0.5 its middle and 1 its top.
        /// </summary>
        private float RowY(Entry entry, float fraction)
        {
            var rect = (RectTransform)entry.Info.m_listElement.transform;
            return _dialog.m_listRoot.InverseTransformPoint(rect.TransformPoint(
                new Vector3(rect.rect.center.x, Mathf.Lerp(rect.rect.yMin, rect.rect.yMax, fraction)))).y;
        }

        /// <summary>
        /// Only records the latest position, and only for the pointer and left button that started
        /// this drag.
        /// </summary>
        private void TrackDrag(Entry entry, PointerEventData data)
        {
            if (_dragEntry == entry && data.pointerId == _dragPointerId && data.button == PointerEventData.InputButton.Left)
            {
                _dragPosition = data.position;
                // The viewport edge scroll is driven from LateUpdate so dragging
                // still auto-scrolls between pointer motions.
            }
        }

        /// <summary>
        /// Takes a last reading without auto-scroll, then reads the result before CancelDrag clears
        /// it. The stored order is saved and the layout rebuilt only when Move reports a change.
        /// </summary>
        private void FinishDrag(Entry entry, PointerEventData data)
        {
            if (_dragEntry != entry || data.pointerId != _dragPointerId || data.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            TrackDrag(entry, data);
            UpdateDrag(false);
            var shouldMove = _validDrop && Application.isFocused;
            var offset = _dragTarget - _dragSource;
            CancelDrag();
            if (shouldMove && Plugin.State.Move(entry.Id, offset, _entries.Select(item => item.Id)))
            {
                Plugin.SaveLayout();
                ApplyLayout();
            }
        }

        /// <summary>
        /// Can be called with or without an active drag, since each step checks for null. It
        /// restores the row's gesture and label colour, then destroys the ghost and drop line.
        /// </summary>
        private void CancelDrag()
        {
            if (_dragEntry?.Drag != null)
            {
                _dragEntry.Drag.ResetGesture();
            }

            if (_dragEntry?.Label != null)
            {
                _dragEntry.Label.color = _dragLabelColor;
            }

            _dragEntry = null;
            _dragCamera = null;
            _dragGroup.Clear();
            _validDrop = false;
            RemoveObject(_dragGhost != null ? _dragGhost.gameObject : null);
            RemoveObject(_dropLine != null ? _dropLine.gameObject : null);
            _dragGhost = null;
            _dropLine = null;
            _dragViewport = null;
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                CancelDrag();
            }
        }

        /// <summary>
        /// The drop line is parented to the list root so it scrolls with the rows; the ghost is
        /// parented to the viewport so it stays under the pointer while the content scrolls. The
        /// ghost copies the row label's style and shortens long titles with an ellipsis.
        /// </summary>
        private void CreateDragVisuals(Entry entry)
        {
            _dropLine = CreateDragImage("DropLine", _dialog.m_listRoot, new Color(1f, .72f, .18f, 1f));
            _dropLine.anchorMin = new Vector2(0f, 1f);
            _dropLine.anchorMax = Vector2.one;
            _dropLine.sizeDelta = new Vector2(-8f, 3f);

            _dragGhost = CreateDragImage("DraggedTitle", _dragViewport, new Color(.13f, .09f, .04f, .94f));
            _dragGhost.anchorMin = new Vector2(0f, 1f);
            _dragGhost.anchorMax = Vector2.one;
            _dragGhost.pivot = new Vector2(0f, .5f);
            _dragGhost.sizeDelta = new Vector2(-12f, RowHeight * 0.85f);

            var labelObject = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI))
            {
                layer = _dragGhost.gameObject.layer
            };
            labelObject.transform.SetParent(_dragGhost, false);
            var style = entry.Label ?? _dialog.m_textAreaTopic;
            var label = labelObject.GetComponent<TMP_Text>();
            label.font = style.font;
            label.fontSharedMaterial = style.fontSharedMaterial;
            label.fontSize = style.fontSize;
            label.fontStyle = style.fontStyle;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.color = new Color(1f, .78f, .40f, 1f);
            label.raycastTarget = false;
            label.text = entry.Label != null ? entry.Label.text : entry.Info.m_topic;
            SetStretch(label.rectTransform, Vector2.zero, Vector2.one);
            label.rectTransform.offsetMin = new Vector2(8f, 2f);
            label.rectTransform.offsetMax = new Vector2(-8f, -2f);
        }

        private static RectTransform CreateDragImage(string name, Transform parent, Color color)
        {
            var imageObject = new GameObject("ReferToCompendium." + name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = parent.gameObject.layer
            };
            imageObject.transform.SetParent(parent, false);
            var image = imageObject.GetComponent<Image>();
            image.color = color;
            // Raycasts are off so these images never catch the pointer events that the rows
            // beneath them need.
            image.raycastTarget = false;
            return image.rectTransform;
        }

        /// <summary>
        /// One captured row. Its list element must already exist, which EnsureRow ensures before
        /// construction. The label's original right edge is saved here so it can be narrowed for
        /// the button and restored later, while the button and drag component are created on
        /// demand.
        /// </summary>
        private sealed class Entry
        {
            internal readonly string Id;
            internal readonly TextsDialog.TextInfo Info;
            internal readonly TMP_Text Label;
            internal readonly Vector2 OriginalOffsetMax;
            internal GameObject Controls;
            internal TMP_Text CollapseLabel;
            internal CompendiumRowDrag Drag;

            internal Entry(string id, TextsDialog.TextInfo info)
            {
                Id = id;
                Info = info;
                var label = Utils.FindChild(info.m_listElement.transform, "name", Utils.IterativeSearchType.DepthFirst);
                Label = label != null ? label.GetComponent<TMP_Text>() : null;
                OriginalOffsetMax = Label != null ? Label.rectTransform.offsetMax : Vector2.zero;
            }
        }
    }
}
