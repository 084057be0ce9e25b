// Stand-in start program for the host: loads the plug-ins as the host does, then reads commands on
// standard input, one a line, until "quit" or the end of input.
using System;

namespace Host;

public static class Program
{
    public static void Main()
    {
        var host = new PluginHost(Console.Out);
        host.LoadPlugins(AppContext.BaseDirectory);
        string line;
        while ((line = Console.ReadLine()) != null && host.Execute(line))
        {
        }
    }
}
