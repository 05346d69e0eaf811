/*
 * Rearranges a HUD's native status effect rows into one column and can put every row back exactly
 * as it was. Apply keeps one LayoutOwner per Hud. On first sight the owner snapshots each row's
 * rect and text settings, then moves the row into a container it creates under the native root,
 * and restores any row that drops out of the list. Any unexpected structure or interference makes
 * the owner restore everything and block itself until Release discards it. Release, Shutdown and
 * the cleanup of destroyed Huds all go through Restore.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReferToCompendium;

internal static class StatusEffectLayout
{
    /// <summary>
    /// Keyed by Hud. A destroyed Unity Hud compares equal to null, so every Apply scans the keys
    /// for such entries and releases them.
    /// </summary>
    private static readonly Dictionary<Hud, LayoutOwner> Owners = new();
    /// <summary>
    /// Scratch list, because Release removes entries from Owners and the dictionary cannot change
    /// while it is being enumerated.
    /// </summary>
    private static readonly List<Hud> DeadOwners = new();

    internal static void Apply(Hud hud, List<RectTransform> rows, bool enabled, Vector2 position, float scale, float spacing)
    {
        RemoveDestroyedOwners();
        if (hud == null) return;
        // Disabling removes the owner. The next enabled call builds a new one, which is also the
        // only way to clear Blocked.
        if (!enabled) { Release(hud); return; }

        var nativeRoot = hud.m_statusEffectListRoot;
        // If the Hud now has a different native root, the tracked rows belong to the old root, so
        // they are restored and a fresh owner is created.
        if (Owners.TryGetValue(hud, out var owner) && owner.NativeRoot != nativeRoot)
        {
            Release(hud);
            owner = null;
        }
        if (owner == null)
        {
            owner = new LayoutOwner(nativeRoot);
            Owners.Add(hud, owner);
        }
        // A blocked owner stays in Owners, so later calls return here without touching the UI.
        if (owner.Blocked) return;

        // The parent's rect is the frame in which the configured position is measured.
        if (nativeRoot == null || nativeRoot.parent is not RectTransform parent)
        {
            owner.Stop("The status effect root has no UI parent.");
            return;
        }
        // Bad settings fall back to defaults: a non-finite position becomes (-40, -250), and a
        // scale or spacing that is non-finite, zero or negative becomes 0.8 or 40.
        if (!Finite(position.x) || !Finite(position.y)) position = new Vector2(-40f, -250f);
        if (!Finite(scale) || scale <= 0f) scale = 0.8f;
        if (!Finite(spacing) || spacing <= 0f) spacing = 40f;

        owner.Apply(rows, parent, position, scale, spacing);
    }

    internal static void Release(Hud hud)
    {
        // `is null` tests the plain reference, so a destroyed Hud still in the dictionary can be
        // found and released.
        if (hud is null || !Owners.TryGetValue(hud, out var owner)) return;
        owner.Restore();
        Owners.Remove(hud);
    }

    internal static void Shutdown()
    {
        foreach (var owner in Owners.Values) owner.Restore();
        Owners.Clear();
        DeadOwners.Clear();
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static void RemoveDestroyedOwners()
    {
        // Keys are collected first and released afterward, because Release mutates Owners.
        DeadOwners.Clear();
        foreach (var entry in Owners)
            if (entry.Key == null)
                DeadOwners.Add(entry.Key);
        foreach (var hud in DeadOwners)
            Release(hud);
        DeadOwners.Clear();
    }

    /// <summary>
    /// Owns the column for one native root, keeping row snapshots from the moment each row is
    /// adopted until it is restored.
    /// </summary>
    private sealed class LayoutOwner
    {
        internal readonly RectTransform NativeRoot;
        internal bool Blocked;
        private RectTransform _container;
        /// <summary>
        /// Maps each adopted row to the snapshot taken before it was first moved. The three
        /// collections below are reused scratch space.
        /// </summary>
        private readonly Dictionary<RectTransform, RowSnapshot> _rows = new();
        private readonly HashSet<RectTransform> _currentRows = new();
        private readonly List<RectTransform> _removedRows = new();
        private readonly List<RowSnapshot> _restoreOrder = new();

        internal LayoutOwner(RectTransform nativeRoot) => NativeRoot = nativeRoot;

        /// <summary>
        /// Works in three phases: restore rows that left the list, adopt new rows or detect
        /// interference, then position the container and lay out every row.
        /// </summary>
        internal void Apply(List<RectTransform> rows, RectTransform parent, Vector2 position, float scale, float spacing)
        {
            _currentRows.Clear();
            foreach (var current in rows)
                if (current != null)
                    _currentRows.Add(current);
            _removedRows.Clear();
            // A tracked row that is destroyed (null key) or no longer listed is restored and
            // dropped. A destroyed row's Restore returns early.
            foreach (var tracked in _rows)
                if (tracked.Key == null || !_currentRows.Contains(tracked.Key))
                    _removedRows.Add(tracked.Key);
            foreach (var row in _removedRows)
            {
                _rows[row].Restore(_container);
                _rows.Remove(row);
            }
            _removedRows.Clear();
            foreach (var row in rows)
            {
                if (row == null) continue;
                if (_rows.TryGetValue(row, out var existing))
                {
                    // An adopted row must still sit under the container with all its parts alive,
                    // or another owner has taken it.
                    if (existing.Valid && row.parent == _container) continue;
                    Stop("A status effect row was replaced or moved by another UI owner.");
                    return;
                }
                // A new row must be a direct child of the native root with Icon, Cooldown, Name
                // and TimeText children.
                if (row.parent != NativeRoot || !RowSnapshot.TryCapture(row, out var snapshot))
                {
                    Stop("A status effect row does not have the expected native UI structure.");
                    return;
                }
                _rows.Add(row, snapshot);
            }

            // The container is created once. It has centered anchors, a top-right pivot and zero
            // size, and ignoreLayout keeps any layout group on the native root from moving it.
            if (_container == null)
            {
                var element = new GameObject("ReferToCompendium.StatusEffectColumn",
                    typeof(RectTransform), typeof(LayoutElement));
                element.layer = NativeRoot.gameObject.layer;
                _container = (RectTransform)element.transform;
                _container.SetParent(NativeRoot, false);
                _container.anchorMin = new Vector2(0.5f, 0.5f);
                _container.anchorMax = _container.anchorMin;
                _container.pivot = Vector2.one;
                _container.sizeDelta = Vector2.zero;
                element.GetComponent<LayoutElement>().ignoreLayout = true;
            }

            // The position is an offset from the parent's top-right corner in the parent's local
            // space. The default (-40, -250) puts the column's top-right 40 left of and 250 below
            // that corner. The point is converted through world space into the native root's
            // space, because the container is the native root's child.
            var local = new Vector3(parent.rect.xMax + position.x, parent.rect.yMax + position.y,
                NativeRoot.localPosition.z);
            _container.localPosition = NativeRoot.InverseTransformPoint(parent.TransformPoint(local));

            // Index i also counts null entries, so a null row leaves an empty slot one spacing
            // tall.
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null) continue;
                // Every non-null row is in _rows here, because the loop above either added it or
                // returned.
                _rows[row].Apply(_container, i, scale, spacing);
            }
        }

        internal void Stop(string reason)
        {
            Restore();
            Blocked = true;
            Plugin.LogWarning("Status effect column left to the original UI: " + reason
                              + " Toggle Single column off and on after resolving the UI conflict to retry.");
        }

        /// <summary>
        /// Rows are restored in ascending original sibling index, so each SetSiblingIndex call puts
        /// its row back into the original order.
        /// </summary>
        internal void Restore()
        {
            _restoreOrder.Clear();
            _restoreOrder.AddRange(_rows.Values);
            _restoreOrder.Sort((left, right) => left.SiblingIndex.CompareTo(right.SiblingIndex));
            foreach (var row in _restoreOrder)
                row.Restore(_container);
            _restoreOrder.Clear();
            _rows.Clear();
            _currentRows.Clear();
            _removedRows.Clear();
            if (_container != null)
            {
                // The container is destroyed only when empty. Either way the reference is dropped,
                // so the next Apply builds a new one.
                if (_container.childCount == 0) UnityEngine.Object.Destroy(_container.gameObject);
                _container = null;
            }
        }
    }

    /// <summary>
    /// Records a row's original parent, sibling index, the rects of the row and its four children,
    /// and the styles of its two labels. Width and Height give the column row size of 250 by 44.
    /// </summary>
    private sealed class RowSnapshot
    {
        private const float Width = 250f;
        private const float Height = 44f;
        private readonly RectTransform _row;
        private readonly Transform _parent;
        internal readonly int SiblingIndex;
        private readonly RectSnapshot _rowRect;
        private readonly RectSnapshot _iconRect;
        private readonly RectSnapshot _cooldownRect;
        private readonly RectSnapshot _nameRect;
        private readonly RectSnapshot _timeRect;
        private readonly TextSnapshot _nameStyle;
        private readonly TextSnapshot _timeStyle;

        private RowSnapshot(RectTransform row, RectTransform icon, RectTransform cooldown,
            TMP_Text name, TMP_Text time)
        {
            _row = row;
            _parent = row.parent;
            SiblingIndex = row.GetSiblingIndex();
            _rowRect = new RectSnapshot(row);
            _iconRect = new RectSnapshot(icon);
            _cooldownRect = new RectSnapshot(cooldown);
            _nameRect = new RectSnapshot(name.rectTransform);
            _timeRect = new RectSnapshot(time.rectTransform);
            _nameStyle = new TextSnapshot(name);
            _timeStyle = new TextSnapshot(time);
        }

        /// <summary>
        /// The name and time rects share their targets with the two text snapshots, so checking the
        /// styles covers them.
        /// </summary>
        internal bool Valid => _row != null && _iconRect.Target != null && _cooldownRect.Target != null
                               && _nameStyle.Target != null && _timeStyle.Target != null;

        internal static bool TryCapture(RectTransform row, out RowSnapshot snapshot)
        {
            snapshot = null;
            // Find searches only direct children by name.
            var icon = row.Find("Icon") as RectTransform;
            var cooldown = row.Find("Cooldown") as RectTransform;
            var nameObject = row.Find("Name");
            var timeObject = row.Find("TimeText");
            var name = nameObject != null ? nameObject.GetComponent<TMP_Text>() : null;
            var time = timeObject != null ? timeObject.GetComponent<TMP_Text>() : null;
            if (icon == null || cooldown == null || name == null || time == null) return false;
            snapshot = new RowSnapshot(row, icon, cooldown, name, time);
            return true;
        }

        /// <summary>
        /// Each row is anchored and pivoted at the container's top-right and stacked downward.
        /// Index 2 with spacing 40 gives y = -80. Scale is set on the row, so its children scale
        /// with it.
        /// </summary>
        internal void Apply(RectTransform container, int index, float scale, float spacing)
        {
            if (_row.parent != container) _row.SetParent(container, false);
            _row.SetSiblingIndex(index);
            _row.anchorMin = Vector2.one;
            _row.anchorMax = Vector2.one;
            _row.pivot = Vector2.one;
            _row.sizeDelta = new Vector2(Width, Height);
            _row.anchoredPosition3D = new Vector3(0f, -index * spacing, 0f);
            _row.localScale = Vector3.one * scale;
            _row.localRotation = Quaternion.identity;

            Place(_iconRect.Target, 0f, -4f, 36f, 36f);
            Place(_cooldownRect.Target, 0f, -4f, 36f, 36f);
            var timeShown = _timeStyle.Target.gameObject.activeSelf;
            // The text starts at x = 46 and is 204 wide, filling the 250-wide row. While the time
            // text is active, the name takes the top 24 units and the time sits below at -25.
            // Otherwise the name spans the full 44.
            Place(_nameRect.Target, 46f, timeShown ? -1f : 0f, 204f, timeShown ? 24f : Height);
            Place(_timeRect.Target, 46f, -25f, 204f, 18f);
            _nameStyle.Apply(18f);
            _timeStyle.Apply(14f);
        }

        internal void Restore(RectTransform container)
        {
            // A row that has already left this container, or whose original parent is gone, is
            // left where it is.
            if (_row == null || container == null || _row.parent != container || _parent == null) return;
            _row.SetParent(_parent, false);
            _row.SetSiblingIndex(SiblingIndex);
            _rowRect.Restore();
            _iconRect.Restore();
            _cooldownRect.Restore();
            _nameRect.Restore();
            _timeRect.Restore();
            _nameStyle.Restore();
            _timeStyle.Restore();
        }

        /// <summary>
        /// Anchors and pivot go at the top-left, so the x and y values are offsets down and right
        /// from the row's top-left corner.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = rect.anchorMin;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition3D = new Vector3(x, y, 0f);
            rect.sizeDelta = new Vector2(width, height);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Copies every RectTransform value that Apply or Place overwrites, so Restore can write them
    /// back. A destroyed target is skipped.
    /// </summary>
    private sealed class RectSnapshot
    {
        internal readonly RectTransform Target;
        private readonly Vector2 _anchorMin;
        private readonly Vector2 _anchorMax;
        private readonly Vector2 _pivot;
        private readonly Vector2 _size;
        private readonly Vector3 _position;
        private readonly Vector3 _scale;
        private readonly Quaternion _rotation;

        internal RectSnapshot(RectTransform target)
        {
            Target = target;
            _anchorMin = target.anchorMin;
            _anchorMax = target.anchorMax;
            _pivot = target.pivot;
            _size = target.sizeDelta;
            _position = target.anchoredPosition3D;
            _scale = target.localScale;
            _rotation = target.localRotation;
        }

        internal void Restore()
        {
            if (Target == null) return;
            Target.anchorMin = _anchorMin;
            Target.anchorMax = _anchorMax;
            Target.pivot = _pivot;
            Target.sizeDelta = _size;
            Target.anchoredPosition3D = _position;
            Target.localScale = _scale;
            Target.localRotation = _rotation;
        }
    }

    /// <summary>
    /// Copies the text settings that Apply overwrites. Apply fixes the size by setting the size,
    /// minimum and maximum to one value with auto-sizing off.
    /// </summary>
    private sealed class TextSnapshot
    {
        internal readonly TMP_Text Target;
        private readonly float _size;
        private readonly float _sizeMin;
        private readonly float _sizeMax;
        private readonly bool _autoSize;
        private readonly TextAlignmentOptions _alignment;
        private readonly TextWrappingModes _wrapping;
        private readonly TextOverflowModes _overflow;
        private readonly Vector4 _margin;

        internal TextSnapshot(TMP_Text target)
        {
            Target = target;
            _size = target.fontSize;
            _sizeMin = target.fontSizeMin;
            _sizeMax = target.fontSizeMax;
            _autoSize = target.enableAutoSizing;
            _alignment = target.alignment;
            _wrapping = target.textWrappingMode;
            _overflow = target.overflowMode;
            _margin = target.margin;
        }

        internal void Apply(float fontSize)
        {
            Target.enableAutoSizing = false;
            Target.fontSize = fontSize;
            Target.fontSizeMin = fontSize;
            Target.fontSizeMax = fontSize;
            Target.alignment = TextAlignmentOptions.MidlineLeft;
            Target.textWrappingMode = TextWrappingModes.NoWrap;
            Target.overflowMode = TextOverflowModes.Ellipsis;
            Target.margin = Vector4.zero;
        }

        internal void Restore()
        {
            if (Target == null) return;
            // Auto-sizing stays off while sizes and limits are written and is switched back on
            // last, so it resumes with the restored limits.
            Target.enableAutoSizing = false;
            Target.fontSize = _size;
            Target.fontSizeMin = _sizeMin;
            Target.fontSizeMax = _sizeMax;
            Target.alignment = _alignment;
            Target.textWrappingMode = _wrapping;
            Target.overflowMode = _overflow;
            Target.margin = _margin;
            Target.enableAutoSizing = _autoSize;
        }
    }
}
