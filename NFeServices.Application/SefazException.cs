/*
 * Internal exception whose Message property hides the base one and can be reassigned after
 * construction.
 */
using System;

namespace NFeServices.Application
{
    class SefazException : Exception
    {
        public new string Message { get; set; }

        public SefazException(string message, Exception innerException) : base(message, innerException)
        {
            this.Message = message;
        }
    }
}
