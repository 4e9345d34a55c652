// Stand-in for the host application's framework (NationalInstruments.Core): only what the plug-in and the host's flows call.
using System;
using System.Threading.Tasks;

namespace NationalInstruments.Core
{
    public readonly record struct BindingKeyword(string Keyword)
    {
        public static implicit operator BindingKeyword(string keyword) => new BindingKeyword(keyword);

        public override string ToString() => Keyword;
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on unawaited; a fault is written out rather than lost.
        /// </summary>
        public static void IgnoreAwait(this Task task) =>
            task.ContinueWith(t => Console.Error.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }

    public static class NIMessageBox
    {
        /// <summary>
        /// Shows a message to the user; this stand-in has no window, so it prints it.
        /// </summary>
        public static void Show(string message, string title) => Console.WriteLine($"[{title}] {message}");
    }
}
