/*
 * Outcome of a package operation: Success is true on completion, otherwise Error holds the
 * exception.
 */
using System;

namespace NFeServices.UpdateServices
{
    public class PackageCreationExtractionEventArgs : EventArgs
    {
        public bool Success
        {
            get;
            set;
        }
        public Exception Error
        {
            get;
            set;
        }
    }
}
