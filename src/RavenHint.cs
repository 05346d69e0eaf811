/*
 * Shows a speech bubble beside the inventory's Compendium button while the inventory is open. The
 * bubble is cloned from the chat's NPC-text prefab and placed on its own overlay layer. Each call
 * to Tick follows the same path: it resets state if the inventory instance changed, and hides the
 * bubble when the feature, the inventory or the text rules it out. It then looks up the button,
 * creating the bubble if needed, and lays out, shows and positions it. All state is static and
 * shared by these methods. Lookup and creation are each retried at most once per second, and
 * Dispose tears everything down.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReferToCompendium
{
    internal static class RavenHint
    {
        /// <summary>
        /// Inner space, in layer units, between the bubble's edges and its text on every side.
        /// </summary>
        private const float Padding = 8f;
        /// <summary>
        /// Horizontal gap between the bubble's right edge and the beak point on the button.
        /// </summary>
        private const float BeakGap = 4f;
        /// <summary>
        /// Smallest distance the bubble keeps from each edge of the full-screen layer.
        /// </summary>
        private const float ScreenMargin = 10f;

        /// <summary>
        /// Inventory instance that all cached objects belong to; when InventoryGui.instance
        /// differs, Tick disposes everything first.
        /// </summary>
        private static InventoryGui _inventory;
        private static Button _raven;
        private static Canvas _canvas;
        private static RectTransform _layer;
        private static RectTransform _bubble;
        private static TMP_Text _text;
        private static CanvasGroup _layerGroup;
        /// <summary>
        /// Starts as an empty array, not null, so KeepOpaque's loop is valid before any bubble
        /// exists.
        /// </summary>
        private static CanvasGroup[] _bubbleGroups = Array.Empty<CanvasGroup>();
        /// <summary>
        /// Prefab that lacked a RectTransform or a Text child. CreateBubble refuses it until the
        /// chat offers a different prefab or Dispose clears this.
        /// </summary>
        private static GameObject _failedPrefab;
        /// <summary>
        /// Together with _layoutWidth and _layoutHeight, this is the cache key that lets
        /// UpdateLayout skip work when nothing changed.
        /// </summary>
        private static string _currentText = "";
        /// <summary>
        /// Marks that the inventory was already visible, so _openedAt is stamped only on the
        /// closed-to-open transition.
        /// </summary>
        private static bool _wasOpen;
        private static bool _showing;
        private static bool _warnedMissingButton;
        private static bool _warnedMissingPrefab;
        private static float _openedAt;
        /// <summary>
        /// Earliest unscaled time at which a failed button search may be retried.
        /// </summary>
        private static float _nextFind;
        /// <summary>
        /// Earliest unscaled time at which a failed bubble creation may be retried.
        /// </summary>
        private static float _nextCreate;
        private static float _layoutWidth;
        private static float _layoutHeight;

        /// <summary>
        /// Steps run in order, and each early exit hides the bubble. The beak is measured before
        /// layout because the width the bubble may use depends on the beak's x position.
        /// </summary>
        internal static void Tick(bool enabled, string text)
        {
            InventoryGui inventory = InventoryGui.instance;
            if (_inventory != inventory)
            {
                Dispose();
                _inventory = inventory;
            }

            // Closing or disabling also clears _wasOpen, so the next opening restarts the
            // five-second warning grace period.
            if (!enabled || inventory == null || Player.m_localPlayer == null || !InventoryGui.IsVisible())
            {
                HideImmediately();
                _wasOpen = false;
                return;
            }

            // Unscaled time keeps the throttles and grace timer running even when the game's time
            // scale is zero.
            float now = Time.unscaledTime;
            if (!_wasOpen)
            {
                _wasOpen = true;
                _openedAt = now;
            }

            // Blank text or an overlapping panel hides the bubble but keeps _wasOpen, so the grace
            // timer is not restarted.
            if (string.IsNullOrWhiteSpace(text) || HasBlockingPanel(inventory))
            {
                HideImmediately();
                return;
            }

            // Example: the inventory opens at t=10, so searches run at 10, 11 and so on. A search
            // at 15 gives 5, which is not greater than 5. The first failing search that can warn
            // is therefore at about t=16, and it warns only once.
            if (_raven == null && now >= _nextFind)
            {
                _nextFind = now + 1f;
                _raven = FindRaven(inventory);
                if (_raven == null && now - _openedAt > 5f && !_warnedMissingButton)
                {
                    _warnedMissingButton = true;
                    Debug.LogWarning("[ReferToCompendium] Could not find the Compendium button's OnOpenTexts listener; the raven hint is unavailable for this inventory UI.");
                }
            }

            if (_raven == null || !_raven.gameObject.activeInHierarchy || !_raven.interactable)
            {
                HideImmediately();
                return;
            }

            // Creation failures also wait one second; until a bubble exists, nothing is drawn on
            // this call.
            if (_bubble == null)
            {
                if (now < _nextCreate)
                {
                    return;
                }
                _nextCreate = now + 1f;
                if (!CreateBubble(inventory))
                {
                    return;
                }
            }

            Vector2 beak = GetBeakPosition();
            UpdateLayout(text, beak);
            // Activates only on a hidden-to-shown transition, or if something else deactivated the
            // bubble.
            if (!_showing || !_bubble.gameObject.activeSelf)
            {
                _showing = true;
                _bubble.gameObject.SetActive(true);
            }
            // Forces alpha back to 1 on every visible call, whatever touched the canvas groups
            // since the last call.
            KeepOpaque();
            PositionBubble(beak);
        }

        /// <summary>
        /// True when the game menu, console, focused chat, text viewer or user-hidden HUD is up, or
        /// any of the inventory's sub-dialogs is active. Each field is null-checked, so a missing
        /// one counts as not blocking.
        /// </summary>
        private static bool HasBlockingPanel(InventoryGui inventory)
        {
            return Menu.IsVisible()
                || Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || (TextViewer.instance != null && TextViewer.instance.IsVisible())
                || (Hud.instance != null && Hud.instance.m_userHidden)
                || (inventory.m_textsDialog != null && inventory.m_textsDialog.gameObject.activeInHierarchy)
                || (inventory.m_skillsDialog != null && inventory.m_skillsDialog.gameObject.activeInHierarchy)
                || (inventory.m_trophiesPanel != null && inventory.m_trophiesPanel.activeInHierarchy)
                || (inventory.m_achievementsPanel != null && inventory.m_achievementsPanel.gameObject.activeInHierarchy)
                || (inventory.m_variantDialog != null && inventory.m_variantDialog.gameObject.activeInHierarchy)
                || (inventory.m_splitDialog != null && inventory.m_splitDialog.IsActive);
        }

        /// <summary>
        /// Scans every child Button, including inactive ones. It matches a persistent onClick
        /// listener whose target is this inventory and whose method name is OnOpenTexts. Listeners
        /// added at runtime are not counted by GetPersistentEventCount. The first match in
        /// hierarchy order wins; null means none.
        /// </summary>
        private static Button FindRaven(InventoryGui inventory)
        {
            foreach (Button button in inventory.GetComponentsInChildren<Button>(true))
            {
                for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                {
                    if (button.onClick.GetPersistentTarget(i) == inventory
                        && button.onClick.GetPersistentMethodName(i) == "OnOpenTexts")
                    {
                        return button;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false, leaving no bubble, when the chat, its prefab or a canvas is missing or
        /// the prefab is unusable. On success the bubble exists but is inactive.
        /// </summary>
        private static bool CreateBubble(InventoryGui inventory)
        {
            if (Chat.instance == null || Chat.instance.m_npcTextBase == null)
            {
                return false;
            }

            GameObject prefab = Chat.instance.m_npcTextBase;
            if (_failedPrefab == prefab)
            {
                return false;
            }

            Canvas canvas = inventory.GetComponentInParent<Canvas>();
            // Uses the root canvas so the layer spans the whole screen rather than a nested
            // canvas's area.
            _canvas = canvas != null ? canvas.rootCanvas : null;
            if (_canvas == null)
            {
                return false;
            }

            // Removes a layer left by an earlier creation so only one overlay exists.
            if (_layer != null)
            {
                UnityEngine.Object.Destroy(_layer.gameObject);
            }
            GameObject layerObject = new GameObject("ReferToCompendium.RavenHint", typeof(RectTransform), typeof(CanvasGroup));
            _layer = (RectTransform)layerObject.transform;
            _layer.SetParent(_canvas.transform, false);
            // Zero offsets with 0–1 anchors stretch the layer to exactly fill the canvas.
            _layer.anchorMin = Vector2.zero;
            _layer.anchorMax = Vector2.one;
            _layer.offsetMin = Vector2.zero;
            _layer.offsetMax = Vector2.zero;
            _layerGroup = layerObject.GetComponent<CanvasGroup>();
            _layerGroup.alpha = 1f;
            // Parent canvas-group fades don't reach the layer, and it never takes clicks, so the
            // inventory underneath stays usable.
            _layerGroup.ignoreParentGroups = true;
            _layerGroup.interactable = false;
            _layerGroup.blocksRaycasts = false;

            GameObject bubbleObject = UnityEngine.Object.Instantiate(prefab, _layer, false);
            bubbleObject.name = "AmbientCompendiumHint";
            _bubble = bubbleObject.transform as RectTransform;
            Transform textTransform = bubbleObject.transform.Find("Text");
            _text = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
            // Remembers the bad prefab so later calls fail fast, warns only once, and destroys the
            // half-built layer with its clone.
            if (_bubble == null || _text == null)
            {
                _failedPrefab = prefab;
                if (!_warnedMissingPrefab)
                {
                    _warnedMissingPrefab = true;
                    Debug.LogWarning("[ReferToCompendium] Native ambient-speech UI is missing its RectTransform or Text child; raven hint disabled for this UI.");
                }
                UnityEngine.Object.Destroy(layerObject);
                _layer = null;
                _layerGroup = null;
                _bubble = null;
                _text = null;
                return false;
            }

            // Strips animators and legacy animations so the prefab's own motion can't drive the
            // alpha, scale or position set below.
            Animator[] animators = bubbleObject.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                animators[i].enabled = false;
                animators[i].runtimeAnimatorController = null;
                UnityEngine.Object.Destroy(animators[i]);
            }
            Animation[] animations = bubbleObject.GetComponentsInChildren<Animation>(true);
            for (int i = 0; i < animations.Length; i++)
            {
                animations[i].Stop();
                animations[i].enabled = false;
                UnityEngine.Object.Destroy(animations[i]);
            }
            // No graphic intercepts raycasts, and each renderer starts fully opaque.
            Graphic[] graphics = bubbleObject.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].raycastTarget = false;
                graphics[i].canvasRenderer.SetAlpha(1f);
            }

            // Kept in _bubbleGroups so KeepOpaque can re-assert full alpha on later calls.
            CanvasGroup[] groups = bubbleObject.GetComponentsInChildren<CanvasGroup>(true);
            _bubbleGroups = groups;
            for (int i = 0; i < groups.Length; i++)
            {
                groups[i].alpha = 1f;
                groups[i].ignoreParentGroups = false;
                groups[i].interactable = false;
                groups[i].blocksRaycasts = false;
            }

            // Fitters and layout groups are disabled because UpdateLayout sizes the bubble and
            // text rect explicitly and they would override it.
            ContentSizeFitter[] fitters = bubbleObject.GetComponentsInChildren<ContentSizeFitter>(true);
            for (int i = 0; i < fitters.Length; i++)
            {
                fitters[i].enabled = false;
            }
            LayoutGroup[] layouts = bubbleObject.GetComponentsInChildren<LayoutGroup>(true);
            for (int i = 0; i < layouts.Length; i++)
            {
                layouts[i].enabled = false;
            }
            Transform topic = bubbleObject.transform.Find("Topic");
            if (topic != null)
            {
                topic.gameObject.SetActive(false);
            }

            // Centred anchors and pivot make localPosition the bubble's centre, which
            // PositionBubble's half-size maths relies on.
            _bubble.anchorMin = _bubble.anchorMax = new Vector2(0.5f, 0.5f);
            _bubble.pivot = new Vector2(0.5f, 0.5f);
            _bubble.localScale = Vector3.one;
            _bubble.localRotation = Quaternion.identity;
            // Fixed font size, normal wrapping and overflow keep GetPreferredValues in line with
            // what is drawn, and all text stays visible.
            _text.enableAutoSizing = false;
            _text.textWrappingMode = TextWrappingModes.Normal;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.alignment = TextAlignmentOptions.Center;
            _text.maxVisibleCharacters = int.MaxValue;
            _text.maxVisibleWords = int.MaxValue;
            _text.maxVisibleLines = int.MaxValue;
            _text.alpha = 1f;
            // Clearing the cache key forces the first UpdateLayout on the new bubble to run.
            _layoutWidth = 0f;
            _layoutHeight = 0f;
            _currentText = "";
            _showing = false;

            bubbleObject.SetActive(false);
            return true;
        }

        private static void KeepOpaque()
        {
            if (_layerGroup != null)
            {
                _layerGroup.alpha = 1f;
            }
            foreach (CanvasGroup group in _bubbleGroups)
            {
                if (group != null)
                {
                    group.alpha = 1f;
                }
            }
        }

        /// <summary>
        /// Picks a point 10% in from the left and 72% up on the button's target graphic, or on the
        /// button itself. The point is mapped through world space into layer coordinates. Example:
        /// a rect spanning −50..50 on both axes gives the local point (−40, 22).
        /// </summary>
        private static Vector2 GetBeakPosition()
        {
            RectTransform target = _raven.targetGraphic != null
                ? _raven.targetGraphic.rectTransform
                : (RectTransform)_raven.transform;
            Rect rect = target.rect;
            Vector3 biasedPoint = new Vector3(
                Mathf.Lerp(rect.xMin, rect.xMax, 0.1f),
                Mathf.Lerp(rect.yMin, rect.yMax, 0.72f),
                0f);
            return _layer.InverseTransformPoint(target.TransformPoint(biasedPoint));
        }

        /// <summary>
        /// Available width is the smaller of the full layer width minus margins and the space left
        /// of the beak. Example: a 1920-wide layer has xMin −960; with beak.x 800 that is min(1900,
        /// 800−4+950=1746) = 1746. The width is then min(280, 1746) = 280 and the text width 280−16
        /// = 264. Height is the wrapped text height, at least 1.35 lines, plus 16, capped at the
        /// available height.
        /// </summary>
        private static void UpdateLayout(string text, Vector2 beak)
        {
            if (_layer == null || _bubble == null || _text == null)
            {
                return;
            }

            float availableWidth = Mathf.Max(1f, Mathf.Min(_layer.rect.width - ScreenMargin - ScreenMargin, beak.x - BeakGap - (_layer.rect.xMin + ScreenMargin)));
            float availableHeight = Mathf.Max(1f, _layer.rect.height - ScreenMargin - ScreenMargin);
            if (_currentText == text && Mathf.Approximately(_layoutWidth, availableWidth) && Mathf.Approximately(_layoutHeight, availableHeight))
            {
                return;
            }

            _currentText = text;
            _layoutWidth = availableWidth;
            _layoutHeight = availableHeight;

            float width = Mathf.Min(280f, availableWidth);
            _text.text = text;
            // Falls back to 20 when the text's font size is not positive.
            float fontSize = _text.fontSize > 0f ? _text.fontSize : 20f;
            float textWidth = Mathf.Max(1f, width - Padding - Padding);
            float wrappedHeight = _text.GetPreferredValues(text, textWidth, Mathf.Infinity).y;
            // A non-finite measurement is replaced by three lines' worth of height.
            if (float.IsNaN(wrappedHeight) || float.IsInfinity(wrappedHeight))
            {
                wrappedHeight = fontSize * 3f;
            }
            float height = Mathf.Min(availableHeight, Mathf.Max(fontSize * 1.35f, wrappedHeight) + Padding + Padding);
            _bubble.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            _bubble.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            // The text fills the bubble inset by Padding on every side.
            RectTransform textRect = _text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(Padding, Padding);
            textRect.offsetMax = new Vector2(-Padding, -Padding);
        }

        /// <summary>
        /// Places the bubble's right edge BeakGap left of the beak, with its vertical centre at the
        /// beak, then clamps it inside the layer margins. Example: beak (−200, 100) and width 280
        /// give x = −200−4−140 = −344.
        /// </summary>
        private static void PositionBubble(Vector2 beak)
        {
            if (_raven == null || _layer == null || _bubble == null || _canvas == null)
            {
                return;
            }

            float halfWidth = _bubble.rect.width * 0.5f;
            float halfHeight = _bubble.rect.height * 0.5f;
            Rect rect = _layer.rect;

            float x = beak.x - BeakGap - halfWidth;
            float y = beak.y;
            x = Mathf.Clamp(x, rect.xMin + ScreenMargin + halfWidth, rect.xMax - ScreenMargin - halfWidth);
            y = Mathf.Clamp(y, rect.yMin + ScreenMargin + halfHeight, rect.yMax - ScreenMargin - halfHeight);
            _bubble.localPosition = new Vector3(x, y, 0f);
        }

        /// <summary>
        /// Only deactivates; the objects are kept so showing again needs no re-creation.
        /// </summary>
        private static void HideImmediately()
        {
            _showing = false;
            if (_bubble != null)
            {
                _bubble.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroying the layer also destroys the bubble under it. Warning flags and throttle times
        /// are reset too, so a new inventory can warn and search immediately.
        /// </summary>
        internal static void Dispose()
        {
            if (_layer != null)
            {
                UnityEngine.Object.Destroy(_layer.gameObject);
            }

            _inventory = null;
            _raven = null;
            _canvas = null;
            _layer = null;
            _bubble = null;
            _text = null;
            _layerGroup = null;
            _bubbleGroups = Array.Empty<CanvasGroup>();
            _failedPrefab = null;
            _currentText = "";
            _wasOpen = _showing = false;
            _warnedMissingButton = _warnedMissingPrefab = false;
            _openedAt = _nextCreate = _nextFind = 0f;
            _layoutWidth = _layoutHeight = 0f;
        }
    }
}
