/*
 * Per-draw state shared by the plugin list renderers: a running vertical position CellY, cell
 * width, busy and click flags, the selected version and the focus state. AppendLine either draws a
 * one-pixel separator at once or queues it for DrawLines, and in both cases reserves one pixel of
 * layout and adds one to CellY, keeping CellY in step with the layout. DrawLines does not empty
 * the queue, so each queued line stays for the life of the context.
 */
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.View
{
    internal class PluginRenderContext
    {
        public float CellY;
        public float CellWidth;

        public bool Clicked;
        public bool Busy;

        public string SelectedVersion;
        public PluginUIStatus PluginUIStatus;
        /// <summary>
        /// Selected is any state except Unfocus; Unfolded covers only FocusUnfold and FocusVersion.
        /// </summary>
        public bool Selected => PluginUIStatus != PluginUIStatus.Unfocus;

        public bool Unfolded => PluginUIStatus == PluginUIStatus.FocusUnfold ||
                                PluginUIStatus == PluginUIStatus.FocusVersion;

        private readonly List<Line> _lines = new List<Line>();

        private struct Line
        {
            public Rect Rect;
            public Color Color;
        }

        private void DrawLine(float y, bool immediately, Color color)
        {
            // The x of the rect stays 0, so lines start at the left edge of the current GUI
            // coordinate space.
            var rect = new Rect
            {
                y = y,
                width = CellWidth,
                height = 1,
            };
            if (immediately)
            {
                EditorGUI.DrawRect(rect, color);
            }
            else
            {
                _lines.Add(new Line
                {
                    Rect = rect,
                    Color = color,
                });
            }

            GUILayout.Space(1);
        }

        private void AppendLine(bool immediately, Color color)
        {
            DrawLine(CellY, immediately, color);
            CellY += 1;
        }

        public void AppendLine(bool immediately = false)
        {
            AppendLine(immediately, Styles.MainWindow.LineNormalColor);
        }

        public void DrawLines()
        {
            foreach (var line in _lines)
            {
                EditorGUI.DrawRect(line.Rect, line.Color);
            }
        }

        public Rect MakeRect(float y, float height)
        {
            return new Rect
            {
                y = y,
                width = CellWidth,
                height = height
            };
        }
    }
}
