/*
 * Runs the virtual Run method on its own thread once Start is called, so subclasses supply the
 * work by overriding Run.
 */
using System.Threading;

namespace InterSystems.Data.CacheClient.Gateway
{
	public class ThreadSupport
	{
		private Thread threadField;

		public ThreadSupport()
		{
			// The thread is bound to virtual Run, so a subclass override is what executes.
			threadField = new Thread(Run);
		}

		public virtual void Run()
		{
		}

		public virtual void Start()
		{
			threadField.Start();
		}
	}
}
