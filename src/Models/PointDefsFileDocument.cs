/*
 * Data model for stored point definitions: a document holds a format version and module buckets
 * keyed by string, each bucket holds definitions keyed by string, and a separate record pairs a
 * setup version with an idempotency key and a content hash. Both dictionaries use ordinal,
 * case-insensitive comparison, so "A" and "a" address the same entry.
 */
using SDM.Core.Models;
using SDM.Core.Resources;
using SDM.Motion.Models;

namespace Plugin.Platform.Point.Models;

public sealed class PointDefsFileDocument
{
    /// <summary>
    /// New documents start at format version 3, independently of each definition's DefVersion,
    /// which starts at 1.
    /// </summary>
    public int Version { get; set; } = 3;

    public Dictionary<string, PointDefsModuleBucket> Modules { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class PointDefsModuleBucket
{
    public Dictionary<string, StoredPointDef> Points { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>단일 저장소에 영속화되는 포인트 정의.</summary>
public sealed class StoredPointDef
{
    public int DefVersion { get; set; } = 1;
    /// <summary>
    /// Stays Guid.Empty until assigned, because nothing in this class generates an id.
    /// </summary>
    public Guid PointId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string ModulePath { get; set; } = string.Empty;
    public List<string> AxisPaths { get; set; } = new();
    public PointPurpose Purpose { get; set; } = PointPurpose.Operation;
    public PointDefStatus Status { get; set; } = PointDefStatus.Draft;
    public string EquipmentScope { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Guid CoordinateSystemId { get; set; }
    public int CoordinateSystemVersion { get; set; } = 1;
    public int Order { get; set; }
    public List<ResourceRef> AxisRefs { get; set; } = new();
    public PointCategory Category { get; set; } = PointCategory.Taught;
}

/// <summary>SetupVersion publish idempotency receipt.</summary>
public sealed class SetupPublishReceipt
{
    public Guid SetupId { get; set; }
    public Guid SetupVersionId { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
}
