using System;
using io.soft.algorithm.exception;

namespace io.soft.algorithm.util
{
    /// <summary>
    /// 参数检查
    /// </summary>
    public sealed class Checker : java.lang.Object
    {
        /// <summary>
        /// 检查<code>b</code>的值是否为TRUE
        /// </summary>
        /// <param name="format"> 错误消息 </param>
        /// <param name="args"> 消息参数
        /// 如果 <code> b
        ///              =
        ///              FALSE</code>，则抛出 <code>AlgorithmCallingException</code> 异常 </param>
        public static void check(bool b, string format, params object[] args)
        {
            // The message always goes through java.lang.String.format, even with no args, so a
            // literal percent sign in it must be written %%.
            int num = b ? 1 : 0;
            if (num == 0)
            {
                throw new AlgorithmCallingException(java.lang.String.format(format, args));
            }
        }

        /// <summary>
        /// Throws so that the type cannot be created, even by reflection.
        /// </summary>
        private Checker()
        {
            throw new java.lang.AssertionError("static class.");
        }
    }

}
