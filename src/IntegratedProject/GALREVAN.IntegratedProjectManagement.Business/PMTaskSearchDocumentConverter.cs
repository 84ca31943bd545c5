/*
 * Converts a task entity to a search document the same way as the project entity converter: base
 * fields first, then title, stripped description and the raw labels string.
 */
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.Framework.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class PMTaskSearchDocumentConverter : SearchDocumentConverter<PMTask>, ISearchDocumentConverter<PMTask>
    {
        protected override async Task AddDocumentInfo(SearchDocument doc, PMTask task)
        {
            await base.AddDocumentInfo(doc, task);
            // The title is the code, a space, then the name, for example "T7 Login page".
            doc.Title = task.Code + " " + task.Name;
            doc.Description = string.IsNullOrWhiteSpace(task.Description) ? string.Empty : Utils.StripHTML(task.Description);
            // Tim kiem label
            doc.AdditionInfo = new List<string>();
            if (!string.IsNullOrWhiteSpace(task.Labels))
            {
                doc.AdditionInfo.Add(task.Labels);

            }
        }
    }
}
