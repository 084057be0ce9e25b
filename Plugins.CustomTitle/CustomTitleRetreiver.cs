/*
 * Resolves a document name for the active window by matching its process name and window title
 * against user rules read from a local and a common rule file. Rules are loaded lazily on first
 * use and kept in memory. The first read of the local path starts watchers on both files, and a
 * change to either file clears the rules so the next lookup reloads them. GetDocument first checks
 * a per-application recent-file cache. It then walks the matching rules to build a group name and
 * a document name from regex captures or replacements, and may resolve the real file through the
 * jump list. Shared state is touched under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
    public partial class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Used only when its IsEnabled is true, to turn the custom name into a recent file path
        /// for the window's process.
        /// </summary>
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        /// <summary>
        /// Holds documents already resolved per application so GetDocument can skip rule
        /// evaluation; written only from GetDocument.
        /// </summary>
        private readonly RecentFileCache recentFileCache;
        /// <summary>
        /// Guards rules, both watchers and the cache, since watcher Changed events can arrive while
        /// GetDocument or Dispose runs.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Both watchers are created together in WatchFileChange and released together in
        /// StopWatchFileChange.
        /// </summary>
        private CustomTitleFileWatcher commonRuleFileWatcher;
        private CustomTitleFileWatcher localRuleFileWatcher;

        #region File paths
        /// <summary>
        /// Null until LocalRuleFile is first read; that read is what computes it and starts the
        /// watchers.
        /// </summary>
        private string localRulesFilePath;
        private string commonRulesFilePath;
        #endregion File paths

        private readonly string commonRulesDir;
        private readonly string localRulesDir;

        #region Custom title methods
        public string GetLocalRulesFilePath()
        {
            // Only combines the paths; the file is not required to exist, because ReadFromFile
            // treats a missing file as having no rules.
            return Path.Combine(localRulesDir, LocalRulesFileName);
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, CommonRulesFileName);
        }
        #endregion Custom title methods

        #region Rules
        /// <summary>
        /// Rules cache. Set to null to clear cache.
        /// </summary>
        private Rule[] rules;

        /// <summary>
        /// The path is stored before WatchFileChange runs, so the read of this property inside
        /// WatchFileChange returns it instead of recursing.
        /// </summary>
        private string LocalRuleFile
        {
            get
            {
                if (localRulesFilePath == null)
                {
                    localRulesFilePath = GetLocalRulesFilePath();
                    // Reading the local path is the only thing that starts the watchers, one on the
                    // local rules file and one on the common rules file.
                    WatchFileChange();
                }

                return localRulesFilePath;
            }
        }

        /// <summary>
        /// Computes the common path once and stores it; unlike LocalRuleFile it does not start any
        /// watcher.
        /// </summary>
        private string CommonRulesFile
        {
            get
            {
                var commonRulesFile = commonRulesFilePath;

                if (commonRulesFile == null)
                    commonRulesFilePath = commonRulesFile = GetCommonRulesFilePath();

                return commonRulesFile;
            }
        }

        /// <summary>
        /// Reads local rules before common ones, so local rules come first in the array and are
        /// tried first by GetDocument. Union drops rules that are equal under Rule's equality.
        /// </summary>
        private Rule[] Rules
        {
            get
            {
                var rules = this.rules;
                if (rules != null)
                    return rules;

                // Reading LocalRuleFile here is what starts the watchers on the first load.
                return this.rules = ReadFromFile(LocalRuleFile).Union(ReadFromFile(CommonRulesFile)).ToArray();
            }
        }
        #endregion Rules

        /// <summary>
        /// Reads no file and starts no watcher; both happen on the first GetDocument call.
        /// </summary>
        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            recentFileCache = new RecentFileCache();
        }

        /// <summary>
        /// Returns the first document a rule yields, or null. Process names are compared
        /// case-sensitively. A rule is skipped when a replacement pattern finds no match, or when
        /// no non-empty custom name results.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (lockObj)
            {
                if (Rules == null)
                    return null;

                // A cache hit skips the rules and the jump list entirely.
                var cachedDoc = recentFileCache.GetOrClearFromCache(application);

                if (cachedDoc != null)
                    return cachedDoc;

                foreach (var rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.Ordinal)))
                {
                    var customName = "";
                    var name = "";
                    if (rule.TitleReplacement != null)
                    {
                        string nameForRecentFileSearch;
                        // With a replacement, the custom name is the whole title with every match
                        // rewritten, so any text the pattern does not cover stays in the result.
                        if (!TryGetValue(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out nameForRecentFileSearch))
                            continue;

                        customName = nameForRecentFileSearch;
                    }
                    else
                    {
                        // Without a replacement, the first non-empty trimmed capture group wins.
                        // Example: pattern "(a)?(b)" on "b" leaves group 1 empty and takes "b"
                        // from group 2. A pattern with no groups leaves customName empty, so the
                        // rule yields nothing.
                        var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                        if (match.Success && match.Groups.Count >= 2)
                        {
                            for (var i = 1; i < match.Groups.Count; i++)
                            {
                                customName = match.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(customName))
                                    break;
                            }
                        }
                    }

                    if (rule.DocumentPattern != null)
                    {
                        if (rule.DocumentReplacement != null)
                        {
                            var nameForDetailsAndRecentFileSearch = "";
                            if (!TryGetValue(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out nameForDetailsAndRecentFileSearch))
                                continue;

                            name = nameForDetailsAndRecentFileSearch;
                        }
                        else
                        {
                            var match = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                for (var i = 1; i < match.Groups.Count; i++)
                                {
                                    name = match.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(name))
                                        break;
                                }
                            }
                        }
                    }
                    else
                        name = customName;

                    if (!string.IsNullOrEmpty(customName))
                    {
                        if (jumpListRecentFileRetriever.IsEnabled)
                        {
                            // The jump list result replaces the rule's document name only when a
                            // path is found.
                            var(jumpListPath, retryExceeded) = jumpListRecentFileRetriever.GetRecentFilePathDocument(customName, application.ProcessId!.Value);
                            var documentInfo = new DocumentInfo
                            {
                                DocumentGroupName = customName,
                                DocumentName = jumpListPath ?? name,
                                DocumentType = "CustomTitle"
                            };

                            // A result is cached only once the retriever reports its retries
                            // exceeded. Before that, each call queries the jump list again. With
                            // no path, caching also waits for CheckJumpListFileRetryExceeded(true)
                            // to return true.
                            if (retryExceeded)
                            {
                                if (jumpListPath == null && !recentFileCache.CheckJumpListFileRetryExceeded(true))
                                    return documentInfo;

                                recentFileCache.Cache(application, documentInfo);
                            }

                            return documentInfo;
                        }
                        else //No sense to query Jump List when this option is not activated in settings.
                        {
                            // With the jump list off, the rule result is final, so it is cached
                            // right away.
                            var documentInfo = new DocumentInfo
                            {
                                DocumentGroupName = customName,
                                DocumentName = name,
                                DocumentType = "CustomTitle"
                            };
                            recentFileCache.Cache(application, documentInfo);
                            return documentInfo;
                        }

                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Evaluates regex patterns for specified value comparing pattern value with string value
        /// </summary>
        /// <param name="value">value for comparing</param>
        /// <param name="pattern">regex pattern of value</param>
        /// <param name="result">Pattern specifying an expression with $n expressions which are replaced by regex groups</param>
        /// <param name="newValue">new value that is created using regex expressions and result pattern</param>
        /// <returns>returns value of true if match with regex was found</returns>
        private bool TryGetValue(string value, string pattern, string result, out string newValue)
        {
            // Counts how many matches the evaluator saw, because Regex.Replace returns the input
            // unchanged when nothing matches.
            var index = 0;
            // Every match is replaced by the result template with its $n groups filled. Example:
            // value "Report.docx - Word", pattern "^(.*) - Word$", result "$1" gives "Report.docx"
            // and true. Pattern "Word" with result "X" gives "Report.docx - X".
            newValue = Regex.Replace(value, pattern, match =>
            {
                index++;
                return match.Result(result);
            });
            return index > 0;
        }

        #region Local/Common rule file watch managment
        /// <summary>
        /// Takes the lock so the watchers are not torn down while WatchFileChange is building them.
        /// </summary>
        public void Dispose()
        {
            lock (lockObj)
                StopWatchFileChange();
        }

        private void WatchFileChange()
        {
            //Called under lockObj. 
            try
            {
                // Releases any existing watchers first so a repeated start does not leave two
                // watchers raising Changed for the same file.
                StopWatchFileChange();

                localRuleFileWatcher = new CustomTitleFileWatcher(LocalRuleFile);
                localRuleFileWatcher.Changed += RuleFileWatcherOnChanged;
                localRuleFileWatcher.Start();
                commonRuleFileWatcher = new CustomTitleFileWatcher(CommonRulesFile);
                commonRuleFileWatcher.Changed += RuleFileWatcherOnChanged;
                commonRuleFileWatcher.Start();
            }
            catch (Exception ex)
            {
                // A failure is only logged. Rules still load, but edits to the files are not
                // picked up until the rules are cleared some other way.
                ApplicationLog.WriteError(ex);
            }
        }

        private void StopWatchFileChange()
        {
            //Called under lockObj. 
            if (commonRuleFileWatcher == null)
                return;

            // Both watchers are stopped and their handlers removed, so no further Changed event
            // clears the rules after Dispose.
            commonRuleFileWatcher.Stop();
            commonRuleFileWatcher.Changed -= RuleFileWatcherOnChanged;
            commonRuleFileWatcher = null;
            localRuleFileWatcher.Stop();
            localRuleFileWatcher.Changed -= RuleFileWatcherOnChanged;
            localRuleFileWatcher = null;
        }

        /// <summary>
        /// Only drops the rules array; the next GetDocument reads both files again through the
        /// Rules property.
        /// </summary>
        private void RuleFileWatcherOnChanged(object sender, EventArgs eventArgs)
        {
            lock (lockObj)
            {
                rules = null;
            }
        }
        #endregion Local/Common rule file watch managment

        #region Read rule files
        /// <summary>
        /// A missing file leaves the content empty and gives no rules. Any exception is logged and
        /// also gives an empty array, so one broken file does not stop the other file's rules from
        /// loading.
        /// </summary>
        private static Rule[] ReadFromFile(string path)
        {
            try
            {
                var fileContent = "";
                // The existence check and the read run inside the retry helper, so a file that is
                // briefly locked during an edit can still be read.
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(path))
                    {
                        fileContent = File.ReadAllText(path, Encoding.UTF8);
                    }
                });

                // Lines are split on Environment.NewLine, so on Windows a file with bare "\n"
                // endings is read as one line. Lines starting with CommentMarker are skipped. A
                // line is kept only if RuleItemSeparator appears after its first character, so
                // parts[1] always exists.
                return fileContent.
                    Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).
                    Where(l => !l.StartsWith(CommentMarker) && l.IndexOfAny(new[] { RuleItemSeparator }) > 0).
                    Select(l =>
                    {
                        // Field 0 is the process name and field 1 is the title pattern. The
                        // remaining fields are optional and located by Rule's index constants.
                        var parts = l.Split(RuleItemSeparator);
                        return new Rule
                        {
                            ProcessName = parts[0].Trim(),
                            TitlePattern = parts[1].Trim(),
                            DocumentPattern = GetRuleField(parts, Rule.DocumentPatternIndex),
                            TitleReplacement = GetRuleField(parts, Rule.TitleReplacementIndex),
                            DocumentReplacement = GetRuleField(parts, Rule.DocumentReplacementIndex)
                        };
                    }).
                    ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new Rule[0];
            }
        }

        /// <summary>
        /// Returns null for a field that is absent or blank, so GetDocument can treat null as "not
        /// set" when it picks between pattern and replacement handling.
        /// </summary>
        internal static string GetRuleField(string[] stringArray, int index)
        {
            if (stringArray.Length <= index)
                return null;

            var item = stringArray[index]?.Trim();
            return string.IsNullOrEmpty(item) ? null : item;
        }

        #endregion Read rule files

        #region Types
        private partial class Rule
        {
            /// <summary>
            /// Compared ordinally against ApplicationInfo.ProcessName, so a rule must match its
            /// case exactly.
            /// </summary>
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            /// <summary>
            /// When null, the document name falls back to the custom name built from TitlePattern.
            /// </summary>
            public string DocumentPattern { get; set; }
            /// <summary>
            /// When set, TitlePattern is applied through TryGetValue as a replacement instead of by
            /// taking the first capture group.
            /// </summary>
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }
        #endregion Types
    }
}
