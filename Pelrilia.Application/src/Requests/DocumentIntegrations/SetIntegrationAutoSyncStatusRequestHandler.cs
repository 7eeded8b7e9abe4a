/*
 * Turns automatic syncing of a document integration on or off and reconciles its recurring sync
 * job with the new state. Lookup, the ownership check for non-admins and saving follow the same
 * order as in the active-status handler. The scheduler is called only after the save. Because the
 * decision checks both flags, enabling auto sync on an inactive integration still removes the job
 * rather than scheduling it.
 */
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Application.Common.Exceptions;
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class SetIntegrationAutoSyncStatusRequestHandler : IRequestHandler<SetIntegrationAutoSyncStatusRequest, Guid>
{
	private readonly IRepository<DocumentIntegration> _repository;
	private readonly ICurrentUser _currentUser;
	private readonly IUserService _userService;
	private readonly IRecurringJobScheduler _recurringJobScheduler;

	public SetIntegrationAutoSyncStatusRequestHandler(
		IRepository<DocumentIntegration> repository,
		ICurrentUser currentUser,
		IUserService userService,
		IRecurringJobScheduler recurringJobScheduler)
	{
		_repository = repository;
		_currentUser = currentUser;
		_userService = userService;
		_recurringJobScheduler = recurringJobScheduler;
	}

	public async Task<Guid> Handle(SetIntegrationAutoSyncStatusRequest request, CancellationToken cancellationToken)
	{
		GetDocumentIntegrationByIdSpecification spec = new GetDocumentIntegrationByIdSpecification(
			request.IntegrationId,
			_currentUser.GetTenant());
		DocumentIntegration? integration = await _repository.FirstOrDefaultAsync(spec, cancellationToken);

		if (integration is null)
		{
			throw new NotFoundException("Integration not found.");
		}

		// If not Admin, ensure user can only modify integrations from their own operator
		if (!_currentUser.IsInRole("Admin"))
		{
			Guid currentUserOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
				_currentUser,
				_userService,
				cancellationToken);
			DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, currentUserOperatorId, integration);
		}

		integration.SetAutoSync(request.IsAutoSync);
		// Saved before any scheduler call, so a failed save leaves the schedule as it was.
		await _repository.UpdateAsync(integration, cancellationToken);

		// Manage Hangfire recurring job
		if (integration.IsActive && integration.IsAutoSync)
		{
			// Interval and tenant are taken from the stored integration, not from the request.
			_recurringJobScheduler.ScheduleSyncJob(
				integration.Id,
				integration.TenantId,
				integration.SyncIntervalMinutes);
		}
		else
		{
			// Reached when either flag is off, for example auto sync enabled on an inactive
			// integration.
			_recurringJobScheduler.UnscheduleSyncJob(integration.Id);
		}

		return integration.Id;
	}
}
