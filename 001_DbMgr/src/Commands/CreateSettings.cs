/*
 * Options for creating a database: an optional licence, demo data tier, sample data source and a
 * recreate switch.
 */
using System.ComponentModel;
using Mirivio.Business.Licence;
using Mirivio.Langs;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

[TranslateIgnore]
internal class CreateSettings : RegisterDbSettings
{
    [Description("Applies licence number or file to created database")]
    [CommandOption("--licence|--license")]
    public string? Licence { get; set; }

    [Description("Fills database with demo data and licence (silver|gold|platinum)")]
    [CommandOption("--demo")]
    public string? Demo { get; set; }

    /// <summary>
    /// The match is exact and case-sensitive, so "silver" gives Kolor.Silver but "Silver", any
    /// other value or null gives Kolor.Empty.
    /// </summary>
    public Kolor GetKolor()
    {
        return Demo switch
        {
            "silver" => Kolor.Silver,
            "gold" => Kolor.Gold,
            "platinum" => Kolor.Platinum,
            _ => Kolor.Empty
        };
    }

    [Description("Fills database with sample data from 'Patterns' subdirectory")]
    [CommandOption("--sampledata")]
    public string? SampleData { get; set; }

    [Description("Drops database if exits and creates new one")]
    [CommandOption("--recreate")]
    public bool Recreate { get; set; }
}
