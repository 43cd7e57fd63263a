// Stand-in for ABP's Volo.Abp.Ddd.Application.Contracts DTO types, written from their callers.
namespace Volo.Abp.Application.Dtos;

public class EntityDto<TKey>
{
    public TKey Id { get; set; }
}

public class ListResultDto<T>
{
    public IReadOnlyList<T> Items { get; set; } = new List<T>();

    public ListResultDto() { }

    public ListResultDto(IReadOnlyList<T> items) => Items = items;
}

public class PagedResultDto<T> : ListResultDto<T>
{
    public long TotalCount { get; set; }

    public PagedResultDto() { }

    public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) => TotalCount = totalCount;
}

public class PagedAndSortedResultRequestDto
{
    public int SkipCount { get; set; }
    /// <summary>
    /// Unbounded here; ABP rejects values over MaxMaxResultCount, 1000 by default.
    /// </summary>
    public int MaxResultCount { get; set; } = 10;
    public string? Sorting { get; set; }
}
