namespace Plugins.CustomTitle;

/// <summary>
/// A rule is one line: process, title pattern, then optional document pattern, title replacement
/// and document replacement, the fields separated by a tab; a line starting with '#' is a comment.
/// </summary>
public partial class CustomTitleRetreiver
{
    private const string CommentMarker = "#";
    private const char RuleItemSeparator = '\t';
    private const string LocalRulesFileName = "CustomTitleRules.local.txt";
    private const string CommonRulesFileName = "CustomTitleRules.txt";

    private partial class Rule
    {
        public const int DocumentPatternIndex = 2;
        public const int TitleReplacementIndex = 3;
        public const int DocumentReplacementIndex = 4;
    }
}
