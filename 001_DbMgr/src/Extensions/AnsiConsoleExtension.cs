/*
 * Console helpers for log lines, errors and tables, shared by the commands.
 */
using System;
using DbMgr.Commands;
using Mirivio.Langs;
using Spectre.Console;

namespace DbMgr.Extensions;

[TranslateIgnore]
internal static class AnsiConsoleExtension
{
    /// <summary>
    /// Spectre markup, so the "Log:" label is shown in grey.
    /// </summary>
    internal const string LogPrefix = "[Grey]Log: [/]";

    /// <summary>
    /// Writes only when settings.IsProgress() is true. The message is treated as markup, so any
    /// square brackets in it are parsed as style tags.
    /// </summary>
    internal static void Log(this IAnsiConsole console, string message,
        BaseSettings settings, bool finished = false)
    {
        if (settings.IsProgress())
        {
            console.MarkupLine(LogPrefix + message + CalculateEnding(finished));
        }
    }

    internal static void Error(this IAnsiConsole console, string message)
    {
        console.MarkupLine("[Red]Error: [/]" + message);
    }

    /// <summary>
    /// On a terminal the table is shown live, and render gets the context so it can refresh the
    /// table while filling it. Redirected output cannot redraw, so render runs once with a null
    /// context and then the finished table is written.
    /// </summary>
    internal static void Table(this IAnsiConsole console,
        Action<Table, LiveDisplayContext?> render)
    {
        var table = new Table { Border = TableBorder.Simple };

        if (console.Profile.Out.IsTerminal)
        {
            console.Live(table).Start(ctx => render(table, ctx));
            return;
        }

        render(table, null);
        console.Write(table);
    }

    /// <summary>
    /// Unfinished steps end with " ..."; finished ones have no suffix.
    /// </summary>
    private static string CalculateEnding(bool finished)
    {
        if (!finished)
        {
            return " ...";
        }

        return string.Empty;
    }
}
