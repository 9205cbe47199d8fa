using System.Threading;

namespace InterSystems.Data.IRISClient.Gateway {
/// <summary> This is a utility class used by the nativelib core libraries 
/// to facilitate definition of runnable objects that can be 
/// inititiated on new threads. In C# custom class that is intended
/// to function as the target of a thread must define a subroutine
/// that matches the ThreadStart delegate type. This class instead
/// provides a Run() method that can be overwritten to do the same
/// thing. * </summary>
public class ThreadSupport
	{
		internal Thread threadField;
		
		public ThreadSupport()
		{
			// The thread is created in the constructor but not started; it runs Run only when
			// Start is called, and it can be started once.
			threadField = new Thread(new ThreadStart(this.Run));
		}
		
		/// <summary> Override and define the behavior that you want
		/// executed in a new thread here. The Start() method
		/// will start the Run() method on a new thread
		/// </summary>

		public virtual void  Run()
		{
		}
		
		/// <summary> This method should not be overridden, it is used to 
		/// kick off the Run() method in a new thread.
		/// </summary>

		public virtual void  Start()
		{
			threadField.Start();
		}
	}
}
