/*
 * Drives the model-property application service through the container and checks what each call
 * stores or returns. A helper builds each property, and its table and form numbers also set the
 * matching show flags. A shared seed gives three properties of Water/Station (type 7) and one of
 * Other/River (type 8). The tests read this data back as filtered lists, per-model lookups, JSON
 * grid headers in three shapes and generated Angular files, whose order follows the table number
 * or the form number. Batch writes are checked by reading the Arco headers again after each one.
 */
using System.Text.Json;
using Sylavex.CommonService.ModelProps;
using Sylavex.CommonService.ModelProps.Dtos;
using Sylavex.CommonService.Models;
using Sylavex.CommonService.Models.Dtos;
using Xunit;

namespace Sylavex.CommonService.Tests.ModelProps;

public class ModelPropAppServiceTests : CommonServiceTestBase
{
    private IModelPropAppService Service => GetService<IModelPropAppService>();

    /// <summary>
    /// A number of zero turns the matching show flag off, so a zero table number keeps a property
    /// out of the grid headers and a zero form number keeps it out of the generated form.
    /// </summary>
    private static CreateUpdateModelPropDto Prop(string name, int vtNum, int formNum, string module = "Water", string model = "Station", int type = 7) => new()
    {
        ModuleName = module, ModelName = model, ModelType = type, PropName = name, PropLabel = name + "标签", PropType = "string",
        VTNum = vtNum, VTFlagShow = vtNum > 0, VTAlign = "left", VTWidth = "80", VFormNum = formNum, VFFlagShow = formNum > 0,
        VFormType = "v-text-field", VFormCol = 12, VFormColLg = 6
    };

    /// <summary>
    /// Seeds StationName (table 2, form 1), Code (table 1, form 3) and Hidden (table 0, form 2) for
    /// Water/Station type 7, and Level for Other/River type 8; the returned DTOs carry their stored
    /// ids.
    /// </summary>
    private async Task<List<ModelPropDto>> SeedAsync() =>
        (await Service.PostList([Prop("StationName", 2, 1), Prop("Code", 1, 3), Prop("Hidden", 0, 2), Prop("Level", 1, 1, "Other", "River", 8)])).Items.ToList();

    [Fact]
    public async Task Property_crud_list_filter_select_types_and_tables()
    {
        var created = await Service.CreateAsync(Prop("StationName", 1, 1));
        await Service.CreateAsync(Prop("Code", 2, 2, "WaterSupervision", "River"));

        Assert.Equal(2, (await Service.GetListAsync(new GetInputDto())).TotalCount);
        // The filter ignores case, so the lower-case fragment still finds StationName alone.
        Assert.Equal(created.Id, Assert.Single((await Service.GetListAsync(new GetInputDto { Filter = "stationn" })).Items).Id);
        Assert.Equal("Code", Assert.Single((await Service.GetListAsync(new GetInputDto { SelectTypes = "{\"ModuleName\":\"WaterSupervision\"}" })).Items).PropName);
        // Fields in the SelectTypes JSON are combined, so Water together with River matches
        // neither row.
        Assert.Empty((await Service.GetListAsync(new GetInputDto { SelectTypes = "{\"ModuleName\":\"Water\",\"ModelName\":\"River\"}" })).Items);
        Assert.Equal(2, (await Service.GetListTableAsync(new GetInputDto())).Items.Count);
        // This call takes no input, and of the two rows only the WaterSupervision/River one comes
        // back.
        Assert.Equal("Code", Assert.Single((await Service.GetListTableJavaAsync()).Items).PropName);

        await Service.UpdateAsync(created.Id, Prop("Name", 1, 1));
        Assert.Equal("Name", (await Service.GetAsync(created.Id)).PropName);
        await Service.DeleteAsync(created.Id);
        Assert.Equal(1, (await Service.GetListAsync(new GetInputDto())).TotalCount);
    }

    [Fact]
    public async Task Look_ups_of_models_and_properties()
    {
        await GetService<IModelAppService>().CreateAsync(new CreateUpdateModelDto { ModuleName = "Water", ModelName = "Station", ModelType = 7 });
        await SeedAsync();

        Assert.Equal(7, (await Service.GetModelByModuleNameModelNameAsync("Water", "Station")).ModelType);
        Assert.Equal("Station", (await Service.GetModelByModelTypeAsync(7)).ModelName);
        Assert.Equal("Code", (await Service.GetModelPropByModelTypeAsync(7, "Code")).PropName);
        var json = JsonSerializer.Deserialize<List<ModelPropDto>>(await Service.GetModelPropsJsonList("Water", "Station"))!;
        // The JSON list follows the form number: StationName (1), Hidden (2), Code (3). Skipping
        // the first leaves Hidden then Code, and Level of the other model is absent.
        Assert.Equal(["Hidden", "Code"], json.Skip(1).Select(x => x.PropName));
        // The list by model type ends with Code, the property with the highest form number, 3.
        Assert.Equal(3, (await Service.GetModelPropsJsonListNew(7)).Last().VFormNum);
    }

    [Fact]
    public async Task Grid_headers_in_vue3_vue2_and_arco_shapes()
    {
        await SeedAsync();
        using var vue3 = JsonDocument.Parse(await Service.GetModelPropsGridVueTable(7, true));
        // Headers follow the table number, so Code (1) comes before StationName (2), and keys are
        // camel-cased. Hidden has table number zero and is left out, and an actions column closes
        // the list.
        Assert.Equal(["code", "stationName", "actions"], vue3.RootElement.EnumerateArray().Select(x => x.GetProperty("key").GetString()));
        Assert.Equal("StationName标签", vue3.RootElement[1].GetProperty("title").GetString());
        using var vue2 = JsonDocument.Parse(await Service.GetModelPropsGridVueTable(7, false));
        // The Vue 2 shape carries the key under "value" and the heading under "text", where Vue 3
        // uses "key" and "title".
        Assert.Equal(["code", "stationName", "actions"], vue2.RootElement.EnumerateArray().Select(x => x.GetProperty("value").GetString()));
        Assert.Equal("操作", vue2.RootElement[2].GetProperty("text").GetString());
        Assert.Equal(["code", "stationName", "actions"], await ArcoKeysAsync("Water", "Station"));
        // Other/River has only Level, so its headers are that one key and the actions column.
        Assert.Equal(["level", "actions"], await ArcoKeysAsync("Other", "River"));
    }

    private async Task<string[]> ArcoKeysAsync(string module, string model)
    {
        using var arco = JsonDocument.Parse(await Service.GetModelPropsGridArco(module, model));
        return arco.RootElement.EnumerateArray().Select(x => x.GetProperty("key").GetString()!).ToArray();
    }

    [Fact]
    public async Task Each_batch_write_drops_the_cached_property_list()
    {
        var props = await SeedAsync();
        var code = props.Single(x => x.PropName == "Code");
        Assert.Equal(3, (await ArcoKeysAsync("Water", "Station")).Length);

        // A fresh read follows each batch write below; seeing the change there shows the cached
        // property list was dropped.
        await Service.UploadDataAsync([Prop("Depth", 3, 4)]);
        Assert.Contains("depth", await ArcoKeysAsync("Water", "Station"));
        code.VTNum = 9;
        await Service.PutList([code]);
        // With table number 9, Code sorts after StationName (2) and Depth (3), so it is the key
        // just before actions.
        Assert.Equal("code", (await ArcoKeysAsync("Water", "Station"))[^2]);
        code.VTFlagShow = false;
        await Service.UpdateManyAsync(new[] { code }.AsEnumerable());
        Assert.DoesNotContain("code", await ArcoKeysAsync("Water", "Station"));
        code.VTFlagShow = true;
        await Service.UpdateManyAsync([code], "VTFlagShow");
        Assert.Contains("code", await ArcoKeysAsync("Water", "Station"));
        code.VTFlagShow = false;
        await Service.UpdateByModifyAsync([code], "VTFlagShow");
        Assert.DoesNotContain("code", await ArcoKeysAsync("Water", "Station"));
        // DeleteManyAsync reports true, and the later lookup by type and name returns null.
        Assert.True(await Service.DeleteManyAsync([code]));
        Assert.Null(await Service.GetModelPropByModelTypeAsync(7, "Code"));
    }

    [Fact]
    public async Task Named_props_change_only_those_props_and_match_by_name()
    {
        var code = (await SeedAsync()).Single(x => x.PropName == "Code");
        // The change carries no Id, so the named updates below must find the stored Code by its
        // module, model, type and property name.
        var change = new ModelPropDto { ModuleName = "Water", ModelName = "Station", ModelType = 7, PropName = "Code", PropLabel = "编码", VTNum = 5 };

        // Only the named PropLabel is copied; the stored table number 1 and alignment stay, though
        // the DTO holds other values.
        await Service.PutList([change], "PropLabel");
        var stored = await Service.GetAsync(code.Id);
        Assert.Equal(("编码", 1, "left"), (stored.PropLabel, stored.VTNum, stored.VTAlign));
        await Service.UpdateManyAsync([change], "VTNum");
        stored = await Service.GetAsync(code.Id);
        Assert.Equal((5, "left"), (stored.VTNum, stored.VTAlign));
        change.VFormNum = 9;
        change.VTAlign = "center";
        // Several names go in one comma-separated string; VTAlign is not named, so "center" is not
        // written.
        await Service.UpdateByModifyAsync([change], "VFormNum,PropLabel");
        stored = await Service.GetAsync(code.Id);
        Assert.Equal((9, "编码", "left"), (stored.VFormNum, stored.PropLabel, stored.VTAlign));

        // Without names the whole DTO, matched by Id, is written.
        change.Id = code.Id;
        await Service.UpdateManyAsync([change], null);
        // Written whole, the DTO's VTAlign of "center" is stored, and its unset VFormCol
        // overwrites the stored 12 with 0.
        Assert.Equal(("center", 0), ((await Service.GetAsync(code.Id)).VTAlign, (await Service.GetAsync(code.Id)).VFormCol));
    }

    [Fact]
    public async Task Import_takes_the_model_type_of_stored_models_only()
    {
        await GetService<IModelAppService>().CreateAsync(new CreateUpdateModelDto { ModuleName = "Water", ModelName = "Station", ModelType = 7 });
        await Service.CreateAsync(Prop("Code", 1, 1));
        // A header row, then Code already stored, two Depth rows, and an Area row for Water/Lake,
        // which has no stored model.
        var result = await Service.UploadFileAsync(ImportFile("ModuleName\tModelName\tPropName\tVTNum",
            "Water\tStation\tCode\t1", "Water\tStation\tDepth\t2", "Water\tStation\tDepth\t3", "Water\tLake\tArea\t1"));

        Assert.Equal(3, result.TotalCount);
        var depth = await Service.GetModelPropByModelTypeAsync(7, "Depth");
        // Of the two Depth rows the first is kept, so its table number is 2 and not 3.
        Assert.Equal(2, depth.VTNum);
        // Only Code and Depth end up stored; the Lake row adds no property.
        Assert.Equal(2, (await Service.GetListAsync(new GetInputDto())).TotalCount);
    }

    [Fact]
    public async Task Angular_table_and_form_code_is_written_in_column_order()
    {
        await SeedAsync();
        // Kind has form number zero, so it appears in the table but not in the form. Its select
        // type makes the table show it through the enum localization pipe.
        var kind = Prop("Kind", 3, 0);
        kind.PropType = "v-select";
        await Service.CreateAsync(kind);
        Assert.True(await Service.GetGenerateAngularMaterialTableCodeAsync(7));
        Assert.True(await Service.GetGenerateAngularMaterialFormCodeAsync(7));

        var table = Path.Combine(Folder, "code", "tablecomponent");
        // Files take the model name in lower case and are written under code/tablecomponent in the
        // test folder.
        Assert.Equal(["station.component.html", "station.component.ts", "station.module.ts"], Directory.GetFiles(table).Select(Path.GetFileName).Order());
        var html = File.ReadAllText(Path.Combine(table, "station.component.html"));
        Assert.True(html.IndexOf("matColumnDef=\"code\"") < html.IndexOf("matColumnDef=\"stationName\""));
        Assert.DoesNotContain("hidden", html);
        Assert.Contains("{{ '::Enum:Kind:' + element.kind | abpLocalization }}", html);
        var component = File.ReadAllText(Path.Combine(table, "station.component.ts"));
        Assert.Contains("columns: string[] = ['code','stationName','kind',];", component);
        Assert.Contains("export class StationComponent implements OnInit {", component);

        var form = File.ReadAllText(Path.Combine(Folder, "code", "formcomponent", "station-form.component.html"));
        // Form controls follow the form number: StationName (1), Hidden (2), Code (3). Hidden
        // appears here although its table number is zero, and Kind is absent.
        Assert.Equal(["stationName", "hidden", "code"], System.Text.RegularExpressions.Regex.Matches(form, "formControlName='(\\w+)'").Select(m => m.Groups[1].Value));
        Assert.Contains("{{'::Code' | abpLocalization}}", form);
        Assert.Contains("hidden: [this.item?.hidden || null ],", File.ReadAllText(Path.Combine(Folder, "code", "formcomponent", "station-form.component.ts")));
    }
}
