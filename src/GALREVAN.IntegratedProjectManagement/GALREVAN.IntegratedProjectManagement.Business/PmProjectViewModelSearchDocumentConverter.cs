/*
 * Builds search documents from the project view model rather than the entity. Its title and
 * description follow the entity converter. Labels come from structured label objects flattened
 * into text. Additional properties are left to the base converter.
 */
#nullable disable

using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class PmProjectViewModelSearchDocumentConverter : DefaultSearchDocumentConverter<ProjectViewModel>, ISearchDocumentConverter<ProjectViewModel>
    {
        protected override async Task AddDocumentInfo(SearchDocumentResponseModel doc, ProjectViewModel project)
        {
            await base.AddDocumentInfo(doc, project);
            doc.Title = $"{project.Code} {project.Name}";
            doc.Description = string.IsNullOrWhiteSpace(project.Description) ? string.Empty : Utils.StripHTML(project.Description);
            doc.AdditionInfo = new List<string>();
            // Only non-empty label collections add an entry, so AdditionInfo stays an empty list
            // otherwise.
            if (project.LabelsObjs != null && project.LabelsObjs.Any())
            {
                // Every label contributes "id,code,name", and the labels are joined with commas
                // into one string, so two labels give six comma-separated values in a single
                // entry.
                doc.AdditionInfo.Add(string.Join(",", project.LabelsObjs.Select(x => $"{x.ObjectId},{x.ObjectCode},{x.ObjectName}")));
            }
        }

        public PmProjectViewModelSearchDocumentConverter(ISearchDocumentBuilder<ProjectViewModel> searchDocumentBuilder, ISearchObjectGetterService<ProjectViewModel> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }
    }
}
