/*
 * Tests file storage: upload, listing with sorting, filtering, paging and a JSON field selector,
 * reading with image resizing, fetching a batch by ids, download, delete, and hiding files by
 * organisation. Stored bytes are read straight from disk: under the base class's Folder, in a
 * "blobs" directory, as a file named by the upload's id in N format. The organisation test sets
 * each file's CascadeId through the repository rather than the service. It then signs in a user
 * linked to one organisation and expects files of an unrelated organisation to be neither listed,
 * read nor deleted.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sylavex.CommonService.FileStorings;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Organizations.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Identity;
using Volo.Abp.PermissionManagement;
using Xunit;

namespace Sylavex.CommonService.Tests.FileStorings;

public class FileStoringAppServiceTests : CommonServiceTestBase
{
    private IFileStoringAppService Service => GetService<IFileStoringAppService>();

    /// <summary>
    /// Headers must be set before ContentType, because FormFile's ContentType setter writes into
    /// Headers, which is null by default. Object initializers assign in the order written.
    /// </summary>
    private static IFormFile File(string name, string contentType, byte[] bytes) =>
        new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", name) { Headers = new HeaderDictionary(), ContentType = contentType };

    /// <summary>
    /// Builds a real 40×30 red PNG so that decoding and resizing can be checked. The text and svg
    /// uploads cover files that are not images and images that cannot be decoded.
    /// </summary>
    private static byte[] Png()
    {
        using var image = new Image<Rgb24>(40, 30, Color.Red);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Mirrors the on-disk layout the upload is expected to use, for example Folder/blobs/&lt;32
    /// hex digits&gt;.
    /// </summary>
    private string BlobPath(Guid id) => Path.Combine(Folder, "blobs", id.ToString("N"));

    [Fact]
    public async Task Upload_list_get_download_and_delete()
    {
        var png = Png();
        var image = await Service.Upload(File("red.png", "image/png", png));
        var text = await Service.Upload(File("notes.txt", "text/plain", "hello"u8.ToArray()));
        // The stored blob must be byte-for-byte the uploaded PNG, with no resizing on upload.
        Assert.Equal(png, System.IO.File.ReadAllBytes(BlobPath(image.Id)));

        var listed = await Service.GetListAsync(new GetInputDto { Sorting = "FileName" });
        // Sorting by FileName puts notes.txt before red.png. Index 1 below is therefore the image.
        Assert.Equal(["notes.txt", "red.png"], listed.Items.Select(x => x.FileName));
        Assert.NotNull(Image.Load(listed.Items[1].BlobContent));
        // The expectation is that a MaxResultCount of 11 lists the image without BlobContent,
        // unlike the default list above, which carries it.
        Assert.Null((await Service.GetListAsync(new GetInputDto { MaxResultCount = 11 })).Items.Single(x => x.Id == image.Id).BlobContent);
        // "NOTES" still finds notes.txt, so the filter ignores case.
        Assert.Equal("notes.txt", Assert.Single((await Service.GetListAsync(new GetInputDto { Filter = "NOTES" })).Items).FileName);
        // SelectTypes is a JSON object of field name and value. Here it picks files whose FileType
        // is image/png.
        Assert.Equal("red.png", Assert.Single((await Service.GetListSelectAsync(new GetInputDto { SelectTypes = "{\"FileType\":\"image/png\"}" })).Items).FileName);
        var page = await Service.GetListTableAsync(new GetInputDto { Sorting = "FileName", SkipCount = 1, MaxResultCount = 1 });
        // TotalCount counts both files while the page skips one and takes one, so the page holds
        // the second by name, red.png.
        Assert.Equal((2L, "red.png"), (page.TotalCount, Assert.Single(page.Items).FileName));

        // GetAsync returns a scaled image: 40 * 8 / 10 = 32 pixels wide, which is 80% of the
        // original width.
        Assert.Equal((40 * 8 / 10), Image.Load((await Service.GetAsync(image.Id)).BlobContent).Width);
        // The results follow the order of the requested ids.
        Assert.Equal([image.Id, text.Id], (await Service.GetBlobByIdList([image.Id, text.Id])).Select(x => x.Id));

        var download = Assert.IsType<FileStreamResult>(await Service.GetDownByBlobNameAsync(text.Id));
        using (var content = new MemoryStream())
        {
            await download.FileStream.CopyToAsync(content);
            // The stream is disposed here because no MVC pipeline runs the result to do it.
            download.FileStream.Dispose();
            Assert.Equal(("notes.txt", "hello"), (download.FileDownloadName, System.Text.Encoding.UTF8.GetString(content.ToArray())));
        }

        await Service.DeleteAsync(text.Id);
        // Deleting the record must also remove the blob file from disk.
        Assert.False(System.IO.File.Exists(BlobPath(text.Id)));
        Assert.Equal(1, (await Service.GetListAsync(new GetInputDto())).TotalCount);

        // An image that cannot be decoded is listed and read as it was stored.
        var svg = await Service.Upload(File("logo.svg", "image/svg+xml", "<svg/>"u8.ToArray()));
        Assert.Equal("<svg/>"u8.ToArray(), (await Service.GetListAsync(new GetInputDto())).Items.Single(x => x.Id == svg.Id).BlobContent);
        Assert.Equal("<svg/>"u8.ToArray(), (await Service.GetAsync(svg.Id)).BlobContent);
    }

    [Fact]
    public async Task Files_of_another_organisation_are_hidden_from_a_user_outside_the_admin_role()
    {
        var orgs = GetService<IOrganizationAppService>();
        var city = await orgs.CreateAsync(new CreateUpdateOrganizationDto { Name = "City" });
        var east = await orgs.CreateAsync(new CreateUpdateOrganizationDto { Name = "East", Pid = city.Id });
        var town = await orgs.CreateAsync(new CreateUpdateOrganizationDto { Name = "Town" });
        var ids = new List<Guid>();
        // Three files: one owned by East (a child of City), one by the unrelated Town, and one
        // with no CascadeId.
        foreach (var cascadeId in new[] { east.CascadeId, town.CascadeId, null })
        {
            var id = (await Service.Upload(File("f.txt", "text/plain", [1]))).Id;
            // CascadeId is set on the entity loaded inside a unit of work, so the test itself
            // decides which organisation owns each file.
            await WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IFileStoringRepository>().GetAsync(id)).CascadeId = cascadeId);
            ids.Add(id);
        }

        var clerk = await AddUserAsync("clerk");
        // The clerk is linked to City, the parent of East.
        await LinkAsync(clerk, city.Id);
        await WithUnitOfWorkAsync(async sp =>
        {
            await sp.GetRequiredService<IdentityRoleManager>().CreateAsync(new IdentityRole { Name = "clerk" });
            var userManager = sp.GetRequiredService<IdentityUserManager>();
            await userManager.AddToRoleAsync((await userManager.FindByNameAsync("clerk"))!, "clerk");
            foreach (var permission in new[] { "CommonService.FileStoring", "CommonService.FileStoring.Delete" })
                await sp.GetRequiredService<IPermissionManager>().SetForRoleAsync("clerk", permission, true);
            // The helper takes a function that returns a value, so the lambda returns true only to
            // fit it.
            return true;
        });
        // Before signing in as the clerk, the current caller sees all three files.
        Assert.Equal(3, (await Service.GetListAsync(new GetInputDto())).TotalCount);

        await SignInAsync("clerk");
        // The clerk sees East's file, which lies under its own organisation City, and the file
        // with no owner, but not Town's file. Both sides are sorted so list order does not matter.
        Assert.Equal(new[] { ids[0], ids[2] }.Order(), (await Service.GetListAsync(new GetInputDto())).Items.Select(x => x.Id).Order());
        await Service.GetAsync(ids[0]);
        await Assert.ThrowsAsync<EntityNotFoundException>(() => Service.GetAsync(ids[1]));
        // A file hidden by organisation is reported as not found, for both reading and deleting.
        await Assert.ThrowsAsync<EntityNotFoundException>(() => Service.DeleteAsync(ids[1]));
        // The clerk's role was granted the delete permission, so deleting the unowned file
        // succeeds.
        await Service.DeleteAsync(ids[2]);
    }
}
