using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// Window tests change process-wide state (XDG_DATA_HOME, the working directory) and show forms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteNex.Tests;

/// <summary>
/// Runs every window test on one STA thread: Mono's WinForms delivers posted continuations only to
/// the first thread that created a control in the process.
/// </summary>
internal static class TestUi
{
    static readonly BlockingCollection<Action> Work = new();

    static TestUi()
    {
        var thread = new Thread(() => { foreach (var action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action action)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() => { try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
        done.Wait();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// A context whose posts wait in a queue until a test's loop drains it: Mono's
    /// WindowsFormsSynchronizationContext posts only to the first thread that made a control.
    /// </summary>
    public sealed class PostQueue : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();
        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
        public void Drain() { while (_posted.TryDequeue(out var item)) item.Callback(item.State); }
    }

    /// <summary>Reads a field the form or fixture keeps private.</summary>
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;
}
