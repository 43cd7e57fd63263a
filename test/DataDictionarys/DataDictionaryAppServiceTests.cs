using Sylavex.CommonService.DataDictionarys;
using Sylavex.CommonService.DataDictionarys.Dtos;
using Volo.Abp;
using Xunit;

namespace Sylavex.CommonService.Tests.DataDictionarys;

public class DataDictionaryAppServiceTests : CommonServiceTestBase
{
    private IDataDictionaryAppService Service => GetService<IDataDictionaryAppService>();

    private Task<DataDictionaryDto> CreateAsync(string name, string module = "CommonService", string description = "d") =>
        Service.CreateAsync(new CreateUpdateDataDictionaryDto { Name = name, ModuleName = module, Description = description });

    [Fact]
    public async Task Dictionary_crud_and_list_filters()
    {
        var sex = await CreateAsync("Sex", description: "gender");
        await CreateAsync("Color", "Water");

        Assert.Equal("Sex", (await Service.GetAsync(sex.Id)).Name);
        Assert.Equal(2, (await Service.GetListAsync(new DataDictionaryGetListInput())).TotalCount);
        Assert.Equal("Color", Assert.Single((await Service.GetListAsync(new DataDictionaryGetListInput { ModuleName = "Wat" })).Items).Name);
        Assert.Equal("Sex", Assert.Single((await Service.GetListAsync(new DataDictionaryGetListInput { Filter = "Se" })).Items).Name);
        Assert.Equal("Sex", Assert.Single((await Service.GetListAsync(new DataDictionaryGetListInput { Description = "gend" })).Items).Name);

        await Service.UpdateAsync(sex.Id, new CreateUpdateDataDictionaryDto { Name = "Gender", ModuleName = "CommonService" });
        Assert.Equal("Gender", (await Service.GetAsync(sex.Id)).Name);
        await Service.DeleteAsync(sex.Id);
        Assert.Equal(1, (await Service.GetListAsync(new DataDictionaryGetListInput())).TotalCount);
    }

    [Fact]
    public async Task Create_refuses_a_duplicate_name_in_any_module()
    {
        await CreateAsync("Sex");
        var error = await Assert.ThrowsAsync<BusinessException>(() => CreateAsync("Sex", "Water"));
        Assert.Contains("Sex", error.Code);
    }
}
