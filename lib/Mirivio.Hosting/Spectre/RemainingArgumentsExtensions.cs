using System.Collections.Generic;
using Spectre.Console.Cli;

namespace Mirivio.Hosting.Spectre
{
    public static class RemainingArgumentsExtensions
    {
        /// <summary>
        /// The arguments that the command did not take, as arguments again, for the host that the
        /// command starts (for example --environment Development); Spectre keeps the option names
        /// with their dashes.
        /// </summary>
        public static string[] BackToArgs(this IRemainingArguments remaining)
        {
            var args = new List<string>();

            foreach (var option in remaining.Parsed)
            {
                foreach (var value in option)
                {
                    args.Add(option.Key);
                    if (value != null)
                    {
                        args.Add(value);
                    }
                }
            }

            args.AddRange(remaining.Raw);
            return args.ToArray();
        }
    }
}
