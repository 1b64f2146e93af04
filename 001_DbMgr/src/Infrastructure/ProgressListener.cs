/*
 * Bridges Mirivio progress callbacks to a Spectre progress task.
 */
using System;
using Spectre.Console;

namespace DbMgr.Infrastructure;

internal class ProgressListener(ProgressContext context) : Mirivio.Tools.TraceInfo.ProgressListener
{
    internal ProgressTask? Task { get; private set; }

    /// <summary>
    /// Calls before the first message are ignored. The value changes only when it differs by more
    /// than 1: from 10, a value of 11 is skipped and 12 is applied.
    /// </summary>
    protected internal override void WritePercent(int v)
    {
        if (Task == null)
        {
            return;
        }

        if (Math.Abs(Task.Value - v) > 1)
        {
            Task.Value = v;
        }
    }

    /// <summary>
    /// The first message creates the task; later messages reuse it and reset its progress to 0.
    /// </summary>
    protected internal override void WriteMessage(string message)
    {
        Task ??= context.AddTask(message);
        Task.Description = message;
        Task.Value = 0;
    }
}
