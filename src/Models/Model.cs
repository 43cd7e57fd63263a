/*
 * Model entity with a Guid key, naming a module and model with a label and numeric ModelType, plus
 * its repository contract.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.Models;

public class Model : Entity<Guid>
{
    public string ModuleName { get; set; }
    public string ModelName { get; set; }
    public string ModelLabel { get; set; }
    public int ModelType { get; set; }
}

public interface IModelRepository : IRepository<Model, Guid> { }
