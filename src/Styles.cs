/*
 * Builds and caches the GUIStyles and skin-aware colours that the plugin window and notices draw
 * with. Colours come from integer RGB values through NumberToColor. Styles are grouped in nested
 * static classes whose Init methods fill fields that start as default. InitStyles runs those Init
 * methods once and is called at the start of an OnGUI pass. Many styles copy built-in editor
 * styles looked up by name in the active GUI skin.
 */
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix {
    static class Styles {
        /// <summary>
        /// The SkinnedColor constructor takes the light-skin colour first.
        /// </summary>
        public static SkinnedColor CreateSkinnedColor(int proColor, int perColor, float proA = 1, float perA = 1) {
            var perWindow = perColor.NumberToColor(perA);
            var proWindow = proColor.NumberToColor(proA);
            return new SkinnedColor(perWindow, proWindow);
        }

        public static class Common {
            /// <summary>
            /// Built in a static initializer, so it reads EditorStyles.label when Common is first
            /// touched. It sets a left margin of 8 and a top margin of 5, which styles copied from
            /// it inherit.
            /// </summary>
            public static readonly GUIStyle Label = new GUIStyle {
                normal = {
                    textColor = EditorStyles.label.normal.textColor
                },
                margin = {
                    left = 8,
                    top = 5,
                }
            };

            /// <summary>
            /// Doubles as the "styles built" flag that InitStyles checks, so it must stay null
            /// until Common.Init assigns it.
            /// </summary>
            public static GUIStyle Link = default!;

            internal static void Init() {
                // Copies Label, including its margins, then sets a fixed blue text colour. It also
                // turns off wrapping and stretching so the link only takes its text's width.
                Link = new GUIStyle(Label) {
                    wordWrap = false,
                    normal = {
                        textColor = new Color(0.0f, 0.47058824f, 0.85490197f, 1)
                    },
                    stretchWidth = false,
                };
            }
        }

        /// <summary>
        /// Styles and colours for plugin notices, with separate variants for notices drawn in the
        /// scene view.
        /// </summary>
        public static class Notice {
            public static GUIStyle CloseTipsIcon = default!;
            public static GUIStyle TapBtn = default!;

            public static GUIStyle NoticePluginName = default!;
            public static GUIStyle NoticeContent = default!;
            public static GUIStyle NoticeIcon = default!;

            public static GUIStyle TapBtnInScene = default!;
            public static GUIStyle SceneNoticeContent = default!;
            public static GUIStyle SceneNoticeIcon = default!;

            /// <summary>
            /// These colours are built in static initializers rather than in Init, so they exist as
            /// soon as Notice is first touched.
            /// </summary>
            public static SkinnedColor BackgroundColor = CreateSkinnedColor(0x222222, 0xd0d0d0);
            public static SkinnedColor BorderColor = CreateSkinnedColor(0x999999, 0xababab);
            /// <summary>
            /// Only the pro-skin colour gets alpha 0.4; perA stays at its default of 1, so the
            /// light-skin colour is opaque. The same holds for the line below.
            /// </summary>
            public static SkinnedColor SceneNoticeBackgroundColor = CreateSkinnedColor(0x111111, 0xe7e7e7, 0.4f);
            public static SkinnedColor BorderTransparencyColor = CreateSkinnedColor(0x999999, 0xd0d0d0, 0.4f);

            internal static void Init() {
                NoticeIcon = new GUIStyle {
                    margin = {
                        top = 7,
                        left = 5,
                    },
                    fixedHeight = 32,
                    fixedWidth = 32,
                };

                SceneNoticeIcon = new GUIStyle {
                    margin = {
                        top = 3
                    }
                };

                // Only the left margin changes, to -10. The top margin of 5 copied from
                // Common.Label is kept.
                NoticePluginName = new GUIStyle(Common.Label) {
                    fontSize = 14,
                    margin = {
                        left = -10
                    }
                };

                NoticeContent = new GUIStyle(Common.Label) {
                    fontSize = 15,
                    wordWrap = true
                };

                SceneNoticeContent = new GUIStyle(Common.Label) {
                    fontSize = 13,
                    wordWrap = false,
                };

                // The string converts to a style found by name in the active GUI skin, which is
                // available during an OnGUI call. That is why these styles are built inside Init,
                // which InitStyles runs from OnGUI.
                CloseTipsIcon = new GUIStyle("WinBtnClose") {
                    margin = {
                        top = 5,
                    }
                };

                TapBtn = new GUIStyle("WinBtnMax") {
                    margin = {
                        top = 5,
                    }
                };

                TapBtnInScene = new GUIStyle("WinBtnMax") {
                    margin = {
                        top = 2,
                    }
                };
            }
        }

        /// <summary>
        /// Styles for the main window's plugin list cells, version badges, dialogs, state icons and
        /// toolbar spinner.
        /// </summary>
        public static class MainWindow {
            /// <summary>
            /// The first pair are the pro-skin selection colours; the _per pair below are their
            /// light-skin counterparts.
            /// </summary>
            private static readonly Color lineActiveColor1 = 0x3E5F96.NumberToColor(1f);
            private static readonly Color lineActiveColor2 = 0x2C446D.NumberToColor(1f);
            private static readonly Color lineActiveColor1_per = 0x94BCFF.NumberToColor(1f);
            private static readonly Color lineActiveColor2_per = 0x5795FF.NumberToColor(1f);

            /// <summary>
            /// Not skinned: the list's resize divider uses this colour on both skins.
            /// </summary>
            public static Color LineNormalColor = 0x202020.NumberToColor(1);
            /// <summary>
            /// The light colour comes first, so the _per colours show on the light skin. This
            /// colour also draws the focus border and the divider while dragging.
            /// </summary>
            public static readonly SkinnedColor CellSelectedColor1 = new SkinnedColor(lineActiveColor1_per, lineActiveColor1);
            private static readonly SkinnedColor cellSelectedColor2 = new SkinnedColor(lineActiveColor2_per, lineActiveColor2);

            public static GUIStyle RefreshIcon = default!;
            
            public static GUIStyle PluginCellNameLabel = default!;
            public static GUIStyle PluginCellNormal = default!;
            public static GUIStyle PluginCellSelected1 = default!;
            public static GUIStyle PluginCellSelected2 = default!;

            public static GUIStyle PluginCellVersionNormal = default!;
            public static GUIStyle PluginCellVersionSelected = default!;
            public static GUIStyle PluginCellTagIcon = default!;
            public static GUIStyle PluginBadge = default!;
            public static GUIStyle ValidVersionContent = default!;
            public static GUIStyle InvalidVersionContent = default!;

            public static GUIStyle Installed = default!;
            public static GUIStyle PluginListIcon = default!;

            public static GUIStyle HeaderLabel = default!;
            public static GUIStyle SubTitle = default!;
            public static GUIStyle DetailTool = default!;

            public static GUIStyle DialogTitle = default!;
            public static GUIStyle DialogContent = default!;

            public static GUIStyle NoticeTitle = default!;
            public static GUIStyle NoticeHeader = default!;

            public static GUIStyle StateDownload = default!;
            public static GUIStyle StateUpgrade = default!;
            public static GUIStyle StateLocal = default!;

            public static GUIStyle ErrorIconSmall = default!;
            public static GUIStyle InfoIconSmall = default!;
            public static GUIStyle WarnIconSmall = default!;

            public static GUIStyle AttentionIcon = default!;

            internal static void Init() {
                // State icons are loaded from the skin texture folder at the default size of
                // 17×17.
                StateLocal = LoadSkinIcon("check-line.png");
                StateDownload = LoadSkinIcon("download-2-line.png");
                StateUpgrade = LoadSkinIcon("refresh-line.png");

                DialogTitle = new GUIStyle(Common.Label) {
                    fontSize = 20,
                    fontStyle = FontStyle.Bold,
                };
                
                NoticeTitle = new GUIStyle("ToolbarDropDown") {
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                };

                DialogContent = new GUIStyle(Common.Label) {
                    fontSize = 15,
                };

                WarnIconSmall = new GUIStyle("CN EntryWarnIconSmall") {
                    margin = {
                        top = 0,
                    }
                };

                // The negative margins of -3 pull the small error and info icons tighter against
                // neighbouring controls.
                ErrorIconSmall = new GUIStyle("CN EntryErrorIconSmall") {
                    margin = {
                        top = -3,
                        left = -3,
                        right = -3,
                    }
                };

                InfoIconSmall = new GUIStyle("CN EntryInfoIconSmall") {
                    margin = {
                        top = -3,
                        left = -3,
                        right = -3,
                    },
                };

                AttentionIcon = new GUIStyle("CN EntryInfoIconSmall") {
                    margin = {
                        top = 0
                    }
                };

                NoticeHeader = new GUIStyle("IN TitleText") {
                    margin = {
                        left = 8,
                    }
                };
                HeaderLabel = new GUIStyle("HeaderLabel") {
                    wordWrap = true,
                };

                // The base cell style has 15 pixels of top padding and 5 on the other sides. The
                // selected variants copy this and change only the background.
                PluginCellNormal = new GUIStyle {
                    padding = {
                        top = 15,
                        left = 5,
                        right = 5,
                        bottom = 5,
                    },
                };

                // Bold green text for a valid version; InvalidVersionContent below uses bold red.
                ValidVersionContent = new GUIStyle(Common.Label) {
                    fontStyle = FontStyle.Bold,
                    normal = {
                        textColor = 0x24CC00.NumberToColor(1),
                    }
                };

                InvalidVersionContent = new GUIStyle(Common.Label) {
                    fontStyle = FontStyle.Bold,
                    normal = {
                        textColor = 0xfe170d.NumberToColor(1),
                    }
                };


                // MakeTexture converts the SkinnedColor once, at this point, so the background
                // matches the skin active when the styles were built. InitStyles does not rebuild
                // afterwards.
                PluginCellSelected1 = new GUIStyle(PluginCellNormal) {
                    normal = {
                        background = MakeTexture(CellSelectedColor1)
                    }
                };

                PluginCellSelected2 = new GUIStyle(PluginCellNormal) {
                    normal = {
                        background = MakeTexture(cellSelectedColor2)
                    }
                };

                // CreateStyle starts from the dark-skin look with a 0x3f3f3f background. On the
                // light skin, the lambda replaces it with a 0xd5d5d5 texture.
                PluginCellVersionNormal = CreateStyle(new GUIStyle {
                    padding = {
                        top = 6,
                        right = 5
                    },
                    normal = {
                        background = MakeTexture(0x3f3f3f.NumberToColor(1))
                    }
                }, guiStyle => {
                    guiStyle.normal.background = MakeTexture(0xd5d5d5.NumberToColor(1));
                });

                // Keeps the version padding from PluginCellVersionNormal and swaps the background
                // for the selection colour.
                PluginCellVersionSelected = new GUIStyle(PluginCellVersionNormal) {
                    normal = {
                        background = MakeTexture(CellSelectedColor1),
                    }
                };

                PluginCellTagIcon = new GUIStyle("AssetLabel Icon") {
                    margin = {
                        left = 5,
                        top = 3,
                    },
                };

                PluginBadge = new GUIStyle("AssetLabel") {
                    margin = {
                        left = 5,
                        top = 3
                    }
                };

                DetailTool = new GUIStyle("Wizard Box") {
                    padding = {
                        bottom = 5,
                        top = 6,
                        left = 5,
                        right = 5,
                    }
                };

                PluginCellNameLabel = new GUIStyle(Common.Label) {
                    fontSize = 15,
                    normal = {
                        textColor = EditorStyles.label.normal.textColor
                    },
                    margin = {
                        top = 0,
                        left = 0,
                    }
                };

                // The negative top padding of -1 nudges the content up inside the built-in square
                // marker, and the left padding of 9 indents it.
                Installed = new GUIStyle("ChannelStripAttenuationMarkerSquare") {
                    margin = {
                        top = 17,
                        right = 3,
                    },
                    padding = {
                        left = 9,
                        top = -1,
                    }
                };

                PluginListIcon = new GUIStyle {
                    padding = {
                        top = -3,
                        right = 5,
                    },
                    fixedHeight = 30,
                    fixedWidth = 30
                };

                RefreshIcon = new GUIStyle {
                    fixedHeight = 18,
                    fixedWidth = 18,
                    margin = {
                        top = 2,
                    }
                };

                SubTitle = new GUIStyle(Common.Label) {
                    fontSize = 15,
                    fontStyle = FontStyle.Bold
                };
            }
        }

        /// <summary>
        /// A callback applied to a style only when the editor uses the light skin.
        /// </summary>
        private delegate void ChangePerSkin(GUIStyle guiStyle);
        /// <summary>
        /// Mutates and returns the same instance it is given. On the pro skin the style is returned
        /// untouched.
        /// </summary>
        private static GUIStyle CreateStyle(GUIStyle proStyle, ChangePerSkin changePerSkin) {
            if (!EditorGUIUtility.isProSkin) {
                changePerSkin.Invoke(proStyle);
            }

            return proStyle;
        }

        /// <summary>
        /// Uses the texture from Utils.GetSkinTex as the background. The size sets both fixed width
        /// and height, so the icon is square.
        /// </summary>
        private static GUIStyle LoadSkinIcon(string name, int size = 17) {
            var texture2D = Utils.GetSkinTex(name);

            return new GUIStyle {
                normal = {
                    background = texture2D
                },
                fixedHeight = size,
                fixedWidth = size
            };
        }

        /// <summary>
        /// Called at the top of every OnGUI, but builds only once. Common.Init assigns Link, so
        /// later calls see it non-null and skip all three groups.
        /// </summary>
        public static void InitStyles() {
            if (Common.Link == null) {
                Common.Init();
                MainWindow.Init();
                Notice.Init();
            }
        }

        /// <summary>
        /// Makes a 1×1 texture of a single colour, which a GUIStyle background stretches over the
        /// whole control. Apply uploads the pixel set by SetPixels so the texture shows it.
        /// </summary>
        private static Texture2D MakeTexture(Color c) {
            Color[] pixels = new Color[1];

            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = c;

            Texture2D result = new Texture2D(1, 1);
            result.SetPixels(pixels);
            result.Apply();

            return result;
        }
    }
}
