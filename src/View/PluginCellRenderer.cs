/*
 * Draws one plugin row in the list: a header with icon, name, state, version and an options
 * button, then, when unfolded, a fading list of tag groups, each drawn by a PluginTagGroupRenderer
 * cached per tag. Draw advances context.CellY by the header height and by the faded share of the
 * groups' height, and reports a header click through context.Clicked. Context-menu choices queue
 * actions with RunLater; those actions and selection changes are applied only at the next Layout
 * event, so the controls of each Layout and Repaint pair match.
 */
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Tasks;
using UnityEditor;
using UnityEditor.AnimatedValues;
using UnityEngine;
using UnityEngine.Events;

namespace Zalvenia.Teltatix.View
{
    internal class PluginCellRenderer
    {
        private readonly AnimBool _tagExtraAnim = new AnimBool();
        private readonly IRepaint _window;

        public PluginCellRenderer(IRepaint window)
        {
            _window = window;
            // Each animation step repaints the owning window so the fade runs smoothly.
            _tagExtraAnim.valueChanged.AddListener(Repaint);
        }

        private const float PluginCellHeaderHeight = 60f;
        /// <summary>
        /// Selection state as last applied; it can lag behind context.Selected until the fold
        /// animation allows the change.
        /// </summary>
        private bool _selected;

        public string SelectedVersion { set; get; }

        private void SelectDefault()
        {
            SelectedVersion = null;
        }

        void UpdateLayoutData(PluginRenderContext context)
        {
            // Work happens only in Layout so that the controls drawn in that pass and in the
            // Repaint that follows stay the same.
            if (Event.current.type == EventType.Layout)
            {
                // The list is copied and cleared before the actions run, so an action that queues
                // another leaves it for the next Layout.
                var actions = _laterActions.ToArray();
                _laterActions.Clear();
                foreach (var action in actions)
                {
                    action(context);
                }

                // A selection change is taken only while _tagExtraAnim.value is false; when a
                // selected row loses selection, every tag group renderer is folded.
                if (_tagExtraAnim.value == false && _selected != context.Selected)
                {
                    if (_selected)
                    {
                        foreach (var tagGroup in _tagGroupRenderers.Values)
                        {
                            tagGroup.OnFold();
                        }
                    }

                    _selected = context.Selected;
                }
            }
        }

        public void Draw(ZalveniaPluginData plugin, PluginRenderContext context)
        {
            UpdateLayoutData(context);
            var clicked = false;
            // Selected rows use one style when no version is chosen and another when
            // SelectedVersion is set.
            var style = context.Selected
                ? (string.IsNullOrEmpty(SelectedVersion)
                    ? Styles.MainWindow.PluginCellSelected1
                    : Styles.MainWindow.PluginCellSelected2)
                : Styles.MainWindow.PluginCellNormal;
            using (new GUILayout.HorizontalScope(style, GUILayout.MinHeight(PluginCellHeaderHeight)))
            {
                DrawHeader(plugin, context);
            }

            var headerRect = GUILayoutUtility.GetLastRect();
            // Clicking the header clears the chosen version, and the click is reported through
            // context.Clicked at the end of Draw.
            if (Utils.IsClicked(headerRect))
            {
                clicked = true;
                SelectDefault();
                Repaint();
            }

            // CellY grows by the fixed header height, whatever the drawn header's actual height.
            context.CellY += PluginCellHeaderHeight;
            context.AppendLine(false);

            _tagExtraAnim.target = context.Unfolded;
            var remote = plugin.Remote;
            if (remote != null)
            {
                using (var faded = new EditorGUILayout.FadeGroupScope(_tagExtraAnim.faded))
                {
                    var origY = context.CellY;
                    if (faded.visible)
                    {
                        foreach (var tagGroup in remote.Grouping)
                        {
                            var tagGroupRenderer = GetTagGroupRenderer(tagGroup);
                            tagGroupRenderer.Draw(plugin, tagGroup, context);
                        }

                        // Only the faded share of the groups' height is kept. Example: groups
                        // adding 200 at faded 0.5 advance CellY by 100, so rows below slide while
                        // the fade runs; when nothing is visible, CellY returns to where it
                        // started.
                        origY += (context.CellY - origY) * _tagExtraAnim.faded;
                    }

                    context.CellY = origY;
                }
            }

            context.Clicked = clicked;
        }

        public void Repaint()
        {
            _window.Repaint();
        }

        private void DrawHeader(ZalveniaPluginData plugin, PluginRenderContext context)
        {
            Utils.DrawIcon(Styles.MainWindow.PluginListIcon, plugin.Icon);
            using (new EditorGUILayout.VerticalScope())
            {
                using (new EditorGUILayout.HorizontalScope())
                {
                    // The name is fitted to the cell width less 150 for the rest of the row.
                    GUILayout.Label(Utils.AdaptText(plugin.DisplayName, context.CellWidth - 150, Styles.MainWindow.PluginCellNameLabel), Styles.MainWindow.PluginCellNameLabel);
                    if (plugin.HasRemote && plugin.Remote.HasAttention)
                    {
                        GUILayout.Label(GUIContent.none, Styles.MainWindow.AttentionIcon);
                    }
                }

                if (plugin.HasRemote && plugin.Remote.State != ZalveniaPluginState.Normal)
                {
                    var str = plugin.Remote.StateDescription;
                    var rect = GUILayoutUtility.GetLastRect();
                    // GetRect reserves layout space sized to the text, and the label is drawn at
                    // that size 2 pixels below the name row.
                    var strRect = GUILayoutUtility.GetRect(new GUIContent(str), "sv_label_5");
                    GUI.Label(new Rect(rect.xMin, rect.yMax + 2f, strRect.width, strRect.height), str, "sv_label_5");
                }
            }

            GUILayout.FlexibleSpace();
            var recommendVersion = plugin.Recommend;
            if (plugin.HasLocal)
            {
                GUILayout.Label($"{(plugin.Local.PackageData.version)}", Styles.MainWindow.Installed);
            }
            else if (recommendVersion != null)
            {
                GUILayout.Label($"{(recommendVersion.version)}");
            }

            if (plugin.HasLocal)
            {
                // The upgrade icon appears only when the recommended version is strictly newer; an
                // unparseable version compares as equal and shows the installed icon.
                if (recommendVersion != null && Utils.CompareVersion(recommendVersion.version, plugin.LocalVersion) > 0)
                {
                    GUILayout.Label(GUIContent.none, Styles.MainWindow.StateUpgrade);
                }
                else
                {
                    GUILayout.Label(GUIContent.none, Styles.MainWindow.StateLocal);
                }
            }
            else if (recommendVersion != null)
            {
                GUILayout.Label(GUIContent.none, Styles.MainWindow.StateDownload);
            }

            using (new GUILayout.VerticalScope())
            {
                GUILayout.Space(2f);

                // The options button is disabled while busy, unless there is no recommended
                // version.
                using (new EditorGUI.DisabledScope(context.Busy && recommendVersion != null))
                {
                    if (GUILayout.Button("", "PaneOptions"))
                    {
                        ShowVersionContextMenu(plugin, recommendVersion, true);
                    }
                }
            }
        }

        private PluginTagGroupRenderer GetTagGroupRenderer(ZalveniaPluginVersionGroup versionGroup)
        {
            // One renderer per tag, kept across frames so that each group keeps its own state.
            if (_tagGroupRenderers.TryGetValue(versionGroup.Tag, out var result))
            {
                return result;
            }

            result = new PluginTagGroupRenderer(this);
            _tagGroupRenderers[versionGroup.Tag] = result;
            return result;
        }

        /// <summary>
        /// Installed plugins get Apply for auth-gated versions, Upgrade or Rollback (chosen by
        /// version comparison) for the others, and Remove when the menu is opened from the row
        /// header or for the installed version itself; Remove is disabled when the plugin is not
        /// removable. Plugins that are not installed get Apply or Install. With no local plugin and
        /// no version, the menu is shown empty.
        /// </summary>
        public void ShowVersionContextMenu(ZalveniaPluginData plugin, ZalveniaPluginVersion version, bool fromRoot)
        {
            GenericMenu menu = new GenericMenu();
            if (plugin.HasLocal)
            {
                var hasRemoveMenu = fromRoot;
                if (version != null)
                {
                    hasRemoveMenu = hasRemoveMenu || version.version == plugin.LocalVersion;
                    if (version.visibility == PermissionVisibility.Auth)
                    {
                        AddMenuItem(menu, version, "Apply", version.Available,
                            () => { Utils.ApplyPermission(version); });
                    }
                    else if (version.version != plugin.LocalVersion)
                    {
                        var isUpgrade = Utils.CompareVersion(version.version, plugin.LocalVersion) > 0;
                        AddMenuItem(menu, version,
                            isUpgrade ? $"Upgrade to {version.version}" : $"Rollback to {version.version}",
                            version.Available,
                            () => plugin.Download(version.version, TaskContext.Create(InstallType.Update)));
                    }
                }

                if (hasRemoveMenu)
                {
                    if (plugin.Removable)
                    {
                        AddMenuItem(menu, version, "Remove", true, () =>
                        {
                            string message = $"确定删除插件[{plugin.DisplayName}]吗？";
                            if (EditorUtility.DisplayDialog("TELTATIX", message, "确定", "取消 "))
                            {
                                plugin.RunTask(new UninstallPluginTask(plugin), TaskContext.Create(InstallType.Uninstall));
                            }
                        });
                    }
                    else
                    {
                        AddMenuItem(menu, version, "Remove", false, null);
                    }
                }
            }
            else if (version != null)
            {
                if (version.visibility == PermissionVisibility.Auth)
                {
                    AddMenuItem(menu, version, "Apply", version.Available, () => { Utils.ApplyPermission(version); });
                }
                else
                {
                    AddMenuItem(menu, version, $"Install {version.version}", version.Available,
                        () => plugin.Download(version.version, TaskContext.Create(InstallType.Install)));
                }
            }

            menu.ShowAsContext();
        }

        private void AddMenuItem(GenericMenu menu, ZalveniaPluginVersion version, string label, bool enable,
            GenericMenu.MenuFunction callback)
        {
            // Enabled items first queue selection of their version, when there is one, and then
            // run the callback; disabled items never use the callback, so null is accepted there.
            if (enable)
            {
                menu.AddItem(new GUIContent(label), false, () =>
                {
                    if (version != null)
                    {
                        LaterSelect(version);
                    }

                    callback();
                });
            }
            else
            {
                menu.AddDisabledItem(new GUIContent(label));
            }
        }

        private void LaterSelect(ZalveniaPluginVersion version)
        {
            // Deferred to the next Layout pass, where it unfolds the row with focus and selects
            // this version; RunLater repaints so that the pass comes soon.
            RunLater(ctx =>
            {
                ctx.PluginUIStatus = PluginUIStatus.FocusUnfold;
                SelectedVersion = version.version;
            });
        }

        private readonly System.Collections.Generic.List<System.Action<PluginRenderContext>> _laterActions =
            new System.Collections.Generic.List<System.Action<PluginRenderContext>>();

        private void RunLater(System.Action<PluginRenderContext> action)
        {
            _laterActions.Add(action);
            Repaint();
        }

        private readonly System.Collections.Generic.Dictionary<string, PluginTagGroupRenderer> _tagGroupRenderers =
            new System.Collections.Generic.Dictionary<string, PluginTagGroupRenderer>();
    }
}
