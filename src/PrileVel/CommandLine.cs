/*
 * Parses arguments of the form name or name=value into Arguments and logs what it kept. An
 * argument whose name does not start with a letter, underscore or dot is skipped without notice,
 * and a repeated name keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PrileVel
{
    public class CommandLine
    {
        public Dictionary<string, String> Arguments = new Dictionary<string, string>();

        static Regex ArgRegex = new Regex(@"^\s*(?<name>[_a-zA-Z\.][_a-zA-Z0-9\.]*)\s*(=\s*(?<value>.*))?$", RegexOptions.Compiled);

        public CommandLine(String[] args)
        {
            foreach (var arg in args)
            {
                var match = ArgRegex.Match(arg);
                if (match.Success)
                {
                    if (Arguments.ContainsKey(match.Groups["name"].Value))
                    {
                        Arguments[match.Groups["name"].Value] =
                            match.Groups["value"].Value.Trim()
                            ;
                    }
                    else
                    {
                        // A bare name leaves the value group unmatched, so it is stored with an
                        // empty string; " level = debug " stores level with "debug", because
                        // surrounding spaces are dropped by the pattern and Trim.
                        Arguments.Add(match.Groups["name"].Value,
                            match.Groups["value"].Value.Trim()
                            );
                    }
                }
            }
            PrintArguments();
        }

        private void PrintArguments()
        {
            foreach (var item in Arguments)
            {
                // Empty values come only from bare names, so those are printed without an equals
                // sign.
                if (item.Value.Length > 0)
                {
                    Logger.Write("CMD", Logger.LogLevel.Info, "Arg {0}={1}", item.Key, item.Value);
                }
                else
                {
                    Logger.Write("CMD", Logger.LogLevel.Info, "Arg {0}", item.Key);
                }
            }
        }
    }
}
