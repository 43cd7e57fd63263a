// Stand-in for ABP's blob container (Volo.Abp.BlobStoring), written from its callers: each blob is
// one file, named by the blob's name, in the folder that AbpBlobStoringOptions.BasePath names.
using Microsoft.Extensions.Options;

namespace Volo.Abp.BlobStoring;

public class AbpBlobStoringOptions
{
    public string BasePath { get; set; } = "blobs";
}

public interface IBlobContainer
{
    Task SaveAsync(string name, Stream stream, bool overrideExisting = false);
    Task<Stream?> GetOrNullAsync(string name);
    Task<byte[]?> GetAllBytesOrNullAsync(string name);
    Task<bool> DeleteAsync(string name);
}

public class FileSystemBlobContainer(IOptions<AbpBlobStoringOptions> options) : IBlobContainer
{
    /// <summary>
    /// Folders in a name are dropped; ABP keeps them under the container's folder.
    /// </summary>
    private string PathOf(string name) => Path.Combine(Directory.CreateDirectory(options.Value.BasePath).FullName, Path.GetFileName(name));

    public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false)
    {
        // Without overrideExisting, an existing blob throws IOException here; ABP throws
        // BlobAlreadyExistsException.
        await using var file = new FileStream(PathOf(name), overrideExisting ? FileMode.Create : FileMode.CreateNew);
        await stream.CopyToAsync(file);
    }

    public Task<Stream?> GetOrNullAsync(string name) =>
        Task.FromResult<Stream?>(File.Exists(PathOf(name)) ? File.OpenRead(PathOf(name)) : null);

    public async Task<byte[]?> GetAllBytesOrNullAsync(string name) =>
        File.Exists(PathOf(name)) ? await File.ReadAllBytesAsync(PathOf(name)) : null;

    public Task<bool> DeleteAsync(string name)
    {
        var exists = File.Exists(PathOf(name));
        File.Delete(PathOf(name));
        return Task.FromResult(exists);
    }
}
