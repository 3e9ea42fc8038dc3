using System;
using System.Diagnostics;
using Safebrowsing;

namespace Sollenix.Commons.Lang
{
    /// <summary>
    /// Measures a block of work; disposing it logs the title followed by the elapsed time.
    /// </summary>
    public sealed class TimeWatcher : IDisposable
    {
        private readonly string m_Title;
        private readonly Stopwatch m_Stopwatch = Stopwatch.StartNew();

        private TimeWatcher(string title)
        {
            m_Title = title;
        }

        public static IDisposable Start(string title)
        {
            return new TimeWatcher(title);
        }

        public void Dispose()
        {
            Logger.Info("{0}{1}", m_Title, m_Stopwatch.Elapsed);
        }
    }
}
