using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.FileStorings;

/// <summary>A stored file's record; its content is the blob named by Id in "N" format.</summary>
public class FileStoring : Entity<Guid>
{
    public string FileName { get; set; }
    public string FileType { get; set; }
    public long ByteSize { get; set; }
    public string BlobName { get; set; }
    /// <summary>The owning organisation's CascadeId; null makes the file visible to everyone.</summary>
    public string CascadeId { get; set; }
}

public interface IFileStoringRepository : IRepository<FileStoring, Guid> { }
