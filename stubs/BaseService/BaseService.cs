// Stand-in for GALREVAN.BaseService, the maker's base-service library: its database context (SQL Server,
// registered only: nothing here opens it), its settings and the sequence service.
using GALREVAN.BaseService.DB;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.BaseService.DB.Configs
{
    public class BaseServiceDBSettings
    {
        public string ConnectionString { get; set; }
    }
}

namespace GALREVAN.BaseService.DB
{
    public class BaseServiceDbContext : DbContext
    {
        public BaseServiceDbContext(DbContextOptions<BaseServiceDbContext> options) : base(options)
        {
        }
    }
}

namespace GALREVAN.BaseService.Business.Sequence
{
    public interface ISequenceService
    {
    }

    public class SequenceService : ISequenceService
    {
        private readonly BaseServiceDbContext _dbContext;

        public SequenceService(BaseServiceDbContext dbContext)
        {
            _dbContext = dbContext;
        }
    }
}
