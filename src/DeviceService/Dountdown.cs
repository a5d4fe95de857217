/*
 * One-shot timer that raises TimeElapsedComplete m_seconds after the latest Start, carrying that
 * Start's arguments. Start and Stop share a lock and a generation counter. Each Stop, including
 * the one inside Start, increments the counter, and each timer callback keeps the generation it
 * was created under. A callback that fires after a later Start or Stop sees a newer number and
 * returns without raising the event.
 */
using System.Threading;

namespace DeviceService
{
    /// <summary>
    /// 倒数事件
    /// </summary>
    public delegate void DountdownEventArgs(object ActionEventArgs);

    /// <summary>
    /// 倒数：最后一次 Start 后 seconds 秒触发一次 TimeElapsedComplete，Stop 取消
    /// </summary>
    public class Dountdown
    {
        private readonly object m_lock = new object();
        private readonly int m_seconds;
        private Timer m_timer;
        private int m_generation;

        public event DountdownEventArgs TimeElapsedComplete;

        public Dountdown(int seconds)
        {
            m_seconds = seconds;
        }

        /// <summary>
        /// 开始（或重新开始）倒数
        /// </summary>
        public void Start(params object[] ActionEventArgs)
        {
            lock (m_lock)
            {
                Stop();
                int generation = m_generation;
                // Due time in milliseconds (3 seconds gives 3000) and an infinite period, so it
                // fires once. The handler gets the whole params array as one object.
                m_timer = new Timer(state => Elapsed(generation, ActionEventArgs), null, m_seconds * 1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// 停止倒数，不再触发
        /// </summary>
        public void Stop()
        {
            lock (m_lock)
            {
                m_generation++;
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }
            }
        }

        private void Elapsed(int generation, object ActionEventArgs)
        {
            lock (m_lock)
            {
                if (generation != m_generation)
                {
                    return;
                }
            }
            // The handler is copied to a local outside the lock before the null check.
            DountdownEventArgs handler = TimeElapsedComplete;
            if (handler != null)
            {
                handler(ActionEventArgs);
            }
        }
    }
}
