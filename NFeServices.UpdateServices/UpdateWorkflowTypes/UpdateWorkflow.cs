/*
 * Runs a chain of steps in the order they were added, handing each step's runner a shared callback
 * that moves to the following step. AddStep appends to Steps and links each new step to the one
 * before it through NextStep and PreviousStep. RunWorkFlow follows NextStep from the first step,
 * waits on an AutoResetEvent for steps marked asynchronous, and raises WorkflowFinished once the
 * chain ends.
 */
using System;
using System.Threading;

namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
    public class UpdateWorkflow
    {
        public event StepFinishedDelegate StepFinished;
        public event WorkflowFinishedDelegate WorkflowFinished;
        public WorkflowSteps Steps
        {
            get;
            set;
        }
        /// <summary>
        /// Throws when no steps exist; otherwise blocks the caller until the last step's callback
        /// moves the current step to null.
        /// </summary>
        public void RunWorkFlow()
        {
            if (this.Steps != null && this.Steps.Count > 0)
            {
                StepFinishedDelegate stepFinishedDelegate = null;
                AutoResetEvent stepDone = new AutoResetEvent(false);
                // Starts from Steps[0] and then follows NextStep links, so steps added straight to
                // Steps are reached only if linked.
                WorkflowStep curStep = this.Steps[0];
                do
                {
                    WorkflowSetpProcessorDelegate stepRunner = curStep.StepRunner;
                    if (stepFinishedDelegate == null)
                    {
                       // One shared callback advances to the next step; a synchronous step whose
                       // runner never calls it runs again.
                       stepFinishedDelegate = delegate(StepFinishedEventArgs e)
						{
							if (curStep != null)
							{
								curStep = curStep.NextStep;
							}
							stepDone.Set();
						};
                    }
                    // A synchronous step's runner calls the callback before returning; for a step
                    // marked asynchronous the loop waits until its runner calls it.
                    bool asynchronous = curStep.AsynchronousStep;
                    stepDone.Reset();
                    // stepParameters arrives as null, so runners get no arguments.
                    stepRunner(stepFinishedDelegate, null);
                    if (asynchronous)
                    {
                        stepDone.WaitOne();
                    }
                }
                while (curStep != null);
                if (this.WorkflowFinished != null)
                {
                    // Raised with null event data rather than a WorkflowFinishedEventArgs.
                    this.WorkflowFinished(this, null);
                    return;
                }
            }
            else
            {
                throw new Exception("Nenhuma etapa definida para este workflow");
            }
        }
        public void AddStep(string StepDescription, WorkflowSetpProcessorDelegate StepRunner)
        {
            this.AddStep(StepDescription, StepRunner, false);
        }
        public void AddStep(string StepDescription, WorkflowSetpProcessorDelegate StepRunner, bool asyncronous)
        {
            if (this.Steps == null)
            {
                this.Steps = new WorkflowSteps();
            }
            WorkflowStep workflowStep = new WorkflowStep
            {
                StepDescription = StepDescription,
                StepRunner = StepRunner,
                AsynchronousStep = asyncronous
            };
            this.Steps.Add(workflowStep);
            // Links the new step to the previous last one; the first step keeps null links.
            if (this.Steps.Count > 1)
            {
                WorkflowStep previousStep = this.Steps[this.Steps.Count - 2];
                workflowStep.PreviousStep = previousStep;
                previousStep.NextStep = workflowStep;
            }
        }
    }
}
