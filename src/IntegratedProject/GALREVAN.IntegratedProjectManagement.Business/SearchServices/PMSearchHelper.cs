/*
 * Builds Elasticsearch queries over stored search documents for project-management data, and
 * converts a document's stored original back into a typed object. BuildBaseQueryContainer walks
 * the query model's optional filters in a fixed order and joins every clause that applies with a
 * boolean AND, so a hit must satisfy all of them. Fields under "original." address the serialized
 * source object kept inside each search document, which ConvertOriginal also reads.
 */
using Nest;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Entities;
using GALREVAN.Framework.Common;
using System;
using System.Linq;
using System.Text.Json;

namespace GALREVAN.IntegratedProjectManagement.Business.SearchServices
{
    public class PMSearchHelper
    {
        /// <summary>
        /// Round-trips the stored original through JSON: serializing it and then deserializing into
        /// T with case-insensitive names lets camelCase keys fill PascalCase properties. Properties
        /// absent from the JSON keep T's defaults.
        /// </summary>
        [Obsolete("TODO move to core instead. Use SearchDocument extension after 7.0.5.")]
        public static T ConvertOriginal<T>(SearchDocument searchDocument)
        {
            var originalString = JsonSerializer.Serialize(searchDocument.Original);
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            return JsonSerializer.Deserialize<T>(originalString, options);
        }

        /// <summary>
        /// Returns the conjunction of all applicable clauses, and q must not be null. The type
        /// filter matches the type's simple name, such as PMTask, against the keyword subfield for
        /// an exact match.
        /// </summary>
        public static QueryContainer BuildBaseQueryContainer(Type type, PMBaseQueryModel q)
        {
            // Starts as null; NEST's && treats a null side as absent, so the first clause becomes
            // the whole query and later clauses are added to it.
            QueryContainer mainQuery = null;
            if (!string.IsNullOrWhiteSpace(type.Name))
            {
                mainQuery = mainQuery && new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.ObjectType.Suffix("keyword")),
                    Value = type.Name,
                };
            }
            // The clause is named app_query so that hits can report that the application filter
            // matched.
            if (q.ApplicationId != null)
            {
                var applicationId = q.ApplicationId.ToString();
                mainQuery = mainQuery && new MatchQuery()
                {
                    Name = "app_query",
                    Field = Infer.Field<SearchDocument>(x => x.ApplicationId),
                    Query = applicationId
                };
            }
            // List terms are joined with spaces into one multi-match over code, name, description
            // and keyword, which by default matches any term; for example, ["alpha","beta"] finds
            // documents containing either word in any of these fields.
            if (q.ListTextSearch != null && q.ListTextSearch.Any())
                {
                var textSearch = string.Join(" ", q.ListTextSearch);
                mainQuery = mainQuery && new MultiMatchQuery()
                {
                    Fields = Infer.Field<PMBaseEntity>(p => p.Code)
                                .And(Infer.Field<PMBaseEntity>(p => p.Name))
                                .And(Infer.Field<PMBaseEntity>(p => p.Description))
                                .And(Infer.Field<SearchDocument>(p => p.SearchKeyword))
                    ,
                    Query = textSearch
                };
                
            }
            // Free text forms a second, independent clause, so when both it and the list are
            // given, a document must match both.
            if (!string.IsNullOrWhiteSpace(q.FullTextSearch))
            {
                mainQuery = mainQuery && new MultiMatchQuery()
                {
                    Fields = Infer.Field<PMBaseEntity>(p => p.Code)
                                .And(Infer.Field<PMBaseEntity>(p => p.Name))
                                .And(Infer.Field<PMBaseEntity>(p => p.Description))
                                .And(Infer.Field<SearchDocument>(p => p.SearchKeyword))
                    ,
                    Query = q.FullTextSearch
                };
                
            }
            // Reference and parent ids are matched as text against the stored original's fields.
            if (q.RefObjectId != null)
            {
                mainQuery = mainQuery && new MatchQuery()
                {
                    Field = Infer.Field("original.objectId"),
                    Query = q.RefObjectId.ToString(),
                };
            }
            if (q.ParentId != null)
            {
                mainQuery = mainQuery && new MatchQuery()
                {
                    Field = Infer.Field("original.parentId"),
                    Query = q.ParentId.ToString(),
                };
            }
            // Each user gets its own clause, all ANDed: with users A and B, both must appear, each
            // in at least one of the five role fields, so adding users narrows the result.
            if (q.UserObj!=null && q.UserObj.Count() > 0)
            {
                foreach(var item in q.UserObj)
                {
                    mainQuery = mainQuery && new MultiMatchQuery()
                    {
                        Name = "user_query",
                        Fields = Infer.Field("original.owner")
                            .And("original.management")
                            .And("original.supervisor")
                            .And("original.coordinator")
                            .And("original.assignee"),
                        Query = item.ToString(),
                    };
                }
            }
            // Each role list works the same way, requiring every listed user to appear in that one
            // role field.
            if (q.ManagementObj != null && q.ManagementObj.Count() > 0)
            {
                foreach (var item in q.ManagementObj)
                {
                    mainQuery = mainQuery && new MatchQuery()
                    {
                        Field = Infer.Field("original.management"),
                        Query = item.ToString(),
                    };
                }
            }
            if (q.OwnerObj != null && q.OwnerObj.Count() > 0)
            {
                foreach (var item in q.OwnerObj)
                {
                    mainQuery = mainQuery && new MatchQuery()
                    {
                        Field = Infer.Field("original.owner"),
                        Query = item.ToString(),
                    };
                }
            }
            if (q.SupervisorObj != null && q.SupervisorObj.Count() > 0)
            {
                foreach (var item in q.SupervisorObj)
                {
                    mainQuery = mainQuery && new MatchQuery()
                    {
                        Field = Infer.Field("original.supervisor"),
                        Query = item.ToString(),
                    };
                }
            }
            if (q.CoordinatorObj != null && q.CoordinatorObj.Count() > 0)
            {
                foreach (var item in q.CoordinatorObj)
                {
                    mainQuery = mainQuery && new MatchQuery()
                    {
                        Field = Infer.Field("original.coordinator"),
                        Query = item.ToString(),
                    };
                }
            }
            if (q.AssigneeObj != null && q.AssigneeObj.Count() > 0)
            {
                foreach (var item in q.AssigneeObj)
                {
                    mainQuery = mainQuery && new MatchQuery()
                    {
                        Field = Infer.Field("original.assignee"),
                        Query = item.ToString(),
                    };
                }
            }
            // The actor filter repeats the any-role match for a single user, named actor_query so
            // it can be reported as a matched query.
            if (q.ActorUser != null)
            {
                var userId = q.ActorUser.ToString();
                mainQuery = mainQuery && new MultiMatchQuery()
                {
                    Name = "actor_query",
                    Fields = Infer.Field("original.owner")
                            .And("original.management")
                            .And("original.supervisor")
                            .And("original.coordinator")
                            .And("original.assignee"),
                    Query = userId
                };

            }
            return mainQuery;
        }
    }
}
