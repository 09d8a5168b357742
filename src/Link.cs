// The line-delimited JSON link to the main process: calls go out on the writer, outcomes come
// back on the reader and are matched to their call by id.
using System.Collections.Concurrent;
using System.Text;
using System.Web.Script.Serialization;

namespace Dock.Automation;

public static class Link
{
    static readonly JavaScriptSerializer Json = new() { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
    static readonly object WriteLock = new();
    static readonly ConcurrentDictionary<long, Pending> Waiting = new();
    static long nextId;
    static TextWriter output = null!;

    /// How long a call waits for the main process before it is reported unanswered.
    public static readonly TimeSpan CallDeadline = TimeSpan.FromMinutes(5);

    /// Set once the reader has stopped: the main process closed the link or asked to stop.
    public static readonly ManualResetEventSlim Closed = new(false);

    sealed class Pending
    {
        public Dictionary<string, object>? Outcome;
        public readonly ManualResetEventSlim Done = new(false);
    }

    public static void Start(TextReader input, TextWriter writer)
    {
        output = writer;
        new Thread(() => ReadLoop(input)) { IsBackground = true, Name = "dock-link" }.Start();
    }

    public static void Send(Dictionary<string, object> message)
    {
        var line = Json.Serialize(message);
        // The lock keeps lines from concurrent calls from interleaving, and Flush sends each line
        // at once because the writer is not auto-flushing.
        lock (WriteLock)
        {
            output.Write(line);
            output.Write('\n');
            output.Flush();
        }
    }

    public static Dictionary<string, object> Call(Dictionary<string, object> call)
    {
        // Once the reader has stopped, no send is attempted and the call is reported as definitely
        // not landed ("no").
        if (Closed.IsSet) return Failure("desktop_gone", "Dock Desktop has closed", "no");
        var id = Interlocked.Increment(ref nextId);
        var pending = new Pending();
        // The entry is registered before sending so that an answer arriving straight away still
        // finds its Pending.
        Waiting[id] = pending;
        try
        {
            Send(new Dictionary<string, object> { ["id"] = id, ["call"] = call });
            var signalled = WaitHandle.WaitAny(new[] { pending.Done.WaitHandle, Closed.WaitHandle }, CallDeadline);
            // The outcome is checked before the wait result, so an answer that arrives together
            // with closure or the deadline is still returned.
            if (pending.Outcome != null) return pending.Outcome;
            return signalled == WaitHandle.WaitTimeout
                ? Failure("no_answer", $"Dock Desktop did not answer within {CallDeadline.TotalSeconds:0} s — whether the call landed is unknown", "unknown")
                : Failure("desktop_gone", "Dock Desktop closed before it answered — whether the call landed is unknown", "unknown");
        }
        finally
        {
            // Removing the entry means a late answer for a call that timed out finds nothing and
            // is dropped; disposing frees the kernel event that WaitHandle made (a late Set on it
            // is harmless).
            Waiting.TryRemove(id, out _);
            pending.Done.Dispose();
        }
    }

    static Dictionary<string, object> Failure(string code, string message, string landed) =>
        new()
        {
            ["ok"] = false,
            ["error"] = new Dictionary<string, object>
            {
                ["code"] = code, ["name"] = "DockAutomation", ["message"] = message, ["landed"] = landed,
            },
        };

    static void ReadLoop(TextReader input)
    {
        try
        {
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                Dictionary<string, object> message;
                try
                {
                    // A line that is valid JSON but not an object fails the cast, is caught here,
                    // and is skipped like any unreadable line.
                    message = (Dictionary<string, object>)Json.DeserializeObject(line);
                }
                catch (Exception e)
                {
                    Trace.Write("link: unreadable line from main: " + e.Message);
                    continue;
                }
                // A "stop" message ends reading, and the finally block wakes every waiting call,
                // just as closing the pipe does.
                if (message.ContainsKey("stop")) break;
                // An answer whose id is no longer waiting, for example after its deadline passed,
                // is ignored.
                if (message.TryGetValue("id", out var id) && Waiting.TryGetValue(Convert.ToInt64(id), out var pending)
                    && message.TryGetValue("outcome", out var outcome))
                {
                    // Outcome is set before Done so that a waiter woken by Done always sees it.
                    pending.Outcome = (Dictionary<string, object>)outcome;
                    pending.Done.Set();
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            // Set on every exit path, including IOException, so waiting calls are never left
            // blocked until their deadline.
            Closed.Set();
        }
    }

    public static TextWriter StdoutUtf8() =>
        new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = false, NewLine = "\n" };

    public static TextReader StdinUtf8() =>
        new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
}
