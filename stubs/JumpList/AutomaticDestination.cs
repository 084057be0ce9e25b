// Stand-in for the JumpList reader library, which no registry serves. It reads a plain text form of
// an automatic-destination jump list: one recent file's path a line, the most recent first.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        private AutomaticDestination(string sourceFile, IReadOnlyList<string> paths)
        {
            SourceFile = sourceFile;
            Paths = paths;
        }

        public string SourceFile { get; }

        public IReadOnlyList<string> Paths { get; }

        public static AutomaticDestination Load(string sourceFile)
        {
            var paths = File.ReadAllLines(sourceFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return new AutomaticDestination(sourceFile, paths);
        }
    }
}
