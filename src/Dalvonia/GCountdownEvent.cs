namespace Dalvonia
{
	using System.Threading;
	using System.Security.Cryptography;

	public class GCountdownEvent
	{
		private long m_remain; // not normal type. We use Interlocked so we need a "long" type.
		private EventWaitHandle m_event;

		public GCountdownEvent(long count)
		{
			m_remain = count;
			m_event = new ManualResetEvent(false);
		}
		
		public void Signal()
		{
			// Only the call that brings the count to exactly zero sets the event, and nothing
			// resets it; a starting count of zero or less never sets it.
			if(Interlocked.Decrement(ref m_remain) == 0)
			{
				m_event.Set();
			}
		}
		
		public EventWaitHandle GetHandle()
		{
			return m_event;
		}
		
		public bool Wait()
		{
			return m_event.WaitOne();
		}
		
		public long GetRemainCount()
		{
			return m_remain;
		}
	}
} // namespace Dalvonia
