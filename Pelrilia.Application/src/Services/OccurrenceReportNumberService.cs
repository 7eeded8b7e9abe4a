using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Services;

/// <summary>
/// Hands out report numbers that count up per operator and per calendar year (UTC), starting again
/// at 1 for each new year.
/// </summary>
public class OccurrenceReportNumberService : IOccurrenceReportNumberService, ITransientService
{
    private readonly IRepository<OccurrenceReportSequence> _sequenceRepository;
    private readonly ILogger<OccurrenceReportNumberService> _logger;

    public OccurrenceReportNumberService(
        IRepository<OccurrenceReportSequence> sequenceRepository,
        ILogger<OccurrenceReportNumberService> logger)
    {
        _sequenceRepository = sequenceRepository;
        _logger = logger;
    }

    /// <summary>
    /// Generate next unique report number
    /// </summary>
    public async Task<string> GenerateNextReportNumberAsync(Guid operatorId, CancellationToken cancellationToken = default)
    {
        // The year is read once, so the sequence lookup and the new row both use the same year
        // even if the call runs across midnight on New Year.
        var currentYear = DateTime.UtcNow.Year;
            
        try
        {
            // Try to get existing sequence for this operator and year
            var existingSequenceSpec = new GetOperatorYearSequenceSpecification(operatorId, currentYear);
            var existingSequence = await _sequenceRepository.FirstOrDefaultAsync(existingSequenceSpec, cancellationToken);
                
            // The first report of the year creates the row with a count of 0 and advances it
            // before saving, so the first number issued is 1.
            if (existingSequence == null)
            {
                // Create new sequence
                var newSequence = new OccurrenceReportSequence(operatorId, currentYear, 0);
                newSequence.GetNextSequence();
                await _sequenceRepository.AddAsync(newSequence, cancellationToken);
                    
                var reportNumber = newSequence.GenerateReportNumber();
                _logger.LogInformation("Created new report sequence for operator {OperatorId} year {Year}: {ReportNumber}", 
                    operatorId, currentYear, reportNumber);
                    
                return reportNumber;
            }
                
            // Get next sequence number
            existingSequence.GetNextSequence();
            // Read, increment and save are separate steps, so the count stays unique only if the
            // store rejects or serialises concurrent writes to the same row.
            await _sequenceRepository.UpdateAsync(existingSequence, cancellationToken);
                
            var nextReportNumber = existingSequence.GenerateReportNumber();
            _logger.LogInformation("Generated next report number for operator {OperatorId} year {Year}: {ReportNumber}", 
                operatorId, currentYear, nextReportNumber);
                
            return nextReportNumber;
        }
        catch (Exception ex)
        {
            // Any failure, a cancelled token included, is logged and passed on to the caller.
            _logger.LogError(ex, "Error generating report number for operator {OperatorId} year {Year}", 
                operatorId, currentYear);
                
            throw;
        }
    }

    /// <summary>
    /// Get current sequence number for operator and year
    /// </summary>
    public async Task<int> GetCurrentSequenceAsync(Guid operatorId, int year, CancellationToken cancellationToken = default)
    {
        // Errors come back as 0, which cannot be told apart from a year that has no sequence row
        // yet.
        try
        {
            var spec = new GetOperatorYearSequenceSpecification(operatorId, year);
            var sequence = await _sequenceRepository.FirstOrDefaultAsync(spec, cancellationToken);
            return sequence?.CurrentSequence ?? 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting current sequence for operator {OperatorId} year {Year}", 
                operatorId, year);
            return 0;
        }
    }
}
