/*
 * Builds a site whose workflow service is connected, with a "Tasks" list of two items. It saves
 * and publishes a site workflow "Approval" that has a start form and a list workflow "Review"
 * subscribed to "Tasks". It then starts both through WorkflowStarter2013 and prints each
 * instance's status and last-modified date. Finally it terminates the item's instance and prints
 * its status again.
 */
using System;
using System.Collections.Generic;
using HarePoint.Activities.Shared;
using HarePoint.SharePoint2013Interop;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowServices;

// The site is laid out on the SharePoint stand-in in stubs/SharePoint; on a real server the
// caller passes its own SPWeb.
var web = new SPWeb { IsWorkflowServiceConnected = true };
var tasks = web.AddList("Tasks");
tasks.AddItem();
// This second item gets ID 2 (the list count plus one), so its URL is "Lists/Tasks/2_.000".
var item = tasks.AddItem();

var mgr = new WorkflowServicesManager(web);
var wds = mgr.GetWorkflowDeploymentService();
var wss = mgr.GetWorkflowSubscriptionService();
var approval = new WorkflowDefinition { DisplayName = "Approval", RestrictToType = "Site" };
approval.Properties["FormField"] = "<Fields><Field Name=\"ApproverName\" DisplayName=\"Approver\" FormType=\"Initiation\" /></Fields>";
// PublishDefinition looks the id up among saved definitions with First, so saving has to come
// before publishing.
wds.PublishDefinition(wds.SaveDefinition(approval));
// ListId is left at Guid.Empty, which marks a subscription to a site workflow.
wss.PublishSubscription(new WorkflowSubscription { Name = "Approval", DefinitionId = approval.Id });
var review = new WorkflowDefinition { DisplayName = "Review", RestrictToType = "List" };
wds.PublishDefinition(wds.SaveDefinition(review));
wss.PublishSubscription(new WorkflowSubscription { Name = "Review on Tasks", DefinitionId = review.Id, ListId = tasks.ID });

IWorkflowStarter starter = new WorkflowStarter2013(web);
starter.LogComment += Console.WriteLine;

// "Approver" is the field's label rather than its name; the tests expect the starter to pass it on
// as "ApproverName".
starter.StartSiteWorkflow("Approval", new Dictionary<string, object> { ["Approver"] = "admin" });
starter.StartWorkflowOnListItem("Review", item.Url);

var siteInstance = starter.GetSiteWorkflowInstanceId("Approval");
var itemInstance = starter.GetWorkflowInstanceIdForListItem("Review", item.Url);
foreach (var id in new[] { siteInstance, itemInstance })
	Console.WriteLine("{0}: {1}, last modified {2}", id, starter.GetWorkflowStatus(id), starter.GetWorkflowLastModifiedDate(id));

// Terminating sets the instance's status to Terminated and refreshes its LastUpdated, so the line
// below prints the new status.
starter.TerminateWorkflow(itemInstance);
Console.WriteLine("{0}: {1}", itemInstance, starter.GetWorkflowStatus(itemInstance));
