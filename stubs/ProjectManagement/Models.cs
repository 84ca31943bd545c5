// Stand-in for GALREVAN.ProjectManagement's models (the maker's project-management module).
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Models;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Enums;

namespace GALREVAN.ProjectManagement.Models
{
    public class PmBaseViewModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? ObjectId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PmStatusEnum StatusObj { get; set; }
        public PmPriorityEnum PriorityObj { get; set; }
        public List<string> OwnerObj { get; set; }
        public List<string> AssigneeObj { get; set; }
        public List<string> ManagementObj { get; set; }
        public List<string> SupervisorObj { get; set; }
        public List<string> CoordinatorObj { get; set; }
        public DateTime? FinishDate { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? EstimateFromDate { get; set; }
        public int c_left { get; set; }
        public int c_right { get; set; }
        public int c_level { get; set; }
        public string Labels { get; set; }
        public List<ObjectRefModel> LabelsObjs { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
    }

    public class ProjectViewModel : PmBaseViewModel
    {
        public PmProject ToEntity()
        {
            return this.AutoMap<ProjectViewModel, PmProject>();
        }
    }

    public class TaskViewModel : PmBaseViewModel
    {
        public Guid? ProjectId { get; set; }
    }

    public class PmBaseQueryModel : BaseQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public bool? UseSearchEngine { get; set; }
        public string FullTextSearch { get; set; }
        public string[] ListTextSearch { get; set; }
        public Guid? RefObjectId { get; set; }
        public Guid? ParentId { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public DateTime? FromDateFrom { get; set; }
        public DateTime? FromDateTo { get; set; }
        public DateTime? ToDateFrom { get; set; }
        public DateTime? ToDateTo { get; set; }
        public DateTime? FinishDateFrom { get; set; }
        public DateTime? FinishDateTo { get; set; }
        public DateTime? EstimateFromDateFrom { get; set; }
        public DateTime? EstimateFromDateTo { get; set; }
        public List<string> Labels { get; set; }
        public List<PmStatusEnum> StatusObjs { get; set; }
        public List<PmPriorityEnum> PriorityObjs { get; set; }
        public List<string> ManagementObj { get; set; }
        public List<string> SupervisorObj { get; set; }
        public List<string> AssigneeObj { get; set; }
        public List<string> CoordinatorObj { get; set; }
        public Guid? ActorUser { get; set; }
        public List<string> ActorInfo { get; set; }
    }

    public class ProjectQueryModel : PmBaseQueryModel
    {
    }

    public class TaskQueryModel : PmBaseQueryModel
    {
        public List<Guid> ProjectIds { get; set; }
        public List<string> Types { get; set; }
        public bool GetDescription { get; set; }
        public bool GetLabelsObjs { get; set; }
        public bool GetRootCause { get; set; }
        public bool GetSolution { get; set; }
    }

    public class TaskPatchRequestModel
    {
        public Guid? Id { get; set; }
        public Guid? TypeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
