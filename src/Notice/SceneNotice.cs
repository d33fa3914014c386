/*
 * Draws a one-line notice banner in the top-left of each Scene view: a plugin icon, a text strip
 * that scrolls sideways, a button that opens the plugin and a close button. NoticeShow loads the
 * notice, splits announcement content into text and URL pieces and hooks SceneNoticeOnGUI into
 * Scene view drawing; NoticeClose unhooks it. EditorApplication.update drives the scrolling,
 * moving _sceneScrollPosX about every 0.03 seconds while the banner is shown and the mouse is not
 * over it. DrawAutoScrollContent measures the text width that bounds the scroll. Clicking close
 * calls the onClose callback, then NoticeClose.
 */
using System;
using System.Collections.Generic;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.View;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.Notice
{
    class SceneNotice : INoticeView
    {
        /// <summary>
        /// Set by CheckMouseIsOver after each draw; while true, Update keeps the text still.
        /// </summary>
        private bool _isMouseOver;
        /// <summary>
        /// True from NoticeShow until NoticeClose; Update does nothing while it is false.
        /// </summary>
        private bool _isSceneNotice;

        private bool _isDrag;
        private DateTime _lastRollTime;
        private WsToolNotice _notice;
        private readonly NoticeType _noticeType;
        private readonly List<TextAndUrl> _textAndUrls;

        private Action<WsToolNotice> _onClose;

        #region SceneNoticeUI

        private const float SceneNoticeX = 15f;

        /// <summary>
        /// Width scales with the Scene view's share of the screen width, never below 0.3. A 2560
        /// screen with a 1280 view gives scale 0.5 and width 864 * 0.5 * 1.3 = 561.6; a 1920 screen
        /// with a 960 view gives 1920 * 0.45 * 0.5 = 432.
        /// </summary>
        private static float SceneNoticeWidth(EditorWindow sceneView = null)
        {
            var resolutionX = Screen.currentResolution.width;
            float scale = 0.3f;
            if(sceneView != null) scale = Math.Max(0.3f, sceneView.position.width / resolutionX);
            if (resolutionX > 1920) return 864 * scale * 1.3f;
            else return resolutionX * 0.45f * scale;
        }

        private const float BorderInterval = 2f;
        private const float CloseButtonWidth = 15f;

        private const float SceneNoticeY = 10f;

        /// <summary>
        /// Fixed at 21 above 1080 rows, otherwise 2 percent of the screen height, so 1080 gives
        /// 21.6 and 720 gives 14.4.
        /// </summary>
        private static float SceneNoticeHeight
        {
            get
            {
                if (Screen.currentResolution.height > 1080) return 21f;
                else return Screen.currentResolution.height * 0.02f;
            }
        }

        #endregion

        #region TextRoll

        /// <summary>
        /// Count of remaining draws in which the text width is measured; NoticeShow sets it back to
        /// 5.
        /// </summary>
        private int _countTextTimes = 5;

        private const float TextRollSpeed = 1.5f;

        private float _sceneScrollPosX;
        /// <summary>
        /// Widest measured text width, the offset at which the scroll wraps back to 0.
        /// </summary>
        private float _textX;
        /// <summary>
        /// Pause left at the start position, spent at TextRollSpeed per tick.
        /// </summary>
        private float _stayTime;
        const float StayTime = 200f;

        #endregion

        private const float BtnWidth = 15f;

        public SceneNotice(NoticeType noticeType)
        {
            EditorApplication.update += this.Update;
            _textAndUrls = new List<TextAndUrl>();
            _noticeType = noticeType;
        }

        #region SceneNoticeView

        private void ControlTextRoll()
        {
            // At the start position the text waits 200 / 1.5, or 134 ticks, about four seconds at
            // one tick per 0.03 seconds. It then moves 1.5 per tick until it passes _textX, jumps
            // back to 0 and pauses again; the exact compare to 0 holds because the reset assigns
            // 0.
            if (_sceneScrollPosX == 0f && _stayTime > 0f)
            {
                _stayTime -= TextRollSpeed;
            }
            else
            {
                _sceneScrollPosX += TextRollSpeed;
                if (_sceneScrollPosX > _textX)
                {
                    _sceneScrollPosX = 0f;
                    _stayTime = StayTime;
                }
            }
        }

        public void SceneNoticeOnGUI(SceneView sceneView)
        {
            using (new GUILayout.AreaScope(new Rect(SceneNoticeX, SceneNoticeY, SceneNoticeWidth(sceneView), SceneNoticeHeight)))
            {
                // The outer rect takes the border colour and the inner one is inset by
                // BorderInterval on each side, leaving a 2-pixel frame.
                EditorGUI.DrawRect(new Rect(0f, 0f, SceneNoticeWidth(sceneView), SceneNoticeHeight), Styles.Notice.BorderTransparencyColor);
                EditorGUI.DrawRect(new Rect(BorderInterval, BorderInterval, SceneNoticeWidth(sceneView) - 2 * BorderInterval, SceneNoticeHeight - 2 * BorderInterval), Styles.Notice.SceneNoticeBackgroundColor);

                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Space(2 * BorderInterval);
                    using (new GUILayout.VerticalScope())
                    {
                        GUILayout.Space(BorderInterval);
                        // Falls back to IconManager.DefaultIcon when the plugin has no icon;
                        // clicking it opens the plugin.
                        if (Utils.LinkLabelIn2D(new GUIContent(SyroTia.IconManager.GetIcon(_notice.tool_name) ?? IconManager.DefaultIcon), Styles.Notice.SceneNoticeIcon))
                        {
                            SyroTiaWindow.OpenPlugin(_notice.tool_name);
                        }
                    }

                    Utils.DrawBorder(GUILayoutUtility.GetLastRect(), sceneView);
                    DrawAutoScrollContent(sceneView);

                    GUILayout.Space(AutoScrollWidth(sceneView) + BorderInterval);
                    // Both buttons are placed from the right edge: at width 432 the open button
                    // sits at 432 - 30 - 4 = 398, and the close button at 398 + 17 = 415.
                    var btnX = SceneNoticeWidth(sceneView) - 2 * CloseButtonWidth - 2 * BorderInterval;
                    if (GUI.Button(new Rect(btnX, BorderInterval, CloseButtonWidth, CloseButtonWidth), GUIContent.none, Styles.Notice.TapBtnInScene))
                    {
                        SyroTiaWindow.OpenPlugin(_notice.tool_name);
                    }

                    btnX += CloseButtonWidth + BorderInterval;
                    if (GUI.Button(new Rect(btnX, BorderInterval, CloseButtonWidth, CloseButtonWidth), GUIContent.none, Styles.Notice.CloseTipsIcon))
                        OnClickClose();
                }
            }

            // Runs after drawing, using this Scene view's mouse position, so the next Update knows
            // whether to pause.
            CheckMouseIsOver(sceneView);
        }

        /// <summary>
        /// The strip starts after the icon: with a 15-wide icon, x is 3 * 2 + 15 = 21.
        /// </summary>
        private static float AutoScrollX { get { return 3 * BorderInterval + Styles.Notice.SceneNoticeIcon.fixedWidth; } }
        private static float AutoScrollY { get { return BorderInterval; } }
        /// <summary>
        /// At width 432 with a 15-wide icon, the strip is 432 - 10 - 30 - 15 = 377 wide.
        /// </summary>
        private static float AutoScrollWidth(SceneView sceneView) { return SceneNoticeWidth(sceneView) - SceneNoticeY - 2f * CloseButtonWidth - Styles.Notice.SceneNoticeIcon.fixedWidth; }
        private static float AutoScrollHeight { get { return SceneNoticeHeight - 2 * BorderInterval; } }

        private void DrawAutoScrollContent(SceneView sceneView)
        {
            // The scroll view has no visible bars, and its horizontal position is
            // _sceneScrollPosX, so changing that value slides the text.
            using (new GUILayout.AreaScope(new Rect(AutoScrollX, AutoScrollY, AutoScrollWidth(sceneView), AutoScrollHeight)))
            using (new EditorGUILayout.ScrollViewScope(new Vector2(_sceneScrollPosX, 0), true, false, GUIStyle.none, GUIStyle.none, GUIStyle.none))
            {
                // Sums the widths of the labels drawn in this pass to give the text length that
                // bounds the scroll.
                float x = 0;
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label(string.Format("{0}:", _notice.DisplayName),
                        Styles.Notice.SceneNoticeContent);
                    x += GUILayoutUtility.GetLastRect().width;

                    GUILayout.Label(_notice.title,
                        Styles.Notice.SceneNoticeContent);
                    x += GUILayoutUtility.GetLastRect().width;

                    switch (_noticeType)
                    {
                        // Version-update notices show only the plugin name and title.
                        case NoticeType.UpdateVersion:
                            break;
                        case NoticeType.Announcement:
                            foreach (var textAndUrl in _textAndUrls)
                            {
                                if (textAndUrl.Text != null)
                                {
                                    // Newlines become two spaces so the announcement stays on one
                                    // line.
                                    GUILayout.Label(textAndUrl.Text.Replace("\n", "  "), Styles.Notice.SceneNoticeContent);
                                    x += GUILayoutUtility.GetLastRect().width;
                                }

                                if (textAndUrl.Url == null)
                                    continue;

                                // URL pieces are drawn as link labels that open in the browser
                                // when clicked.
                                if (Utils.LinkLabelIn2D(new GUIContent(textAndUrl.Url)))
                                    Application.OpenURL(textAndUrl.Url);
                                x += GUILayoutUtility.GetLastRect().width;
                            }

                            break;
                        default:
                            // Any other notice type throws while drawing.
                            throw new ArgumentOutOfRangeException();
                    }

                    GUILayout.FlexibleSpace();
                }

                // The width is measured on the first five passes and the largest kept, since
                // GetLastRect can report different widths across GUI events.
                if (_countTextTimes-- > 0)
                    _textX = _textX > x ? _textX : x;
            }
        }

        #endregion

        #region Handler

        private void Update()
        {
            if (!_isSceneNotice)
                return;
            // Limits scroll steps to one per 0.03 seconds, whatever the editor update rate.
            if ((DateTime.Now - _lastRollTime).TotalSeconds < 0.03f)
                return;
            _lastRollTime = DateTime.Now;

            if (_isMouseOver)
                return;
            ControlTextRoll();
            // A repaint is needed because the scroll offset changes outside any GUI event.
            SceneView.RepaintAll();
        }
        #endregion

        #region MouseOver

        private void CheckMouseIsOver(SceneView sceneView)
        {
            var pos = Event.current.mousePosition;
            var x0 = SceneNoticeX;
            var y0 = SceneNoticeY;
            var x1 = SceneNoticeX + SceneNoticeWidth(sceneView);
            var y1 = SceneNoticeY + SceneNoticeHeight;
            // Strict bounds, so the edge pixels count as outside.
            if (pos.x > x0 && pos.y > y0 && pos.x < x1 && pos.y < y1)
                _isMouseOver = true;
            else
                _isMouseOver = false;
        }
        #endregion


        private static bool VersionIsEnough()
        {
            // Takes the major number before the first dot: 2019 or later gives true, 2018 gives
            // false.
            return int.Parse(Application.unityVersion.Split('.')[0]) > 2018;
        }

        private void AddHandler()
        {
            if (VersionIsEnough())
            {
                // duringSceneGui is looked up by name, so no compile-time reference to it is
                // needed; it is a static event, hence the null target.
                var assembly = typeof(SceneView).Assembly;
                var type = assembly.GetType("UnityEditor.SceneView");
                var eventInfo = type.GetEvent("duringSceneGui");
                var handle = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, "SceneNoticeOnGUI");
                eventInfo.AddEventHandler(null, handle);
            }
            else
            {
                SceneView.onSceneGUIDelegate += this.SceneNoticeOnGUI;
            }

        }

        private void RemoveHandler()
        {

            if (VersionIsEnough())
            {
                var assembly = typeof(SceneView).Assembly;
                var type = assembly.GetType("UnityEditor.SceneView");
                var eventInfo = type.GetEvent("duringSceneGui");
                // A new delegate for the same target and method compares equal to the one added,
                // so removal finds it.
                var handle = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, "SceneNoticeOnGUI");
                eventInfo.RemoveEventHandler(null, handle);
            }
            else
            {
                SceneView.onSceneGUIDelegate -= this.SceneNoticeOnGUI;
            }
        }

        /// <summary>
        /// Calling this again while a notice is shown adds the scene handler a second time, because
        /// it is not removed first. Update, which the constructor also adds, is added once.
        /// </summary>
        public void NoticeShow(WsToolNotice notice,Action<WsToolNotice> onClose)
        {
            Styles.InitStyles();
            
            // Pieces from an earlier notice are dropped; only announcements are split into text
            // and URLs.
            _textAndUrls.Clear();
            if (_noticeType == NoticeType.Announcement)
            {
                Utils.SplitContent(notice.content, _textAndUrls);
            }
            
            EditorApplication.update -= this.Update;
            EditorApplication.update += this.Update;

            // Scroll position and width measuring restart for the new notice, and the initial
            // pause applies before it moves.
            _sceneScrollPosX = 0;
            _countTextTimes = 5;
            _onClose = onClose;
            _notice = notice;
            InitIconStyle();
            _isSceneNotice = true;
            _stayTime = StayTime;
            AddHandler();
            SceneView.RepaintAll();
        }       

        private static void InitIconStyle()
        {
            // Keeps the icon square, 3 * BorderInterval shorter than the banner: a height of 21
            // gives 15.
            Styles.Notice.SceneNoticeIcon.fixedHeight = SceneNoticeHeight - 3 * BorderInterval;
            Styles.Notice.SceneNoticeIcon.fixedWidth = Styles.Notice.SceneNoticeIcon.fixedHeight;
        }

        public void NoticeClose()
        {
            RemoveHandler();

            EditorApplication.update -= this.Update;
            // Clearing _textX makes the next notice measure its own width from 0.
            _textX = 0f;
            _isSceneNotice = false;
            SceneView.RepaintAll();
        }

       
        private void OnClickClose()
        {
            // The callback runs before the banner is unhooked and gets the notice that was shown.
            if(_onClose != null) _onClose(_notice);
            NoticeClose();
        }
    }
}
