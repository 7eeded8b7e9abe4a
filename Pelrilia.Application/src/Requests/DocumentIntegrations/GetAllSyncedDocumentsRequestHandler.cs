/*
 * Lists synced documents as a page of DTOs, narrowing the query in three steps before it runs. The
 * operator filter is forced to the caller's own operator for non-admins, while admins may pass one
 * or fall back to an operator claim. A document-id set then combines the caller's document access
 * with an optional role filter, where null means the access service imposed no restriction. After
 * loading, each DTO gets its assigned roles from a separate lookup.
 */
using Pelrilia.Application.Common.Exceptions;
using MediatR;
using Mapster;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetAllSyncedDocumentsRequestHandler : IRequestHandler<GetAllSyncedDocumentsRequest, PaginationResponse<SyncedDocumentDto>>
{
	private readonly IReadRepository<SyncedDocument> _repository;
	private readonly ICurrentUser _currentUser;
	private readonly IUserService _userService;
	private readonly IUserDocumentAccessService _documentAccessService;
	private readonly IDocumentAssignedRolesLookup _documentAssignedRolesLookup;

	public GetAllSyncedDocumentsRequestHandler(
		IReadRepository<SyncedDocument> repository,
		ICurrentUser currentUser,
		IUserService userService,
		IUserDocumentAccessService documentAccessService,
		IDocumentAssignedRolesLookup documentAssignedRolesLookup)
	{
		_repository = repository;
		_currentUser = currentUser;
		_userService = userService;
		_documentAccessService = documentAccessService;
		_documentAssignedRolesLookup = documentAssignedRolesLookup;
	}

	public async Task<PaginationResponse<SyncedDocumentDto>> Handle(GetAllSyncedDocumentsRequest request, CancellationToken cancellationToken)
	{
		// Get operatorId from request or from current user
		Guid? operatorId = request.OperatorId;

		// If not Admin, ensure user can only see documents from their own operator
		if (!_currentUser.IsInRole("Admin"))
		{
			Guid currentUserOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
				_currentUser,
				_userService,
				cancellationToken);

			// A non-admin asking for another operator is rejected. Asking for none, or for their
			// own, ends with the filter set to their own operator.
			if (operatorId.HasValue && operatorId.Value != currentUserOperatorId)
			{
				throw new UnauthorizedException("You can only list synced documents for your own operator.");
			}

			operatorId = currentUserOperatorId;
		}
		else
		{
			// For Admin, if operatorId not provided in request, try to get from JWT operator claim
			if (!operatorId.HasValue)
			{
				string? operatorIdClaim = _currentUser.GetOperatorId();
				// A missing or non-Guid claim leaves operatorId null, and that null goes to the
				// specification as is.
				if (!string.IsNullOrEmpty(operatorIdClaim) && Guid.TryParse(operatorIdClaim, out Guid parsedOperatorId))
				{
					operatorId = parsedOperatorId;
				}
			}
		}

		// Restrictive users may only list documents they have access to; admins and full-access users see all.
		HashSet<Guid>? allowedIds = null;
		// allowedIds stays null for unrestricted users, which is distinct from an empty set.
		if (!await _documentAccessService.HasUnrestrictedDocumentAccessAsync(cancellationToken).ConfigureAwait(false))
		{
			allowedIds = await _documentAccessService
				.GetAllowedDocumentIdsAsync(cancellationToken)
				.ConfigureAwait(false);
		}

		string? tenant = _currentUser.GetTenant();

		HashSet<Guid>? intersectedAllowed = allowedIds;
		// A whitespace-only RoleId counts as no role filter.
		if (!string.IsNullOrWhiteSpace(request.RoleId))
		{
			// Without a tenant the result is an empty set rather than null, replacing any access
			// set.
			if (string.IsNullOrEmpty(tenant))
			{
				// No tenant claim: documents have no role rows in this app; return empty.
				intersectedAllowed = [];
			}
			else
			{
				HashSet<Guid> roleDocIds = await _documentAssignedRolesLookup
					.GetDocumentIdsForRoleAsync(request.RoleId.Trim(), tenant, cancellationToken)
					.ConfigureAwait(false);

				// With access {A, B, C} and role documents {B, C, D} the result is {B, C}. With
				// unrestricted access, the role's documents are used alone.
				intersectedAllowed = allowedIds is null
					? roleDocIds
					: allowedIds.Where(roleDocIds.Contains).ToHashSet();
			}
		}

		// The same specification drives both the page query and the count. A missing tenant is
		// passed as an empty string.
		GetAllSyncedDocumentsSpecification spec = new(request, tenant ?? string.Empty, operatorId, intersectedAllowed);

		List<SyncedDocument> documents = await _repository.ListAsync(spec, cancellationToken);
		int totalCount = await _repository.CountAsync(spec, cancellationToken);

		List<SyncedDocumentDto> dtos = documents.Adapt<List<SyncedDocumentDto>>();

		// Enrich with role assignments by document Id (off entity for reliability)
		if (!string.IsNullOrEmpty(tenant) && dtos.Count > 0)
		{
			Dictionary<Guid, List<DocumentAssignedRoleDto>> assignedRolesByDocumentId = await _documentAssignedRolesLookup
				.GetRolesByDocumentIdsAsync(dtos.Select(d => d.Id).ToList(), tenant, cancellationToken)
				.ConfigureAwait(false);

			foreach (SyncedDocumentDto dto in dtos)
			{
				// Documents without role rows get an empty list. With no tenant, AssignedRoles
				// stays as Mapster mapped it.
				dto.AssignedRoles = assignedRolesByDocumentId.TryGetValue(dto.Id, out List<DocumentAssignedRoleDto>? list)
					? list
					: new List<DocumentAssignedRoleDto>();
			}
		}

		return new PaginationResponse<SyncedDocumentDto>(dtos, totalCount, request.PageNumber, request.PageSize);

	}
}
