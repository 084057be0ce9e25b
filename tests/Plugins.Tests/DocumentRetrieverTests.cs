/*
 * Tests the document command on the shared host. Each case checks what the loaded retrievers
 * report for a process and window title: CAD programs that are not running, browser pages that
 * arrive over a WebSocket, titles turned into documents by tab-separated rule files, and full
 * paths taken from jump lists. Each command goes through the fixture's Run, which gives back the
 * printed output and the logged text separately. The host is shared, so rule files, browser
 * messages and folders written by one test are still there for later ones.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Plugins.Tests;

/// <summary>
/// Puts the class in the collection whose fixture is HostFixture. It therefore shares one host with
/// TimelineTests, and xUnit runs the two classes one after the other, not in parallel.
/// </summary>
[Collection("host")]
public class DocumentRetrieverTests
{
    private readonly HostFixture _host;

    public DocumentRetrieverTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public void CadProgramsThatAreNotRunningGiveNoDocumentAndTheNextRetrieverIsAsked()
    {
        // The words after "document" are the process name, the process id and the window title. No
        // AutoCAD is running, so its retriever gives nothing and its failure shows up only in the
        // logged text.
        var (output, errors) = _host.Run("document acad.exe 10 Drawing1.dwg");
        Assert.Contains("document: none", output);
        Assert.Contains("AutoCAD.Application is not running", errors);

        (output, errors) = _host.Run("document Inventor 11 Part1.ipt");
        Assert.Contains("document: none", output);
        Assert.Contains("Inventor.Application is not running", errors);
        // Every retriever is asked here, because none gives a document. The AutoCAD one must still
        // log nothing for a process that is not its own.
        Assert.DoesNotContain("AutoCAD", errors);
    }

    [Fact]
    public async Task BrowserPagesBecomeDocumentsOfTheirProcess()
    {
        // One connection carries five messages: a private chrome page; text that is not JSON,
        // which must not stop the messages after it; a page reported under another process name
        // with no id; a file document for word; and a firefox page whose URL does not parse.
        await Send(
            """{"ProcessName":"chrome","ProcessId":4242,"Title":"Docs","Url":"https://example.org/a/b?x=1","IsPrivate":true}""",
            "not json",
            """{"ProcessName":"chrome-unified","Url":"https://example.com/p"}""",
            """{"ProcessName":"word","ProcessId":5,"DocumentType":"File","Document":"/home/u/report.docx"}""",
            """{"ProcessName":"firefox","ProcessId":6,"Url":"not a url"}""");

        var (output, _) = _host.Run("document chrome 4242 Docs");
        // IsPrivate in the message comes back from the status providers as Private. The document
        // type is URL, its group is the URL's host, and its name is the whole URL.
        Assert.Contains("status: Private", output);
        Assert.Contains("document: URL | example.org | https://example.org/a/b?x=1", output);

        // No message for this id: the process name maps to the one the browser reported under.
        (output, _) = _host.Run("document msedge 99 t");
        // This message had no IsPrivate, so the status is Available.
        Assert.Contains("status: Available", output);
        Assert.Contains("document: URL | example.com | https://example.com/p", output);

        // A File message keeps its type. The group is the file name taken from the path, and the
        // name is the full path.
        Assert.Contains("document: File | report.docx | /home/u/report.docx", _host.Run("document word 5 t").Output);
        // An unparsable URL gives no document, and so does notepad, which no message named.
        Assert.Contains("document: none", _host.Run("document firefox 6 t").Output);
        Assert.Contains("document: none", _host.Run("document notepad 7 t").Output);
    }

    [Fact]
    public void RuleFilesTurnTitlesIntoDocuments()
    {
        // Each rule line is tab separated: the process name, a title pattern, then optional
        // fields. The lines cover a plain match, a replacement in the fourth field, a pattern in
        // the third field, a second Viewer rule whose third field cannot match, a line starting
        // with #, and a line split by spaces instead of tabs.
        WriteRules(_host.LocalRulesFile,
            "rules\t(.*) - Notepad",
            "rules\t(.*) - Editor\t\t$1 edited",
            "rules\t(.*) - Viewer\t(.*)\\.pdf - Viewer",
            "rules\t(.*) - Viewer\tnever (.*)\t\t$1",
            "# rules\t(.*) - Comment",
            "rules (.*) - Spaces");

        // Only this first check polls, because the rules file was just written. Once one rule from
        // it applies, the other lines are read as well.
        Assert.Contains("document: CustomTitle | plan.txt | plan.txt", WaitForDocument("rules 7 plan.txt - Notepad"));
        Assert.Contains("document: CustomTitle | a.txt edited | a.txt edited", Document("rules 7 a.txt - Editor"));
        // The first capture, book.pdf, stays the group. The third field's capture, book, becomes
        // the name.
        Assert.Contains("document: CustomTitle | book.pdf | book", Document("rules 7 book.pdf - Viewer"));
        // Neither the line starting with # nor the space-separated line gives a rule.
        Assert.Contains("document: none", Document("rules 7 x - Comment"));
        Assert.Contains("document: none", Document("rules 7 x - Spaces"));
        // The title matches, but no rule names the process "other".
        Assert.Contains("document: none", Document("other 7 plan.txt - Notepad"));
    }

    [Fact]
    public void EditedLocalRulesAndCommonRulesApplyWithoutRestart()
    {
        // The local file sits under the fixture's data folder. The common file sits next to the
        // test binaries.
        WriteRules(_host.LocalRulesFile, "edited\t(.*) - Old");
        WriteRules(_host.CommonRulesFile, "edited\t(.*) - Common");
        Assert.Contains("document: CustomTitle | a | a", WaitForDocument("edited 8 a - Old"));

        // The local rule changes while the common rule stays in force, which the check on "c -
        // Common" shows.
        WriteRules(_host.LocalRulesFile, "edited\t(.*) - New");
        Assert.Contains("document: CustomTitle | b | b", WaitForDocument("edited 8 b - New"));
        Assert.Contains("document: CustomTitle | c | c", Document("edited 8 c - Common"));

        // An editor that saves by renaming a temporary file onto the rule file.
        WriteRules(_host.LocalRulesFile + ".tmp", "edited\t(.*) - Renamed");
        File.Move(_host.LocalRulesFile + ".tmp", _host.LocalRulesFile, true);
        // Polled again because the rename reaches the plug-in as a file change, not as a write.
        Assert.Contains("document: CustomTitle | d | d", WaitForDocument("edited 8 d - Renamed"));

        WriteRules(_host.CommonRulesFile, "edited\t(.*) - Shared");
        Assert.Contains("document: CustomTitle | e | e", WaitForDocument("edited 8 e - Shared"));
        // CommonRulesFile lies outside Root, so the fixture's Dispose would not remove it.
        // Deleting it here keeps its rule from applying in other tests.
        File.Delete(_host.CommonRulesFile);
    }

    [Fact]
    public void JumpListGivesTheRecentFilesPath()
    {
        // Matches the CUSTOMTITLE_JUMPLIST_FOLDER that the fixture sets.
        var folder = Directory.CreateDirectory(Path.Combine(_host.Root, "jumplists")).FullName;
        File.WriteAllLines(Path.Combine(folder, "old.automaticDestinations-ms"), new[] { "/old/report.txt" });
        // The older list is dated a day back so the new one is the most recent. Both hold a
        // report.txt, and the expected path shows the newer list wins.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "old.automaticDestinations-ms"), DateTime.UtcNow.AddDays(-1));
        File.WriteAllLines(Path.Combine(folder, "new.automaticDestinations-ms"), new[] { "/home/u/other.txt", "/home/u/docs/report.txt" });
        WriteRules(_host.LocalRulesFile, "jump\t(.*) - Notepad");

        // The title capture report.txt matches the file name of /home/u/docs/report.txt. The name
        // becomes that full path, and the group stays the file name.
        Assert.Contains("document: CustomTitle | report.txt | /home/u/docs/report.txt", WaitForDocument("jump 9 report.txt - Notepad"));
        // No list entry has the name unknown.txt, so the name stays the title capture.
        Assert.Contains("document: CustomTitle | unknown.txt | unknown.txt", Document("jump 9 unknown.txt - Notepad"));
    }

    private string Document(string args) => _host.Run("document " + args).Output;

    /// <summary>Rule file edits reach the plug-in through a file watcher, a moment later.</summary>
    private string WaitForDocument(string args)
    {
        var output = Document(args);
        // 50 tries 100 ms apart wait about five seconds. The last output is returned even if it
        // still says none, so the caller's assertion then fails on it.
        for (var i = 0; i < 50 && output.Contains("document: none"); i++)
        {
            Thread.Sleep(100);
            output = Document(args);
        }

        return output;
    }

    private static void WriteRules(string path, params string[] rules)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Lines are joined with the platform's newline, and a newline also follows the last rule.
        File.WriteAllText(path, string.Join(Environment.NewLine, rules) + Environment.NewLine);
    }

    /// <summary>Sends text messages to the plug-in's WebSocket server as a browser extension does.</summary>
    private static async Task Send(params string[] messages)
    {
        using var socket = new ClientWebSocket();
        // The port is fixed. The plug-in's server was started when the fixture loaded the
        // plug-ins.
        await socket.ConnectAsync(new Uri("ws://localhost:29290/"), CancellationToken.None);
        // The pauses give the server time to take the connection before the messages arrive, and
        // to handle them before the socket closes.
        await Task.Delay(300);
        foreach (var message in messages)
            await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        await Task.Delay(300);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
}
