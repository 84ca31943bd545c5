/*
 * Tests for project listing that check projects saved, deleted or looked up through
 * IProjectService are found both in the database and through the search engine. CodesAsync is the
 * shared query helper; it reduces each result page to its project codes. The filter tests at the
 * end share one data set of four projects (A to D), which SeedAsync builds once per test run under
 * a lock and reuses. Deletions and plain repository writes are checked in the database right away,
 * but in the search engine only through HostFixture.Eventually.
 */
using GALREVAN.IntegratedProjectManagement.Business;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;
using GALREVAN.ProjectManagement.Models;
using Xunit;

namespace GALREVAN.IntegratedProjectManagement.Business.Tests
{
    [Collection("host")]
    public class ProjectSearchTests
    {
        /// <summary>
        /// Static so every test instance in the class shares it; it ensures the shared data set is
        /// created only once even if filter tests overlap.
        /// </summary>
        private static readonly SemaphoreSlim _seedLock = new(1, 1);
        /// <summary>
        /// Stays null until seeding finishes, after which SeedAsync just returns this app.
        /// </summary>
        private static Guid? _seededApp;
        /// <summary>
        /// Id of project A, used as the parent of B and C and read by ParentFilter.
        /// </summary>
        private static Guid _parentId;
        private readonly HostFixture _fixture;

        public ProjectSearchTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Fills in defaults only where the caller left them null: search engine on, sorted by
        /// code. Sorting keeps the returned codes in a fixed order that tests can compare as arrays
        /// or strings.
        /// </summary>
        private async Task<string[]> CodesAsync(Guid app, ProjectQueryModel query)
        {
            query.UseSearchEngine ??= true;
            query.Sort ??= "code";
            var page = await _fixture.Get<IProjectService>().GetAllAsync(app, query, HostFixture.Actor);
            return page.Content.Select(x => x.Code).ToArray();
        }

        [Fact]
        public async Task SavedProjectsAreFoundThroughTheSearchEngine()
        {
            var app = _fixture.NewApp();
            var service = _fixture.Get<IProjectService>();
            await service.SaveAsync(app, new PmProject { Code = "SOLO", Name = "Kho" }, HostFixture.Actor);
            await service.SaveAsync(app, new[] { new PmProject { Code = "DUO1", Name = "Cau" }, new PmProject { Code = "DUO2", Name = "Duong" } },
                HostFixture.Actor);

            foreach (var code in new[] { "SOLO", "DUO1", "DUO2" })
            {
                // Searching the lowercased code shows full-text matching ignores case. There is no
                // Eventually here, so each project must be searchable as soon as its save returns.
                Assert.Equal(new[] { code }, await CodesAsync(app, new ProjectQueryModel { FullTextSearch = code.ToLower() }));
            }
        }

        [Fact]
        public async Task DeletedProjectsLeaveTheStoreAndTheSearchEngine()
        {
            var app = _fixture.NewApp();
            var service = _fixture.Get<IProjectService>();
            var projects = (await service.SaveAsync(app, new[] { "X1", "X2", "X3", "KEEP" }.Select(x => new PmProject { Code = x }),
                HostFixture.Actor)).ToList();

            // DeleteAsync returns the removed project and DeleteManyAsync returns a collection of
            // the removed ones, here two.
            Assert.Equal("X1", (await service.DeleteAsync(app, projects[0].Id, HostFixture.Actor)).Code);
            Assert.Equal(2, (await service.DeleteManyAsync(app, new[] { projects[1].Id, projects[2].Id }, HostFixture.Actor)).Count);

            // The database listing must reflect the deletes at once, while the search-engine
            // listing is polled because removal from the index may lag.
            Assert.Equal(new[] { "KEEP" }, await CodesAsync(app, new ProjectQueryModel { UseSearchEngine = false }));
            await HostFixture.Eventually(async () => (await CodesAsync(app, new ProjectQueryModel())).SequenceEqual(new[] { "KEEP" }));
        }

        [Fact]
        public async Task ListingThroughTheSearchEngineIsPaged()
        {
            var app = _fixture.NewApp();
            await _fixture.Get<IProjectService>().SaveAsync(app, Enumerable.Range(1, 5).Select(i => new PmProject { Code = $"P{i}" }),
                HostFixture.Actor);

            var page = await _fixture.Get<IProjectService>().GetAllAsync(app,
                new ProjectQueryModel { UseSearchEngine = true, PageSize = 2, CurrentPage = 3, Sort = "code" }, HostFixture.Actor);

            // With 5 records, page size 2 and page 3, the page covers records 5 and 6, so only P5
            // comes back.
            Assert.Equal(new[] { "P5" }, page.Content.Select(x => x.Code));
            // TotalPages is 5 / 2 rounded up, which is 3.
            Assert.Equal((5, 3, 2, 3), (page.TotalRecords, page.CurrentPage, page.PageSize, page.TotalPages));
        }

        [Fact]
        public async Task ListingFallsBackToTheDatabase()
        {
            var app = _fixture.NewApp();
            // Saving through the repository skips the service, so nothing is indexed. The database
            // listing finds DBONLY, but the default search-engine listing returns nothing.
            await _fixture.Get<IProjectRepository>().SaveAsync(app, new PmProject { Code = "DBONLY" });
            Assert.Equal(new[] { "DBONLY" }, await CodesAsync(app, new ProjectQueryModel { UseSearchEngine = false }));
            Assert.Empty(await CodesAsync(app, new ProjectQueryModel()));

            // This app id does not come from NewApp. The search-engine listing still returns
            // PLAIN, so the listing is expected to fall back to the database.
            var noSettings = Guid.NewGuid();
            await _fixture.Get<IProjectService>().SaveAsync(noSettings, new PmProject { Code = "PLAIN" }, HostFixture.Actor);
            Assert.Equal(new[] { "PLAIN" }, await CodesAsync(noSettings, new ProjectQueryModel()));
        }

        // A: January, new, high, assignee u1, label bug, red L; B: February, child of A, in progress, manager u2,
        // label feature, blue; C: estimated in March, child of A, done, normal, supervisor u3, coordinator u4, red S; D: nothing
        private async Task<Guid> SeedAsync()
        {
            await _seedLock.WaitAsync();
            try
            {
                // _seededApp is set only after every save succeeds, so a failed seed leaves it
                // null and the next caller tries again.
                if (_seededApp == null)
                {
                    var app = _fixture.NewApp();
                    var a = new PmProject
                    {
                        Code = "A", Name = "Alpha", FromDate = new DateTime(2024, 1, 10), ToDate = new DateTime(2024, 1, 20),
                        PriorityObj = PmPriorityEnum.High, AssigneeObj = new() { "u1" }, Labels = Label("bug"),
                        Metadata = new() { ["color"] = "red", ["size"] = "L" }
                    };
                    await _fixture.Get<IProjectService>().SaveAsync(app, a, HostFixture.Actor);
                    // The Id is read after the save because B and C need it as their ParentId.
                    _parentId = a.Id;
                    await _fixture.Get<IProjectService>().SaveAsync(app, new[]
                    {
                        new PmProject
                        {
                            Code = "B", Name = "Bravo", ParentId = a.Id, FromDate = new DateTime(2024, 2, 10), ToDate = new DateTime(2024, 2, 20),
                            FinishDate = new DateTime(2024, 2, 25), StatusObj = PmStatusEnum.InProgress, ManagementObj = new() { "u2" },
                            Labels = Label("feature"), Metadata = new() { ["color"] = "blue" }
                        },
                        new PmProject
                        {
                            Code = "C", Name = "Charlie", ParentId = a.Id, EstimateFromDate = new DateTime(2024, 3, 1), StatusObj = PmStatusEnum.Done,
                            PriorityObj = PmPriorityEnum.Normal, SupervisorObj = new() { "u3" }, CoordinatorObj = new() { "u4" },
                            Metadata = new() { ["color"] = "red", ["size"] = "S" }
                        },
                        new PmProject { Code = "D", Name = "Delta" }
                    }, HostFixture.Actor);
                    _seededApp = app;
                }
                return _seededApp.Value;
            }
            finally
            {
                _seedLock.Release();
            }
        }

        /// <summary>
        /// Builds a JSON array with one label object whose objectCode and objectName are both the
        /// given code, plus a fresh objectId. Label filters match on the code.
        /// </summary>
        private static string Label(string code)
        {
            return $"[{{\"objectId\":\"{Guid.NewGuid()}\",\"objectCode\":\"{code}\",\"objectName\":\"{code}\"}}]";
        }

        private async Task AssertFinds(string expected, ProjectQueryModel query)
        {
            // Joins the code-sorted results, so matching B and C gives "BC" and no match gives "".
            Assert.Equal(expected, string.Concat(await CodesAsync(await SeedAsync(), query)));
        }

        [Fact]
        public async Task TextAndDateFilters()
        {
            await AssertFinds("B", new ProjectQueryModel { ListTextSearch = new[] { "bravo" } });
            // A's dates fall in January and C and D have no FromDate or ToDate, so only B
            // (February) passes a lower bound of 1 February.
            await AssertFinds("B", new ProjectQueryModel { DateFrom = new DateTime(2024, 2, 1) });
            await AssertFinds("A", new ProjectQueryModel { DateTo = new DateTime(2024, 1, 31) });
            // From-date bound of 15 January: A starts on 10 January and is left out, while B
            // starts on 10 February and is kept.
            await AssertFinds("B", new ProjectQueryModel { FromDateFrom = new DateTime(2024, 1, 15) });
            await AssertFinds("A", new ProjectQueryModel { FromDateTo = new DateTime(2024, 1, 15) });
            await AssertFinds("B", new ProjectQueryModel { ToDateFrom = new DateTime(2024, 2, 1) });
            await AssertFinds("A", new ProjectQueryModel { ToDateTo = new DateTime(2024, 2, 1) });
            await AssertFinds("B", new ProjectQueryModel { FinishDateFrom = new DateTime(2024, 2, 1) });
            // B finished on 25 February, after the bound, and no other project has a FinishDate,
            // so nothing matches. Projects that lack a date never satisfy a range on it.
            await AssertFinds("", new ProjectQueryModel { FinishDateTo = new DateTime(2024, 2, 1) });
            // Only C has an estimated start (1 March), so the lower bound of 1 February matches C
            // and the upper bound below matches nothing.
            await AssertFinds("C", new ProjectQueryModel { EstimateFromDateFrom = new DateTime(2024, 2, 1) });
            await AssertFinds("", new ProjectQueryModel { EstimateFromDateTo = new DateTime(2024, 2, 1) });
        }

        [Fact]
        public async Task ParentFilter()
        {
            // Seeding first is needed because the query's ParentId is read before AssertFinds
            // seeds; on a first run _parentId would otherwise still be Guid.Empty.
            await SeedAsync();
            await AssertFinds("BC", new ProjectQueryModel { ParentId = _parentId });
            // Guid.Empty selects the projects with no parent, A and D.
            await AssertFinds("AD", new ProjectQueryModel { ParentId = Guid.Empty });
        }

        [Fact]
        public async Task PeopleStatusPriorityAndLabelFilters()
        {
            await AssertFinds("A", new ProjectQueryModel { AssigneeObj = new() { "u1" } });
            await AssertFinds("B", new ProjectQueryModel { ManagementObj = new() { "u2" } });
            await AssertFinds("C", new ProjectQueryModel { SupervisorObj = new() { "u3" } });
            await AssertFinds("C", new ProjectQueryModel { CoordinatorObj = new() { "u4" } });
            // ActorInfo matches a user in any role: u2 is B's manager and u4 is C's coordinator.
            await AssertFinds("BC", new ProjectQueryModel { ActorUser = Guid.NewGuid(), ActorInfo = new() { "u2", "u4" } });
            // A and D set no StatusObj, yet both are expected to match New.
            await AssertFinds("AD", new ProjectQueryModel { StatusObjs = new() { PmStatusEnum.New } });
            await AssertFinds("BC", new ProjectQueryModel { StatusObjs = new() { PmStatusEnum.InProgress, PmStatusEnum.Done } });
            await AssertFinds("AC", new ProjectQueryModel { PriorityObjs = new() { PmPriorityEnum.High, PmPriorityEnum.Normal } });
            await AssertFinds("A", new ProjectQueryModel { Labels = new() { "bug" } });
            // Several labels match any one of them, so "bug" finds A and "feature" finds B.
            await AssertFinds("AB", new ProjectQueryModel { Labels = new() { "bug", "feature" } });
        }

        [Fact]
        public async Task MetadataFilterAndSortOrder()
        {
            await AssertFinds("AC", new ProjectQueryModel { MetaDataQueries = new() { new MetadataQuery { Key = "color", Value = "red" } } });
            var sizeAndColor = new List<MetadataQuery> { new() { Key = "color", Value = "red" }, new() { Key = "size", Value = "S" } };
            // By default every metadata query must match, and only C is both red and size S.
            await AssertFinds("C", new ProjectQueryModel { MetaDataQueries = sizeAndColor });
            // With MinimumShouldMatch set to 1, matching either key is enough, so red A joins C.
            await AssertFinds("AC", new ProjectQueryModel { MetaDataQueries = sizeAndColor, MinimumShouldMatch = 1 });
            await AssertFinds("DCBA", new ProjectQueryModel { Sort = "-code" });
            // Spaces around the terms and the explicit plus sign are tolerated. No project has a
            // description, so they tie on it and "-name" decides: Delta, Charlie, Bravo, Alpha.
            await AssertFinds("DCBA", new ProjectQueryModel { Sort = " +description , -name" });
        }
    }
}
