/*
 * Empty event data; RunWorkFlow passes null in its place.
 */
using System;

namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
    public class WorkflowFinishedEventArgs : EventArgs
    {
    }
}
