/*
 * Defines the unchecked exception that Checker.check and SymmetricKey throw for bad arguments and
 * failed algorithm calls.
 */
using System;
using System.Runtime.Serialization;

namespace io.soft.algorithm.exception
{
    [Serializable]
    public class AlgorithmCallingException : java.lang.RuntimeException
    {
        public AlgorithmCallingException(string message, Exception cause)
            : base(message, cause)
        {
        }

        /// <summary>
        /// The message is built with java.lang.String.format, so the format string uses %s-style
        /// placeholders, not .NET {0} ones.
        /// </summary>
        public AlgorithmCallingException(string format, params object[] args)
            : base(java.lang.String.format(format, args))
        {
        }

        public AlgorithmCallingException(string message)
            : base(message)
        {
        }

        public AlgorithmCallingException(Exception cause)
            : base(cause)
        {
        }

        public AlgorithmCallingException()
        {
        }

        /// <summary>
        /// Serialization constructor used when the exception is deserialized.
        /// </summary>
        protected AlgorithmCallingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
