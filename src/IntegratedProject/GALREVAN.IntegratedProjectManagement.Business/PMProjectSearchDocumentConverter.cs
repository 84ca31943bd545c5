/*
 * Turns a project entity into a search document: the base converter fills the document first, then
 * the title, description and extra searchable text are overwritten from the project.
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
    public class PMProjectSearchDocumentConverter : SearchDocumentConverter<PMProject>, ISearchDocumentConverter<PMProject>
    {
        protected override async Task AddDocumentInfo(SearchDocument doc, PMProject project)
        {
            await base.AddDocumentInfo(doc, project);
            // For example, code "P01" and name "Alpha" give "P01 Alpha"; a null part concatenates
            // as empty.
            doc.Title = project.Code + " " + project.Name;
            doc.Description = string.IsNullOrWhiteSpace(project.Description) ? string.Empty : Utils.StripHTML(project.Description);
            // Tim kiem label
            doc.AdditionInfo = new List<string>();
            // The raw labels string is added as a single entry, and blank labels leave the list
            // empty.
            if (!string.IsNullOrWhiteSpace(project.Labels))
            {
                doc.AdditionInfo.Add(project.Labels);
            }
        }
    }
}
