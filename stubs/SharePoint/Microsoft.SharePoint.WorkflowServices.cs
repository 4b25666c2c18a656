// Stand-in for SharePoint 2013's workflow services: in-memory definitions, subscriptions and
// instances of one site, holding only the members that WorkflowStarter2013, the example and the
// tests call. Nothing runs a workflow: an instance records how it was started and stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.WorkflowServices
{
	public enum WorkflowStatus
	{
		Started,
		Terminated
	}

	public class WorkflowServicesManager
	{
		private readonly SPWeb _web;

		public WorkflowServicesManager(SPWeb web)
		{
			_web = web;
		}

		public bool IsConnected => _web.IsWorkflowServiceConnected;

		public WorkflowDeploymentService GetWorkflowDeploymentService() => _web.DeploymentService;

		public WorkflowSubscriptionService GetWorkflowSubscriptionService() => _web.SubscriptionService;

		public WorkflowInstanceService GetWorkflowInstanceService() => _web.InstanceService;
	}

	public class WorkflowDefinition
	{
		internal bool Published;

		public Guid Id { get; } = Guid.NewGuid();

		public string DisplayName { get; set; }

		/// <summary>
		/// "Site" for a site workflow.
		/// </summary>
		public string RestrictToType { get; set; }

		/// <summary>
		/// "FormField" holds the form's field XML.
		/// </summary>
		public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
	}

	public class WorkflowDeploymentService
	{
		private readonly List<WorkflowDefinition> _definitions = new List<WorkflowDefinition>();

		public Guid SaveDefinition(WorkflowDefinition definition)
		{
			_definitions.Add(definition);
			return definition.Id;
		}

		public void PublishDefinition(Guid definitionId)
		{
			GetDefinition(definitionId).Published = true;
		}

		/// <summary>
		/// The definitions in the order they were saved.
		/// </summary>
		public IEnumerable<WorkflowDefinition> EnumerateDefinitions(bool publishedOnly)
		{
			return _definitions.Where(d => d.Published || !publishedOnly).ToList();
		}

		public WorkflowDefinition GetDefinition(Guid definitionId)
		{
			return _definitions.First(d => d.Id == definitionId);
		}
	}

	public class WorkflowSubscription
	{
		public Guid Id { get; } = Guid.NewGuid();

		public string Name { get; set; }

		public Guid DefinitionId { get; set; }

		/// <summary>
		/// The list the subscription is bound to; Guid.Empty for a site workflow.
		/// </summary>
		public Guid ListId { get; set; }
	}

	public class WorkflowSubscriptionService
	{
		private readonly List<WorkflowSubscription> _subscriptions = new List<WorkflowSubscription>();

		public Guid PublishSubscription(WorkflowSubscription subscription)
		{
			_subscriptions.Add(subscription);
			return subscription.Id;
		}

		public IList<WorkflowSubscription> EnumerateSubscriptionsByDefinition(Guid definitionId)
		{
			return _subscriptions.Where(s => s.DefinitionId == definitionId).ToList();
		}

		public IList<WorkflowSubscription> EnumerateSubscriptionsByList(Guid listId)
		{
			return _subscriptions.Where(s => s.ListId == listId).ToList();
		}
	}

	public class WorkflowInstance
	{
		internal Guid ListId;
		internal int ItemId;

		public Guid Id { get; } = Guid.NewGuid();

		public WorkflowStatus Status { get; internal set; }

		public DateTime LastUpdated { get; internal set; }

		public Guid WorkflowSubscriptionId { get; internal set; }

		/// <summary>
		/// The payload the instance was started with.
		/// </summary>
		public IDictionary<string, object> Payload { get; internal set; }
	}

	public class WorkflowInstanceService
	{
		private readonly List<WorkflowInstance> _instances = new List<WorkflowInstance>();

		public Guid StartWorkflow(WorkflowSubscription subscription, IDictionary<string, object> payload)
		{
			return Start(subscription, payload, Guid.Empty, 0);
		}

		public Guid StartWorkflowOnListItem(WorkflowSubscription subscription, int itemId, IDictionary<string, object> payload)
		{
			return Start(subscription, payload, subscription.ListId, itemId);
		}

		private Guid Start(WorkflowSubscription subscription, IDictionary<string, object> payload, Guid listId, int itemId)
		{
			var instance = new WorkflowInstance
			{
				Status = WorkflowStatus.Started,
				LastUpdated = DateTime.Now,
				WorkflowSubscriptionId = subscription.Id,
				Payload = payload,
				ListId = listId,
				ItemId = itemId
			};
			_instances.Add(instance);
			return instance.Id;
		}

		/// <returns>The instance, or null when there is none with this id</returns>
		public WorkflowInstance GetInstance(Guid instanceId)
		{
			return _instances.FirstOrDefault(i => i.Id == instanceId);
		}

		public void TerminateWorkflow(WorkflowInstance instance)
		{
			instance.Status = WorkflowStatus.Terminated;
			instance.LastUpdated = DateTime.Now;
		}

		/// <summary>
		/// The instances of site workflows.
		/// </summary>
		public IEnumerable<WorkflowInstance> EnumerateInstancesForSite()
		{
			return _instances.Where(i => i.ListId == Guid.Empty).ToList();
		}

		public IEnumerable<WorkflowInstance> EnumerateInstancesForListItem(Guid listId, int itemId)
		{
			return _instances.Where(i => i.ListId == listId && i.ItemId == itemId).ToList();
		}
	}
}
