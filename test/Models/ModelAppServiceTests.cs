/*
 * Exercises the model application service: single CRUD with filtering, batch post, put and delete,
 * and import from a tab-separated upload. The filter ignores case and also matches id text, and
 * SelectTypes fields are combined. A PutList with named props copies only those props, while one
 * without props writes the whole DTO. Import creates the models it does not find and relabels
 * those it does.
 */
using Sylavex.CommonService.Models;
using Sylavex.CommonService.Models.Dtos;
using Xunit;

namespace Sylavex.CommonService.Tests.Models;

public class ModelAppServiceTests : CommonServiceTestBase
{
    private IModelAppService Service => GetService<IModelAppService>();

    private static CreateUpdateModelDto Model(string module, string name, int type, string label = "l") =>
        new() { ModuleName = module, ModelName = name, ModelType = type, ModelLabel = label };

    [Fact]
    public async Task Model_crud_list_filter_select_types_and_table()
    {
        var station = await Service.CreateAsync(Model("Water", "Station", 1, "泵站"));
        await Service.CreateAsync(Model("Water", "River", 2));
        await Service.CreateAsync(Model("Common", "Station", 3));

        Assert.Equal(3, (await Service.GetListAsync(new GetInputDto())).TotalCount);
        // "station" finds Water/Station and Common/Station, whatever the case.
        Assert.Equal(2, (await Service.GetListAsync(new GetInputDto { Filter = "station" })).TotalCount);
        // The first eight characters of the id, upper-cased, still find the model, so the filter
        // matches id text without regard to case.
        Assert.Equal(station.Id, Assert.Single((await Service.GetListAsync(new GetInputDto { Filter = station.Id.ToString()[..8].ToUpper() })).Items).Id);
        Assert.Equal(2, (await Service.GetListAsync(new GetInputDto { SelectTypes = "{\"ModuleName\":\"Water\"}" })).TotalCount);
        var selected = await Service.GetListAsync(new GetInputDto { SelectTypes = "{\"ModuleName\":\"Water\",\"ModelName\":\"Station\"}" });
        Assert.Equal(station.Id, Assert.Single(selected.Items).Id);
        var table = await Service.GetListTableAsync(new GetInputDto { SelectTypes = "{\"ModelName\":\"River\"}" });
        // Only Water/River has that name, so the table holds one row and reports a total of one.
        Assert.Equal(("River", 1L), (Assert.Single(table.Items).ModelName, table.TotalCount));

        await Service.UpdateAsync(station.Id, Model("Water", "Station", 1, "站"));
        Assert.Equal("站", (await Service.GetAsync(station.Id)).ModelLabel);
        await Service.DeleteAsync(station.Id);
        Assert.Equal(2, (await Service.GetListAsync(new GetInputDto())).TotalCount);
    }

    [Fact]
    public async Task Batch_post_put_delete_and_by_module()
    {
        var posted = (await Service.PostList([Model("Water", "Station", 1, "a"), Model("Water", "River", 2, "b")])).Items.ToList();
        Assert.Equal(2, (await Service.getListByModuleName("Water")).Count);

        // Named props change only those props.
        posted[0].ModelLabel = "changed";
        posted[0].ModelName = "ignored";
        // ModelName is changed on the DTO but not named, so the stored name stays Station.
        await Service.PutList(new ModelAppService.PutListDto { Dtos = [posted[0]], Props = ["ModelLabel"] });
        var stored = await Service.GetAsync(posted[0].Id);
        Assert.Equal(("changed", "Station"), (stored.ModelLabel, stored.ModelName));

        // Without props the whole DTO is written.
        posted[1].ModelLabel = "whole";
        posted[1].ModelName = "Lake";
        await Service.PutList(new ModelAppService.PutListDto { Dtos = [posted[1]] });
        stored = await Service.GetAsync(posted[1].Id);
        Assert.Equal(("whole", "Lake"), (stored.ModelLabel, stored.ModelName));

        Assert.True(await Service.DeleteList([stored]));
        Assert.Equal("Station", Assert.Single(await Service.getListByModuleName("Water")).ModelName);
    }

    [Fact]
    public async Task Import_creates_new_models_and_relabels_stored_ones()
    {
        await Service.CreateAsync(Model("Water", "Station", 1, "old"));
        var result = await Service.ImportDataFromUploadTxt(ImportFile(
            "ModuleName\tModelName\tModelLabel\tModelType", "Water\tStation\tnew\t1", "Water\tRiver\triver\t2", "Water\tRiver\tagain\t3", "Land\tRiver\tland\t4"));

        Assert.Equal(3, result.TotalCount);
        var stored = (await Service.getListByModuleName("Water")).OrderBy(x => x.ModelType).ToList();
        // Station takes the new label, River keeps its first row's label and type 2, and the
        // second Water River row adds nothing.
        Assert.Equal([("Station", "new"), ("River", "river")], stored.Select(x => (x.ModelName, x.ModelLabel)));
        // The same model name under another module is a separate model.
        Assert.Equal("land", Assert.Single(await Service.getListByModuleName("Land")).ModelLabel);
    }
}
