/*
 * Declares how callers start, find, inspect and terminate workflow instances by workflow name,
 * either for the whole site or for one list item addressed by URL. Diagnostic text is reported
 * through the LogComment event.
 */
using System;
using System.Collections.Generic;

namespace HarePoint.Activities.Shared
{
	public interface IWorkflowStarter
	{
		Guid StartSiteWorkflow(string workflowName);

		Guid StartSiteWorkflow(string workflowName, IDictionary<string, object> payload);

		Guid StartWorkflowOnListItem(string workflowName, string listItemUrl);

		Guid StartWorkflowOnListItem(string workflowName, string listItemUrl, IDictionary<string, object> payload);

		Guid GetSiteWorkflowInstanceId(string workflowName);

		Guid GetWorkflowInstanceIdForListItem(string workflowName, string listItemUrl);

		string GetWorkflowStatus(Guid workflowInstanceId);

		DateTime GetWorkflowLastModifiedDate(Guid workflowInstanceId);

		void TerminateWorkflow(Guid workflowInstanceId);

		void ThrowException();

		event Action<string> LogComment;
	}
}
