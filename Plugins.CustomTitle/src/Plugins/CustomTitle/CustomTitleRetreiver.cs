/*
 * Resolves a window's document group and document name from tab-separated rules files, matching
 * rules by process name and by regex against the window title. The rules load lazily from a local
 * file and then a common file on first access. Touching the local path also starts a watcher whose
 * Changed event clears the loaded rules, so the next call rereads both files. GetDocument runs
 * under rulesLock: it checks RecentFileCache first, then tries the matching rules in order. When
 * the jump list retriever is enabled, it may substitute a recent file path for the document name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCaching, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string commonRulesDir;
        private readonly string localRulesDir;

        private string localFilePath;//For lazy load
        private string commonFilePath;//For lazy load

        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;
        private readonly object rulesLock = new object();
        private CustomTitleFileWatcher rulersFileWatcher;
        
        /// <summary>
        /// The first read computes the path and then starts the watcher. The watcher setup reads
        /// LocalFilePath again, but localFilePath is already assigned by then, so the setup does
        /// not recurse.
        /// </summary>
        private string LocalFilePath
        {
            get
            {
                if (localFilePath == null)
                {
                    localFilePath = GetLocalRulesFilePath();
                    ReloadRulesLastLocal_NotSynced();
                }
                return localFilePath;
            }
        }

        /// <summary>
        /// Only the local path gets a watcher, so edits to the common file alone do not trigger a
        /// reload.
        /// </summary>
        private string CommonFilePath => commonFilePath ?? (commonFilePath = GetCommonRulesFilePath());

        private TitleRule[] rulesDefinition = null;//For lazy load
        private TitleRule[] RulesDefinition
        {
            get
            {
                // Local rules come before common ones, and GetDocument returns on the first
                // productive rule, so local rules take precedence. TitleRule does not override
                // Equals, so Union keeps every rule from both files.
                return rulesDefinition ?? (rulesDefinition =ReadRulesFromLocalFile(LocalFilePath).Union(ReadRulesFromLocalFile(CommonFilePath)).ToArray());
            }
        }

    
        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir,
            JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            recentFileCache = new RecentFileCache();
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, "CustomTitle.rules");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, "CustomTitle.rules");
        }
        /// <summary>
        /// Everything runs under rulesLock, so a rules reload from OnChanged cannot interleave with
        /// a lookup. A null result means no rule produced a non-empty group name.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (rulesLock)
            {
                if (RulesDefinition == null)
                {
                    return null;
                }
                // A cached result skips rule evaluation entirely for this application.
                DocumentInfo cacheResult = recentFileCache.GetOrClearFromCache(application);
                if (cacheResult != null)
                {
                    return cacheResult;
                }
                // Process names compare case-insensitively. A rule that yields an empty group name
                // falls through to the next rule.
                foreach (TitleRule rule in RulesDefinition.Where(r=>String.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    string documentGroupName = "";
                    string documentName = "";
                    if (rule.TitleReplacement != null)
                    {
                        // A rule with a replacement but no match is skipped outright.
                        if(!TryApplyRegexReplacement(application.WindowTitle,rule.TitlePattern,rule.TitleReplacement, out var result))
                            continue;
                        documentGroupName = result;
                    }
                    else
                    {
                        // Without a replacement, the group name is the first non-empty trimmed
                        // capture group. For example, with pattern "(.*)\|(.*)" and title "
                        // |Proj", group 1 trims to "" and group 2 gives "Proj". With no match or
                        // no capture groups, the name stays "".
                        Match windowTitleMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                        if (windowTitleMatch.Success && windowTitleMatch.Groups.Count >= 2)
                        {
                            for (int index = 1; index < windowTitleMatch.Groups.Count; index++)
                            {
                                documentGroupName = windowTitleMatch.Groups[index].ToString().Trim();
                                if (!string.IsNullOrEmpty(documentGroupName))
                                {
                                    break;
                                }
                            }
                        }   
                    }

                    // Without a document pattern, the document name falls back to the group name.
                    if (rule.DocumentPattern != null)
                    {
                        if(rule.DocumentReplacement != null)
                        {
                            // A failed document replacement skips the whole rule, even if a group
                            // name was already found.
                            if(!TryApplyRegexReplacement(application.WindowTitle,rule.DocumentPattern,rule.DocumentReplacement, out var result))
                                continue;
                            documentName = result;
                        }
                        else
                        {
                            Match nameMatch = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                            if (nameMatch.Success && nameMatch.Groups.Count >= 2)
                            {
                                for (int index = 1; index < nameMatch.Groups.Count; index++)
                                {
                                    documentName = nameMatch.Groups[index].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        documentName = documentGroupName;
                    }

                    if (!string.IsNullOrEmpty(documentGroupName))
                    {
                        DocumentInfo result;
                        if (jumpListRecentFileRetriever.IsEnabled)
                        {
                            (string jumpListDocumentName, bool needEarlyReturn)
                                = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName,
                                    application.ProcessId.Value);
                            result = new DocumentInfo
                            {
                                DocumentGroupName = documentGroupName,
                                DocumentName = jumpListDocumentName ?? documentName,
                                DocumentType = "File"
                            };
                            // Caching happens only here, when a jump list name was found or the
                            // retry check reports exhaustion. Otherwise the result is returned
                            // uncached so the next call asks the jump list again. When
                            // needEarlyReturn is false, the result is never cached.
                            if (needEarlyReturn)
                            {
                                if (jumpListDocumentName != null || recentFileCache.CheckJumpListFileRetryExceeded(true))
                                {
                                    recentFileCache.Cache(application, result);
                                }
                            }
                        }
                        else
                        {
                            result = new DocumentInfo()
                            {
                                DocumentGroupName = documentGroupName,
                                DocumentName = documentName,
                                DocumentType = "File",
                            };
                            recentFileCache.Cache(application, result);
                        }

                        return result;
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Every match in the title is replaced with its expansion of replacement (for example $1),
        /// while unmatched text stays. For example, title "a.txt - Ed", pattern " - Ed$" and
        /// replacement "" give "a.txt" with a count of 1. The method returns true only if at least
        /// one match occurred.
        /// </summary>
        private bool TryApplyRegexReplacement(string title, string pattern, string replacement,out string resultText)
        {
            int regexCount = 0;
            resultText = Regex.Replace(title, pattern, mr =>
            {
                regexCount++;
                return mr.Result(replacement);
            });
            if (regexCount > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops the watcher under the same lock that GetDocument and OnChanged use.
        /// </summary>
        public void Dispose()
        {
            lock (rulesLock)
            {
                StopWatchLocal_NotSynced();
            }
        }

        #region Rules File Reload/Watch
        /// <summary>
        /// This method takes no lock itself; its only caller is the LocalFilePath getter, which
        /// runs inside GetDocument's lock. If the watcher cannot be created, the error is logged
        /// and rules still load, just without change tracking.
        /// </summary>
        void ReloadRulesLastLocal_NotSynced()
        {
            try
            {
                StopWatchLocal_NotSynced();
                rulersFileWatcher = new CustomTitleFileWatcher(LocalFilePath);
                rulersFileWatcher.Changed += OnChanged;
                rulersFileWatcher.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// The watcher is stopped before the handler is detached and the reference is dropped, so a
        /// later call returns immediately.
        /// </summary>
        void StopWatchLocal_NotSynced()
        {
            if (rulersFileWatcher == null) return;

            rulersFileWatcher.Stop();
            rulersFileWatcher.Changed -= OnChanged;
            rulersFileWatcher = null;
        }

        /// <summary>
        /// Only the rule array is discarded; entries already in recentFileCache remain.
        /// </summary>
        void OnChanged(object sender, EventArgs e)
        {
            lock (rulesLock)
            {
                rulesDefinition = null;// Lazy load
            }
        }
        #endregion
        /// <summary>
        /// A missing file leaves the text empty and yields no rules. Any exception is logged and
        /// turns this file's rules into an empty array, leaving the other file unaffected.
        /// </summary>
        private static TitleRule[] ReadRulesFromLocalFile(string filePath)
        {
            try
            {
                string rulesText = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                    {
                        rulesText = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });
                // Lines are split on Environment.NewLine, so a file using a different line ending
                // reads as one long line.
                string[] lines = rulesText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                return lines.Where(s=>
                {
                    if (s.StartsWith("#"))
                    {
                        return false;
                    }
                    // A line counts as a rule only if it has a tab after its first character, so
                    // lines starting with a tab and lines with no tab are dropped.
                    return s.IndexOfAny(new[] { '\t' }) > 0;
                }).Select(rule =>
                {
                    // The columns are: 0 process, 1 title pattern, 2 document pattern, 3 document
                    // replacement, 4 title replacement.
                    string[] columns = rule.Split('\t', StringSplitOptions.None);
                    return new TitleRule
                    {
                        ProcessName = columns[0].Trim(),
                        TitlePattern = columns[1].Trim(),
                        DocumentPattern = GetRuleField(columns, 2),
                        TitleReplacement = GetRuleField(columns, 4),
                        DocumentReplacement = GetRuleField(columns, 3)
                    };
                }).ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new TitleRule[0];
            }


        }
        /// <summary>
        /// Returns null for absent or whitespace-only columns, so callers can test with null. For
        /// example, "p\tt\t  " at index 2 trims to "" and yields null.
        /// </summary>
        internal static string GetRuleField(string[] columns, int index)
        {
            if (columns.Length <= index)
            {
                return null;
            }
            string value = columns[index]?.Trim();
            if (value != null && !string.IsNullOrEmpty(value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Holds one parsed rules line. Null optional fields select the capture-group path in
        /// GetDocument.
        /// </summary>
        private class TitleRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string DocumentPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }
    }
}
