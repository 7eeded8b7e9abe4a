/*
 * Cancels the recent in-progress sync of a document integration for the current user. The
 * integration is loaded for the caller's tenant, non-admins must own it through their operator,
 * and then the active sync log is located. If that log holds a background job id, the job's state
 * is read and, unless the job has finished, the job is deleted. Whatever happens to the job, the
 * log is marked cancelled and saved.
 */
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Application.Common.Exceptions;
using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class CancelDocumentSyncRequestHandler : IRequestHandler<CancelDocumentSyncCommand, bool>
{
	private readonly IRepository<DocumentIntegration> _repository;
	private readonly IRepository<DocumentSyncLog> _syncLogRepository;
	private readonly IJobService _jobService;
	private readonly IJobManagementService _jobManagementService;
	private readonly ICurrentUser _currentUser;
	private readonly IUserService _userService;
	private readonly ILogger<CancelDocumentSyncRequestHandler> _logger;

	public CancelDocumentSyncRequestHandler(
		IRepository<DocumentIntegration> repository,
		IRepository<DocumentSyncLog> syncLogRepository,
		IJobService jobService,
		IJobManagementService jobManagementService,
		ICurrentUser currentUser,
		IUserService userService,
		ILogger<CancelDocumentSyncRequestHandler> logger)
	{
		_repository = repository;
		_syncLogRepository = syncLogRepository;
		_jobService = jobService;
		_jobManagementService = jobManagementService;
		_currentUser = currentUser;
		_userService = userService;
		_logger = logger;
	}

	public async Task<bool> Handle(CancelDocumentSyncCommand request, CancellationToken cancellationToken)
	{
		GetDocumentIntegrationByIdSpecification spec = new GetDocumentIntegrationByIdSpecification(
			request.IntegrationId,
			_currentUser.GetTenant());
		DocumentIntegration? integration = await _repository.FirstOrDefaultAsync(spec, cancellationToken);

		if (integration is null)
		{
			throw new NotFoundException("Integration not found.");
		}

		// If not Admin, ensure user can only cancel syncs for their own operator
		if (!_currentUser.IsInRole("Admin"))
		{
			Guid currentUserOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
				_currentUser,
				_userService,
				cancellationToken);
			DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, currentUserOperatorId, integration);
		}

		// Sync kan pågå inom de senaste 2 timmarna
		DateTime recentCutoff = DateTime.UtcNow.AddHours(-2);

		// Hitta pågående sync för denna integration
		GetRecentActiveSyncLogSpecification activeSyncSpec = new GetRecentActiveSyncLogSpecification(
			request.IntegrationId,
			recentCutoff);
		// At 14:00 UTC the cutoff is 12:00, so a sync older than that counts as absent and the
		// request fails with NotFoundException.
		DocumentSyncLog? activeSync = await _syncLogRepository.FirstOrDefaultAsync(activeSyncSpec, cancellationToken);

		if (activeSync is null)
		{
			throw new NotFoundException("No active sync found for this integration.");
		}

		// Försök ta bort Hangfire-jobbet om det finns
		bool jobDeleted = false;
		// Read before deletion so the logs show the state that decided which branch ran.
		string? jobStateBeforeDelete = null;
		// A null or empty job id skips job handling, so jobDeleted stays false and the hedged
		// cancel reason is used.
		if (!string.IsNullOrEmpty(activeSync.JobId))
		{
			try
			{
				JobInfoDto? jobInfo = await _jobManagementService.GetJobByIdAsync(activeSync.JobId, cancellationToken);
				jobStateBeforeDelete = jobInfo?.State;

				// Försök ta bort jobbet om det är i ett aktivt state (Scheduled, Enqueued, Processing, Awaiting)
				if (jobInfo is not null && jobInfo.State is not ("Succeeded" or "Failed" or "Deleted"))
				{
					// Reached only for a known job outside the terminal states. A null job info
					// takes the else branch, so nothing is deleted and the logged state is null.
					jobDeleted = _jobService.Delete(activeSync.JobId);
					if (jobDeleted)
					{
						_logger.LogInformation("Deleted Hangfire job {JobId} (state: {State}) for sync log {SyncLogId}",
							activeSync.JobId, jobStateBeforeDelete, activeSync.Id);
					}
					else
					{
						_logger.LogWarning("Failed to delete Hangfire job {JobId} (state: {State}) for sync log {SyncLogId} - job may be currently running",
							activeSync.JobId, jobStateBeforeDelete, activeSync.Id);
					}
				}
				else
				{
					_logger.LogInformation("Job {JobId} is already in {State} state, marking sync log as cancelled",
						activeSync.JobId, jobStateBeforeDelete);
				}
			}
			catch (Exception ex)
			{
				// Any exception here, including one from a cancelled token, is logged and
				// swallowed, so the log is still cancelled.
				_logger.LogError(ex, "Error deleting Hangfire job {JobId} for sync log {SyncLogId}",
					activeSync.JobId, activeSync.Id);
				// Fortsätt med att markera som cancelled även om jobborttagningen misslyckas
			}
		}
		else
		{
			_logger.LogWarning("Sync log {SyncLogId} does not have a job ID stored - job may have already started or completed",
				activeSync.Id);
		}

		// Markera sync som avbruten
		activeSync.Cancel(DateTime.UtcNow, jobDeleted ? "Sync cancelled by user" : "Sync cancelled by user (job may have already completed)");
		// The reason chosen above depends only on jobDeleted, so finished, unknown and undeletable
		// jobs all get the hedged wording.
		await _syncLogRepository.UpdateAsync(activeSync, cancellationToken);

		_logger.LogInformation("Cancelled sync log {SyncLogId} for integration {IntegrationId}. Job deleted: {JobDeleted}",
			activeSync.Id, request.IntegrationId, jobDeleted);
		// Always true when reached; failures surface as exceptions instead.
		return true;
	}
}
