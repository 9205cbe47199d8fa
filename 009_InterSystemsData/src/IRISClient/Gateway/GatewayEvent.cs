using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace InterSystems.Data.IRISClient.Gateway
{
    public delegate void GatewayProcessExitHandler();
    public delegate void GatewayThreadExitHandler();

    /// <summary>
    /// Allows registration of C# functions as exit event handlers.
    /// The C# functions registered as exit event handlers must accept no parameters
    /// and return no results.
    /// Exit event handlers are popped off a stack to determine which functions to call
    /// at exit time; consequently, the exit handlers are invoked in the opposite order
    /// from which they were registered.  That is, the last exit handler to be registered
    /// is the first exit handler to be invoked.
    /// </summary>
    public class GatewayEvent
    {
        /// <summary>
        /// Shared by all threads and not locked, so concurrent registration or invocation from
        /// several threads can interleave.
        /// </summary>
        private static Stack<GatewayProcessExitHandler> process_exit_handlers;

        /// <summary>
        /// Per thread; thread handlers registered on one thread run only when that thread's
        /// handlers are invoked.
        /// </summary>
        [ThreadStatic]
        private static Stack<GatewayThreadExitHandler> thread_exit_handlers;

        /// <summary>
        /// Registers a C# function as a handler to be invoked prior to the termination
        /// of the Windows process.
        /// The C# function registered as an exit event handler must accept no parameters
        /// and return no results.
        /// The GatewayProcessExitHandler argument is simply a C#-compatible function pointer.
        /// </summary>
        ///
        public static void registerHandler(GatewayProcessExitHandler gateway_process_exit_handler)
        {
            // Created on first registration, so invoking before any registration does nothing.
            if (process_exit_handlers == null)
            {
                process_exit_handlers = new Stack<GatewayProcessExitHandler>();
            }

            // A null delegate is accepted here but fails when popped and invoked.
            process_exit_handlers.Push(gateway_process_exit_handler);
        }

        /// <summary>
        /// Registers a C# function as a handler to be invoked prior to the termination
        /// of a particular thread (either user-spawned, resulting from an ALLCALL operation,
        /// or with a %ThreadApi:AttachThread() method invocation).
        /// The C# function registered as an exit event handler must accept no parameters
        /// and return no results.
        /// The GatewayThreadExitHandler argument is simply a C#-compatible function pointer.
        /// </summary>
        public static void registerHandler(GatewayThreadExitHandler gateway_thread_exit_handler)
        {
            if (thread_exit_handlers == null)
            {
                thread_exit_handlers = new Stack<GatewayThreadExitHandler>();
            }

            thread_exit_handlers.Push(gateway_thread_exit_handler);
        }

        // Invokes registered handlers in the opposite order in which they were registered
        // until all registered handlers have been invoked.
        internal static void invokeGatewayProcessExitHandlers()
        {
            if (process_exit_handlers != null)
            {
                // Each handler is popped before it runs, so it runs at most once; if one throws,
                // the rest stay on the stack for a later call.
                while (process_exit_handlers.Count > 0)
                {
                    // A handler that registers another during invocation has it pushed and run in
                    // this same loop.
                    process_exit_handlers.Pop().Invoke();
                }
            }
        }

        // Invokes registered handlers in the opposite order in which they were registered
        // until all registered handlers have been invoked.
        internal static void invokeGatewayThreadExitHandlers()
        {
            if (thread_exit_handlers != null)
            {
                while (thread_exit_handlers.Count > 0)
                {
                    // The stack is drained, so invoking twice on the same thread runs nothing the
                    // second time.
                    thread_exit_handlers.Pop().Invoke();
                }
            }
        }

        private Stack<String> numbers = new Stack<string>();
    }
}
