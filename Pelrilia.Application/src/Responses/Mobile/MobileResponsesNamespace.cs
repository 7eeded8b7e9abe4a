// Imported by Requests/Mobile/GetFavoriteDocumentsRequest.cs; its response type lives beside the request.
namespace Pelrilia.Application.Responses.Mobile;
