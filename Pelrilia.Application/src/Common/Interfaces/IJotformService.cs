using Pelrilia.Application.Dto;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Service for interacting with the Jotform API and integration
/// </summary>
public interface IJotformService : IScopedService
{
    /// <summary>
    /// Get Jotform forms for operator with pagination (database first, with API fallback)
    /// </summary>
    Task<JotformFormsListResponseDto> GetFormsAsync(
        Guid operatorId,
        int offset = 0,
        int limit = 100,
        bool forceRefresh = false,
        bool? isTraining = null,
        bool? isForm = null,
        string? apiKey = null,
        string? baseUrl = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Sync forms from Jotform API to database
    /// </summary>
    Task<(int formsCount, int limitLeft)> SyncFormsFromApiAsync(
        Guid operatorId,
        string apiKey,
        string baseUrl,
        string? teamId = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get Jotform form details
    /// </summary>
    Task<JotformFormDetailsDto> GetFormDetailsAsync(
        string formId,
        Guid operatorId,
        string apiKey,
        string baseUrl,
        string? teamId = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get form submissions with pagination
    /// </summary>
    Task<JotformSubmissionsListDto> GetFormSubmissionsAsync(
        string formId,
        Guid operatorId,
        int offset = 0,
        int limit = 100,
        Dictionary<string, string>? filter = null,
        string? orderBy = null,
        string? apiKey = null,
        string? baseUrl = null,
        string? teamId = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get individual submission details
    /// </summary>
    Task<JotformSubmissionDto> GetSubmissionAsync(
        string submissionId,
        Guid operatorId,
        string apiKey,
        string baseUrl,
        string? teamId = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get form reports/analytics
    /// </summary>
    Task<JotformReportsListDto> GetFormReportsAsync(
        string formId,
        Guid operatorId,
        string apiKey,
        string baseUrl,
        string? teamId = null,
        CancellationToken cancellationToken = default);
}
