/*
 * Transfer shapes for Model: a read DTO with Id, an Id-less create/update input and a table row.
 * Each carries the same module name, model name, label and numeric type.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.Models.Dtos;

public class ModelDto : EntityDto<Guid>
{
    public string ModuleName { get; set; }
    public string ModelName { get; set; }
    public string ModelLabel { get; set; }
    public int ModelType { get; set; }
}

public class CreateUpdateModelDto
{
    public string ModuleName { get; set; }
    public string ModelName { get; set; }
    public string ModelLabel { get; set; }
    public int ModelType { get; set; }
}

public class ModelTableDto : EntityDto<Guid>
{
    public string ModuleName { get; set; }
    public string ModelName { get; set; }
    public string ModelLabel { get; set; }
    public int ModelType { get; set; }
}
