// Stand-in for Bis.Core's BisLogger, the BIS server's logger: it hands each
// error text to the delegates registered with it, in memory.
using System;
using System.Collections.Generic;

namespace Bis.Core
{
    public class BisLogger
    {
        private readonly List<Action<string>> delegates = new List<Action<string>>();

        public static BisLogger Instance { get; } = new BisLogger();

        public void AddDelegate(Action<string> writer)
        {
            delegates.Add(writer);
        }

        public void WriteError(string format, params object[] args)
        {
            string text = string.Format(format, args);
            foreach (Action<string> writer in delegates)
            {
                writer(text);
            }
        }

        public void ClearDelegates()
        {
            delegates.Clear();
        }
    }
}
