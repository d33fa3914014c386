/*
 * Editor window that asks for one line of text and reports how it closed. Show configures and
 * opens the window and returns it; callers then check Done and read State and Input. Ok, Cancel
 * and losing focus all end in Complete, which records the state and closes the window, and State
 * stays Cancel unless Ok was pressed.
 */
using UnityEditor;

namespace Zalvenia.Teltatix.View
{
    using UnityEngine;

    public class InputDialog : EditorWindow
    {
        private string _input = string.Empty;
        private string _description = "Please input";
        private InputDialogState _state = InputDialogState.Cancel;

        public bool Done { private set; get; }

        public static InputDialog Show(string title, string description, string content = "")
        {
            // GetWindow returns an already open InputDialog if there is one, so a second Show
            // reconfigures that same window.
            var window = GetWindow<InputDialog>();
            window.titleContent = new GUIContent(title);
            window._description = description;
            window._input = content;
            window.Show();
            return window;
        }

        public InputDialogState State
        {
            get { return _state; }
            private set { _state = value; }
        }

        public string Input
        {
            get { return _input; }
        }

        void OnLostFocus()
        {
            // Losing focus before a choice counts as Cancel; the Done check keeps a later focus
            // loss from overwriting a choice already made.
            if (Done == false)
                Complete(InputDialogState.Cancel);
        }

        void OnGUI()
        {
            using (new EditorGUILayout.HorizontalScope())
            {
                GUILayout.Space(15);
                using (new EditorGUILayout.VerticalScope())
                {
                    GUILayout.Space(10);
                    GUILayout.Label(_description);
                    GUILayout.Space(10);
                    _input = GUILayout.TextField(_input, 1024,
                        GUILayout.ExpandHeight(true));
                    GUILayout.Space(10);
                    using (new EditorGUILayout.HorizontalScope())
                    {
                        GUILayout.FlexibleSpace();
                        if (GUILayout.Button("Ok"))
                        {
                            Complete(InputDialogState.Ok);
                            // ExitGUI stops the rest of this GUI pass, since the window has just
                            // been closed.
                            GUIUtility.ExitGUI();
                        }

                        GUILayout.Space(15);
                        if (GUILayout.Button("Cancel"))
                        {
                            Complete(InputDialogState.Cancel);
                            GUIUtility.ExitGUI();
                        }
                    }

                    GUILayout.Space(10);
                }

                GUILayout.Space(15);
            }
        }

        private void Complete(InputDialogState state)
        {
            Done = true;
            State = state;
            base.Close();
        }
    }
}
