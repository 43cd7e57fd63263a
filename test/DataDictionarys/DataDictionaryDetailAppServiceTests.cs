/*
 * Tests the service for dictionary entries, where each entry belongs to a parent dictionary
 * through Pid. The helpers create the parent through the dictionary service and then add entries
 * with a label, a value and a sort number, so every test makes a dictionary first. The tests cover
 * CRUD with filtered lists and the checks made on create. They also cover lookups by dictionary
 * name, by Pid and by module, which return entries in Sort order rather than insertion order, and
 * a tab-separated import that finds each row's parent by module and name.
 */
using Sylavex.CommonService.DataDictionarys;
using Sylavex.CommonService.DataDictionarys.Dtos;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Xunit;

namespace Sylavex.CommonService.Tests.DataDictionarys;

public class DataDictionaryDetailAppServiceTests : CommonServiceTestBase
{
    private IDataDictionaryDetailAppService Service => GetService<IDataDictionaryDetailAppService>();

    /// <summary>
    /// Returns only the new dictionary's id, which the entries use as Pid.
    /// </summary>
    private async Task<Guid> DictionaryAsync(string name, string module = "CommonService") =>
        (await GetService<IDataDictionaryAppService>().CreateAsync(new CreateUpdateDataDictionaryDto { Name = name, ModuleName = module })).Id;

    private Task<DataDictionaryDetailDto> EntryAsync(Guid pid, string label, int sort, string value = "v") =>
        Service.CreateAsync(new CreateUpdateDataDictionaryDetailDto { Pid = pid, Label = label, Value = value, Sort = sort });

    [Fact]
    public async Task Entry_crud_and_list_filters()
    {
        var sex = await DictionaryAsync("Sex");
        var color = await DictionaryAsync("Color");
        var male = await EntryAsync(sex, "Male", 1, "M");
        await EntryAsync(sex, "Female", 2, "F");
        await EntryAsync(color, "Red", 1);

        // Filter takes a Guid here and selects the entries of that dictionary: both Sex entries,
        // but not Red.
        Assert.Equal(2, (await Service.GetListAsync(new DataDictionaryDetailGetListInput { Filter = sex })).TotalCount);
        Assert.Equal("Red", Assert.Single((await Service.GetListAsync(new DataDictionaryDetailGetListInput { Pid = color })).Items).Label);
        // "ale" is a substring of both Male and Female, so the Label filter matches partially.
        Assert.Equal(2, (await Service.GetListAsync(new DataDictionaryDetailGetListInput { Label = "ale" })).TotalCount);
        // Only Female has a value containing "F". Red uses the default value "v".
        Assert.Equal("Female", Assert.Single((await Service.GetListAsync(new DataDictionaryDetailGetListInput { Value = "F" })).Items).Label);
        // Sort 1 matches Male and Red, which are in different dictionaries, so this filter ignores
        // the parent.
        Assert.Equal(2, (await Service.GetListAsync(new DataDictionaryDetailGetListInput { Sort = 1 })).TotalCount);

        await Service.UpdateAsync(male.Id, new CreateUpdateDataDictionaryDetailDto { Pid = sex, Label = "Man", Value = "M", Sort = 1 });
        Assert.Equal("Man", (await Service.GetAsync(male.Id)).Label);
        await Service.DeleteAsync(male.Id);
        // Deleting Male leaves Sex with only Female.
        Assert.Equal(1, (await Service.GetListAsync(new DataDictionaryDetailGetListInput { Pid = sex })).TotalCount);
    }

    [Fact]
    public async Task Create_needs_an_existing_dictionary_and_a_label_new_to_it()
    {
        // The Pid is a fresh Guid that names no dictionary, so the create is refused.
        await Assert.ThrowsAsync<BusinessException>(() => EntryAsync(Guid.NewGuid(), "Male", 1));
        var sex = await DictionaryAsync("Sex");
        await EntryAsync(sex, "Male", 1);
        // The same label in the same dictionary is refused even with a different Sort.
        await Assert.ThrowsAsync<BusinessException>(() => EntryAsync(sex, "Male", 2));
        // The same label is accepted under another dictionary, so labels are unique per
        // dictionary, not overall.
        await EntryAsync(await DictionaryAsync("Person"), "Male", 1);
    }

    [Fact]
    public async Task Entries_by_dictionary_name_pid_and_module()
    {
        var sex = await DictionaryAsync("Sex");
        var color = await DictionaryAsync("Color", "Water");
        // Female, with sort 2, is added before Male, with sort 1, so the lookups below prove they
        // order by Sort.
        await EntryAsync(sex, "Female", 2);
        await EntryAsync(sex, "Male", 1);
        await EntryAsync(color, "Red", 1);

        Assert.Equal(["Male", "Female"], (await Service.GetAllByName("Sex")).Items.Select(x => x.Label));
        Assert.Equal(2, (await Service.GetAllByName("Sex", "CommonService")).TotalCount);
        // Sex exists only in CommonService, so naming module Water must throw
        // EntityNotFoundException rather than return an empty list.
        await Assert.ThrowsAsync<EntityNotFoundException>(() => Service.GetAllByName("Sex", "Water"));
        Assert.Equal(["Male", "Female"], (await Service.GetAllByPid(sex)).Items.Select(x => x.Label));
        // Lookup by module goes through the parent: Red belongs to Color, the dictionary in Water.
        Assert.Equal("Red", Assert.Single((await Service.GetAllByModuleNameAsync("Water")).Items).Label);
    }

    [Fact]
    public async Task Import_drops_rows_of_unknown_dictionaries_and_skips_stored_labels()
    {
        var sex = await DictionaryAsync("Sex");
        await EntryAsync(sex, "Male", 1);
        // Male is already stored under CommonService/Sex and is skipped. Female is inserted.
        // Water/Sex names no stored dictionary, so the Other row is dropped.
        var result = await Service.ImportDataFromUploadTxtAsync(ImportFile(
            "ModuleName\tName\tLabel\tValue\tSort", "CommonService\tSex\tMale\tM\t1", "CommonService\tSex\tFemale\tF\t2", "Water\tSex\tOther\tO\t3"));

        var inserted = Assert.Single(result.Items);
        // The inserted entry's Pid is set to the id of the dictionary found by module and name.
        Assert.Equal(("Female", sex), (inserted.Label, inserted.Pid));
        Assert.Equal(["Male", "Female"], (await Service.GetAllByPid(sex)).Items.Select(x => x.Label));
    }
}
