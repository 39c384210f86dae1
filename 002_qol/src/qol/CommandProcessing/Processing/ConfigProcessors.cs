/*
 * Offers two ways to run the command config as a coroutine. Both split the text with
 * ProcessingContext.CommandLines and then step ProcessingContext.Run, so the lines are always
 * applied on the main thread.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace qol.CommandProcessing.Processing;

public class SingleThreadProcessor
{
    private readonly ProcessingContext context;
    private readonly string version;

    public SingleThreadProcessor(ProcessingContext context, string version)
    {
        this.context = context;
        this.version = version;
    }

    /// <summary>
    /// The version string labels both the log lines and the progress text.
    /// </summary>
    public IEnumerator Process(string text) => context.Run(ProcessingContext.CommandLines(text), version);
}

public class ThreadedProcessor
{
    private readonly ProcessingContext context;

    public ThreadedProcessor(ProcessingContext context) => this.context = context;

    // Only the splitting runs on the worker: the lines are applied on the main thread.
    public IEnumerator Process(string text)
    {
        Task<List<string>> split = Task.Run(() => ProcessingContext.CommandLines(text));
        // Polling once per frame keeps the main thread running while the worker splits the text.
        while (!split.IsCompleted)
            yield return null;
        // No version is passed, so the label and progress text show the mod name alone.
        IEnumerator run = context.Run(split.Result, null);
        while (run.MoveNext())
            yield return run.Current;
    }
}
