/*
 * Exception with no message that CancellationToken.CheckCancel throws once the token has been
 * cancelled.
 */
using System;

namespace Zalvenia.Teltatix.Util
{
    public class CancellationException : Exception
    {
        public CancellationException() : base()
        {
        }
    }
}
