/*
 * Thin static wrappers that pass work and delays straight on to Task.Run and Task.Delay.
 */
using System;
using System.Threading.Tasks;

namespace Velvovio
{
    public static class TaskEx
    {
        public static Task Run(Action action) => Task.Run(action);

        public static Task<T> Run<T>(Func<T> function) => Task.Run(function);

        public static Task Delay(int milliseconds) => Task.Delay(milliseconds);
    }
}
