/*
 * Event data that carries an exception through its Exception property.
 */
using System;

namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
    public class WorkflowSetpProcessorEventArgs : EventArgs
    {
        public Exception Exception
        {
            get;
            set;
        }
    }
}
