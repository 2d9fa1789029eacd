/*
 * Result envelopes for server calls: the base carries the success flag and the error text and
 * code, the one-type generic adds a typed result, and MCNetDiskResult adds string-keyed lists of
 * net-disk files.
 */
using System.Collections.Generic;

namespace MailChatControl
{
    public class MCServerResult
    {
        public bool isSucceed;
        public string errorMessage;
        public string errorCode;

        public MCServerResult()
        {
        }

        /// <summary>
        /// Copies only the status fields, so a result with another payload type can take over an
        /// outcome.
        /// </summary>
        public MCServerResult(MCServerResult mcsrResult)
        {
            isSucceed = mcsrResult.isSucceed;
            errorMessage = mcsrResult.errorMessage;
            errorCode = mcsrResult.errorCode;
        }
    }

    public class MCServerResult<T> : MCServerResult
    {
        public T result;
    }

    public class MCServerResult<T1, T2> : MCServerResult
    {
    }

    public class MCNetDiskResult : MCServerResult
    {
        public Dictionary<string, List<MCNetDiskFile>> dicDirs;
    }
}
