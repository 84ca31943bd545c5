/*
 * Builds a search document from a project view model. The base converter runs first, then the
 * title, HTML-free description and extra text are replaced; unlike the entity converter, labels
 * come from label objects rather than a stored string.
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
    public class PMProjectViewModelSearchDocumentConverter : SearchDocumentConverter<ProjectViewModel>, ISearchDocumentConverter<ProjectViewModel>
    {
        protected override async Task AddDocumentInfo(SearchDocument doc, ProjectViewModel project)
        {
            await base.AddDocumentInfo(doc, project);
            doc.Title = project.Code + " " + project.Name;
            doc.Description = string.IsNullOrWhiteSpace(project.Description) ? string.Empty : Utils.StripHTML(project.Description);
            // Tim kiem label
            doc.AdditionInfo = new List<string>();
            if (project.LabelsObjs != null && project.LabelsObjs.Any())
            {
                // Every label becomes "id,code,name" and all are comma-joined into one entry, so
                // two labels give for example "1,L1,Bug,2,L2,UI".
                doc.AdditionInfo.Add(string.Join(",", project.LabelsObjs.Select(x => $"{x.ObjectId},{x.ObjectCode},{x.ObjectName}")));
            }
        }
    }
}
