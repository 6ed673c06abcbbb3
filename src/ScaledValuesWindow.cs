/*
 * Shows a per-part table of scaled values, either in its own draggable window or embedded in a
 * host layout, and can copy the shown rows to the clipboard as tab-separated text. Draw and
 * DrawEmbedded record the module as owner, and both lead into DrawReport. DrawReport refills the
 * shared rows list from the owner only on Layout events, so the Layout and Repaint passes of one
 * frame see the same rows. The show-unchanged toggle is held as pending and applied at the next
 * Layout. Cell tooltips carry a prefix that DrawTooltipOverlay looks for before drawing a
 * scrollable hover box.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ClickThroughFix;
using UnityEngine;

namespace PartSculptor
{
    internal sealed class ScaledValuesWindow
    {
        /// <summary>
        /// Rebuilt on each Layout event by DrawReport; CopyReport reads whatever the last Layout
        /// left here.
        /// </summary>
        private readonly List<ScaledValue> rows = new List<ScaledValue>();
        /// <summary>
        /// Message of the exception thrown by the last collection; while it is set the report shows
        /// only this message, and rows stays empty.
        /// </summary>
        private string readError;
        private Rect windowRect;
        private Vector2 scroll;
        private bool visible;
        private bool showUnchanged;
        /// <summary>
        /// A changed toggle waits here, flagged by hasPendingShowUnchanged, until the next Layout
        /// event, so a Repaint pass never filters rows differently from its own Layout pass.
        /// </summary>
        private bool pendingShowUnchanged;
        private bool hasPendingShowUnchanged;
        private const float TitleSpacingHeight = 24f;
        /// <summary>
        /// Marks tooltips that come from this window's cells, so the overlay ignores GUI.tooltip
        /// text set by other controls.
        /// </summary>
        private const string CellTooltipPrefix = "PartSculptorValueCell:";
        /// <summary>
        /// Set by Draw or DrawEmbedded, so one of them must run before DrawReport or CopyReport
        /// reads it.
        /// </summary>
        private ModulePartSculptor owner;
        /// <summary>
        /// Together with tooltipRect and tooltipScroll this holds the open hover box; an empty
        /// string means no tooltip is shown.
        /// </summary>
        private string activeTooltip = string.Empty;
        private Rect tooltipRect;
        private Vector2 tooltipScroll;

        internal ScaledValuesWindow(bool initiallyShowUnchanged = false)
        {
            showUnchanged = initiallyShowUnchanged;
        }

        /// <summary>
        /// Reports the pending value while one is waiting, so callers see the user's latest choice
        /// before the next Layout applies it.
        /// </summary>
        internal bool ShowUnchangedValues => hasPendingShowUnchanged ? pendingShowUnchanged : showUnchanged;

        /// <summary>
        /// Closes an open window; otherwise opens it for a non-null part, at most 900 by 610 and
        /// shrunk to fit the screen. A rect under 10 pixels on a side counts as never placed and is
        /// centred; otherwise the earlier position is kept and only the size is reset. Example: on
        /// a 1280 by 720 screen the window is 900 by 610 at (190, 55).
        /// </summary>
        internal void Toggle(Part part)
        {
            if (visible)
            {
                Close();
                return;
            }

            if (part == null) return;
            float width = Mathf.Min(900f, Screen.width - 24f);
            float height = Mathf.Min(610f, Screen.height - 40f);
            if (windowRect.width < 10f || windowRect.height < 10f)
                windowRect = new Rect((Screen.width - width) * 0.5f,
                    (Screen.height - height) * 0.5f, width, height);
            else
            {
                windowRect.width = width;
                windowRect.height = height;
            }

            InspectorWindowPosition.KeepPartiallyVisible(ref windowRect);
            visible = true;
            // Each opening starts the table at its top.
            scroll = Vector2.zero;
        }

        /// <summary>
        /// False whenever the window is hidden, whatever the point.
        /// </summary>
        internal bool Contains(Vector2 guiPoint) { return visible && windowRect.Contains(guiPoint); }

        /// <summary>
        /// Also drops any held tooltip, so reopening never shows a stale hover box.
        /// </summary>
        internal void Close()
        {
            visible = false;
            activeTooltip = string.Empty;
            tooltipRect = Rect.zero;
            tooltipScroll = Vector2.zero;
        }

        /// <summary>
        /// Does nothing while hidden. The size is clamped to 12 pixels under the screen, and the
        /// rect is kept partly visible both before and after the window call, because dragging
        /// during the call can move it. The finally block restores the global GUI.skin even if
        /// drawing throws.
        /// </summary>
        internal void Draw(ModulePartSculptor module)
        {
            if (!visible || module == null || module.part == null) return;
            owner = module;
            windowRect.width = Mathf.Min(windowRect.width, Screen.width - 12f);
            windowRect.height = Mathf.Min(windowRect.height, Screen.height - 12f);
            InspectorWindowPosition.KeepPartiallyVisible(ref windowRect);
            GUISkin originalSkin = GUI.skin;
            try
            {
                GUI.skin = ScaleUserSettings.WindowSkin(originalSkin);
                // The window id is the module's instance id XORed with a fixed constant, so
                // distinct modules give distinct ids.
                windowRect = ClickThruBlocker.GUIWindow(
                    module.GetInstanceID() ^ 0x51234,
                    windowRect,
                    DrawContents,
                    "PartSculptor - Scaled Values");
                InspectorWindowPosition.KeepPartiallyVisible(ref windowRect);
            }
            finally
            {
                GUI.skin = originalSkin;
            }
        }

        /// <summary>
        /// Draws the report with no window frame and no Close button. Unlike DrawContents, it draws
        /// no tooltip overlay, so hover details appear only if DrawTooltipOverlay is called
        /// separately.
        /// </summary>
        internal void DrawEmbedded(ModulePartSculptor module, float availableWidth,
            float hostWidth, float hostHeight)
        {
            if (module == null || module.part == null) return;
            owner = module;
            DrawReport(availableWidth, standalone: false);
        }

        /// <summary>
        /// Reserves space under the title bar and draws the report. The overlay is drawn last so it
        /// lies over the cells, and the whole window is then made draggable.
        /// </summary>
        private void DrawContents(int id)
        {
            GUILayout.Space(TitleSpacingHeight);
            DrawReport(windowRect.width, standalone: true);
            DrawTooltipOverlay(windowRect.width, windowRect.height);
            GUI.DragWindow();
        }

        /// <summary>
        /// Builds the table from rows; standalone adds the Close buttons and a wider right margin
        /// for the window frame.
        /// </summary>
        private void DrawReport(float availableWidth, bool standalone)
        {
            // Updating state once per layout pass avoids collecting the same rows repeatedly.
            if (Event.current.type == EventType.Layout)
            {
                // The pending toggle is applied before rows are collected, so the Layout and
                // Repaint passes of a frame draw the same rows.
                if (hasPendingShowUnchanged)
                {
                    showUnchanged = pendingShowUnchanged;
                    hasPendingShowUnchanged = false;
                }

                rows.Clear();
                readError = null;
                try
                {
                    owner.CollectScaledValues(rows);
                }
                catch (Exception error)
                {
                    // Partly collected rows are discarded, so a failed read never shows a partial
                    // table.
                    rows.Clear();
                    readError = error.Message;
                }
            }

            if (!string.IsNullOrEmpty(readError))
            {
                GUILayout.Label("Unable to read scaling values: " + readError);
                if (standalone && GUILayout.Button("Close")) Close();
                return;
            }

            // Counts changed rows across all rows, whether or not unchanged ones are shown.
            int changed = 0;
            foreach (var row in rows) if (row.Changed) changed++;

            using (new GUILayout.HorizontalScope())
            {
                // Falls back to the part's internal name when partInfo is missing.
                GUILayout.Label("Part: " + (owner.part.partInfo != null
                    ? owner.part.partInfo.title : owner.part.name), GUILayout.ExpandWidth(true));
                if (GUILayout.Button("Copy report", GUILayout.Width(105f))) CopyReport();
                if (standalone && GUILayout.Button("Close", GUILayout.Width(65f))) Close();
            }
            GUILayout.Label(changed + " changed / " + rows.Count +
                " tracked values   |   Original = baseline before PartSculptor");
            // A flipped toggle is only recorded as pending; showUnchanged itself changes at the
            // next Layout.
            bool toggledShowUnchanged = GUILayout.Toggle(showUnchanged, "Show unchanged values");
            if (toggledShowUnchanged != showUnchanged)
            {
                pendingShowUnchanged = toggledShowUnchanged;
                hasPendingShowUnchanged = true;
            }

            // Columns share the width left after a margin of 52 pixels in the window or 30 when
            // embedded, never less than 180, and Notes expands into the rest. Example: a 900-wide
            // window leaves 848, giving Property 305.28 and Original and Current 195.04 each.
            float usableWidth = Mathf.Max(180f, availableWidth - (standalone ? 52f : 30f));
            float nameWidth = usableWidth * 0.36f;
            float originalWidth = usableWidth * 0.23f;
            float currentWidth = usableWidth * 0.23f;
            var header = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false };
            // Column cells are laid out to each column width and clipped rather than wrapped. The row and
            // column strings can contain spaces, which lets the label compute a taller height and push every
            // subsequent cell out of the aligned column. Hover text carries the complete value.
            var cell = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip };
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label("Property", header, GUILayout.Width(nameWidth));
                GUILayout.Label("Original", header, GUILayout.Width(originalWidth));
                GUILayout.Label("Current", header, GUILayout.Width(currentWidth));
                GUILayout.Label("Notes", header, GUILayout.ExpandWidth(true));
            }

            // Use a bounded scroll viewport with native vertical scrolling.
            scroll = GUILayout.BeginScrollView(scroll, false, true, GUILayout.ExpandHeight(true));

            // A group heading is drawn whenever a visible row's group differs from the previous
            // visible row's, so a group split across non-adjacent rows gets a heading each time.
            string currentGroup = null;
            int visibleRows = 0;
            foreach (var row in rows)
            {
                // Skipped rows do not update currentGroup, so a group whose rows are all hidden
                // gets no heading.
                if (!showUnchanged && !row.Changed) continue;
                visibleRows++;
                if (!string.Equals(currentGroup, row.Group, StringComparison.Ordinal))
                {
                    currentGroup = row.Group;
                    GUILayout.Space(5f);
                    GUILayout.Label(row.Group, header);
                }
                using (new GUILayout.HorizontalScope())
                {
                    // The tooltip uses the short cell texts unless the original or current text
                    // differs from its full form; then it shows the full forms of both.
                    string tooltip = row.Name + "\nOriginal: " + row.Original + "\nCurrent: " +
                        row.Current + "\n" + row.Details;
                    if (!string.Equals(row.Original, row.OriginalFull, StringComparison.Ordinal) ||
                        !string.Equals(row.Current, row.CurrentFull, StringComparison.Ordinal))
                        tooltip = row.Name + "\nOriginal: " + row.OriginalFull +
                            "\nCurrent: " + row.CurrentFull + "\n" + row.Details;
                    // Use one tooltip source for every cell in the row.
                    GUILayout.Label(new GUIContent(row.Name, CellTooltipPrefix + tooltip), cell,
                        GUILayout.Width(nameWidth));
                    GUILayout.Label(new GUIContent(row.Original, CellTooltipPrefix + tooltip),
                        cell, GUILayout.Width(originalWidth));
                    GUILayout.Label(new GUIContent(row.Current, CellTooltipPrefix + tooltip),
                        cell, GUILayout.Width(currentWidth));
                    GUILayout.Label(new GUIContent(row.Details, CellTooltipPrefix + tooltip),
                        cell, GUILayout.ExpandWidth(true));
                }
            }
            // Also shown when rows is empty and unchanged values are visible.
            if (visibleRows == 0)
                GUILayout.Label("No changed values at the current scale. Enable " +
                    "'Show unchanged values' to inspect all bindings.");
            GUILayout.EndScrollView();
        }


        // Draw the hover details above all other captions, in host-relative coordinates.
        internal void DrawTooltipOverlay(float hostWidth, float hostHeight)
        {
            // Hover state changes only on Repaint. A new tagged tooltip resets the scroll and
            // rect. With no tagged tooltip, the current one stays open while the mouse is inside
            // its box, so the user can move into it and scroll.
            if (Event.current.type == EventType.Repaint)
            {
                string hovered = GUI.tooltip;
                string parsedTooltip = !string.IsNullOrEmpty(hovered) &&
                    hovered.StartsWith(CellTooltipPrefix, StringComparison.Ordinal) ?
                    hovered.Substring(CellTooltipPrefix.Length) : null;
                if (parsedTooltip != null)
                {
                    if (!string.Equals(activeTooltip, parsedTooltip, StringComparison.Ordinal))
                    {
                        activeTooltip = parsedTooltip;
                        tooltipScroll = Vector2.zero;
                        tooltipRect = Rect.zero;
                    }
                }
                else if (!tooltipRect.Contains(Event.current.mousePosition))
                {
                    activeTooltip = string.Empty;
                    tooltipRect = Rect.zero;
                }
            }

            bool hasTooltip = !string.IsNullOrEmpty(activeTooltip);
            // A small inset keeps the tooltip off the host edges.
            const float outerPadding = 4f;
            var style = new GUIStyle(GUI.skin.label) {
                wordWrap = true, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(4, 4, 3, 3) };
            GUIContent content = new GUIContent(hasTooltip ? activeTooltip : string.Empty);
            // Width is the text's natural width plus 30, clamped between 120 and the smaller of
            // 640 and the host width less 20. Example: text 300 pixels wide gives a box 330 wide
            // with a 300-pixel text column.
            float maxWidth = Mathf.Max(120f, Mathf.Min(640f, hostWidth - 20f));
            // Use the styled text measurement.
            float naturalWidth = style.CalcSize(content).x + 30f;
            float width = Mathf.Clamp(naturalWidth, 120f, maxWidth);
            float inner = Mathf.Max(65f, width - 30f);
            float textHeight = Mathf.Max(22f, style.CalcHeight(content, inner) + 8f);
            float viewportHeight = Mathf.Max(40f, hostHeight - 20f);
            // Height is capped at the host height less 20 (at least 40); longer text scrolls
            // inside the box.
            float height = Mathf.Min(textHeight + 10f, viewportHeight);
            Vector2 mouse = Event.current.mousePosition;
            // The box is placed again only when the mouse has left it or its size has changed, so
            // it stays put while the mouse is over it.
            if (hasTooltip && (!tooltipRect.Contains(mouse) || tooltipRect.width != width
                || tooltipRect.height != height))
            {
                // Placed below and right of the cursor, flipped to the other side if it would come
                // within 6 pixels of the host edge, then clamped inside a 4-pixel inset. Example:
                // host width 900, mouse x 700, width 330: 716 plus 330 passes 894, so x becomes
                // 358.
                float x = mouse.x + 16f;
                float y = mouse.y + 18f;
                if (x + width > hostWidth - 6f) x = mouse.x - width - 12f;
                if (y + height > hostHeight - 6f) y = mouse.y - height - 12f;
                x = Mathf.Clamp(x, outerPadding, Mathf.Max(outerPadding, hostWidth - width - outerPadding));
                y = Mathf.Clamp(y, outerPadding, Mathf.Max(outerPadding, hostHeight - height - outerPadding));
                tooltipRect = new Rect(x, y, width, height);
            }

            // With no tooltip, the box, scroll view and label are still drawn, off screen at
            // -10000, so the same GUI calls run whether or not a tooltip is active.
            Rect drawn = hasTooltip ? tooltipRect : new Rect(-10000f, -10000f, 1f, 1f);
            GUI.Box(drawn, GUIContent.none, GUI.skin.box);

            // A fixed clip and scroll view contain long descriptions inside the box.
            Rect clip = hasTooltip ? new Rect(drawn.x + outerPadding, drawn.y + outerPadding,
                drawn.width - outerPadding * 2f, drawn.height - outerPadding * 2f) :
                new Rect(-10000f, -10000f, 1f, 1f);
            // The content is 8 pixels wider than the text column, whose width is inner.
            Rect contentRect = new Rect(0f, 0f, inner + 8f, textHeight);
            // Show a vertical scrollbar only while a tooltip is shown and its text is clipped.
            bool canScrollVertically = hasTooltip && textHeight > clip.height;
            tooltipScroll = GUI.BeginScrollView(clip, tooltipScroll, contentRect, false,
                canScrollVertically);
            GUI.Label(new Rect(0f, 0f, inner, textHeight), content, style);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Copies the rows from the last Layout as tab-separated lines under a header row. It uses
        /// the full original and current texts and the same show-unchanged filter as the table.
        /// </summary>
        private void CopyReport()
        {
            var builder = new StringBuilder("PartSculptor scaled values for ").Append(owner.part.name);
            builder.AppendLine();
            builder.AppendLine("Group\tProperty\tOriginal\tCurrent\tNotes");
            foreach (var row in rows)
            {
                if (showUnchanged || row.Changed)
                    builder.Append(row.Group).Append('\t').Append(row.Name).Append('\t')
                        .Append(row.OriginalFull).Append('\t').Append(row.CurrentFull).Append('\t')
                        .Append(row.Details).AppendLine();
            }
            GUIUtility.systemCopyBuffer = builder.ToString();
        }
    }
}
