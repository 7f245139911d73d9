/*
 * Marks a user-requested abort, so the top-level handler shows a warning instead of an error.
 */
using System;

namespace SWSPDWN
{
    class AbortedException : Exception
    {
        public AbortedException(string message) : base (message) { }
    }
}
