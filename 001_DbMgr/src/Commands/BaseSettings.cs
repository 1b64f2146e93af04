/*
 * Declares the -p/--progress switch for Spectre.Console.Cli; IsProgress tells commands whether to
 * run inside a progress display.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

internal class BaseSettings : CommandSettings
{
    [CommandOption("-p|--progress")]
    [Description("Shows each step and its progress")]
    public bool Progress { get; set; }

    public bool IsProgress()
    {
        return Progress;
    }
}
