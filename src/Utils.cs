/*
 * Editor GUI helpers plus version comparison. Skin images pass from GetSkinTex, which adds the
 * Dark or Light folder, to GetTex, which base64-decodes a resource once and caches the texture by
 * path. CreateRefreshIcon builds spinner frames from one such image by repeated rotation.
 * VersionEx compares dotted and semantic version strings with each other, and CompareVersion wraps
 * it so that any failure counts as equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Notice;
using Semver;
using Zalvenia.Teltatix.Tasks;
using Zalvenia.Teltatix.View;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zalvenia.Teltatix
{
    internal static class Utils
    {
        public static IPromise WaitCompile()
        {
            return Promise.Wrap(WaitCompileImpl());
        }

        private static IEnumerator WaitCompileImpl()
        {
            // The half-second wait comes first so that a compile which was just requested has time
            // to show in isCompiling; the loop then yields one frame at a time until it ends.
            yield return new WaitForSeconds(0.5f);
            while (EditorApplication.isCompiling)
            {
                yield return null;
            }
        }

        private const string Ellipsis = "...";

        public static string AdaptText(string text, float width, GUIStyle style)
        {
            GUIContent content = new GUIContent(text);
            Vector2 size = style.CalcSize(content);
            if (size.x > width)
            {
                // This assumes characters of even width: it keeps the fraction of characters that
                // fits, minus room for the ellipsis. Example: 40 characters measuring 200 with
                // width 100 keep 40*100/200 - 3 = 17 characters plus "...". If that comes to zero
                // or less, the full text is returned.
                int length = (int) (text.Length * width / size.x) - Ellipsis.Length;
                if (length <= 0) return text;
                return text.Remove(length) + Ellipsis;
            }
            else
            {
                return text;
            }
        }

        public static bool IsClicked(Rect rect)
        {
            // Only a MouseDown inside rect counts, and the event is not consumed, so other
            // controls still receive it.
            if (Event.current.type == EventType.MouseDown)
            {
                if (rect.Contains(Event.current.mousePosition))
                {
                    return true;
                }
            }

            return false;
        }

        public static void ApplyPermission(ZalveniaPluginVersion pluginVersion)
        {
            SyroTia.AuthService.ApplyPermission(pluginVersion);
            // ExitGUI throws Unity's ExitGUIException, which abandons the rest of the current GUI
            // pass after the permission is applied.
            GUIUtility.ExitGUI();
        }

        public static void DrawIcon(GUIStyle style, Texture2D iconTex = null)
        {
            // A null or destroyed texture falls back to the default icon through
            // UnityEngine.Object's boolean conversion.
            GUILayout.Label(
                iconTex ? iconTex : IconManager.DefaultIcon,
                style);
        }

        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        public static Texture2D[] CreateRefreshIcon()
        {
            // Four frames, each the previous one turned a quarter turn clockwise: 0, 90, 180 and
            // 270 degrees.
            Texture2D[] textures = new Texture2D[4];
            textures[0] = GetSkinTex("loader-4-line.png");
            for (int i = 1; i < 4; i++)
            {
                textures[i] = RotateTexture(textures[i - 1], true);
            }

            return textures;
        }

        /// <param name="textureName">xx.png</param>
        public static Texture2D GetSkinTex(string textureName)
        {
            string skin = EditorGUIUtility.isProSkin ? "Dark" : "Light";
            string fileName = $"{skin}/{textureName}";
            return GetTex(fileName);
        }

        /// <param name="fileName">Dark/xx.png</param>
        public static Texture2D GetTex(string fileName)
        {
            if (Textures.TryGetValue(fileName, out var tex))
            {
                return tex;
            }

            // On a cache miss the resource string is base64-decoded; the 32x32 size is only a
            // placeholder, because LoadImage resizes the texture to the decoded image.
            var assetData = ResourceData.GetRes(fileName);
            byte[] bytes = System.Convert.FromBase64String(assetData);
            Texture2D tex2D = new Texture2D(32, 32) {name = fileName};
            tex2D.LoadImage(bytes);
            Textures.Add(fileName, tex2D);
            return tex2D;
        }

        private static Texture2D RotateTexture(Texture2D originalTexture, bool clockwise)
        {
            Color32[] pixelData = originalTexture.GetPixels32();
            Color32[] rotatedData = new Color32[pixelData.Length];
            int width = originalTexture.width;
            int height = originalTexture.height;
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    // Rows in the pixel array run from the bottom, and the result is height wide
                    // by width tall. Traced on a 2x2 image with bottom row p0 p1 and top row p2
                    // p3: destinations 0 to 3 get p1, p3, p0, p2, so the new top row is p0 p2, a
                    // clockwise quarter turn.
                    int newRow = (c + 1) * height - r - 1;
                    int oldIndex = clockwise ? (pixelData.Length) - 1 - (r * width + c) : r * width + c;
                    rotatedData[newRow] = pixelData[oldIndex];
                }
            }

            Texture2D rotatedTexture = new Texture2D(height, width);
            rotatedTexture.SetPixels32(rotatedData);
            rotatedTexture.Apply();
            return rotatedTexture;
        }


        /// <summary>
        /// 绘制矩形边框
        /// </summary>
        /// <param name="rect">矩形大小</param>
        /// <param name="color">绘制的颜色</param>
        public static void DrawBorder(Rect rect, Color color)
        {
            Rect leftBorder = rect;
            leftBorder.width = 1;
            EditorGUI.DrawRect(leftBorder, color);

            Rect topBorder = rect;
            topBorder.height = 1;
            EditorGUI.DrawRect(topBorder, color);

            Rect rightBorder = rect;
            rightBorder.x = rightBorder.xMax - 1;
            rightBorder.width = 1;
            EditorGUI.DrawRect(rightBorder, color);

            Rect bottomBorder = rect;
            bottomBorder.y = bottomBorder.yMax - 1;
            bottomBorder.height = 1;
            EditorGUI.DrawRect(bottomBorder, color);
        }

        /// <summary>
        /// Matches an optional http, https or ftp scheme, one or more word-and-dot segments, and an
        /// ending of net, com, cn, org, cc, tv or a 1-3 digit number, followed by optional path,
        /// query and &amp;name=value parts.
        /// </summary>
        static readonly Regex UrlRegex = new Regex(
            @"(((http|https|ftp):(\/\/|\\\\)){0,1}((\w)+[.]){1,}(net|com|cn|org|cc|tv|[0-9]{1,3})(((\/[\~]*|\\[\~]*)(\w)+)|[.](\w)+)*(((([?](\w)+){1}[=]*))*((\w)+){1}([\&](\w)+[\=](\w)+)*)*)");

        public static void SplitContent(string mainText, List<TextAndUrl> textAndUrls)
        {
            if (mainText.Length == 0)
                return;

            for (int i = 0;;)
            {
                // Every match spans at least one character, so i moves forward each time and the
                // first failed match ends the loop.
                var matched = UrlRegex.Match(mainText, i);
                var nextMatchIndex = matched.Index + matched.Length;
                var textAndUrl = new TextAndUrl();
                if (matched.Success)
                {
                    if (matched.Index != i)
                        textAndUrl.Text = mainText.Substring(i, matched.Index - i);
                    textAndUrl.Url = mainText.Substring(matched.Index, matched.Length);
                    i = nextMatchIndex;
                }
                else
                {
                    textAndUrl.Text = mainText.Substring(i);
                }

                textAndUrls.Add(textAndUrl);

                if (matched.Success==false)
                    break;
            }
        }

        public static bool LinkLabel(GUIContent label, GUIStyle style = null,
            params GUILayoutOption[] options)
        {
            if (style == null) style = Styles.Common.Link;
            Rect position = GUILayoutUtility.GetRect(label, style, options);
            Handles.BeginGUI();
            // Without label text the underline keeps the current Handles.color; the color is set
            // to white afterwards either way.
            if (!string.IsNullOrEmpty(label.text)) Handles.color = Styles.Common.Link.normal.textColor;
            Handles.DrawLine(new Vector3(position.xMin, position.yMax), new Vector3(position.xMax, position.yMax));
            Handles.color = Color.white;
            Handles.EndGUI();

            EditorGUIUtility.AddCursorRect(position, MouseCursor.Link);
            // True only on the frame the button is clicked; the cursor shows a link pointer over
            // the rect.
            return GUI.Button(position, label, style);
        }

        public static bool LinkLabelIn2D(GUIContent label, GUIStyle style = null,
            params GUILayoutOption[] options)
        {
            if (style == null) style = Styles.Common.Link;
            Rect position = GUILayoutUtility.GetRect(label, style, options);
            // Unlike LinkLabel, the underline here is a 1-pixel rect just under the control, and
            // it is skipped entirely for an empty label.
            if (!string.IsNullOrEmpty(label.text))
                EditorGUI.DrawRect(new Rect(position.xMin, position.yMax, position.width, 1),
                    Styles.Common.Link.normal.textColor);
            EditorGUIUtility.AddCursorRect(position, MouseCursor.Link);
            return GUI.Button(position, label, style);
        }

        public static Color NumberToColor(this int value, float a = 1.0f)
        {
            // Reads value as 0xRRGGBB and ignores any higher bits. Example: 0xFF8000 gives r 1, g
            // 128/255, b 0.
            int b = value & 0xFF;
            int g = (value >> 8) & 0xFF;
            int r = (value >> 16) & 0xFF;
            return new Color(r / 255f, g / 255f, b / 255f, a);
        }

        public static void DrawBorder(Rect rect, EditorWindow window)
        {
            var borderColor = Styles.CreateSkinnedColor(0xE0EAD9, 0x666666, 1f, 1f);
            // The 1.5-pixel strips are drawn just outside each edge, and only while the mouse is
            // inside rect; the window is repainted so the highlight keeps up with the pointer.
            var isMouseEnter = rect.Contains(Event.current.mousePosition);
            if (isMouseEnter)
            {
                // 上
                EditorGUI.DrawRect(new Rect(rect.xMin, rect.yMin - 1.5f, rect.width, 1.5f), borderColor);
// 左
                EditorGUI.DrawRect(new Rect(rect.xMin - 1.5f, rect.yMin - 1.5f, 1.5f, rect.height + 3.0f), borderColor);
// 右
                EditorGUI.DrawRect(new Rect(rect.xMax, rect.yMin - 1.5f, 1.5f, rect.height + 3.0f), borderColor);
// 下
                EditorGUI.DrawRect(new Rect(rect.xMin - 1.5f, rect.yMax, rect.width + 2.25f, 1.5f), borderColor);
                window.Repaint();
            }
        }

        /// <summary>
        /// The sign follows va relative to vb. Parse returns null for a string that neither parser
        /// accepts, the resulting exception is caught, and the pair counts as equal.
        /// </summary>
        public static int CompareVersion(string va, string vb)
        {
            try
            {
                return VersionEx.Parse(va).CompareTo(VersionEx.Parse(vb));
            }
            catch (Exception _)
            {
                return 0;
            }
        }

        /// <summary>
        /// Looks for the editor's main window among loaded ScriptableObjects by type name and reads
        /// its position property through reflection. If none is found or anything throws, it
        /// returns a rect at the origin sized to the screen resolution.
        /// </summary>
        public static Rect GetMainViewRect()
        {
            Rect position = new Rect();
            bool hasGetMainViewRect = false;
            try
            {
                Object[] objectsOfTypeAll =
                    Resources.FindObjectsOfTypeAll(typeof(ScriptableObject));
                for (int i = 0; i < objectsOfTypeAll.Length; i++)
                {
                    if (objectsOfTypeAll[i].GetType().FullName == "UnityEditor.MainView")
                    {
                        PropertyInfo property = objectsOfTypeAll[i].GetType()
                            .GetProperty("position");
                        if (property == null)
                        {
                            break;
                        }

                        position =
                            (Rect) property.GetGetMethod().Invoke(objectsOfTypeAll[i],
                                null);
                        hasGetMainViewRect = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
            }

            if (!hasGetMainViewRect)
            {
                position = new Rect(0, 0, Screen.currentResolution.width, Screen.currentResolution.height);
            }

            return position;
        }
    }

    public class VersionEx : IComparable<VersionEx>
    {
        private enum Kind
        {
            Ver,
            Sem
        }

        private Version _ver;
        private SemVersion _sem;
        private Kind _kind;

        private bool DoParse(string v)
        {
            try
            {
                _ver = new Version(v);
                _kind = Kind.Ver;
                return true;
            }
            catch (Exception)
            {
            }

            try
            {
                _sem = SemVersion.Parse(v, SemVersionStyles.Any);
                _kind = Kind.Sem;
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static VersionEx Parse(string v)
        {
            VersionEx version = new VersionEx();
            return version.DoParse(v) ? version : null;
        }

        public static bool TryParse(string v, out VersionEx version)
        {
            version = Parse(v);
            return version != null;
        }

        public VersionEx()
        {
        }

        /// <summary>
        /// The Revision becomes the prerelease label and the metadata is empty. An unset Revision
        /// (-1) gives a release with no label.
        /// </summary>
        static int Compare(SemVersion sem, Version ver)
        {
            var semVersion = new SemVersion(ver.Major, ver.Minor, ver.Build, ver.Revision < 0 ? new string[0] : new[] {ver.Revision + ""}, new string[0]);
            return sem.CompareSortOrderTo(semVersion);
        }

        /// <summary>
        /// Mixed pairs turn the dotted side into a SemVersion; when that side is this instance, the
        /// result is negated so the sign still means this versus other.
        /// </summary>
        public int CompareTo(VersionEx other)
        {
            if (_kind == Kind.Sem)
            {
                if (other._kind == Kind.Sem)
                {
                    return _sem.CompareSortOrderTo(other._sem);
                }
                else
                {
                    return Compare(_sem, other._ver);
                }
            }
            else
            {
                if (other._kind == Kind.Sem)
                {
                    return Compare(other._sem, _ver) * -1;
                }
                else
                {
                    return _ver.CompareTo(other._ver);
                }
            }
        }

        public static void Test()
        {
            var a = VersionEx.Parse("1.0.0-beta");
            var b = VersionEx.Parse("1.0.0.1");
            Debug.Log(a.CompareTo(b));
        }
    }
}
