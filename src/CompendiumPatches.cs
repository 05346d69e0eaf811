/*
 * Hooks the game's TextsDialog with Harmony so CompendiumController hears when the dialog is set
 * up, before its text list is filled and after a text is shown. It also lets the controller block
 * the dialog's SnapTo scrolling while a row drag is in progress. CompendiumRowDrag sits on a row
 * and routes pointer gestures: presses inside its Controls subtree go to the scroll view, while a
 * drag that Begin accepts is followed for one pointer until Finish or Cancel. Setup and selection
 * postfixes run at last priority and the fill prefix at first, so the controller acts after other
 * patches there and before them on fill.
 */
using System;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ReferToCompendium
{
    [HarmonyPatch(typeof(TextsDialog), "Setup")]
    internal static class CompendiumSetupPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(TextsDialog __instance)
        {
            CompendiumController.Schedule(__instance);
        }
    }

    [HarmonyPatch(typeof(TextsDialog), "FillTextList")]
    internal static class CompendiumFillPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(TextsDialog __instance)
        {
            CompendiumController.BeforeFill(__instance);
        }
    }

    [HarmonyPatch(typeof(TextsDialog), "ShowText", new Type[] { typeof(TextsDialog.TextInfo) })]
    internal static class CompendiumSelectionPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(TextsDialog __instance, TextsDialog.TextInfo text)
        {
            CompendiumController.Selected(__instance, text);
        }
    }

    /// <summary>
    /// Scroll, Controls and the four callbacks are used without null checks, so they must all be
    /// assigned before the row receives pointer events.
    /// </summary>
    internal sealed class CompendiumRowDrag :
        MonoBehaviour,
        IInitializePotentialDragHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler
    {
        internal ScrollRect Scroll;
        internal Transform Controls;
        internal Func<PointerEventData, bool> Begin;
        internal Action<PointerEventData> Track;
        internal Action<PointerEventData> Finish;
        internal Action Cancel;

        /// <summary>
        /// _dragging is set only when Begin accepts a gesture, and _pointerId keeps the pointer
        /// that started it so events from any other pointer are ignored.
        /// </summary>
        private bool _dragging;
        private int _pointerId;

        internal void ResetGesture()
        {
            _dragging = false;
        }

        public void OnInitializePotentialDrag(PointerEventData data)
        {
            // A press inside Controls makes the ScrollRect the drag target, so dragging from a
            // control scrolls the list instead of moving the row. The ScrollRect gets its
            // potential-drag call in every case.
            GameObject pressed = data.pointerPressRaycast.gameObject;
            if (pressed != null && pressed.transform.IsChildOf(Controls))
                data.pointerDrag = Scroll.gameObject;
            Scroll.OnInitializePotentialDrag(data);
        }

        public void OnBeginDrag(PointerEventData data)
        {
            // A second begin while a gesture is active is ignored, so a second touch cannot
            // restart it.
            if (_dragging)
                return;
            _dragging = Begin(data);
            if (!_dragging)
                return;
            _pointerId = data.pointerId;
            // Clearing eligibleForClick stops the release at the end of the drag from also
            // counting as a click on the row.
            data.eligibleForClick = false;
        }

        public void OnDrag(PointerEventData data)
        {
            // Only moves from the same pointer with the left button reach Track.
            if (!_dragging || data.pointerId != _pointerId || data.button != PointerEventData.InputButton.Left)
                return;
            data.eligibleForClick = false;
            Track(data);
        }

        public void OnEndDrag(PointerEventData data)
        {
            if (!_dragging || data.pointerId != _pointerId || data.button != PointerEventData.InputButton.Left)
                return;
            _dragging = false;
            Finish(data);
        }

        private void OnDisable()
        {
            // OnEndDrag will not arrive once the component is disabled, so an active gesture is
            // ended here through Cancel instead of Finish.
            if (!_dragging)
                return;
            _dragging = false;
            Cancel();
        }
    }

    [HarmonyPatch(typeof(TextsDialog), "SnapTo")]
    internal static class CompendiumDragScrollPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(TextsDialog __instance)
        {
            // Returning false skips the original SnapTo, so the list does not jump to the
            // selection while a row is being dragged.
            return !CompendiumController.IsDragging(__instance);
        }
    }
}
