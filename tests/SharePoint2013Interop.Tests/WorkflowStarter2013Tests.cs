/*
 * xUnit tests for WorkflowStarter2013 that run against an in-memory site. xUnit constructs the
 * class again for each test, so every test starts from a fresh site, fresh workflow services and
 * an empty log. The helpers save and publish definitions, add subscriptions, and read instances
 * back from the same site's instance service. Messages that the starter sends through LogComment
 * are collected in order, so tests can assert on its diagnostic output as well as on its
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarePoint.Activities.Shared;
using HarePoint.SharePoint2013Interop;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowServices;
using Xunit;

namespace SharePoint2013Interop.Tests
{
	/// <summary>
	/// Each test gets a connected site with a list "Tasks" of two items, a site workflow "Approval"
	/// with a start form, and a list workflow "Review" subscribed to "Tasks".
	/// </summary>
	public class WorkflowStarter2013Tests
	{
		/// <summary>
		/// Only the first two fields are Initiation fields; "Note" is a Display field. "Approver"
		/// is both the first field's label and the second field's name, and the theories about key
		/// resolution depend on that overlap.
		/// </summary>
		private const string Form = "<Fields>"
			+ "<Field Name=\"ApproverName\" DisplayName=\"Approver\" FormType=\"Initiation\" />"
			+ "<Field Name=\"Approver\" DisplayName=\"Reviewer\" FormType=\"Initiation\" />"
			+ "<Field Name=\"Note\" DisplayName=\"Comment\" FormType=\"Display\" />"
			+ "</Fields>";

		private readonly SPWeb _web = new SPWeb { IsWorkflowServiceConnected = true };
		private readonly WorkflowServicesManager _mgr;
		private readonly SPList _tasks;
		private readonly string _firstItemUrl;
		private readonly string _secondItemUrl;
		private readonly WorkflowDefinition _approval;
		private readonly WorkflowDefinition _review;
		private readonly List<string> _log = new List<string>();
		private readonly IWorkflowStarter _starter;

		public WorkflowStarter2013Tests()
		{
			_mgr = new WorkflowServicesManager(_web);
			_tasks = _web.AddList("Tasks");
			// Items are numbered from 1, so these URLs are "Lists/Tasks/1_.000" and
			// "Lists/Tasks/2_.000".
			_firstItemUrl = _tasks.AddItem().Url;
			_secondItemUrl = _tasks.AddItem().Url;
			_approval = Define("Approval", "Site", Form);
			Subscribe(_approval, Guid.Empty);
			_review = Define("Review", "List");
			Subscribe(_review, _tasks.ID);
			_starter = new WorkflowStarter2013(_web);
			_starter.LogComment += _log.Add;
		}

		/// <summary>
		/// Passing publish: false leaves a saved definition that is not published, which lets a
		/// test check that lookup skips it.
		/// </summary>
		private WorkflowDefinition Define(string name, string restrictToType, string formField = null, bool publish = true)
		{
			var def = new WorkflowDefinition { DisplayName = name, RestrictToType = restrictToType };
			if (formField != null)
				def.Properties["FormField"] = formField;
			var wds = _mgr.GetWorkflowDeploymentService();
			wds.SaveDefinition(def);
			if (publish)
				wds.PublishDefinition(def.Id);
			return def;
		}

		private void Subscribe(WorkflowDefinition def, Guid listId)
		{
			// The log assertions expect the subscription name to be the display name plus "
			// subscription". A listId of Guid.Empty makes this a site subscription.
			_mgr.GetWorkflowSubscriptionService().PublishSubscription(new WorkflowSubscription { Name = def.DisplayName + " subscription", DefinitionId = def.Id, ListId = listId });
		}

		private WorkflowInstance Instance(Guid id)
		{
			// SPWeb holds one instance service that every manager on it shares, so this helper
			// sees the instances the starter started.
			return _mgr.GetWorkflowInstanceService().GetInstance(id);
		}

		/// <summary>
		/// Each value reads "value of " plus its key, so after the starter renames a key a test can
		/// still tell which payload key the value came from. Duplicate keys would make
		/// Dictionary.Add throw.
		/// </summary>
		private IDictionary<string, object> Payload(params string[] keys)
		{
			var payload = new Dictionary<string, object>();
			foreach (var key in keys)
				payload.Add(key, "value of " + key);
			return payload;
		}

		[Fact]
		public void ConnectRefusesNullAndUnconnectedSite()
		{
			Assert.Throws<ArgumentNullException>(() => new WorkflowStarter2013(null));
			// A new SPWeb has IsWorkflowServiceConnected false.
			Assert.Throws<InvalidOperationException>(() => new WorkflowStarter2013(new SPWeb()));
		}

		[Fact]
		public void StartSiteWorkflowPassesPayloadByInternalName()
		{
			// "Reviewer" is the label of the field named "Approver", so the stored payload is
			// keyed "Approver".
			var id = _starter.StartSiteWorkflow("Approval", Payload("Reviewer"));

			Assert.Equal(WorkflowStatus.Started, Instance(id).Status);
			Assert.Equal(new Dictionary<string, object> { ["Approver"] = "value of Reviewer" }, Instance(id).Payload);
		}

		[Fact]
		public void StartWorkflowOnListItemRunsOnThatItem()
		{
			var id = _starter.StartWorkflowOnListItem("Review", _secondItemUrl);

			Assert.Equal(id, _starter.GetWorkflowInstanceIdForListItem("Review", _secondItemUrl));
			Assert.Equal(Guid.Empty, _starter.GetWorkflowInstanceIdForListItem("Review", _firstItemUrl));
		}

		[Fact]
		public void LatestInstanceIsTheLastUpdated()
		{
			// Before any start, the lookup returns Guid.Empty. Terminating the first instance
			// gives it the newest LastUpdated, so it is returned even though it was started first.
			Assert.Equal(Guid.Empty, _starter.GetSiteWorkflowInstanceId("Approval"));
			var first = _starter.StartSiteWorkflow("Approval");
			_starter.StartSiteWorkflow("Approval");
			_starter.TerminateWorkflow(first);

			Assert.Equal(first, _starter.GetSiteWorkflowInstanceId("Approval"));
		}

		[Fact]
		public void StatusAndLastModifiedDateOfAnInstance()
		{
			var id = _starter.StartSiteWorkflow("Approval");

			Assert.Equal("Started", _starter.GetWorkflowStatus(id));
			Assert.Equal(Instance(id).LastUpdated, _starter.GetWorkflowLastModifiedDate(id));
			var unknown = Guid.NewGuid();
			// An id that matches no instance gives FileNotFoundException for status, date and
			// termination alike.
			Assert.Throws<FileNotFoundException>(() => _starter.GetWorkflowStatus(unknown));
			Assert.Throws<FileNotFoundException>(() => _starter.GetWorkflowLastModifiedDate(unknown));
			Assert.Throws<FileNotFoundException>(() => _starter.TerminateWorkflow(unknown));
		}

		[Fact]
		public void TerminateStopsTheInstance()
		{
			var id = _starter.StartWorkflowOnListItem("Review", _firstItemUrl);
			_starter.TerminateWorkflow(id);

			Assert.Equal("Terminated", _starter.GetWorkflowStatus(id));
		}

		[Fact]
		public void DiagnoseLogsDefinitionNamesAndThrowsDebugException()
		{
			Assert.Throws<FileNotFoundException>(() => _starter.StartSiteWorkflow("Missing"));
			// A definition that cannot be found logs a header line followed by every definition
			// name in the order the definitions were saved.
			Assert.Equal(new[] { "Workflow definitions:", "Approval", "Review" }, _log);
			Assert.Equal("Debug exception", Assert.Throws<Exception>(() => _starter.ThrowException()).Message);
		}

		[Theory]
		[InlineData("Approver", "Approver")] // one field's name wins over another field's label
		[InlineData("approver", "ApproverName")] // names are case-sensitive, labels are not
		public void PayloadKeyResolvesToInternalName(string key, string name)
		{
			var id = _starter.StartSiteWorkflow("Approval", Payload(key));

			// In the "approver" case no field name matches case-sensitively, but the label
			// "Approver" does match case-insensitively, so the key becomes "ApproverName".
			Assert.Equal(new[] { name }, Instance(id).Payload.Keys);
		}

		[Theory]
		// Only Initiation fields are parameters, and the message lists their labels.
		[InlineData("Approval", "Comment", "doesn't have a parameter 'Comment'. Valid parameter names: Approver;Reviewer.")]
		[InlineData("Approval", "ApproverName,approver", "already has a parameter with key 'ApproverName'")]
		[InlineData("Plain", "Approver", "doesn't have parameters")]
		public void PayloadThatMatchesNoSingleParameterThrows(string workflowName, string keys, string message)
		{
			// "Plain" is a site workflow with no FormField, so it has no parameters at all. In the
			// second case "ApproverName" and "approver" both resolve to "ApproverName".
			Subscribe(Define("Plain", "Site"), Guid.Empty);

			var e = Assert.Throws<Exception>(() => _starter.StartSiteWorkflow(workflowName, Payload(keys.Split(','))));
			Assert.Contains(message, e.Message);
		}

		[Fact]
		public void LookupIgnoresCaseTakesFirstPublishedMatch()
		{
			// Three "Twin" definitions: an unpublished list one, a published site one with a
			// subscription, and a published list one. "TWIN" should resolve to the published site
			// one, the first published match in save order.
			Define("Twin", "List", publish: false);
			Subscribe(Define("Twin", "Site"), Guid.Empty);
			Define("Twin", "List");

			// Twin has no FormField: with an empty payload it still starts.
			Assert.NotEqual(Guid.Empty, _starter.StartSiteWorkflow("TWIN"));
		}

		[Fact]
		public void SiteAndListWorkflowsAreNotMixed()
		{
			Assert.Throws<InvalidOperationException>(() => _starter.StartSiteWorkflow("Review"));
			Assert.Throws<InvalidOperationException>(() => _starter.GetSiteWorkflowInstanceId("Review"));
			Assert.Throws<InvalidOperationException>(() => _starter.StartWorkflowOnListItem("Approval", _firstItemUrl));
			Assert.Throws<InvalidOperationException>(() => _starter.GetWorkflowInstanceIdForListItem("Approval", _firstItemUrl));
		}

		[Fact]
		public void SiteWorkflowNeedsExactlyOneSubscription()
		{
			// "Lone" has no subscription, and the second subscription added for "Approval" gives
			// it two. The expected log shows the header alone for "Lone" and the header plus both
			// subscriptions for "Approval".
			Define("Lone", "Site");
			Subscribe(_approval, Guid.Empty);

			Assert.Contains("Could not find", Assert.Throws<Exception>(() => _starter.StartSiteWorkflow("Lone")).Message);
			Assert.Contains("many subscriptions", Assert.Throws<Exception>(() => _starter.GetSiteWorkflowInstanceId("Approval")).Message);
			Assert.Equal(new[] { "Site workflow subscriptions:", "Site workflow subscriptions:", "Approval, subscription: Approval subscription", "Approval, subscription: Approval subscription" }, _log);
		}

		[Fact]
		public void ListWorkflowNeedsExactlyOneSubscriptionOnTheItemsList()
		{
			// "Audit" is subscribed only to "Archive", so nothing binds it to the item's list. The
			// extra "Review" subscription leaves "Tasks" with two "Review" subscriptions.
			Subscribe(Define("Audit", "List"), _web.AddList("Archive").ID);
			Subscribe(_review, _tasks.ID);

			Assert.Contains("Could not find", Assert.Throws<Exception>(() => _starter.StartWorkflowOnListItem("Audit", _firstItemUrl)).Message);
			Assert.Contains("many subscriptions", Assert.Throws<Exception>(() => _starter.GetWorkflowInstanceIdForListItem("Review", _firstItemUrl)).Message);
			var logged = new[] { "List workflow subscriptions:", "Review, subscription: Review subscription", "Review, subscription: Review subscription" };
			// Both failures log the same three lines, which list the subscriptions on the item's
			// list.
			Assert.Equal(logged.Concat(logged), _log);
		}

		[Fact]
		public void NullNameOrUrlAndUnknownUrlThrow()
		{
			Assert.Throws<ArgumentNullException>(() => _starter.StartSiteWorkflow(null));
			Assert.Throws<ArgumentNullException>(() => _starter.GetSiteWorkflowInstanceId(null));
			Assert.Throws<ArgumentNullException>(() => _starter.StartWorkflowOnListItem(null, _firstItemUrl));
			Assert.Throws<ArgumentNullException>(() => _starter.GetWorkflowInstanceIdForListItem("Review", null));
			// "Tasks" has only two items, so GetListItem finds no item 3 and throws
			// FileNotFoundException.
			Assert.Throws<FileNotFoundException>(() => _starter.StartWorkflowOnListItem("Review", "Lists/Tasks/3_.000"));
		}
	}
}
