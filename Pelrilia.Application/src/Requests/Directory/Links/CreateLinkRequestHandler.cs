/*
 * Creates a link for an operator and returns the new link's Id. Handle first makes sure a
 * non-admin user is creating the link for their own operator. It then stores an uploaded icon
 * through UploadImageAsync, if one was sent. Next it uses LatestOperatorLinkSpecification to find
 * the operator's highest sort order so the new link goes after it. Finally it saves the link and
 * sends a notification that a link was created. The handler keeps no state between calls beyond
 * its injected services.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Domain.Common;
using Pelrilia.Domain.Common.Contracts;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

public class CreateLinkRequestHandler : IRequestHandler<CreateLinkRequest, Guid>
{
    private readonly IRepository<OperatorLink> _repository;
    private readonly IFileStorageService _fileStorage;
    private readonly ICurrentUser _currentUser;
    private readonly IEntityNotificationService _entityNotificationService;

    public CreateLinkRequestHandler(
        IRepository<OperatorLink> repository, 
        IFileStorageService fileStorage,
        ICurrentUser currentUser,
        IEntityNotificationService entityNotificationService)
    {
        _repository = repository;
        _fileStorage = fileStorage;
        _currentUser = currentUser;
        _entityNotificationService = entityNotificationService;
    }

    public async Task<Guid> Handle(CreateLinkRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        
        // Simple check: If user is not admin, they can only create for their own OperatorProfile
        if (!_currentUser.IsInRole("Admin"))
        {
            // A blank or non-Guid operator id fails before any comparison, so a non-admin without
            // a usable operator id can never create a link; admins skip this block and may pass
            // any OperatorId.
            var operatorIdString = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdString) || !Guid.TryParse(operatorIdString, out var currentUserOperatorId))
                 throw new UnauthorizedException("Operator ID not found.");
                 
            if (request.OperatorId != currentUserOperatorId)
                throw new UnauthorizedException("Access denied.");
        }

        // Stays null when no icon is sent, and that null is what Update receives as the icon
        // value.
        string? iconUrl = default;

        // Handle Icon Upload
        if (request.Icon is not null)
        {
            iconUrl = await UploadImageAsync<OperatorLink>(request.Icon, cancellationToken);
        }

        // Get max SortOrder for this Operator's links
        var maxSortOrderSpec = new LatestOperatorLinkSpecification(tenantId, request.OperatorId);
        // Because the specification orders by SortOrder descending and takes one, this returns the
        // operator's highest-ordered link, or null when the operator has none.
        var maxLink = await _repository.FirstOrDefaultAsync(maxSortOrderSpec, cancellationToken);

        // With no existing links the order starts at 1; if the highest stored SortOrder is 4, the
        // new link gets 5.
        var nextSortOrder = (maxLink?.SortOrder ?? 0) + 1;

        var link = new OperatorLink(
            request.OperatorId,
            request.Title,
            request.Url,
            request.Description,
            request.Category);

        // The constructor takes only the descriptive fields, so the icon, OpensInApp, IsActive and
        // the computed sort order are applied here, with null in the other positions and false for
        // one flag.
        link.Update(null, null, null, iconUrl, null, request.OpensInApp, false, request.IsActive, nextSortOrder);

        // The link is saved before notifying, so a failure while adding throws before any
        // notification is built.
        await _repository.AddAsync(link, cancellationToken);

        // Notify users of new link
        await _entityNotificationService.NotifyEntityCreatedAsync(
            link,
            link.OperatorId,
            new EntityNotificationConfig
            {
                Title = "New link available",
                BodyTemplate = "A new link '{Title}' is now available.",
                Module = "Link",
                MessageType = "Update",
                BuildData = entity =>
                {
                    // These callbacks cast back to OperatorLink, which holds as long as the
                    // service passes in the same entity given as the first argument.
                    var l = (OperatorLink)entity;
                    var data = new Dictionary<string, string>
                    {
                        { "link_id", l.Id.ToString() },
                        { "link_title", l.Title },
                        { "link_url", l.Url }
                    };
                    // Category is added only when it has text, so uncategorized links produce no
                    // link_category key.
                    if (!string.IsNullOrEmpty(l.Category))
                        data["link_category"] = l.Category;
                    return data;
                },
                GetImageUrl = entity => ((OperatorLink)entity).IconUrl,
                GetActionUrl = entity => ((OperatorLink)entity).Url,
                ShouldNotify = entity => ((OperatorLink)entity).IsActive
            },
            cancellationToken);

        return link.Id;
    }

    /// <summary>
    /// Reads the whole upload into memory, Base64-encodes it and wraps it in a data URI using the
    /// file's reported content type. For example, an image/png file becomes
    /// "data:image/png;base64,...". The string the storage service returns becomes the link's
    /// IconUrl.
    /// </summary>
    private async Task<string> UploadImageAsync<T>(IFormFile file, CancellationToken cancellationToken)
        where T : class
    {
        await using var stream = file.OpenReadStream();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, cancellationToken);
        
        // Create data URI format: data:contentType;base64,base64String
        var base64String = Convert.ToBase64String(ms.ToArray());
        var dataUri = $"data:{file.ContentType};base64,{base64String}";
        
        var request = new FileUploadRequest
        {
            Name = file.FileName,
            Extension = Path.GetExtension(file.FileName),
            Data = dataUri
        };
        return await _fileStorage.UploadAsync<T>(request, FileType.Image, cancellationToken);
    }
}

/// <summary>
/// Selects the single link with the highest SortOrder for one operator. The tenant condition is
/// added only when the tenant id is non-empty; otherwise only the operator condition is applied
/// here.
/// </summary>
public class LatestOperatorLinkSpecification : Specification<OperatorLink>, ISingleResultSpecification<OperatorLink>
{
    public LatestOperatorLinkSpecification(string tenantId, Guid operatorId)
    {
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(l => l.TenantId == tenantId);
        }
        
        Query.Where(l => l.OperatorId == operatorId)
             .OrderByDescending(l => l.SortOrder)
             .Take(1);
    }
}
