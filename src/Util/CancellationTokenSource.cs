/*
 * Hands out one current token; Reset cancels that token before replacing it, so work still holding
 * the old token stops at its next CheckCancel while new work gets a fresh one.
 */
namespace Zalvenia.Teltatix.Util
{
    public class CancellationTokenSource
    {
        public ICancellationToken Get()
        {
            return _cancellation;
        }

        public void Cancel()
        {
            _cancellation.Cancel();
        }

        public ICancellationToken Reset()
        {
            _cancellation.Cancel();
            _cancellation = new CancellationToken();
            return _cancellation;
        }

        private CancellationToken _cancellation = new CancellationToken();
    }
}
