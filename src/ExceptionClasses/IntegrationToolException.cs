using System;
using System.Linq;

namespace Tool.ExceptionClasses
{
    public class IntegrationError
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorSource { get; set; }
        public string ErrorDescription { get; set; }
    }

    /// <summary>
    /// Carries an IntegrationError so callers can read code, source and description separately from
    /// the combined message.
    /// </summary>
    public class IntegrationToolException : System.ApplicationException
    {
        private IntegrationError _integrationErrorData;

        /// <summary>
        /// Base message is left unset because Message is overridden from the error data.
        /// </summary>
        public IntegrationToolException(IntegrationError errorData)
        {
            _integrationErrorData = errorData;
        }

        public IntegrationToolException(IntegrationError errorData, Exception innerException) : base(string.Empty, innerException)
        {
            _integrationErrorData = errorData;
        }

        public int ErrorCode
        {
            get { return _integrationErrorData.ErrorCode; }
        }

        public string ErrorMessage
        {
            get { return _integrationErrorData.ErrorMessage; }
        }

        /// <summary>
        /// Combines the two texts as "ErrorMessage: ErrorDescription", e.g. "Failed to send
        /// message: &lt;status text&gt;"; a null error object makes this and every accessor throw.
        /// </summary>
        public override string Message
        {
            get { return ErrorMessage + ": " + ErrorDescription; }
        }

        public string ErrorDescription
        {
            get { return _integrationErrorData.ErrorDescription; }
        }

        public string ErrorSource
        {
            get { return _integrationErrorData.ErrorSource; }
        }

        public IntegrationError GetErrorData()
        {
            return _integrationErrorData;
        }

        #region Additional Exception Creators

        /**
        * CreateFromString
        * Creates a IntegrationToolException from the string passed in.
        *
        * @param operation the operation that failed. string
        * @param errorDescription The description of the error.
        * @param innerException Any Exception to be passed onto the IntegrationToolException.
        * @return IntegrationToolException
        */		
        public static IntegrationToolException CreateFromString(string operation, string errorDescription, Exception innerException = null)
        {
            // With operation "Send" this gives "Send operation failed"; the operation also becomes
            // ErrorSource.
            string errorMessage = string.Format("{0} operation failed", operation);
            // ErrorCode is not set here, so it stays 0.
            return new IntegrationToolException(new IntegrationError
            {
                ErrorMessage = errorMessage,
                ErrorSource = operation,
                ErrorDescription = errorDescription
            },innerException);
        }

        /**
        * CreateFromCallFailedException
        * Creates a IntegrationToolException when the call failed.
        * 
        * @param operation the operation that failed. string
        * @param innerException Any Exception to be passed onto the IntegrationToolException.
        * @return IntegrationToolException
        */		
        public static IntegrationToolException CreateFromCallFailedException(string operation, Exception innerException = null)
        {
            
            // Uses a fixed description, so detail about the failure is only in the inner
            // exception.
            string errorMessage = string.Format("{0} operation failed with an exception", operation);
            return new IntegrationToolException(new IntegrationError
            {
                ErrorMessage = errorMessage,
                ErrorSource = operation,
                ErrorDescription = "The call failed"
            },innerException);
        }
        #endregion
    }
}
