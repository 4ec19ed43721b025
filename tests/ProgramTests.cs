/*
 * Drives the real program end to end through Start, OnUi and Until. Start sends console output to
 * a per-test buffer, queues the assembly entry point on the shared STA thread, and waits for the
 * Main form. Tests then act on that form through Invoke and check printed lines, copied files and
 * HTTP answers, polling with Until for up to thirty seconds. Dispose asks a still-running program
 * to exit and waits for ended, so the next test's start can run on the same thread.
 */
using LanriZo.Play.Win;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Each test starts the program through its own entry point, against the stand-in servers of stubs/serve,
// and acts on its window and its winform object on the UI thread, as the page does.
public class ProgramTests : IDisposable
{
    static readonly HttpClient http = new HttpClient();
    /// <summary>
    /// This path is relative to the working directory, and the snapshot test writes its course
    /// files here and deletes them afterwards.
    /// </summary>
    static readonly string bucket = Path.GetFullPath("../../../../stubs/Server/bucket/live");
    // One UI thread runs every start in turn: Mono posts each await's continuation to the first UI thread.
    static readonly BlockingCollection<Action> ui = StartUiThread();
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own buffer.
    /// </summary>
    StringWriter output = new StringWriter();
    /// <summary>
    /// Completes when the entry point returns or throws. Dispose and the exit test wait on it.
    /// </summary>
    Task ended;
    Main main;

    static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        // Runs queued actions one after another. A start occupies the loop until its entry point
        // returns, so the next start waits for the previous program to end.
        var thread = new Thread(() => { foreach (var run in queue.GetConsumingEnumerable()) run(); });
        thread.SetApartmentState(ApartmentState.STA);
        // Background, so a loop that is still waiting does not keep the test process alive.
        thread.IsBackground = true;
        thread.Start();
        return queue;
    }

    Main Start()
    {
        // Synchronized because the program writes from the UI thread while the test thread reads
        // through Printed.
        Console.SetOut(TextWriter.Synchronized(output));
        // Mono maps the backslashes of Main's file paths, not those of its folders.
        Directory.CreateDirectory("site/images");
        var end = new TaskCompletionSource<bool>();
        ended = end.Task;
        // The finally block marks ended even when the entry point throws.
        ui.Add(() => { try { typeof(Main).Assembly.EntryPoint.Invoke(null, null); } finally { end.SetResult(true); } });
        // Waits for a created handle, because Invoke on the form needs one.
        Until(() => (main = Application.OpenForms.OfType<Main>().FirstOrDefault()) != null && main.IsHandleCreated);
        return main;
    }

    /// <summary>
    /// Invoke runs the delegate on the form's thread and returns its result as an object, hence the
    /// cast.
    /// </summary>
    T OnUi<T>(Func<T> func) => (T)main.Invoke(func);

    void OnUi(Action action) => main.Invoke(action);

    /// <summary>
    /// Polls every 100 ms. The final Assert checks done once more, so a timeout fails the test.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
            Thread.Sleep(100);
        Assert.True(done());
    }

    /// <summary>
    /// Trim removes the carriage return left by splitting on '\n' when lines end in "\r\n".
    /// </summary>
    bool Printed(string line) => output.ToString().Split('\n').Any(l => l.Trim() == line);

    public void Dispose()
    {
        // Skips programs that have already ended, as after the exit test, and tests where no form
        // was found.
        if (ended != null && !ended.IsCompleted && main != null)
        {
            OnUi(() => main.Exit());
            ended.Wait(10000);
        }
    }

    [Fact]
    public void StartOpensTheLivePageFullScreen()
    {
        Start();
        Assert.Equal("课堂直播", main.Text);
        Assert.Equal(FormBorderStyle.None, main.FormBorderStyle);
        Until(() => OnUi(() => main.Bounds) == Screen.PrimaryScreen.Bounds); // Mono reports Normal once maximized
        var webview = OnUi(() => main.Controls.OfType<WebView2>().Single());
        Assert.Equal(DockStyle.Fill, webview.Dock);
        Assert.Equal(new Uri(AppSettings.webconfig["PlayVueUrl"]), webview.Source);
        Until(() => Printed("winform") && Printed("regWinform()"));
    }

    [Fact]
    public async Task CourseSnapshotsAreCopiedAndAFailedDownloadKeepsThePreviousFile()
    {
        // Fresh random bytes per id, so a match proves each file was copied during this run.
        var snapshots = new[] { 901L, 902L }.ToDictionary(id => id, id => Guid.NewGuid().ToByteArray());
        try
        {
            foreach (var s in snapshots)
                File.WriteAllBytes(Path.Combine(bucket, "course_" + s.Key + ".jpg"), s.Value);
            Start();
            foreach (var s in snapshots)
                Until(() => File.Exists("site/images/course_" + s.Key + ".jpg") && File.ReadAllBytes("site/images/course_" + s.Key + ".jpg").SequenceEqual(s.Value));
        }
        finally
        {
            // Deleted in finally so later runs find no leftover snapshots in the bucket.
            foreach (var s in snapshots)
                File.Delete(Path.Combine(bucket, "course_" + s.Key + ".jpg"));
        }

        File.WriteAllText("site/images/kept.jpg", "previous");
        // No course_0 file is written to the bucket, so this download fails and the existing file
        // must keep its content.
        await main.DownImgAsync("site\\images\\kept.jpg", "https://localhost:5443/live/course_0.jpg");
        Assert.Equal("previous", File.ReadAllText("site/images/kept.jpg"));
    }

    [Fact]
    public void LocalWebServerAnswersTheWelcomePageOnAnyPath()
    {
        Start();
        string page = null;
        Until(() =>
        {
            try { page = http.GetStringAsync(AppSettings.webconfig["Listener:Address"] + "any/page").Result; return true; }
            catch (AggregateException) { return false; }
        });
        Assert.Contains("Welcome to my web server!", page);
    }

    [Fact]
    public async Task ClassHubMakesThePagePublishAndUnpublish()
    {
        var winform = new MainForm(Start());
        // JoinSignalr is started on the UI thread and its task is awaited here. Nothing listens on
        // port 5999, so it must report false.
        Assert.False(await OnUi(() => winform.JoinSignalr("http://localhost:5999/hubs/class", "token")));
        Assert.True(await OnUi(() => winform.JoinSignalr("http://localhost:5080/hubs/class", "token")));
        // After each post, the test waits for the matching line to be printed by the program.
        await http.PostAsync("http://localhost:5080/api/class/ClassChat", null);
        Until(() => Printed("Publish();"));
        await http.PostAsync("http://localhost:5080/api/class/ClassEndChat", null);
        Until(() => Printed("UnPublish();"));
    }

    [Fact]
    public void MinimizedFromThePageMinimizesTheWindow()
    {
        var winform = new MainForm(Start());
        OnUi(() => winform.Minimized());
        Until(() => OnUi(() => main.WindowState) == FormWindowState.Minimized);
    }

    [Fact]
    public void ExitFromThePageEndsTheProgram()
    {
        var winform = new MainForm(Start());
        // Called on the UI thread. ended completing within ten seconds shows the entry point
        // returned.
        OnUi(() => winform.Exit());
        Assert.True(ended.Wait(10000));
    }
}
