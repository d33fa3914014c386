/*
 * Small editor window for license data: it opens with the license manager's current Data in a text
 * area, Save passes the edited text to the license manager's Save and closes, and Abort closes
 * without saving.
 */
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.View
{
    internal class SaveLicenseWindow : EditorWindow
    {
        private string _data;
        /// <summary>
        /// Size and title are set here; the current position is read and written back with width
        /// 500 and height 300, keeping its x and y.
        /// </summary>
        public SaveLicenseWindow()
        {
            var rect = position;
            rect.width = 500;
            rect.height = 300;
            position = rect;
            titleContent = new GUIContent("TELTATIX License");
            _data = SyroTia.LicenseManager.Data;
        }

        private void OnGUI()
        {
            using (new EditorGUILayout.VerticalScope())
            {
                GUILayout.Space(20);
                using (new EditorGUILayout.VerticalScope())
                {
                    EditorGUILayout.PrefixLabel("Data");
                    // The edited text is kept in _data between frames, so changes survive until
                    // Save or Abort.
                    _data = EditorGUILayout.TextArea(_data, GUILayout.Height(100));   
                }
                GUILayout.Space(20);
                using (new EditorGUILayout.HorizontalScope())
                {
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Save", GUILayout.Height(40),GUILayout.MinWidth(100)))
                    {
                        SyroTia.LicenseManager.Save(_data);
                        Close();
                    }
                    if (GUILayout.Button("Abort", GUILayout.Height(40),GUILayout.MinWidth(100)))
                    {
                        Close();
                    }
                    GUILayout.FlexibleSpace();
                }
            }
        }
    }
}
