/*
 * Tests the data-dictionary service through its interface: create, read, update, delete, filtered
 * listing, listing by module, and tab-separated import. The count assertions expect the store to
 * start empty in each test. Import input is built with the base class's ImportFile helper. The
 * import test checks both the rows the call returns and what is stored afterwards. The last test
 * signs in a user who has no role and expects an authorization failure.
 */
using Sylavex.CommonService.DataDictionarys;
using Sylavex.CommonService.DataDictionarys.Dtos;
using Volo.Abp;
using Volo.Abp.Authorization;
using Xunit;

namespace Sylavex.CommonService.Tests.DataDictionarys;

public class DataDictionaryAppServiceTests : CommonServiceTestBase
{
    private IDataDictionaryAppService Service => GetService<IDataDictionaryAppService>();

    /// <summary>
    /// By default the dictionary goes into module CommonService with description "d". A second
    /// argument puts it in another module, such as Water.
    /// </summary>
    private Task<DataDictionaryDto> CreateAsync(string name, string module = "CommonService", string description = "d") =>
        Service.CreateAsync(new CreateUpdateDataDictionaryDto { Name = name, ModuleName = module, Description = description });

    [Fact]
    public async Task Dictionary_crud_and_list_filters()
    {
        var sex = await CreateAsync("Sex", description: "gender");
        await CreateAsync("Color", "Water");

        Assert.Equal("Sex", (await Service.GetAsync(sex.Id)).Name);
        Assert.Equal(2, (await Service.GetListAsync(new DataDictionaryGetListInput())).TotalCount);
        // Filters match on part of the value. "Wat" finds the one dictionary in module Water, and
        // "Se" finds only Sex because Color contains no "se".
        Assert.Equal("Color", Assert.Single((await Service.GetListAsync(new DataDictionaryGetListInput { ModuleName = "Wat" })).Items).Name);
        Assert.Equal("Sex", Assert.Single((await Service.GetListAsync(new DataDictionaryGetListInput { Filter = "Se" })).Items).Name);
        Assert.Equal("Sex", Assert.Single((await Service.GetListAsync(new DataDictionaryGetListInput { Description = "gend" })).Items).Name);
        // An empty Name is kept, so Filter does not stand in for it.
        Assert.Equal(2, (await Service.GetListAsync(new DataDictionaryGetListInput { Name = "", Filter = "Se" })).TotalCount);

        // The DTO leaves Description unset, and only the new name is checked afterwards.
        await Service.UpdateAsync(sex.Id, new CreateUpdateDataDictionaryDto { Name = "Gender", ModuleName = "CommonService" });
        Assert.Equal("Gender", (await Service.GetAsync(sex.Id)).Name);
        await Service.DeleteAsync(sex.Id);
        // After Sex is deleted, only Color remains.
        Assert.Equal(1, (await Service.GetListAsync(new DataDictionaryGetListInput())).TotalCount);
    }

    [Fact]
    public async Task Create_refuses_a_duplicate_name_in_any_module()
    {
        await CreateAsync("Sex");
        // Sex already exists in CommonService, so creating it in Water still fails: names must be
        // unique across all modules. The error code is expected to contain the rejected name.
        var error = await Assert.ThrowsAsync<BusinessException>(() => CreateAsync("Sex", "Water"));
        Assert.Contains("Sex", error.Code);
    }

    [Fact]
    public async Task Dictionaries_of_one_module()
    {
        await CreateAsync("Sex");
        await CreateAsync("Color", "Water");
        var result = await Service.GetListByModuleNameAsync("Water");
        Assert.Equal("Color", Assert.Single(result.Items).Name);
        Assert.Equal(1, result.TotalCount);
    }

    [Fact]
    public async Task Import_keeps_the_first_of_repeated_rows_and_skips_stored_ones()
    {
        await CreateAsync("Sex");
        // After the header come four rows. CommonService/Sex is already stored and is skipped.
        // Water/Sex "first" is inserted. Water/Sex "second" repeats a name in the same file and is
        // dropped. Water/Color has an empty description cell.
        var result = await Service.ImportDataFromUploadTxtAsync(ImportFile(
            "ModuleName\tName\tDescription", "CommonService\tSex\tagain", "Water\tSex\tfirst", "Water\tSex\tsecond", "Water\tColor\t"));

        // The result holds only the inserted rows, in file order. The empty Description cell comes
        // back as null.
        Assert.Equal(["first", null], result.Items.Select(x => x.Description));
        var stored = await Service.GetListAsync(new DataDictionaryGetListInput { ModuleName = "Water" });
        // Order() sorts the names, so the check does not depend on list order. Sex under Water is
        // stored even though Sex exists in CommonService, so the import's check against stored
        // rows goes by module and name together.
        Assert.Equal(["Color", "Sex"], stored.Items.Select(x => x.Name).Order());
    }

    [Fact]
    public async Task Import_needs_the_create_permission()
    {
        await AddUserAsync("reader");
        await SignInAsync("reader");
        // The new user gets no role here, so it lacks the create permission and the import must
        // throw before anything is imported.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() =>
            Service.ImportDataFromUploadTxtAsync(ImportFile("ModuleName\tName", "Water\tSex")));
    }
}
