/*
 * Data a step hands over on finishing; RunWorkFlow advances without reading it.
 */
using System;
using System.Collections.Generic;

namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
    public class StepFinishedEventArgs : EventArgs
    {
        public List<object> StepFinishedData
        {
            get;
            set;
        }
    }
}
