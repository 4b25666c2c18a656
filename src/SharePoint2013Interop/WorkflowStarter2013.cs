/*
 * Runs workflows through a site's workflow services manager, which the constructor creates once
 * and every call shares. Start and lookup calls resolve a workflow definition by display name and
 * check whether it is restricted to sites. They then find its single subscription, by definition
 * for site workflows or by the item's parent list otherwise, and act through the instance service.
 * Start calls also rewrite payload keys to the definition's initiation field names. When a
 * definition or subscription lookup fails, the available names are sent to LogComment before the
 * exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WorkflowServices;
using Microsoft.SharePoint;
using System.IO;
using System.Xml;
using HarePoint.Activities.Shared;

namespace HarePoint.SharePoint2013Interop
{
	public class WorkflowStarter2013 : IWorkflowStarter
	{
		/// <summary>
		/// Created from _web in the constructor; the deployment, subscription and instance services
		/// are fetched from it again on each call.
		/// </summary>
		private WorkflowServicesManager _mgr;
		private SPWeb _web;

		/// <summary>
		/// The argument is typed object and cast to SPWeb, so any other type fails with
		/// InvalidCastException. Construction also fails when the site has no workflow service
		/// connection, so an existing instance always holds a connected manager.
		/// </summary>
		public WorkflowStarter2013(object web)
		{
			if (web == null)
				throw new ArgumentNullException(nameof(web));

			_web = (SPWeb)web;
			_mgr = new WorkflowServicesManager(_web);

			if (_mgr.IsConnected == false)
			{
				throw new InvalidOperationException("The specified site is not connected to a Workflow Service.");
			}
		}

		public event Action<string> LogComment;

		public Guid StartSiteWorkflow(string workflowName)
		{
			return StartSiteWorkflow(workflowName, null);
		}

		/// <exception cref="ArgumentNullException"><paramref name="workflowName"/> is null</exception>
		/// <exception cref="FileNotFoundException">Workflow is not found</exception>
		/// <exception cref="InvalidOperationException">Workflow is not a site workflow</exception>
		public Guid StartSiteWorkflow(string workflowName, IDictionary<string, object> payload)
		{
			if (workflowName == null)
				throw new ArgumentNullException(nameof(workflowName));
			// A null payload becomes an empty one, which NormalizePayload returns unchanged, so
			// starting without parameters does not need the definition to declare any.
			if (payload == null)
				payload = new Dictionary<string, object>();

			var def = GetDefinition(workflowName);

			// Only the exact string "Site" counts as a site workflow; any other value, including
			// null, is rejected here.
			if (def.RestrictToType != "Site")
				throw new InvalidOperationException(string.Format("The workflow {0} is not a site workflow.", def.DisplayName));

			var sub = GetSubscription(def);

			// Runs before the start call, so keys given as display names are rewritten to field
			// names and unknown keys throw before any instance is created.
			payload = NormalizePayload(def, payload);
			return _mgr.GetWorkflowInstanceService().StartWorkflow(sub, payload);
		}

		public Guid StartWorkflowOnListItem(string workflowName, string listItemUrl)
		{
			return StartWorkflowOnListItem(workflowName, listItemUrl, null);
		}

		/// <exception cref="ArgumentNullException"><paramref name="workflowName"/> is null</exception>
		/// <exception cref="FileNotFoundException">Workflow wasn't found</exception>
		/// <exception cref="InvalidOperationException">Site workflow was found</exception>
		public Guid StartWorkflowOnListItem(string workflowName, string listItemUrl, IDictionary<string, object> payload)
		{
			if (workflowName == null)
				throw new ArgumentNullException(nameof(workflowName));
			if (payload == null)
				payload = new Dictionary<string, object>();

			if (listItemUrl == null)
				throw new ArgumentNullException(nameof(listItemUrl));

			var def = GetDefinition(workflowName);

			// The inverse of the site check: any value other than exactly "Site" is treated as a
			// list workflow.
			if (def.RestrictToType == "Site")
				throw new InvalidOperationException(string.Format("The workflow {0} is a site workflow.", def.DisplayName));

			var item = _web.GetListItem(listItemUrl); // may throw FileNotFoundException

			// The subscription is searched on the item's parent list, so the workflow must be
			// associated with that list, not merely defined on the site.
			var sub = GetSubscription(def, item.ParentList.ID);

			var wis = _mgr.GetWorkflowInstanceService();

			payload = NormalizePayload(def, payload);
			return wis.StartWorkflowOnListItem(sub, item.ID, payload);
		}

		
		/// <exception cref="FileNotFoundException">Workflow definition wasn't found</exception>
		protected WorkflowDefinition GetDefinition(string name)
		{
			if (name == null)
				throw new ArgumentNullException(nameof(name));
			var wds = GetWorkflowDeploymentService();
			// The first definition whose display name matches, ignoring case, is returned; if two
			// names differ only in case, the one enumerated first wins.
			foreach (WorkflowDefinition def in wds.EnumerateDefinitions(true))
			{
				if (def.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
				{
					return def;
				}
			}
			// Writes every definition name to LogComment before failing, so the caller can see
			// which names were valid.
			LogWorkflowNames();
			throw new FileNotFoundException(string.Format("Couldn't find workflow definition '{0}'.", name));
		}

		/// <exception cref="Exception">Workflow subscription wasn't found</exception>
		protected WorkflowSubscription GetSubscription(WorkflowDefinition def)
		{
			var wss = _mgr.GetWorkflowSubscriptionService();

			// Exactly one subscription must exist for the definition; zero or several both log
			// that definition's subscriptions and throw a plain Exception.
			var subs = wss.EnumerateSubscriptionsByDefinition(def.Id);
			if (subs.Count == 0)
			{
				LogWorkflowSubscriptionsByDefinitionId(def.Id);
				throw new Exception(string.Format("Could not find workflow subscription for site workflow definition '{0}'.", def.DisplayName));
			}
			if (subs.Count > 1)
			{
				LogWorkflowSubscriptionsByDefinitionId(def.Id);
				throw new Exception(string.Format("There are many subscriptions connected with site workflow definition '{0}'.", def.DisplayName));
			}
			return subs[0];
		}

		/// <exception cref="Exception">Workflow subscription wasn't found</exception>
		protected WorkflowSubscription GetSubscription(WorkflowDefinition def, Guid listId)
		{
			var wss = _mgr.GetWorkflowSubscriptionService();

			var subsQuery = wss.EnumerateSubscriptionsByList(listId)
				.Where(s => s.DefinitionId == def.Id);

			// Exactly one match is required. On zero or several, every subscription of the list is
			// logged, including those of other definitions.
			if (subsQuery.Count() == 0)
			{
				LogWorkflowSubscriptionsByListId(listId);
				throw new Exception($"Could not find workflow subscription for '{def.DisplayName}'.");
			}
			if (subsQuery.Count() > 1)
			{
				LogWorkflowSubscriptionsByListId(listId);
				throw new Exception($"There are many subscriptions with name '{def.DisplayName}'.");
			}
			
			return subsQuery.First();
		}

		protected void LogWorkflowNames()
		{
			OnLogComment("Workflow definitions:");
			var wds = GetWorkflowDeploymentService();
			foreach (WorkflowDefinition def in wds.EnumerateDefinitions(true))
			{
				OnLogComment(def.DisplayName);
			}
		}

		protected void LogWorkflowSubscriptionsByListId(Guid listId)
		{
			OnLogComment("List workflow subscriptions:");
			var wds = GetWorkflowDeploymentService();
			var wss = _mgr.GetWorkflowSubscriptionService();
			foreach (var sub in wss.EnumerateSubscriptionsByList(listId).OrderBy(s => s.Name))
			{
				// Each subscription's definition is fetched so its display name can be logged next
				// to the subscription name, sorted by subscription name.
				var def = wds.GetDefinition(sub.DefinitionId);
				OnLogComment("{0}, subscription: {1}", def.DisplayName, sub.Name);
			}
		}

		protected void LogWorkflowSubscriptionsByDefinitionId(Guid definitionId)
		{
			OnLogComment("Site workflow subscriptions:");
			var wds = GetWorkflowDeploymentService();
			var wss = _mgr.GetWorkflowSubscriptionService();
			foreach (var sub in wss.EnumerateSubscriptionsByDefinition(definitionId).OrderBy(s => s.Name))
			{
				var def = wds.GetDefinition(sub.DefinitionId);
				OnLogComment("{0}, subscription: {1}", def.DisplayName, sub.Name);
			}
		}

		/// <summary>
		/// With no subscribers the message is dropped; the null check avoids invoking a null
		/// delegate.
		/// </summary>
		protected void OnLogComment(string message)
		{
			if (LogComment != null)
				LogComment(message);
		}

		protected void OnLogComment(string format, params object[] args)
		{
			if (LogComment != null)
				LogComment(string.Format(format, args));
		}

		public void TerminateWorkflow(Guid workflowInstanceId)
		{
			var wis = _mgr.GetWorkflowInstanceService();
			var inst = wis.GetInstance(workflowInstanceId);
			// A missing instance is reported as FileNotFoundException, the same not-found
			// convention GetDefinition uses.
			if (inst == null)
				throw new FileNotFoundException(string.Format("Could not find workflow with instance id '{0}'.", workflowInstanceId));
			wis.TerminateWorkflow(inst);
		}

		public string GetWorkflowStatus(Guid workflowInstanceId)
		{
			var wis = _mgr.GetWorkflowInstanceService();
			var inst = wis.GetInstance(workflowInstanceId);
			if (inst == null)
				throw new FileNotFoundException(string.Format("Could not find workflow with instance id '{0}'.", workflowInstanceId));
			return inst.Status.ToString();
		}

		protected static IDictionary<string, object> NormalizePayload(WorkflowDefinition def, IDictionary<string, object> payload)
		{
			if (def == null)
				throw new ArgumentNullException(nameof(def));
			if (payload == null)
				throw new ArgumentNullException(nameof(payload));

			// An empty payload is returned as the same object without reading the definition, so
			// workflows without a FormField property still start without parameters.
			if (payload.Count == 0)
				return payload;

			if (!def.Properties.ContainsKey("FormField"))
				throw new Exception(string.Format("The workflow '{0}' doesn't have parameters.", def.DisplayName)); 

			var doc = new XmlDocument();
			// With no resolver, LoadXml does not fetch external DTDs or entities referenced by the
			// FormField XML.
			doc.XmlResolver = null;
			doc.LoadXml(def.Properties["FormField"]);
			var names = new HashSet<string>();
			var title2name = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Only Field elements with both Name and DisplayName and with FormType 'Initiation'
			// count as parameters. When two fields share a display name, the first one seen keeps
			// it.
			foreach (XmlNode node in doc.SelectNodes("//Field[@Name and @DisplayName and @FormType='Initiation']"))
			{
				var name = node.Attributes["Name"].Value;
				var label = node.Attributes["DisplayName"].Value;

				if (!names.Contains(name))
					names.Add(name);
				if (!title2name.ContainsKey(label))
					title2name.Add(label, name);
			}

			var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (var pair in payload)
			{
				var key = pair.Key;
				string name = null;
				// A key matches a field Name exactly, since the set uses the default
				// case-sensitive comparer, or a DisplayName ignoring case. Example: for
				// Name="Approver" DisplayName="Approver Name", the key "approver name" maps to
				// "Approver". The key "approver" matches neither and throws, listing the display
				// names.
				if (names.Contains(key))
					name = key;
				else if (title2name.ContainsKey(key))
					name = title2name[key];
				if (name == null)
					throw new Exception(string.Format("The specified workflow doesn't have a parameter '{0}'. Valid parameter names: {1}.", key, string.Join(";", title2name.Keys)));
				// The result ignores case, so two payload keys that resolve to the same field,
				// such as "Approver" and "Approver Name" above, throw instead of overwriting each
				// other.
				if (result.ContainsKey(name))
					throw new Exception(string.Format("The payload already has a parameter with key '{0}'.", name));
				result.Add(name, pair.Value);
			}
			return result;
		}

		/// <exception cref="ArgumentNullException"><paramref name="workflowName"/> is null</exception>
		/// <exception cref="FileNotFoundException">Workflow wasn't found</exception>
		/// <exception cref="InvalidOperationException">Workflow is not a site workflow</exception>
		/// <returns>The workflow instance Id or Guid.Empty</returns>
		public Guid GetSiteWorkflowInstanceId(string workflowName)
		{
			if (workflowName == null)
				throw new ArgumentNullException(nameof(workflowName));

			var def = GetDefinition(workflowName); // may throw FileNotFoundException

			if (def.RestrictToType != "Site")
				throw new InvalidOperationException(string.Format("The workflow {0} is not a site workflow.", def.DisplayName));

			var subscription = GetSubscription(def);

			var wis = _mgr.GetWorkflowInstanceService();

			// Picks the site instance of this subscription with the latest LastUpdated, whatever
			// its status. Of two instances, the one updated later is returned. Guid.Empty means no
			// instance exists.
			var inst = wis.EnumerateInstancesForSite().Where(i => i.WorkflowSubscriptionId == subscription.Id).OrderByDescending(i => i.LastUpdated).FirstOrDefault();
			if (inst == null)
				return Guid.Empty;
			return inst.Id;
		}

		/// <exception cref="ArgumentNullException"><paramref name="workflowName"/> or <paramref name="listItemUrl"/> is null</exception>
		/// <exception cref="FileNotFoundException">Workflow or list item wasn't found</exception>
		/// <exception cref="InvalidOperationException">Site workflow is found</exception>
		/// <returns>The workflow instance Id or Guid.Empty</returns>
		public Guid GetWorkflowInstanceIdForListItem(string workflowName, string listItemUrl)
		{
			if (workflowName == null)
				throw new ArgumentNullException(nameof(workflowName));

			if (listItemUrl == null)
				throw new ArgumentNullException(nameof(listItemUrl));

			var def = GetDefinition(workflowName); // may throw FileNotFoundException

			if (def.RestrictToType == "Site")
				throw new InvalidOperationException(string.Format("The workflow {0} is a site workflow.", def.DisplayName));

			var item = _web.GetListItem(listItemUrl); // may throw FileNotFoundException

			var subscription = GetSubscription(def, item.ParentList.ID);

			var wis = _mgr.GetWorkflowInstanceService();

			// Same selection as the site lookup, limited to the instances of this one list item.
			var inst = wis.EnumerateInstancesForListItem(item.ParentList.ID, item.ID).Where(i => i.WorkflowSubscriptionId == subscription.Id).OrderByDescending(i => i.LastUpdated).FirstOrDefault();
			if (inst == null)
				return Guid.Empty;
			return inst.Id;
		}

		protected WorkflowDeploymentService GetWorkflowDeploymentService()
		{
			var wds = _mgr.GetWorkflowDeploymentService();
			// Turns a null service into InvalidOperationException so callers don't fail later with
			// a null reference.
			if (wds == null)
			{
				throw new InvalidOperationException("The workflow deployment service is not available.");
			}
			return wds;
		}

		/// <exception cref="FileNotFoundException">Workflow wasn't found</exception>
		public DateTime GetWorkflowLastModifiedDate(Guid workflowInstanceId)
		{
			var wis = _mgr.GetWorkflowInstanceService();
			var inst = wis.GetInstance(workflowInstanceId);
			if (inst == null)
				throw new FileNotFoundException(string.Format("Could not find workflow with instance id '{0}'.", workflowInstanceId));
			return inst.LastUpdated;
		}

		public void ThrowException()
		{
			ThrowExceptionInternal();
		}

		protected void ThrowExceptionInternal()
		{
			// Always throws a plain Exception with a fixed message; the public ThrowException
			// exposes this through the interface.
			throw new Exception("Debug exception");
		}
	}
}
