/*
 * Exception subclass with no members; only its type sets it apart.
 */
using System;

namespace BrireTo.SelmeVex.LDCommon.Exceptions
{
    public class LDRecordSizeException : Exception
    {
    }
}
