/*
 * Exception subclass whose constructor just passes its message to Exception.
 */
using System;

namespace BrireTo.SelmeVex.LDCommon.Exceptions
{
    public class LDObsoleteFirmwareException : Exception
    {
        public LDObsoleteFirmwareException(string message)
            : base(message)
        {
        }
    }
}
