/*
 * Options for the convert command, both false unless their flag is given.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

internal class ConvertSettings : DbSettings
{
    [CommandOption("--checklicence")]
    [Description("Check program licence before convert")]
    public bool CheckLicence { get; set; }

    [CommandOption("--force")]
    [Description("Force convert database without checking state")]
    public bool Force { get; set; }
}
