// Drives both mods through the example host, as the start does, and keeps what they log.
using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs host commands and keeps the host's output plus each command's result in one log.
    /// </summary>
    public sealed class Play : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        public readonly Host Host;

        public Play(params string[] commands)
        {
            // Fixing the seed before the host is built makes random behaviour, such as tear
            // timing, the same on every run.
            UnityEngine.Random.InitState(7);
            Host = new Host(_log);
            Do(commands);
        }

        public string Log => _log.ToString();

        public Play Do(params string[] commands)
        {
            // Each result goes on its own line, which Count relies on.
            foreach (var c in commands) _log.WriteLine(Host.Run(c));
            return this;
        }

        // The log from here on.
        public string Since(Action act)
        {
            // The current log length marks where the new text begins.
            int from = Log.Length;
            act();
            return Log.Substring(from);
        }

        public void Has(params string[] texts)
        {
            foreach (var t in texts) Assert.True(Log.Contains(t), $"missing '{t}' in log:\n{Log}");
        }

        public void Lacks(params string[] texts)
        {
            foreach (var t in texts) Assert.False(Log.Contains(t), $"unexpected '{t}' in log:\n{Log}");
        }

        /// <summary>
        /// Counts lines, so a line with two matches counts once.
        /// </summary>
        public int Count(string text) => Log.Split('\n').Count(l => l.Contains(text));

        /// <summary>
        /// The log is not disposed here, only the host.
        /// </summary>
        public void Dispose() => Host.Dispose();
    }
}
