using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Script
{
    /// <summary>
    /// Runs the lines through the start and returns what it printed, a line each.
    /// </summary>
    internal static List<string> Play(BattleStart start, params string[] lines)
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.True(start.Run(lines));
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    internal static List<string> Play(params string[] lines)
    {
        return Play(new BattleStart(), lines);
    }

    /// <summary>
    /// The Overwolf events that a new start sends, without their timestamps, and "frame" where a frame ends.
    /// </summary>
    internal static List<string> Events(params string[] lines)
    {
        return Play(lines).Select(line => line.StartsWith("engine") ? "frame" : Regex.Replace(line, ",?\"timestamp\":\\d+", "")).ToList();
    }
}
