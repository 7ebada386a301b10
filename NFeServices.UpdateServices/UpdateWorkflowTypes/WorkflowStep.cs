/*
 * One node of a workflow's doubly linked chain: its runner, a description, whether RunWorkFlow
 * waits for the runner's callback, and neighbour links that AddStep sets.
 */
namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
    public class WorkflowStep
    {
        public string StepDescription
        {
            get;
            set;
        }
        public bool AsynchronousStep
        {
            get;
            set;
        }
        public WorkflowSetpProcessorDelegate StepRunner
        {
            get;
            set;
        }
        public WorkflowStep NextStep
        {
            get;
            set;
        }
        public WorkflowStep PreviousStep
        {
            get;
            set;
        }
    }
}
