using System;
using System.Collections.Generic;
using NFeServices.UpdateServices;

namespace NFeServices.WindowsApp
{
    internal delegate void getUpdatesResponseDelegate(getUpdatesResponseData data);

    /// <summary>
    /// Answer of UpdateServices.getUpdates: the packages found, or the error that stopped the search.
    /// </summary>
    public class getUpdatesResponseData
    {
        public List<PackageDescriptor> UpdateData { get; set; }
        public Exception Error { get; set; }
    }
}
