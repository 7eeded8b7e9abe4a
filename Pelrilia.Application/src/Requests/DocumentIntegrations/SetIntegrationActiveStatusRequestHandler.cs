/*
 * Switches a document integration on or off and keeps its recurring sync job in line with the
 * result. The integration is looked up for the caller's tenant, and non-admins must own it through
 * their operator. The new flag is saved before the scheduler is touched. The job is scheduled only
 * when the integration is both active and set to auto sync, and is removed otherwise.
 */
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Application.Common.Exceptions;
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class SetIntegrationActiveStatusRequestHandler : IRequestHandler<SetIntegrationActiveStatusRequest, Guid>
{
	private readonly IRepository<DocumentIntegration> _repository;
	private readonly ICurrentUser _currentUser;
	private readonly IUserService _userService;
	private readonly IRecurringJobScheduler _recurringJobScheduler;

	public SetIntegrationActiveStatusRequestHandler(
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

	public async Task<Guid> Handle(SetIntegrationActiveStatusRequest request, CancellationToken cancellationToken)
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

		integration.SetActive(request.IsActive);
		// Persisting comes first, so if saving throws, the scheduler is left untouched.
		await _repository.UpdateAsync(integration, cancellationToken);

		// The recurring job runs only while the integration is both active and set to auto sync.
		if (integration.IsActive && integration.IsAutoSync)
		{
			// Tenant and interval come from the stored integration, not from the request.
			_recurringJobScheduler.ScheduleSyncJob(integration.Id, integration.TenantId, integration.SyncIntervalMinutes);
		}
		else
		{
			// Deactivating removes the job even with auto sync still on: IsActive false with
			// IsAutoSync true ends here.
			_recurringJobScheduler.UnscheduleSyncJob(integration.Id);
		}

		return integration.Id;
	}
}
