/*
 * Turns the stored property metadata of one model type into Angular Material source text and
 * supports bulk insert and update of that metadata. The two generator methods filter and order the
 * properties for a table or a form. They append markup and TypeScript to one StringBuilder, using
 * a stack of closing tags to keep the markup nested, and hand each finished file to WriteToText
 * with a name built from the model name. PostList and PutList write the metadata through the
 * repository and then remove the ModelPropList cache entry.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.CommonService.ModelProps.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Validation;

namespace Sylavex.CommonService.ModelProps;

public partial class ModelPropAppService
    : CrudAppService<
        ModelProp,
        ModelPropDto,
        Guid,
        GetInputDto,
        CreateUpdateModelPropDto,
        CreateUpdateModelPropDto>, IModelPropAppService
{

    /// <summary>
    /// Builds three files for a sortable, paged list view: the template, the NgModule and the
    /// component class. One StringBuilder is reused and cleared between files, and every file and
    /// class name comes from the first selected property's ModelName. Returns true after the third
    /// file is written; an exception part way through leaves later files unwritten.
    /// </summary>
    public async Task<bool> GetGenerateAngularMaterialTableCodeAsync(int modelType)
    {
        var allProps = await GetModelPropListByModelTypeAsync(modelType);
        // Only properties with a positive VTNum and VTFlagShow set become columns, in VTNum order.
        // If none qualify, the First() calls below throw InvalidOperationException before any file
        // is written.
        var modelPropList = allProps.Where(x => x.VTNum > 0 & x.VTFlagShow).OrderBy(x => x.VTNum).ToList();

        // This line goes into the component class later and must list the same camel-case names
        // used as matColumnDef below, or mat-table cannot resolve a column. For properties Name
        // and Code it becomes columns: string[] = ['name','code',];
        string tableHeader = "columns: string[] = [";
        foreach (var modelProp in modelPropList)
            tableHeader += "'" + modelProp.PropName.ToCamelCase() + "',";
        tableHeader += "];";
        // Maps PropType text to a code, and only code 2 changes the cell markup. An unlisted
        // PropType leaves type at 0 from TryGetValue and takes the default branch.
        Dictionary<string, int> typeDict = new() { { "v-text-filed", 1 }, { "v-select", 2 }, { "v-check", 3 }, { "v-date-picker", 4 } };
        System.Text.StringBuilder sb = new();
        // Holds the closing tag of each element opened, so popping emits them in the reverse order
        // of opening.
        Stack<string> formStackList = new();
        string sline = "";


        sline = "<table mat-table [dataSource]=\"";
        // The data source is a component property named after the model in camel case. The
        // component file declares that property as a PagedResultDto, hence .items here and
        // .totalCount on the paginator.
        sline += modelPropList.First().ModelName.ToCamelCase();
        sline += ".items\" class=\"w-100\" matSort (matSortChange)=\"changeSort($event)\">";
        sb.AppendLine(sline);
        formStackList.Push("</table>");

        sb.AppendLine("<tr mat-header-row *matHeaderRowDef=\"columns\"></tr>");
        sb.AppendLine("<tr mat-row *matRowDef=\"let myRowData; columns: columns\"></tr>");


        // For each column the stack gains ng-container and then th, which is popped at once. It
        // then gains td, popped after the cell, and finally ng-container is popped, leaving only
        // the table tag for after the loop.
        foreach (var modelProp in modelPropList)
        {
            sline = "<ng-container matColumnDef=\"";
            sline += modelProp.PropName.ToCamelCase();
            sline += "\">";
            sb.AppendLine(sline);
            formStackList.Push("</ng-container>");

            sline = "<th mat-header-cell *matHeaderCellDef mat-sort-header>";
            sb.AppendLine(sline);
            formStackList.Push(" </th>");
            // The header text is an ABP localization key built from the raw PropName, e.g.
            // '::Name'.
            sline = "{{'::";
            sline += modelProp.PropName;
            sline += "' | abpLocalization}}";
            sb.AppendLine(sline);
            sb.AppendLine(formStackList.Pop());

            sb.AppendLine("<td mat-cell *matCellDef=\"let element\">");
            formStackList.Push("</td>");

            typeDict.TryGetValue(modelProp.PropType, out int type);
            switch (type)
            {
                // Select-typed properties show a localized enum key built at run time from the
                // property name and the row value, e.g. '::Enum:Status:' + element.status. Angular
                // applies the pipe after the concatenation.
                case 2:
                    sline = "{{ '::Enum:";
                    sline += modelProp.PropName;
                    sline += ":' + element." + modelProp.PropName.ToCamelCase();
                    sline += " | abpLocalization }}";
                    sb.AppendLine(sline);
                    break;
                default:
                    string pipe = " ";
                    sline = "{{element.";
                    sline += modelProp.PropName.ToCamelCase() + pipe;
                    sline += "}}";
                    sb.AppendLine(sline);
                    break;
            }

            sb.AppendLine(formStackList.Pop());

            sb.AppendLine(formStackList.Pop());
        }

        // Closes the table tag pushed before the loop.
        sb.AppendLine(formStackList.Pop());

       


        // The paginator's length and page size read the same component property and ListService
        // that the component file sets up below.
        sline = "<mat-paginator [length]=\"";
        sline += modelPropList.First().ModelName.ToCamelCase();
        sline += ".totalCount\" [pageSize]=\"list.maxResultCount\" (page)=\"changePage($event)\">";
        sb.AppendLine(sline);
        sb.AppendLine("</mat-paginator>");

       

        // The file name comes from the model's name, so every generated name and class for one type
        // shares the same stem, which begins with a letter as TypeScript names must.
        string modelName = modelPropList.First().ModelName;
        string fileName = modelName.ToKebabCase() + ".component.html";
        WriteToText(sb, fileName, from: "tablecomponent");


        //module.ts

        sb.Clear();

        sb.AppendLine("import { NgModule } from '@angular/core';");
        sb.AppendLine("import { SharedModule } from 'src/app/shared/shared.module';");
        sline = "import { ";
        sline += modelName;
        sline += "RoutingModule } from './";
        sline += modelName.ToKebabCase();
        sline += "-routing.module';";
        sb.AppendLine(sline);
        sline = "import { ";
        sline += modelName;
        sline += "Component } from './";
        sline += modelName.ToKebabCase();
        sline += ".component';";
        sb.AppendLine(sline);

        sb.AppendLine("@NgModule({");
        sb.AppendLine("declarations: [");

        sline = modelName + "Component";
        sb.AppendLine(sline);
        sb.AppendLine(" ],");
        sb.AppendLine("imports: [");
        sb.AppendLine("SharedModule,");
        sline = modelName + "RoutingModule";
        sb.AppendLine(sline);
        sb.AppendLine(" ]");

        sb.AppendLine(" })");


        sline = "export class ";
        sline += modelName + "Module { }";
        sb.AppendLine(sline);

        fileName = modelName.ToKebabCase() + ".module.ts";
        WriteToText(sb, fileName, from: "tablecomponent");

        //component.ts

        sb.Clear();

        sb.AppendLine("import { Component, OnInit } from '@angular/core';");
        sb.AppendLine("import { ListService, PagedResultDto } from '@abp/ng.core';");
        sb.AppendLine("import { PageEvent } from '@angular/material/paginator';");
        sb.AppendLine("import { Sort } from '@angular/material/sort';");
        // The proxy imports expect the service and DTO under project-module, in a folder named by
        // the kebab-case stem plus 's'. For example, a stem order-item gives
        // @proxy/project-module/order-items/order-item.service.
        sline = "import { ";
        sline += modelName;
        sline += "Service } from '@proxy/";
        sline += "project-module/";
        sline += modelName.ToKebabCase() + "s/" + modelName.ToKebabCase();
        sline += ".service';";
        sb.AppendLine(sline);
        sline = "import { ";
        sline += modelName;
        sline += "Dto } from '@proxy/";
        sline += "project-module/";
        sline += modelName.ToKebabCase() + "s/dtos/models';";
        sb.AppendLine(sline);

        sb.AppendLine(" @Component({");
        sline = "selector: 'app-";
        sline += modelName.ToKebabCase();
        sline += "',";
        sb.AppendLine(sline);
        sline = "templateUrl: './";
        sline += modelName.ToKebabCase();
        sline += ".component.html',";
        sb.AppendLine(sline);
        sline = "styleUrls: ['./";
        sline += modelName.ToKebabCase();
        sline += ".component.scss'],";
        sb.AppendLine(sline);
        sb.AppendLine("providers: [ListService],");
        sb.AppendLine("  })");
        sline = "export class ";
        sline += modelName;
        sline += "Component implements OnInit {";
        sb.AppendLine(sline);

        // Declares the property the template binds to and starts it empty, so the table renders
        // before the first response.
        sline = modelName.ToCamelCase();
        sline += " = { items: [], totalCount: 0 } as PagedResultDto<";
        sline += modelName;
        sline += "Dto>;";
        sb.AppendLine(sline);


        sb.AppendLine(tableHeader);


        sb.AppendLine("constructor(");
        sb.AppendLine("public readonly list: ListService,");
        sline = "private ";
        sline += modelName.ToCamelCase();
        sline += "Service: ";
        sline += modelName;
        sline += "Service";
        sb.AppendLine(sline);
        sb.AppendLine(" ) {");

        // Sets the page size to 20, which the paginator's pageSize binding reads.
        sb.AppendLine("this.list.maxResultCount = 20;");
        sb.AppendLine("}");

        sb.AppendLine("ngOnInit() {");
        sline = "const ";
        sline += modelName.ToCamelCase();
        sline += "StreamCreator = (query) => this.";
        sline += modelName.ToCamelCase();
        sline += "Service";
        sline += " .getList(query);";
        sb.AppendLine(sline);

        // hookToQuery reruns the stream creator whenever the ListService page, sort key or sort
        // order changes. This is how changePage and changeSort trigger a reload.
        sline = "this.list.hookToQuery(";
        sline += modelName.ToCamelCase();
        sline += "StreamCreator).subscribe((response) => {";
        sb.AppendLine(sline);
        sline = "this.";
        sline += modelName.ToCamelCase();
        sline += " = response;";
        sb.AppendLine(sline);
        sb.AppendLine(" });");
        sb.AppendLine("}");

        sb.AppendLine("changePage(pageEvent: PageEvent) {");
        sb.AppendLine("this.list.page = pageEvent.pageIndex;");
        sb.AppendLine("}");

        sb.AppendLine("changeSort(sort: Sort) {");
        sb.AppendLine("this.list.sortKey = sort.active;");
        sb.AppendLine("this.list.sortOrder = sort.direction;");
        sb.AppendLine("}");

        sb.AppendLine("}");

        fileName = modelName.ToKebabCase() + ".component.ts";
        WriteToText(sb, fileName, from: "tablecomponent");

        return true;

    }
    /// <summary>
    /// Builds the edit form template and its component class from properties with a positive
    /// VFormNum and VFFlagShow set, in VFormNum order. The model name is taken from all properties,
    /// so at least one property of the type must exist even if none is shown. If none pass the
    /// filter, a form with no fields is still written.
    /// </summary>
    public async Task<bool> GetGenerateAngularMaterialFormCodeAsync(int modelType)
    {
        var allProps = await GetModelPropListByModelTypeAsync(modelType);
        var modelPropList = allProps.Where(x => x.VFormNum > 0 & x.VFFlagShow).OrderBy(x => x.VFormNum).ToList();
        string modelName = allProps.First().ModelName;

        // This dictionary runs from a code to VFormType text, the reverse direction of the table
        // method's dictionary.
        Dictionary<int, string> typeDict = new() { { 1, "v-text-field" }, { 2, "v-select" }, { 3, "v-check" }, { 4, "v-date-picker" } };
        System.Text.StringBuilder sb = new();
        Stack<string> formStackList = new();
        string sline = "";


        sb.AppendLine("<form [formGroup]='form' class='flex-container' fxLayout='row wrap' fxLayoutGap='0.3%' >");
        formStackList.Push("</form>");

        foreach (var modelProp in modelPropList)
        {
            // Looks up the code by value. When VFormType matches no entry, FirstOrDefault returns
            // a default pair with Key 0, which falls to the default branch and renders like a text
            // input.
            int type = typeDict.FirstOrDefault(q => q.Value == modelProp.VFormType).Key;
            // Column counts scale by 8 into fxFlex percentages. For example, VFormColLg 6 gives
            // fxFlex=48 and VFormCol 12 gives fxFlex.sm=96.
            double unit = 8;
            // Checkboxes are wrapped in a plain centred div instead of a mat-form-field, and the
            // switch below gives them no separate label.
            if (type == 3)
            {
                
                sline = "<div class='flex-field' fxFlex=" + (modelProp.VFormColLg * unit).ToString() +
                    " fxFlex.sm=" + (modelProp.VFormCol * unit).ToString() + "  fxFlexAlign='center' fxLayoutAlign='center center' >";
                sb.AppendLine(sline);
                formStackList.Push("</div>");
            }
            else
            {
                string fillstr = "";
                // Read-only properties get the fill appearance; the others get the default one.
                if (modelProp.VFFlagReadonly)
                    fillstr = " appearance='fill' ";
                sline = "<mat-form-field " + fillstr + "class='flex-field' fxFlex=" + (modelProp.VFormColLg * unit).ToString() +
                    " fxFlex.sm=" + (modelProp.VFormCol * unit).ToString() + " >";
                sb.AppendLine(sline);
                formStackList.Push("</mat-form-field>");
            }

            switch (type)
            {
                case 1:
                    sb.Append(GenerateLabel(modelProp));
                    sb.Append(GenerateInput(modelProp));
                    break;
                case 2:
                    sb.Append(GenerateLabel(modelProp));
                    sb.Append(GenerateSelect(modelProp));
                    break;
                case 3:
                    sb.Append(GenerateCheck(modelProp));
                    break;
                case 4:
                    sb.Append(GenerateLabel(modelProp));
                    sb.Append(GenerateDatePicker(modelProp));
                    break;
                default:
                    sb.Append(GenerateLabel(modelProp));
                    sb.Append(GenerateInput(modelProp));
                    break;
            }

            // Pops the div or mat-form-field pushed for this property, so each field is closed
            // before the next one opens.
            sb.AppendLine(formStackList.Pop());
        }

        // Closes the form tag pushed before the loop.
        sb.AppendLine(formStackList.Pop());


        string fileName = modelName.ToKebabCase() + "-form.component.html";
        WriteToText(sb, fileName, from: "formcomponent");


        //form.component.ts

        sb.Clear();

        sb.AppendLine("import { Component, OnInit } from '@angular/core';");
        sb.AppendLine("import { FormBuilder, FormGroup, Validators } from '@angular/forms';");
        sline = "import { ";
        sline += modelName;
        sline += "Service } from '@proxy/";
        sline += "project-module/";
        sline += modelName.ToKebabCase() + "s/" + modelName.ToKebabCase();
        sline += ".service';";
        sb.AppendLine(sline);
        sline = "import { ";
        sline += modelName;
        sline += "Dto } from '@proxy/";
        sline += "project-module/";
        sline += modelName.ToKebabCase() + "s/dtos/models';";
        sb.AppendLine(sline);

        sb.AppendLine(" @Component({");
        sline = "selector: 'app-";
        sline += modelName.ToKebabCase();
        sline += "-form',";
        sb.AppendLine(sline);
        sline = "templateUrl: './";
        sline += modelName.ToKebabCase();
        sline += "-form.component.html',";
        sb.AppendLine(sline);
        sline = "styleUrls: ['./";
        sline += modelName.ToKebabCase();
        sline += "-form.component.scss'],";
        sb.AppendLine(sline);
        sb.AppendLine("providers: [],");
        sb.AppendLine("  })");
        sline = "export class ";
        sline += modelName;
        sline += "FormComponent implements OnInit {";
        sb.AppendLine(sline);

        sline = "item:" + modelName + "Dto;";
        sb.AppendLine(sline);
        sline = "form: FormGroup;";
        sb.AppendLine(sline);
        sline = "constructor(private fb: FormBuilder) { }";
        sb.AppendLine(sline);
        sline = "ngOnInit(): void {this.buildForm();}";
        sb.AppendLine(sline);
        sline = "buildForm() {";
        sb.AppendLine(sline);
        sline = "this.form = this.fb.group({";
        sb.AppendLine(sline);
        // Adds one control per rendered field, using the same filtered list, and seeds each
        // control from item when it is set. Because of ||, a stored 0, false or empty string also
        // starts as null.
        foreach (var modelProp in modelPropList)
        {
            sline = modelProp.PropName.ToCamelCase();
            sline += ": [this.item?." + modelProp.PropName.ToCamelCase() + " || null ],";
            sb.AppendLine(sline);
        }
        sline = "});}";
        sb.AppendLine(sline);
        // getFormValue returns a shallow copy of the form value, spread into a new object.
        sline = "getFormValue() {return { ...this.form.value,};}";
        sb.AppendLine(sline);
        sline = "}";
        sb.AppendLine(sline);

       
        fileName = modelName.ToKebabCase() + "-form.component.ts";
        WriteToText(sb, fileName, from: "formcomponent");

        return true;

    }

    private class SelectTypesDto
    {
        public string ModuleName { get; set; }
        public string ModelName { get; set; }
    }

    private class Header
    {
        public string title { get; set; }
        public string key { get; set; }
        public string type { get; set; }
        public bool sorable { get; set; }
    }


    /// <summary>
    /// Maps the DTOs to entities, inserts them in one call and maps the stored entities back for
    /// the result. An empty input inserts nothing and returns a total of 0.
    /// </summary>
    public async Task<PagedResultDto<ModelPropDto>> PostList(List<CreateUpdateModelPropDto> input)
    {
        SelectTypesDto selectTypesDto = new();

        selectTypesDto.ModuleName = input.Select(x => x.ModuleName).FirstOrDefault();
        selectTypesDto.ModelName = input.Select(x => x.ModelName).FirstOrDefault();

        List<ModelProp> items = ObjectMapper.Map<List<CreateUpdateModelPropDto>, List<ModelProp>>(input);
        await _repository.InsertManyAsync(items);

        List<ModelPropDto> itemDtos = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(items);
        // Removes the ModelPropList cache entry only after the insert has succeeded, so a failed
        // insert leaves the cache as it was.
        await _modelPropCache.RemoveAsync("ModelPropList");

        return new PagedResultDto< ModelPropDto>(itemDtos.Count(), itemDtos);

    }



    /// <summary>
    /// Updates existing rows in one of two modes and returns them. Input DTOs that match no row are
    /// skipped without error. After UpdateManyAsync it removes the ModelPropList cache entry, as
    /// PostList does.
    /// </summary>
    public async Task<PagedResultDto<ModelPropDto>> PutList(List<ModelPropDto> input, string? changePropsString = null)
    {
        List<ModelProp> changeList = new();

        var query = await _repository.GetQueryableAsync();

        // When a comma-separated property list is given, rows are matched by ModuleName, ModelName
        // and PropName instead of Id. Only the named properties are copied, so DTOs without Ids
        // can still update rows.
        if (changePropsString != null)
        {
            // Names are not trimmed and GetProperty matches case, so "VTNum, VTFlagShow" copies
            // VTNum only.
            string[] changeProps = changePropsString.Split(',');

            foreach (var dto in input)
            {

                // Runs one query per DTO; if several rows share the three names, the first one
                // returned is updated.
                var select = query.Where(x => x.ModuleName == dto.ModuleName && x.ModelName == dto.ModelName &&
                    x.PropName == dto.PropName).FirstOrDefault();

                Type itemtype = select?.GetType();
                Type dtotype = dto.GetType();

                if (select != null)
                {
                    changeList.Add(select);
                    foreach (string prop in changeProps)
                    {
                        PropertyInfo itempropinfo = itemtype.GetProperty(prop);
                        PropertyInfo dtopropinfo = dtotype.GetProperty(prop);
                        PropertyInfo updatepropinfo = typeof(CreateUpdateModelPropDto).GetProperty(prop);
                        // Copies a property only if it exists on the entity, on the DTO and on
                        // CreateUpdateModelPropDto, and the entity's setter is public. A name
                        // missing from any of the three types is ignored.
                        if (itempropinfo != null && dtopropinfo != null && updatepropinfo != null &&
                            itempropinfo.SetMethod != null && itempropinfo.SetMethod.IsPublic)
                        {
                            var value = dtopropinfo.GetValue(dto);
                            itempropinfo.SetValue(select, value);
                        }
                    }
                }
            }
        }
        else
        {
            foreach (var dto in input)
            {

                // Without a property list, rows are matched by Id and the mapper copies the whole
                // DTO onto the loaded entity.
                var change = query.Where(x => x.Id == dto.Id).FirstOrDefault();
                if (change != null)
                {
                    ObjectMapper.Map(dto, change);
                    changeList.Add(change);
                }
            }
        }
        // changeList holds only matched rows; a DTO that matches the same row as an earlier one
        // adds that row again.
        await _repository.UpdateManyAsync(changeList);

        List<ModelPropDto> itemDtos = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(changeList);
        await _modelPropCache.RemoveAsync("ModelPropList");

        return new PagedResultDto<ModelPropDto>
        { TotalCount = itemDtos.Count(), Items = itemDtos };

    }
    private async Task<bool> Refresh()
    {
        List<ModelProp> list = (await _repository.GetQueryableAsync()).ToList();
        List<ModelProp> items = new();

        foreach (ModelProp item in list)
        {
        }

        await _repository.UpdateManyAsync(items);
        return true;
    }
}
