/*
 * Feeds Example lists into Spectre.Console help: the app-level help gets only main examples, while
 * each command's help gets all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

internal static class CommandExtension
{
    internal static IConfigurator AddAppExamples(this IConfigurator config,
        IEnumerable<Example> examples)
    {
        AddExamples(examples, config.AddExample, true);
        return config;
    }

    internal static ICommandConfigurator AddExamples(this ICommandConfigurator config,
        IEnumerable<Example> examples)
    {
        AddExamples(examples, args => { config.WithExample(args); });
        return config;
    }

    /// <summary>
    /// Both public methods share this loop and differ only in the add callback and the filter.
    /// </summary>
    private static void AddExamples(this IEnumerable<Example> examples,
        Action<string[]> add, bool main = false)
    {
        // With main set, examples whose Main is false are skipped.
        if (main)
        {
            examples = examples.Where(v => v.Main);
        }

        foreach (var example in examples)
        {
            add(example.Args);
        }
    }
}
