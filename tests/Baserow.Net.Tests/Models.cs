using System.Text.Json.Serialization;
using Baserow.Net.Models.Attributes;
using Baserow.Net.Models.References;

namespace Baserow.Net.Tests;

/// <summary>A row of the seed table 2 "Projects", bound by field name (typed calls).</summary>
public class Project
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public decimal? Budget { get; set; }
    public bool Active { get; set; }
    public DateTime? Deadline { get; set; }
    public SelectOption? Status { get; set; }
    public List<SelectOption> Tags { get; set; } = [];
    [JsonPropertyName("Customer")] public List<LinkRow> Customers { get; set; } = [];
    public List<FileReference> Files { get; set; } = [];
    public string? Notes { get; set; }
    public List<LookUp> Cities { get; set; } = [];
}

/// <summary>The same table through the field mapper: "field_{id}" keys and [BaserowField].</summary>
public class ProjectRecord
{
    public int Id { get; set; }
    [BaserowField(5, "Name")] public string Name { get; set; } = "";
    [BaserowField(6, "Budget")] public decimal Budget { get; set; }
    [BaserowField(7, "Active")] public bool Active { get; set; }
    [BaserowField(8, "Deadline")] public DateTime? Deadline { get; set; }
    [BaserowField(9, "Status")] public SelectOption? Status { get; set; }
    [BaserowField(10, "Tags")] public List<string> Tags { get; set; } = [];
    [BaserowField("Customer")] public List<LinkRow> Customer { get; set; } = [];
    [BaserowField("Notes", DefaultValue = "none")] public string Notes { get; set; } = "";
    [BaserowField(14, "Cities")] public string Cities { get; set; } = "";
}

/// <summary>A row of a batch test table: Name, Budget (number) and Owners (collaborators).</summary>
public class BatchItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public decimal? Budget { get; set; }
    public List<CollaboratorReference> Owners { get; set; } = [];
}

/// <summary>A row of a file test table: Name and Files (file field).</summary>
public class Doc
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<FileReference> Files { get; set; } = [];
}
