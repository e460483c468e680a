using System;

namespace Keysight.InstrumentServices.HeadDriver.Control
{
    /// <summary>
    /// Exception definition for Head driver exceptions.
    /// </summary>
    public class HeadException : Exception
    {

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg">Error message.</param>
        public HeadException(String msg)
            : base(msg)
        {
            // Nothing to add.
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg">Error message.</param>
        /// <param name="innerException">Inner exception.</param>
        public HeadException(String msg, Exception innerException)
            : base(msg, innerException)
        {
            // Nothing to add.
        }
    }
}
