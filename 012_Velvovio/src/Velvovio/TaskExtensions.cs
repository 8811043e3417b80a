/*
 * Logs how a task ended through Logger.Default under the given source and category.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Velvovio.Logging;

namespace Velvovio
{
    [ComVisible(true)]
    public static class TaskExtensions
    {
        public static void ShowResult(this Task task, string category, string source = null)
        {
            // The status line is always logged at Verbose, so it is dropped unless the default
            // logger's level admits Verbose.
            Logger.Default.Log(LogLevel.Verbose, source, category,
                string.Format("IsCompleted:{0} IsCanceled:{1} IsFaulted:{2}",
                    task.IsCompleted, task.IsCanceled, task.IsFaulted));

            if (task.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException to the innermost error; a
                // SocketException is logged with its error code, any other error with its type,
                // and the stack trace follows at Debug.
                var exp = task.Exception.GetBaseException();
                var socket = exp as SocketException;
                if (socket != null)
                {
                    Logger.Default.Log(LogLevel.Warning, source, category,
                        socket.SocketErrorCode, socket.Message);
                }
                else
                {
                    Logger.Default.Log(LogLevel.Warning, source, category, exp.Message, exp.GetType());
                }
                Logger.Default.Log(LogLevel.Debug, source, category, exp.StackTrace);
            }
        }
    }
}
