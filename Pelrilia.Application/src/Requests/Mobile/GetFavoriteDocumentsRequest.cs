using MediatR;
using Pelrilia.Application.Responses.Mobile;

namespace Pelrilia.Application.Requests.Mobile;

/// <summary>
/// Request to retrieve user's favorited documents for mobile app
/// </summary>
public record GetFavoriteDocumentsRequest(
    int PageSize = 50,
    string? ContinuationToken = null) : IRequest<FavoriteDocumentsResponseDto>;
