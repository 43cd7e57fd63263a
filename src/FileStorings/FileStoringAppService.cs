/*
 * Serves file records whose metadata lives in the database and whose content lives in a blob
 * container, keyed by the record Id in "N" format. Upload creates the entity first to get its Id
 * and then saves the bytes under that Id; reads, downloads and deletes find the blob by the same
 * Id. Listing and single-record access are limited to rows matching the current user's
 * organization cascade IDs, unless the user holds the "admin" role. The user is found by email
 * through the identity manager. Image records have their bytes re-encoded as smaller JPEGs into
 * BlobContent: quality 30 in lists of at most ten rows, quality 80 for single reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sylavex.ClassLibrary;
using Sylavex.CommonService;
using Sylavex.CommonService.FileStorings.Dtos;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BlobStoring;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Sylavex.CommonService.FileStorings;

/// <summary>
/// 文件管理
/// </summary>
[Authorize("CommonService.FileStoring")]
public class FileStoringAppService :
    CrudAppService<
        FileStoring,
        FileStoringDto,
        Guid,
        GetInputDto,
        CreateUpdateFileStoringDto, CreateUpdateFileStoringDto>,
    IFileStoringAppService
{
    /// <summary>
    /// Reading and listing share one policy, while create, update and delete each need their own
    /// child policy.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "CommonService.FileStoring";
    protected override string GetListPolicyName { get; set; } = "CommonService.FileStoring";
    protected override string CreatePolicyName { get; set; } = "CommonService.FileStoring.Create";
    protected override string UpdatePolicyName { get; set; } = "CommonService.FileStoring.Update";
    protected override string DeletePolicyName { get; set; } = "CommonService.FileStoring.Delete";

    private readonly IRepository<Organization, Guid> _orgRepository;
    private readonly IRepository<UserOrganization> _userOrgsRepository;
    /// <summary>
    /// Passed to FilterByCascadeIds on every call; that method switches off only its own parameter
    /// copy for admins, so this field keeps its value.
    /// </summary>
    private bool flagCascadeId = true;                                                                                // 👈 增加 cascadeId 筛选条件的开关，用 admin 角色做限制，true就是有，flase就不要，有条件进行级联ID筛选
    private string[] pictureFormatArray = new[] { ".png", ".jpg", ".jpeg", ".gif", ".PNG", ".JPG", ".JPEG", ".GIF" }; //添加图片后缀数组


    protected IdentityUserManager UserManager { get; }
    protected IBlobContainer BlobContainer { get; }

    /// <summary>
    /// Same repository instance given to the base class, kept here for the custom queryable-based
    /// filtering.
    /// </summary>
    private readonly IFileStoringRepository _repository;

    public FileStoringAppService(IBlobContainer blobContainer, IdentityUserManager userManager, IRepository<Organization, Guid> orgRepository, IRepository<UserOrganization> userOrgsRepository, IFileStoringRepository repository) : base(repository)
    {
        _repository = repository;

        BlobContainer = blobContainer;
        UserManager = userManager;

        _orgRepository = orgRepository;
        _userOrgsRepository = userOrgsRepository;
    }

    /// <summary>
    /// ListAsync 基础方法，主要调整排序和筛选过滤 （ListAsync 包含了返回多少行 MaxResultCount 等字段和4个属性 TotalCount/ Page / PageSize / Items）
    /// </summary>
    public override async Task<PagedResultDto<FileStoringDto>> GetListAsync(GetInputDto input)
    {
        // 普通的查询开始
        var query = await _repository.GetQueryableAsync();

        // a、查询进行组织的级联，数据隔离
        query = await FilterByCascadeIds(query, flagCascadeId); // 👈 加组织username登录的组织隔离
        // b、查询输入条件
        query = FilterByInputFilter(query, input.Filter);           // 👈 加筛选值条件

        // c新增：SelectTypes  // 👈 加文件类型条件
        if (!string.IsNullOrWhiteSpace(input.SelectTypes))
        {
            // SelectTypes carries a JSON object such as {"FileType":"image/png"}. With default
            // System.Text.Json options the property name must match case exactly, or FileType
            // stays null and no type filter is added.
            var selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);

            // Exact equality, so "image/png" does not match "image/jpeg".
            if (!string.IsNullOrWhiteSpace(selectTypesDto.FileType))
                query = query.Where(x => x.FileType == selectTypesDto.FileType);
        }

        // d、查询排序
        if (input.Sorting.IsNullOrWhiteSpace())
            input.Sorting = "Id DESC";
        
        // Dynamic LINQ parses the sorting text, for example "FileName ASC", into an OrderBy; with
        // no input it sorts newest-first by Id.
        query = query.OrderBy(input.Sorting);

        // f、获取数量
        var totalCount = query.Count();                                                                     //  获取总数 TotalCount

        // g、获取结果
        List<FileStoring> items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();          //  跳数获取结果 Page

        // 赋值给DTO
        List<FileStoringDto> itemDtos = ObjectMapper.Map<List<FileStoring>, List<FileStoringDto>>(items);    //  赋值给DTO



        // 添加  压缩图像 代码   如果输入MaxResultCount 小于等于10,压缩图像
        if (input.MaxResultCount <= 10)
        {
            foreach (var dto in itemDtos)
            {
                // Matches MIME types such as "image/png", which Upload stores from the form file's
                // ContentType.
                if (dto.FileType.Contains("image"))
                {
                    // Blob names use the same "N" Id format as Upload; a missing blob gives null,
                    // which CompressImage hands back unchanged.
                    var oldContent = await BlobContainer.GetAllBytesOrNullAsync(dto.Id.ToString("N"));

                    //使用 ImageSharp 进行图像的压缩处理
                    dto.BlobContent = CompressImage(oldContent, 30);
                }
            }
        }

        // 响应
        return new PagedResultDto<FileStoringDto>(totalCount, itemDtos);
    }

    /// <summary>
    /// Returns the input untouched when it is null, empty or of undetected format. Otherwise it
    /// decodes to 24-bit RGB, dropping any alpha, scales both sides to 80% and encodes as JPEG at
    /// the given quality. The output is therefore JPEG even for PNG or GIF sources.
    /// </summary>
    private byte[] CompressImage(byte[] imageBytes, int quality)
    {
        if (imageBytes == null || imageBytes.Length == 0 || Image.DetectFormat(imageBytes) == null)
        {
            return imageBytes;
        }

        using (var inputStream = new MemoryStream(imageBytes))
        {
            using (var image = Image.Load<Rgb24>(inputStream))
            {
                // 调整图像大小
                // 缩小图像大小
                image.Mutate(x => x.Resize((int)(image.Width * 0.8), (int)(image.Height * 0.8)));

                // 压缩图像
                using (var outputStream = new MemoryStream())
                {
                    // Lower quality gives smaller output; callers pass 30 for list thumbnails and
                    // 80 for single reads.
                    var encoder = new JpegEncoder { Quality = quality };
                    image.Save(outputStream, encoder);
                    return outputStream.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// GetListAsync (ListAsync 显示数量) 精简版存入，用于前端下拉框的显示 （GetListAsync 仅返回 items 值，和 SelectDto 缓存优化）
    /// </summary>
    public async Task<PagedResultDto<FileStoringSelectDto>> GetListSelectAsync(GetInputDto input)
    {
        // 1、先做中间转换 FileStoringSelectDto 返回PagedResultDto<FileStoringDto>（input.MaxResultCount），再赋值到 List<FileStoringSelectDto>
        var result = await GetListAsync(input);
        // The cast holds because GetListAsync always builds its result from a
        // List<FileStoringDto>.
        var itemDtos = ObjectMapper.Map<List<FileStoringDto>, List<FileStoringSelectDto>>((List<FileStoringDto>)result.Items);
        return new PagedResultDto<FileStoringSelectDto>(result.TotalCount, itemDtos);
    }

    /// <summary>
    /// GetListAsync (ListAsync 显示数量)  表格TableDto  （GetListAsync 仅返回 items 值，和 SelectDto 缓存优化）
    /// </summary>
    public async Task<PagedResultDto<FileStoringTableDto>> GetListTableAsync(GetInputDto input)
    {
        // 1、先做中间转换 返回PagedResultDto<FileStoringDto>（input.MaxResultCount），再赋值到 List<FileStoringTableDto>
        var result = await GetListAsync(input);
        // Same cast and paging as the select variant; only the mapped item type differs.
        var itemDtos = ObjectMapper.Map<List<FileStoringDto>, List<FileStoringTableDto>>((List<FileStoringDto>)result.Items);
        return new PagedResultDto<FileStoringTableDto>(result.TotalCount, itemDtos);
    }

    /// <summary>
    /// 筛选条件，不区分大小写模糊查询
    /// </summary>
    private static IQueryable<FileStoring> FilterByInputFilter(IQueryable<FileStoring> query, string inputFilter)
    {
        // A blank filter leaves the query as it is.
        if (string.IsNullOrWhiteSpace(inputFilter))
            return query;


        // 现阶段用静态的，不需要的人取消掉就行了，后续维护复杂了,可以考虑存数据库，选择性展示查询Where；比如选择xx、Title、xx下拉查询
        var fieldArray = new string[] { "Id", "FileType", "FileName", "BlobName" };

        Expression<Func<FileStoring, bool>> expression = LambdaExpressionBuilder.GetCommonFilterExpression<FileStoring>(fieldArray, inputFilter);
        query = query.Where(expression);

        return query;
    }

    /// <summary>
    /// 上传图片(二进制 IFormFile 格式）
    /// 要点，file 前端名字做参考：formData.append('file', file);
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    [Authorize("CommonService.FileStoring.Create")]
    public async Task<FileStoringDto> Upload([Required] IFormFile file)
    {
        // A null or empty file falls through to the final return and yields null rather than an
        // error.
        if (file != null && file.Length > 0)
        {
            if (file == null || file.Length == 0)
                throw new BusinessException("无法上传空文件");

            // The limit is 104,857,600 bytes, checked against the reported length before anything
            // is copied.
            if (file.Length > 1024 * 1024 * 100) //这里的 1024 * 1024 * 100 是上传大小的限制 100M
                throw new BusinessException("上传文件过大");

            // 1、文件 BlobAsync 分命名规则；当前存在 BlobContainer
            var ms = new MemoryStream();
            // The whole upload is buffered in memory. The position must go back to 0, or SaveAsync
            // would read from the end and store an empty blob.
            file.CopyTo(ms);
            ms.Position = 0;

            // ByteSize comes from the buffered stream, so it equals the number of bytes actually
            // saved.
            CreateUpdateFileStoringDto input = new()
            {
                FileName = file.FileName,
                FileType = file.ContentType,
                ByteSize = ms.Length,
            };

            // Azure需要提前生成的唯一标识
            FileStoringDto itemDto = await CreateAsync(input);
            // The "N" format gives 32 hex digits without hyphens, the key every other method uses
            // to find this blob.
            string blobName = itemDto.Id.ToString("N");    // AzureBolb命名格式不能有“-”，就是去掉减号 
            await BlobContainer.SaveAsync(blobName, ms);

            return itemDto;
        }

        return null; // 空文件不处理
    }

    /// <summary>
    /// 【重载】 继承 GetAsync(TKey id)，图片类型返回压缩后的内容
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public override async Task<FileStoringDto> GetAsync(Guid id)
    {
        // The record is loaded first, then the cascade check runs. A row outside the user's
        // organizations throws the same not-found error as a missing row.
        FileStoringDto dto = await base.GetAsync(id);
        await CheckCascadeAccessAsync(id);
        // 使用 ImageSharp 库压缩图像
        if (dto != null)
        {
            // Single reads keep more detail (quality 80) than list thumbnails (quality 30).
            if (dto.FileType.Contains("image"))
            {
                var oldContent = await BlobContainer.GetAllBytesOrNullAsync(dto.Id.ToString("N"));
                dto.BlobContent = CompressImage(oldContent, 80);
            }
        }


        return dto;
    }

    /// <summary>
    /// 先删除 Blob 文件，再删除数据库记录
    /// </summary>
    /// <param name="id">文件ID</param>
    /// <returns></returns>
    public override async Task DeleteAsync(Guid id)
    {
        // The access check runs before anything is removed, so a blocked caller deletes neither
        // the blob nor the record; the blob goes first, then the record.
        await CheckCascadeAccessAsync(id);

        // 1、Azure containers-Blobs 直接删除
        await BlobContainer.DeleteAsync(id.ToString("N"));


        await base.DeleteAsync(id);
    }

    /// <summary>
    /// 按组织级联ID检查当前用户是否可以访问该文件记录
    /// </summary>
    private async Task CheckCascadeAccessAsync(Guid id)
    {
        // An unknown id returns quietly so that the caller's base method reports not-found. For an
        // existing id, the same cascade filter as listing decides, and a filtered-out row throws
        // not-found.
        var allQuery = await _repository.GetQueryableAsync();
        if (!allQuery.Any(x => x.Id == id))
            return;

        var query = await FilterByCascadeIds(await _repository.GetQueryableAsync(), flagCascadeId);
        if (!query.Any(x => x.Id == id))
            throw new EntityNotFoundException(typeof(FileStoring), id);
    }

    /// <summary>
    /// 根据 Id 列表逐个获取，生成 List<FileStoringDto>
    /// </summary>
    public async Task<List<FileStoringDto>> GetBlobByIdList(List<Guid> idList)
    {
        // Calls GetAsync once per id in order, so each entry gets the access check and quality-80
        // compression. Any not-found aborts the whole list, and a repeated id yields repeated
        // entries.
        List<FileStoringDto> list = new List<FileStoringDto>();

        foreach (var id in idList)
        {
            FileStoringDto dto = await GetAsync(id);
            list.Add(dto);
        }

        return list;
    }


    /// <summary>
    /// 二进制处理基础方法  ActionResult dont need ok() or NoContent() or # and result < ActionResult > 
    /// </summary>
    public async Task<ActionResult> GetDownByBlobNameAsync(Guid id)
    {
        // Any exception, whether not-found, denied access or a blob error, is swallowed and the
        // method returns null.
        try
        {
            var dto = await GetAsync(id);
            // 因为数据库有权限控制，需要先获取dto信息；放FileName；
            var stream = await BlobContainer.GetOrNullAsync(dto.Id.ToString("N"));
            // Streams the original blob bytes, not the compressed BlobContent. The generic content
            // type makes browsers download the file under its stored FileName.
            return new FileStreamResult(stream, "application/octet-stream")
            {
                FileDownloadName = dto.FileName
            };
        }
        catch (Exception)
        {
            return null;
        }
    }


    /// <summary>
    /// 2. 通过登录的用户获取其对应的CascadeIds,是 Union OR的 结果
    /// </summary>
    /// <returns></returns>
    private async Task<List<string>> GetCurrentUserCascadeIds()
    {
        // 1. 用邮箱查找当前登录用户
        var currentUser = await UserManager.FindByEmailAsync(CurrentUser.Email);

        // 2. 根据登录用户获取其归属组织IDs(其一个用户可能属于多个组织）
        var orgIds = (await _userOrgsRepository.GetQueryableAsync()).Where(_ => _.UserId == currentUser.Id).Select(_ => _.OrganizationId).ToList();

        // 3. 根据当前组织IDs，筛选出cascadeIds
        var cascadedIds = (await _orgRepository.GetQueryableAsync()).Where("it.Id in @0 ", orgIds).Select(x => x.CascadeId).ToList();

        if (cascadedIds == null) { cascadedIds = new List<string>() { ".x." }; }

        return cascadedIds;
    }

    // 通过登录的用户获取其对应的Roles返回list
    private async Task<IList<string>> GetCurrentUserRoles()
    {
        // 1. 用邮箱查找当前登录用户
        var currentUser = await UserManager.FindByEmailAsync(CurrentUser.Email);
        // Role names are compared against "admin" in FilterByCascadeIds.
        IList<string> currentRoles = await UserManager.GetRolesAsync(currentUser);                      // 获取当前用户的所有角色信息

        return currentRoles;
    }

    /// <summary>
    /// 根据cascadeId 看是不是相互包含的关系，筛选列表；admin 角色不筛选
    /// </summary>
    private async Task<IQueryable<FileStoring>> FilterByCascadeIds(IQueryable<FileStoring> query, bool flagCascadeId = true)
    {
        // 【1】 判断是否为admin 角色，如果是 admin ， 则不进行cascadeId 的查询赋值条件；
        IList<string> currentRoles = await GetCurrentUserRoles();
        // string.Equals is ordinal and case-sensitive, so a role named "Admin" does not bypass
        // filtering.
        var roles = currentRoles.Where(x => x.Equals("admin"));

        if (roles.Count() > 0)
            flagCascadeId = false;  // 具有 admin 角色则关闭 级联ID开关

        // Admins get the unfiltered query and see every row.
        if(!flagCascadeId)
            return query;  // 具有 admin 角色则不写入条件，全部显示；

        List<string> currentUserCascadeIds = await GetCurrentUserCascadeIds();                     // 筛选出cascadeIds 的list 条件值  List<string> non-collection

        // A row is kept when its CascadeId contains any of the user's cascade IDs as a substring,
        // or when it is null. For example, user ID "A.B" keeps "A.B.C" but not "A.C". An
        // empty-string CascadeId is excluded. A user with no organizations sees only rows with a
        // null CascadeId.
        query = query.Where(x => currentUserCascadeIds.Any(cascadeId => !string.IsNullOrEmpty(x.CascadeId) && x.CascadeId.Contains(cascadeId)) || (x.CascadeId == null));
        return query;
    }


    // 1. 筛选条件类型：文件类型
    class SelectTypesDto
    {
        /// <summary>
        /// Compared by exact equality with FileStoring.FileType in GetListAsync.
        /// </summary>
        public string FileType { get; set; }
    }
}
