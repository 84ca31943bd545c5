// Stand-in for GALREVAN.ProjectManagement's entities (the maker's project-management module).
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Models;
using GALREVAN.ProjectManagement.Entities.Enums;

namespace GALREVAN.ProjectManagement.Entities.Enums
{
    public enum PmStatusEnum
    {
        New,
        InProgress,
        Done
    }

    public enum PmPriorityEnum
    {
        Low,
        Normal,
        High
    }
}

namespace GALREVAN.ProjectManagement.Entities
{
    public class PmBaseEntity : IApplicationEntity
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
        public List<string> OwnerObj { get; set; } = new();
        public List<string> AssigneeObj { get; set; } = new();
        public List<string> ManagementObj { get; set; } = new();
        public List<string> SupervisorObj { get; set; } = new();
        public List<string> CoordinatorObj { get; set; } = new();
        public DateTime? FinishDate { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? EstimateFromDate { get; set; }
        public int c_left { get; set; }
        public int c_right { get; set; }
        public int c_level { get; set; }

        // the labels as JSON: [{"objectId":..,"objectCode":..,"objectName":..}]
        public string Labels { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new();

        [NotMapped]
        public List<ObjectRefModel> LabelsObjs => string.IsNullOrWhiteSpace(Labels)
            ? new List<ObjectRefModel>()
            : JsonSerializer.Deserialize<List<ObjectRefModel>>(Labels, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        internal PmBaseEntity Copy()
        {
            return (PmBaseEntity)MemberwiseClone();
        }
    }

    public class PmProject : PmBaseEntity
    {
    }

    public class PmTask : PmBaseEntity
    {
        public Guid? ProjectId { get; set; }
        public string Type { get; set; }
        public Guid? TypeId { get; set; }
        public bool IsGroup { get; set; }
        public string RootCause { get; set; }
        public string Solution { get; set; }
        public PmTask Parent { get; set; }
    }
}
