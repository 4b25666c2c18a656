// Stand-in for SharePoint 2013's server object model: an in-memory site with lists and items,
// holding only the members that WorkflowStarter2013, the example and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.WorkflowServices;

namespace Microsoft.SharePoint
{
	public class SPWeb
	{
		private readonly List<SPList> _lists = new List<SPList>();

		// The site's workflow services, shared by every WorkflowServicesManager made on it.
		internal readonly WorkflowDeploymentService DeploymentService = new WorkflowDeploymentService();
		internal readonly WorkflowSubscriptionService SubscriptionService = new WorkflowSubscriptionService();
		internal readonly WorkflowInstanceService InstanceService = new WorkflowInstanceService();

		/// <summary>
		/// Whether the site is connected to a Workflow Service.
		/// </summary>
		public bool IsWorkflowServiceConnected { get; set; }

		public SPList AddList(string title)
		{
			var list = new SPList(title);
			_lists.Add(list);
			return list;
		}

		/// <exception cref="FileNotFoundException">No item of the site's lists has this URL</exception>
		public SPListItem GetListItem(string url)
		{
			foreach (var list in _lists)
			{
				foreach (var item in list.Items)
				{
					if (item.Url.Equals(url, StringComparison.OrdinalIgnoreCase))
						return item;
				}
			}
			throw new FileNotFoundException(string.Format("There is no list item at '{0}'.", url));
		}
	}

	public class SPList
	{
		internal readonly List<SPListItem> Items = new List<SPListItem>();
		internal readonly string Title;

		internal SPList(string title)
		{
			Title = title;
		}

		public Guid ID { get; } = Guid.NewGuid();

		public SPListItem AddItem()
		{
			var item = new SPListItem(this, Items.Count + 1);
			Items.Add(item);
			return item;
		}
	}

	public class SPListItem
	{
		internal SPListItem(SPList parentList, int id)
		{
			ParentList = parentList;
			ID = id;
		}

		public int ID { get; }

		public SPList ParentList { get; }

		public string Url => string.Format("Lists/{0}/{1}_.000", ParentList.Title, ID);
	}
}
