/*
 * Turns a project-management search query model into one NEST Elasticsearch query, and maps a
 * search hit's stored original object back to a typed object. BuildBaseQueryContainer checks each
 * optional filter on the model in a fixed order and ANDs a clause into one container for each
 * filter that is set. Most clauses target paths under the document's AdditionProperties, using
 * their keyword subfield for exact matching. A caller gets back the combined query, or null when
 * no filter applied, and must attach it to its own search request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.IntegratedProjectManagement.Business.SearchServices
{
    /// <summary>
    /// Stateless helpers, so they can be called from any search service without setup.
    /// </summary>
    public static class PmSearchHelper
    {
        /// <summary>
        /// Round-trips Original through System.Text.Json so a loosely typed stored object becomes a
        /// T; matching is case-insensitive, so a stored "objectId" fills an ObjectId property. A
        /// null searchDocument throws, and for a reference type T a null Original gives back null.
        /// </summary>
        [Obsolete("TODO move to core instead. Use SearchDocument extension after 7.0.5.")]
        public static T ConvertOriginal<T>(SearchDocument searchDocument)
        {
            // Serializing first turns whatever runtime shape Original has (dictionary, JSON
            // element or object) into plain JSON text that the deserializer can bind.
            var json = System.Text.Json.JsonSerializer.Serialize(searchDocument.Original);
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            return System.Text.Json.JsonSerializer.Deserialize<T>(json, options);
        }

        /// <summary>
        /// Each clause is ANDed in with &amp;=. Starting from null lets the first clause become the
        /// query on its own. If nothing applies, null is returned.
        /// </summary>
        public static QueryContainer BuildBaseQueryContainer(
            Type type,
            PmBaseQueryModel q)
        {
            QueryContainer queryContainer = null;

            // Exact match on the ObjectType keyword subfield against the type's simple name
            // without namespace. A null type throws here.
            if (!string.IsNullOrWhiteSpace(type.Name))
                queryContainer &= new TermQuery
                    {
                        Field = Infer.Field<SearchDocument>(p => p.ObjectType.Suffix("keyword")),
                        Value = type.Name
                    };

            if (q.ApplicationId is { } appId)
            {
                // Naming the clause "app_query" lets Elasticsearch report in each hit's
                // matched_queries whether this clause matched.
                queryContainer &= new MatchQuery
                {
                    Name = "app_query",
                    Field = Infer.Field<SearchDocument>(x => x.ApplicationId),
                    Query = appId.ToString()

                };
            }

            if (q.ListTextSearch is { Length: > 0 })
            {
                // All words go into one query string, so ["pump","valve"] is searched as "pump
                // valve" across code, name, description and the search keyword field.
                var multiSearchText = string.Join(" ", q.ListTextSearch);
                queryContainer &= new MultiMatchQuery
                {
                    Fields = Infer.Field<PmBaseEntity>(p => p.Code)
                        .And(Infer.Field<PmBaseEntity>(p => p.Name))
                        .And(Infer.Field<PmBaseEntity>(p => p.Description))
                        .And(Infer.Field<SearchDocument>(p => p.SearchKeyword)),
                    Query = multiSearchText
                };
            }

            // Same four fields as the list search. If both are set, both multi-match clauses must
            // be satisfied.
            if (!string.IsNullOrWhiteSpace(q.FullTextSearch))
                queryContainer &= new MultiMatchQuery
                {
                    Fields = Infer.Field<PmBaseEntity>(p => p.Code)
                        .And(Infer.Field<PmBaseEntity>(p => p.Name))
                        .And(Infer.Field<PmBaseEntity>(p => p.Description))
                        .And(Infer.Field<SearchDocument>(p => p.SearchKeyword)),
                    Query = q.FullTextSearch
                };

            // Uses the raw field path "original.objectId", the referenced object's id inside the
            // stored Original, compared as the Guid's string form.
            if (q.RefObjectId != null)
                queryContainer &= new MatchQuery
                    {
                        Field = Infer.Field("original.objectId"),
                        Query = ((Guid)q.RefObjectId).ToString()
                    }
                    ;

            if (q.DateFrom != null)
            {
                // The three ranges are ORed before the AND, so an item passes if any of its
                // finish, from or to dates is on or after DateFrom. For example, an item running
                // from day 10 to day 35 passes DateFrom day 30 through its to date alone.
                queryContainer &= new DateRangeQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("FinishDate")),
                        GreaterThanOrEqualTo = (DateMath)q.DateFrom
                    }
                    |
                    new DateRangeQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("FromDate")),
                        GreaterThanOrEqualTo = (DateMath)q.DateFrom
                    }
                    |
                    new DateRangeQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("ToDate")),
                        GreaterThanOrEqualTo = (DateMath)q.DateFrom
                    };
            }

            // Mirror of the DateFrom block: passes when any of the three dates is on or before
            // DateTo. With both bounds set, each may be met by a different date field.
            if (q.DateTo != null)
            {
                queryContainer &= new DateRangeQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("FinishDate")),
                        LessThanOrEqualTo = (DateMath)q.DateTo
                    }
                    |
                    new DateRangeQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("FromDate")),
                        LessThanOrEqualTo = (DateMath)q.DateTo
                    }
                    |
                    new DateRangeQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("ToDate")),
                        LessThanOrEqualTo = (DateMath)q.DateTo
                    };
            }

            // The remaining range pairs each bound a single date field, unlike the ORed
            // DateFrom/DateTo blocks. Setting both ends of a pair gives an inclusive window.
            if (q.FromDateFrom != null)
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("FromDate")),
                    GreaterThanOrEqualTo = (DateMath)q.FromDateFrom
                };

            if (q.FromDateTo != null)
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("FromDate")),
                    LessThanOrEqualTo = (DateMath)q.FromDateTo
                };

            if (q.ToDateFrom != null)
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("ToDate")),
                    GreaterThanOrEqualTo = (DateMath)q.ToDateFrom
                };

            if (q.ToDateTo != null)
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("ToDate")),
                    LessThanOrEqualTo = (DateMath)q.ToDateTo
                };

            if (q.FinishDateFrom != null)
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("FinishDate")),
                    GreaterThanOrEqualTo = (DateMath)q.FinishDateFrom
                };

            if (q.FinishDateTo != null)
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("FinishDate")),
                    LessThanOrEqualTo = (DateMath)q.FinishDateTo
                };

            if (q.EstimateFromDateFrom != null)
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("EstimateFromDate")),
                    GreaterThanOrEqualTo = (DateMath)q.EstimateFromDateFrom
                };

            if (q.EstimateFromDateTo != null)
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("EstimateFromDate")),
                    LessThanOrEqualTo = (DateMath)q.EstimateFromDateTo
                };

            // A non-empty ParentId filters for items with that exact parent. Guid.Empty is left to
            // the next block.
            if (q.ParentId != null)
                if (q.ParentId != Guid.Empty)
                    queryContainer &= new TermQuery
                    {
                        Field = Infer.Field<SearchDocument>(x =>
                            x.AdditionProperties.Suffix("ParentId").Suffix("keyword")),
                        Value = ((Guid)q.ParentId).ToString()
                    };

            // Guid.Empty, not null, asks for items whose stored parent id is the empty Guid. Null
            // ParentId adds no parent filter at all.
            if (q.ParentId == Guid.Empty)
                queryContainer &= new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("ParentId").Suffix("keyword")),
                    Value = Guid.Empty
                };

            // Needs labelsObjs to be mapped as a nested field. An item matches if any of its
            // labels has an object code in the list.
            if (q.Labels is { Count: > 0 })
                queryContainer &= new NestedQuery
                {
                    Path = "labelsObjs",
                    Query = new TermsQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.LabelsObjs.Suffix("objectCode.keyword")),
                        Terms = q.Labels
                    }
                };

            // The casts turn the elements into the object sequence Terms expects. Any listed
            // status matches.
            if (q.StatusObjs is { Count: > 0 })
                queryContainer &= new BoolQuery
                {
                    Should = new List<QueryContainer>
                    {
                        new TermsQuery
                        {
                            Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("StatusObj")),
                            Terms = q.StatusObjs.Cast<object>()
                        }
                    }
                };

            // The person filters each need the field to hold at least one listed value. Setting
            // several role lists requires all of them at once.
            if (q.ManagementObj is { Count: > 0 })
                queryContainer &= new TermsQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("ManagementObj").Suffix("keyword")),
                    Terms = q.ManagementObj
                };

            if (q.SupervisorObj is { Count: > 0 })
                queryContainer &= new TermsQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("SupervisorObj").Suffix("keyword")),
                    Terms = q.SupervisorObj
                };

            if (q.AssigneeObj is { Count: > 0 })
                queryContainer &= new TermsQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("AssigneeObj").Suffix("keyword")),
                    Terms = q.AssigneeObj
                };

            if (q.CoordinatorObj is { Count: > 0 })
                queryContainer &= new TermsQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("CoordinatorObj").Suffix("keyword")),
                    Terms = q.CoordinatorObj
                };

            if (q.PriorityObjs is { Count: > 0 })
                queryContainer &= new BoolQuery
                {
                    Should = new List<QueryContainer>
                    {
                        new TermsQuery
                        {
                            Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PriorityObj")),
                            Terms = q.PriorityObjs.Cast<object>()
                        }
                    }
                };

            // Visibility filter that runs only when both an actor and a non-empty ActorInfo are
            // given. An item passes if the actor or any ActorInfo value appears in any of the four
            // role fields. For example, ActorInfo ["A","B"] and actor U match items where A, B or
            // U is supervisor, manager, assignee or coordinator.
            if (q.ActorUser is not null && q.ActorInfo is { Count: > 0 })
            {
                // Two separate containers are built, one for the ActorInfo values and one for the
                // actor, and ORed together at the end.
                QueryContainer queryActorInfo = null;
                QueryContainer selfInfo = null;
                queryActorInfo |= new BoolQuery
                {
                    Should = new List<QueryContainer>()
                };
                // Each value contributes its own four-field OR, and |= ORs these across values, so
                // one matching value in one role is enough.
                foreach (var info in q.ActorInfo)
                    queryActorInfo |=
                        new BoolQuery
                        {
                            Should = new List<QueryContainer>
                            {
                                new TermsQuery
                                {
                                    Field = Infer.Field<SearchDocument>(x =>
                                        x.AdditionProperties.Suffix("SupervisorObj").Suffix("keyword")),
                                    Terms = new[] { info }
                                },
                                new TermsQuery
                                {
                                    Field = Infer.Field<SearchDocument>(x =>
                                        x.AdditionProperties.Suffix("ManagementObj").Suffix("keyword")),
                                    Terms = new[] { info }
                                },
                                new TermsQuery
                                {
                                    Field = Infer.Field<SearchDocument>(x =>
                                        x.AdditionProperties.Suffix("AssigneeObj").Suffix("keyword")),
                                    Terms = new[] { info }
                                },
                                new TermsQuery
                                {
                                    Field = Infer.Field<SearchDocument>(x =>
                                        x.AdditionProperties.Suffix("CoordinatorObj").Suffix("keyword")),
                                    Terms = new[] { info }
                                }
                            }
                        };

                // Role fields are compared as the Guid's string form, the same form used for
                // ParentId and RefObjectId.
                var actorUserStr = ((Guid)q.ActorUser).ToString();
                selfInfo |= new BoolQuery
                {
                    Should = new List<QueryContainer>
                    {
                        new TermQuery
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix("SupervisorObj").Suffix("keyword")),
                            Value = actorUserStr
                        },
                        new TermQuery
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix("ManagementObj").Suffix("keyword")),
                            Value = actorUserStr
                        },
                        new TermQuery
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix("AssigneeObj").Suffix("keyword")),
                            Value = actorUserStr
                        },
                        new TermQuery
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix("CoordinatorObj").Suffix("keyword")),
                            Value = actorUserStr
                        }
                    }
                };
                // ANDed with every earlier clause, so this visibility check narrows results that
                // already passed the date, text and role filters.
                queryContainer &= new BoolQuery
                {
                    Should = new List<QueryContainer>
                    {
                        queryActorInfo, selfInfo
                    }
                };
            }

            // Null when no filter on q was set, so the caller decides how an unrestricted search
            // is handled.
            return queryContainer;
        }
    }
}
