/*
 * Holds a one-way cancelled flag: Cancel sets it, nothing here clears it, and every CheckCancel
 * call after that throws CancellationException.
 */
namespace Zalvenia.Teltatix.Util
{
    public class CancellationToken : ICancellationToken
    {
        public bool IsCancelled { get; private set; }

        public void CheckCancel()
        {
            if (IsCancelled)
            {
                throw new CancellationException();
            }
        }

        public void Cancel()
        {
            IsCancelled = true;
        }
    }
}
