namespace com.welrarex.opensdk.exception
{
    /// <summary>An open-platform SDK failure with its error code.</summary>
    public class WelrarexApiException : java.lang.RuntimeException
    {
        private readonly string errorCode;

        public WelrarexApiException(string message) : base(message) { }

        /// <summary>
        /// errorCode stays null when only a message is given.
        /// </summary>
        public WelrarexApiException(string errorCode, string message) : base(message) { this.errorCode = errorCode; }

        public string getErrorCode() => errorCode;
    }
}
