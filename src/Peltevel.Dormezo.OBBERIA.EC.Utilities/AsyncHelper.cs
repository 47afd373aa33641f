using System;
using System.Threading;

namespace Peltevel.Dormezo.OBBERIA.EC.Utilities
{
    /// <summary>
    /// Helper class containing utility method to invoke delegates asynchronously
    /// </summary>
    public sealed class AsyncHelper
    {
        #region Constructor

        /// <summary>
        /// The private constructor prevents instances, so only the static FireAndForget is used.
        /// </summary>
        private AsyncHelper() { }

        #endregion

        #region Methods

        /// <summary>
        /// Asynchronously invokes the specified delegate along with the specified arguments.
        /// </summary>
        /// <param name="del">Delegate to invoke</param>
        /// <param name="args">Arguments</param>
        public static void FireAndForget(Delegate del, params object[] args)
        {
            // The call returns at once. Any exception the delegate throws is raised on a pool
            // thread with no handler, and under the default unhandled-exception policy that ends
            // the process.
            ThreadPool.QueueUserWorkItem(_InvokeDelegateCallback, new TargetInfo(del, args));
        }

        /// <summary>
        /// Invokes the target delegate.
        /// </summary>
        /// <param name="state">Delegate to invoke</param>
        private static void InvokeDelegate(object state)
        {
            TargetInfo info = (TargetInfo)state;
            // DynamicInvoke binds the arguments at run time, so a wrong count or type fails on the
            // pool thread rather than at the call site.
            info.Target.DynamicInvoke(info.Args);
        }

        #endregion

        #region Objects

        /// <summary>
        /// A single cached callback avoids allocating a new WaitCallback on every call.
        /// </summary>
        private static WaitCallback _InvokeDelegateCallback = new WaitCallback(InvokeDelegate);
        internal class TargetInfo
        {
            #region Constructor
            
            internal TargetInfo(Delegate d, object[] args)
            {
                Target = d;
                Args = args;
            }
            
            #endregion

            /// <summary>
            /// Both fields are readonly, so the pair is fixed once queued.
            /// </summary>
            internal readonly Delegate Target;
            internal readonly object[] Args;
        }

        #endregion
    }
}
