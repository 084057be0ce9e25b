namespace Plugins.CustomTitle;

/// <summary>
/// A rule is one line: process, title pattern, then optional document pattern, title replacement
/// and document replacement, the fields separated by a tab; a line starting with '#' is a comment.
/// </summary>
public partial class CustomTitleRetreiver
{
    private const string RuleSeparator = "#";
    private const char RuleItemSeparator = '\t';
    private const string LocalRulesFileName = "CustomTitleRules.local.txt";
    private const string CommonRulesFileName = "CustomTitleRules.txt";

    private partial class Rule
    {
        public const int DocumentIndex = 2;
        public const int DocumentNameIndex = 3;
        public const int ResultIndex = 4;
    }
}
