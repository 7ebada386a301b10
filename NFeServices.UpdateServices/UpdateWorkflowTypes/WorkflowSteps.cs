/*
 * Ordered list of workflow steps; RunWorkFlow starts from its first entry.
 */
using System.Collections.Generic;

namespace NFeServices.UpdateServices.UpdateWorkflowTypes
{
	public class WorkflowSteps : List<WorkflowStep>
	{
	}
}
