/*
 * Shapes a project entity into a search document on top of the default converter. AddDocumentInfo
 * and BuildAdditionProperties each run the base step first and then override or extend its result,
 * so base values for title, description and extra info are replaced. The additional properties
 * copy the project's status, people, priority, date and c_left/c_right/c_level fields under keys
 * that match the property names.
 */
#nullable disable

using GALREVAN.ProjectManagement.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class PmProjectSearchDocumentConverter : DefaultSearchDocumentConverter<PmProject>, ISearchDocumentConverter<PmProject>
    {
        protected override async Task AddDocumentInfo(SearchDocumentResponseModel doc, PmProject project)
        {
            // Base runs first so the assignments below win over whatever it set.
            await base.AddDocumentInfo(doc, project);
            // For example, Code "P01" and Name "Alpha" give "P01 Alpha".
            doc.Title = $"{project.Code} {project.Name}";
            // HTML markup is stripped so that only text reaches the description, and a blank
            // description becomes an empty string.
            doc.Description = string.IsNullOrWhiteSpace(project.Description) ? string.Empty : Utils.StripHTML(project.Description);
            // A fresh list replaces anything the base step added, and the labels are kept as one
            // raw string entry.
            doc.AdditionInfo = new List<string>();
            if (!string.IsNullOrWhiteSpace(project.Labels))
            {
                doc.AdditionInfo.Add(project.Labels);
            }
        }

        public PmProjectSearchDocumentConverter(ISearchDocumentBuilder<PmProject> searchDocumentBuilder, ISearchObjectGetterService<PmProject> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }
        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, PmProject item)
        {
            // Base properties are added first, and the project fields below are added to the same
            // dictionary.
            await base.BuildAdditionProperties(document, item);
            var props = document.AdditionProperties;
            TryAddProps(props, "StatusObj", item.StatusObj);
            TryAddProps(props, "AssigneeObj", item.AssigneeObj);
            TryAddProps(props, "ManagementObj", item.ManagementObj);
            TryAddProps(props, "SupervisorObj", item.SupervisorObj);
            TryAddProps(props, "CoordinatorObj", item.CoordinatorObj);
            TryAddProps(props, "PriorityObj", item.PriorityObj);
            TryAddProps(props, "FinishDate", item.FinishDate);
            TryAddProps(props, "FromDate", item.FromDate);
            TryAddProps(props, "ToDate", item.ToDate);
            TryAddProps(props, "EstimateFromDate", item.EstimateFromDate);
            TryAddProps(props, "c_left", item.c_left);
            TryAddProps(props, "c_right", item.c_right);
            TryAddProps(props, "c_level", item.c_level);
        }
    }
}
