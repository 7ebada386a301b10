/*
 * Signature of the event raised when the last workflow step finishes.
 */
namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
    public delegate void WorkflowFinishedDelegate(object sender, WorkflowFinishedEventArgs e);
}
