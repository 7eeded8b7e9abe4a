using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Service for generating sequential occurrence report (PO) numbers per operator.
/// Format: PO0001, PO0002, PO0003, etc.
/// </summary>
public interface IOccurrenceReportNumberService : ITransientService
{
    /// <summary>
    /// Generates the next sequential PO number for an operator.
    /// Thread-safe and ensures no duplicates.
    /// </summary>
    /// <param name="operatorId">The operator ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The next PO number (e.g., "PO0001")</returns>
    Task<string> GenerateNextReportNumberAsync(Guid operatorId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current sequence number for an operator and year.
    /// </summary>
    /// <param name="operatorId">The operator ID</param>
    /// <param name="year">The year</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The current sequence number</returns>
    Task<int> GetCurrentSequenceAsync(Guid operatorId, int year, CancellationToken cancellationToken = default);
}
