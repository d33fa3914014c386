/*
 * Draws one tag's version group inside a plugin cell: a toolbar header with the tag and its
 * badges, then the group's versions in reverse list order inside a height-capped scroll view, plus
 * a Show more row when further pages exist. Clicking a row sets the cell renderer's
 * SelectedVersion, which also decides each row's highlight style, and repaints. Draw adds the
 * header height and the visible list height to context.CellY, then appends an immediate separator,
 * so later content lines up below the group.
 */
using System;
using Zalvenia.Teltatix.Data;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.View
{
    internal class PluginTagGroupRenderer
    {
        private const float PluginCellVersionHeight = 30;
        private const int MaxVersionShow = 2;
        private const float MaxScrollHeight = 90;

        private readonly PluginCellRenderer _cellRenderer;
        private Vector2 _scroll;

        public PluginTagGroupRenderer(PluginCellRenderer cellRenderer)
        {
            _cellRenderer = cellRenderer;
        } 

        public void OnFold()
        {
            _scroll = Vector2.zero;
        }

        public void Draw(ZalveniaPluginData pluginData, ZalveniaPluginVersionGroup versionGroup,
            PluginRenderContext context)
        {
            using (new GUILayout.VerticalScope())
            {
                using (new GUILayout.HorizontalScope("Toolbar"))
                {
                    GUILayout.Label(GUIContent.none, Styles.MainWindow.PluginCellTagIcon);
                    GUILayout.Label($"{versionGroup.Tag.ToUpper()}");
                    GUILayout.FlexibleSpace();
                    foreach (var badge in versionGroup.Badges)
                    {
                        GUILayout.Label(badge.title, Styles.MainWindow.PluginBadge);
                    }
                }
                var lastRect = GUILayoutUtility.GetLastRect();
                context.CellY += lastRect.height;

                // 30 per version, capped at 90: one version gives 30, five give 90 and the rest
                // scroll. The Show more row is not counted, so with two versions and more pages
                // the content is 90 in a 60-high view and scrolls.
                var height = Math.Min(MaxScrollHeight, versionGroup.Versions.Count * PluginCellVersionHeight);
                using (var scroll = new GUILayout.ScrollViewScope(_scroll, GUILayout.Height(height)))
                {
                    // CellY counts only the visible height, not the full scrolled content.
                    context.CellY += height;
                    for (var i = versionGroup.Versions.Count - 1; i >= 0; i--)
                    {
                        var version = versionGroup.Versions[i];
                        DrawTagVersion(pluginData, version, context);
                    }

                    if (!versionGroup.IsLastPage)
                    {
                        DrawShowMore(pluginData, versionGroup);
                    }
                    // Keeps the scroll position for the next frame; OnFold sets it back to the
                    // top.
                    _scroll = scroll.scrollPosition;
                }
            }
            context.AppendLine(true);
        }

        private void DrawTagVersion(ZalveniaPluginData pluginData, ZalveniaPluginVersion version, PluginRenderContext context)
        {
            var selectedStyle = _cellRenderer.SelectedVersion == version.version
                ? Styles.MainWindow.PluginCellVersionSelected
                : Styles.MainWindow.PluginCellVersionNormal;
            Rect rect;
            using (new GUILayout.HorizontalScope(selectedStyle, GUILayout.Height(PluginCellVersionHeight)))
            {
                GUILayout.FlexibleSpace();
                // The compatibility range is shown only when it is not a full wildcard, styled by
                // whether the version is available.
                if (!version.CompatVersionRange.FullWildcard)
                {
                    var style = version.Available
                        ? Styles.MainWindow.ValidVersionContent
                        : Styles.MainWindow.InvalidVersionContent;
                    GUILayout.Label(version.CompatVersionRange.ToString(), style);
                }
                GUILayout.Label($"{version.version}");
                // Marks the row holding the installed version.
                if (pluginData.HasLocal && pluginData.Local.PackageData.version == version.version)
                {
                    GUILayout.Label(GUIContent.none, Styles.MainWindow.StateLocal);
                }
                using (new EditorGUI.DisabledScope(context.Busy))
                {
                    // Opens the cell renderer's version context menu for this row; disabled while
                    // busy.
                    if (GUILayout.Button(GUIContent.none, "PaneOptions"))
                    {
                        _cellRenderer.ShowVersionContextMenu(pluginData, version, false);
                    }
                }
            }
            // The whole row's rect is hit-tested after its scope closes; a click selects this
            // version and repaints.
            rect = GUILayoutUtility.GetLastRect();
            if (Utils.IsClicked(rect))
            {
                _cellRenderer.SelectedVersion = version.version;
                _cellRenderer.Repaint();
            }
        }

        /// <summary>
        /// While the group is loading the row shows Loading and requests a repaint on each draw so
        /// it updates when loading ends; a click asks the remote for more versions of this tag.
        /// </summary>
        private void DrawShowMore(ZalveniaPluginData pluginData, ZalveniaPluginVersionGroup versionGroup)
        {
            using (new GUILayout.HorizontalScope(Styles.MainWindow.PluginCellVersionNormal, GUILayout.Height(PluginCellVersionHeight)))
            {
                GUILayout.FlexibleSpace();
                using (new EditorGUI.DisabledScope(versionGroup.IsLoading))
                {
                    GUILayout.Label(versionGroup.IsLoading ? "Loading..." : "Show more...");
                    var rect = GUILayoutUtility.GetLastRect();
                    if (Utils.IsClicked(rect))
                    {
                        pluginData.Remote.GetMoreVersion(versionGroup.Tag);
                    }

                    if (versionGroup.IsLoading)
                    {
                        _cellRenderer.Repaint();
                    }
                }
            }
        }
    }
}
