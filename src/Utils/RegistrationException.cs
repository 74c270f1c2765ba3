using System;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Thrown when the registered MasterFrame host executable cannot be read from the shared
    /// information.
    /// </summary>
    public class RegistrationException : ApplicationException
    {
        public RegistrationException(string message)
            : base(message)
        {
        }

        public RegistrationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
