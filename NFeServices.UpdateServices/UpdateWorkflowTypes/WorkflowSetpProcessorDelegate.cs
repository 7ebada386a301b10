/*
 * Runs one step; it must call stepFinished for the workflow to move on.
 */
namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
    public delegate void WorkflowSetpProcessorDelegate(StepFinishedDelegate stepFinished, params object[] stepParameters);
}
