// Stand-in for Windows.UI.Xaml.DispatcherTimer, which only the Windows runtime has: the members that
// AudioReader uses, over a System.Threading.Timer that ticks on a thread-pool thread.
using System;
using System.Threading;

namespace Windows.UI.Xaml
{
    internal class DispatcherTimer
    {
        private readonly Timer m_timer;

        public DispatcherTimer()
        {
            m_timer = new Timer(state =>
            {
                if (Tick != null)
                {
                    Tick(this, null);
                }
            });
        }

        public TimeSpan Interval { get; set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            m_timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            m_timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
