/*
 * Defines the request for a paged list of links, with optional filters, and the validation limits
 * on its paging values.
 */
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

using System;

public class GetLinksRequestValidator : CustomValidator<GetLinksRequest>
{
    public GetLinksRequestValidator()
    {
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        // Caps each page at 100 items, so a caller cannot ask for an unbounded page; a page size
        // of 0 is also rejected.
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);
    }
}

public class GetLinksRequest : PaginationFilter, IRequest<PaginationResponse<OperatorLinkDto>>
{
    /// <summary>
    /// The filters are nullable, so a caller may leave any of them unset.
    /// </summary>
    public Guid? OperatorId { get; set; }
    public string? Category { get; set; }
    public bool? IsActive { get; set; }
}
