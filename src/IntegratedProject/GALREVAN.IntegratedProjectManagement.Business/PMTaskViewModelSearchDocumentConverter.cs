/*
 * Converts a task view model to a search document after the base converter runs, overwriting
 * title, description and extra text; labels are flattened from label objects.
 */
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class PMTaskViewModelSearchDocumentConverter : SearchDocumentConverter<TaskViewModel>, ISearchDocumentConverter<TaskViewModel>
    {
        protected override async Task AddDocumentInfo(SearchDocument doc, TaskViewModel task)
        {
            await base.AddDocumentInfo(doc, task);
            doc.Title = task.Code + " " + task.Name;
            // Null or whitespace-only descriptions become empty; anything else has its HTML
            // removed before indexing.
            doc.Description = string.IsNullOrWhiteSpace(task.Description) ? string.Empty : Utils.StripHTML(task.Description);
            // Tim kiem label
            doc.AdditionInfo = new List<string>();
            if (task.LabelsObjs != null && task.LabelsObjs.Any())
            {
                // Each label contributes its id, code and name, all comma-joined into one string,
                // so nothing marks where one label ends and the next begins.
                doc.AdditionInfo.Add(string.Join(",", task.LabelsObjs.Select(x => $"{x.ObjectId},{x.ObjectCode},{x.ObjectName}")));
            }
        }
    }
}
