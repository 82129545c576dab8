/*
 * Keeps at most one cached document, tied to one window, plus a counter of jump-list retries.
 * Cache replaces the entry each time. GetOrClearFromCache returns the document while the entry is
 * still current for the same window, otherwise drops it and resets the counter.
 * CheckJumpListFileRetryExceeded counts retries and clears the document as it does so.
 */
using System;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        /// <summary>
        /// Reset to zero only when the cached window no longer matches.
        /// </summary>
        public int _retryCount;
        private WindowDocumentCache _cacheImpl;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _cacheImpl = new WindowDocumentCache(applicationInfo, documentInfo, DocumentCacheOption.UseMetaDataChecker);
        }

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_cacheImpl == null) return null;
            if (!_cacheImpl.MatchesApplication(applicationInfo))
            {
                _cacheImpl = null;
                _retryCount = 0;
                return null;
            }

            return _cacheImpl.Document;
        }

        /// <param name="incrementCounter">Should be true in '.OnDocumentChanged()' and false in '.OnFileException()'.</param>
        /// <returns>True if the try count has been exceeded</returns>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            // Incrementing also discards the cached document; the result turns true from the
            // seventh increment on.
            if (incrementCounter) _cacheImpl = null;
            if (incrementCounter) _retryCount += 1;
            return _retryCount > 6;
        }

        internal class WindowDocumentCache : DocumentCache
        {
            public nint WindowHandle { get; set; }

            public WindowDocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo,
                DocumentCacheOption cacheOption) : base(applicationInfo, documentInfo, cacheOption)
                => WindowHandle = applicationInfo.WindowHandle;

            public bool MatchesApplication(ApplicationInfo applicationInfo)
                => IsUpToDate() && applicationInfo.WindowHandle.Equals(WindowHandle) && IsMatch(applicationInfo);
        }
    }
}
