/*
 * Turns a task entity into a search document through its own full conversion pipeline instead of
 * the base one. ConvertFromObject auto-maps the task, sets identity and type fields, and then runs
 * the build steps in a fixed order. Those steps are original, document info, ACL, additional
 * properties, metadata, and keywords. A task whose final search keyword is blank produces null, so
 * it is not indexed. The overridden steps set title and description and add task-specific
 * properties such as project, root cause, solution and type.
 */
#nullable disable

using GALREVAN.ProjectManagement.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.SearchService.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.IntegratedProjectManagement.Business
{
    public class PmTaskSearchDocumentConverter : DefaultSearchDocumentConverter<PmTask>, ISearchDocumentConverter<PmTask>
    {
        public PmTaskSearchDocumentConverter(ISearchDocumentBuilder<PmTask> searchDocumentBuilder, ISearchObjectGetterService<PmTask> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }
        public override async Task<SearchDocumentResponseModel> ConvertFromObject(PmTask item)
        {
            // Auto-mapping copies matching properties first, and the explicit assignments below
            // then set or overwrite the search-specific fields.
            var doc = AutoMapperUtils.AutoMap<PmTask, SearchDocumentResponseModel>(item);
            doc.OriginalType = typeof(PmTask).Name;

            // Only entities that expose an application id get one, and otherwise the mapped value
            // stays.
            if (item is IApplicationEntity application)
            {
                doc.ApplicationId = application.ApplicationId.ToString();
            }

            // A non-blank Type from the task becomes the object type, so "Bug" stays "Bug", while
            // a blank or absent Type falls back to "PmTask".
            if (item is ITypeEntity typeEntity && !string.IsNullOrWhiteSpace(typeEntity.Type))
            {
                doc.ObjectType = typeEntity.Type;
            }
            else
            {
                doc.ObjectType = typeof(PmTask).Name;
            }

            doc.ObjectGetterService = typeof(PmTask).FullName;
            // The dictionary must exist before BuildAdditionProperties, which adds into
            // document.AdditionProperties.
            doc.AdditionProperties = new Dictionary<string, object>();

            await BuildOriginal(doc, item);
            await AddDocumentInfo(doc, item);
            await AddAclInfo(doc, item);
            await BuildAdditionProperties(doc, item);
            await BuildMetadataContent(doc, item);
            // Keywords are built after document info, ACL and properties are filled, so that step
            // receives the populated document, and AddMoreKeywordInfo may still change the result.
            doc.SearchKeyword = await BuildSearchKeyword(doc, item);
            await AddMoreKeywordInfo(doc, item);
            // A document left with no keywords is dropped rather than returned.
            if (string.IsNullOrWhiteSpace(doc.SearchKeyword))
            {
                return null;
            }
            return doc;
        }
        protected override async Task AddDocumentInfo(SearchDocumentResponseModel doc, PmTask task)
        {
            await base.AddDocumentInfo(doc, task);
            doc.Title = $"{task.Code} {task.Name}";
            doc.Description = string.IsNullOrWhiteSpace(task.Description) ? string.Empty : Utils.StripHTML(task.Description);
            // A fresh list replaces any base entries, and labels stay one raw string.
            doc.AdditionInfo = new List<string>();
            if (!string.IsNullOrWhiteSpace(task.Labels))
            {
                doc.AdditionInfo.Add(task.Labels);
            }
        }

        /// <summary>
        /// Adds ProjectId, RootCause, Solution and Type on top of the status, people, priority,
        /// date and c_left/c_right/c_level fields.
        /// </summary>
        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, PmTask item)
        {
            await base.BuildAdditionProperties(document, item);
            var props = document.AdditionProperties;
            TryAddProps(props, "StatusObj", item.StatusObj);
            TryAddProps(props, "AssigneeObj", item.AssigneeObj);
            TryAddProps(props, "ManagementObj", item.ManagementObj);
            TryAddProps(props, "SupervisorObj", item.SupervisorObj);
            TryAddProps(props, "CoordinatorObj", item.CoordinatorObj);
            TryAddProps(props, "PriorityObj", item.PriorityObj);
            TryAddProps(props, "ProjectId", item.ProjectId);
            TryAddProps(props, "FinishDate", item.FinishDate);
            TryAddProps(props, "FromDate", item.FromDate);
            TryAddProps(props, "ToDate", item.ToDate);
            TryAddProps(props, "EstimateFromDate", item.EstimateFromDate);
            TryAddProps(props, "c_left", item.c_left);
            TryAddProps(props, "c_right", item.c_right);
            TryAddProps(props, "c_level", item.c_level);
            TryAddProps(props, "RootCause", item.RootCause);
            TryAddProps(props, "Solution", item.Solution);
            TryAddProps(props, "Type", item.Type);
        }
    }
}
