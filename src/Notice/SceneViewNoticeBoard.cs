/*
 * Shows notices in the Scene view through one announcement-style SceneNotice, and marks a notice
 * used when its close button is clicked.
 */
namespace Zalvenia.Teltatix.Notice
{
    class SceneViewNoticeBoard : INoticeBoard
    {
        private readonly INoticeView _note = new SceneNotice(NoticeType.Announcement);
        public void Show(WsToolNotice notice)
        {
            _note.NoticeShow(notice, n => n.MarkAsUsed());
        }

        public void Close()
        {
            _note.NoticeClose();
        }
    }
}
