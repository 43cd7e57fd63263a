/*
 * Shapes for stored files: a full DTO with blob details, an input with name, type and size, and
 * two narrower list views.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.FileStorings.Dtos;

public class FileStoringDto : EntityDto<Guid>
{
    public string FileName { get; set; }
    public string FileType { get; set; }
    public long ByteSize { get; set; }
    public string BlobName { get; set; }
    public string CascadeId { get; set; }
    /// <summary>An image's compressed content, where the service adds it.</summary>
    public byte[] BlobContent { get; set; }
}

public class CreateUpdateFileStoringDto
{
    public string FileName { get; set; }
    public string FileType { get; set; }
    public long ByteSize { get; set; }
}

/// <summary>
/// Leaves out BlobName, CascadeId and the content, for table listings.
/// </summary>
public class FileStoringTableDto : EntityDto<Guid>
{
    public string FileName { get; set; }
    public string FileType { get; set; }
    public long ByteSize { get; set; }
}

/// <summary>
/// Carries only the id and the file name.
/// </summary>
public class FileStoringSelectDto : EntityDto<Guid>
{
    public string FileName { get; set; }
}
