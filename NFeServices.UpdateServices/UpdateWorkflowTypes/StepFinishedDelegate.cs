/*
 * Callback a step runner calls so the workflow can advance.
 */
namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
    public delegate void StepFinishedDelegate(StepFinishedEventArgs e);
}
