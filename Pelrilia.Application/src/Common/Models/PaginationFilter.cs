/*
 * Paging input that defaults to page 1 with size 10, and the page wrapper that derives its page
 * count from a total.
 */
namespace Pelrilia.Application.Common.Models;

public class PaginationFilter
{
    public int PageNumber { get; set; } = 1;

    public int PageSize { get; set; } = 10;

    public string? Keyword { get; set; }
}

public class PaginationResponse<T>
{
    public PaginationResponse(List<T> data, int count, int pageNumber, int pageSize)
    {
        Data = data;
        CurrentPage = pageNumber;
        PageSize = pageSize;
        TotalCount = count;
        // This is ceiling division: 25 items at size 10 give 3 pages. A size of 0 or less gives 0
        // pages instead of dividing by zero.
        TotalPages = pageSize > 0 ? (int)Math.Ceiling(count / (double)pageSize) : 0;
    }

    public List<T> Data { get; set; }

    public int CurrentPage { get; set; }

    public int TotalPages { get; set; }

    public int TotalCount { get; set; }

    public int PageSize { get; set; }

    public bool HasPreviousPage => CurrentPage > 1;

    public bool HasNextPage => CurrentPage < TotalPages;
}
