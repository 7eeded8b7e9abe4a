using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Service for managing operator default roles.
/// Each operator should have a default role that is used when creating publication categories.
/// </summary>
public interface IOperatorDefaultRoleService : IScopedService
{
    /// <summary>
    /// Ensures that an operator has a default role. If one doesn't exist, creates it.
    /// The default role is typically named "{OperatorName}" or "DefaultRole" if operator name is not available.
    /// Returns the role information so the calling code can determine if it was created and needs synchronization.
    /// </summary>
    /// <param name="operatorId">The ID of the operator</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Information about the default role, including whether it was just created</returns>
    Task<OperatorDefaultRoleInfo> EnsureDefaultRoleAsync(Guid operatorId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the default role for mapping purposes, trying multiple sources:
    /// 1. OperatorRole table (where IFlyIsDefault = true)
    /// 2. RoleSyncMapping table (where IsDefault = true)
    /// 3. Falls back to EnsureDefaultRoleAsync if none found (creates default after sync)
    /// </summary>
    /// <param name="operatorId">The ID of the operator</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The default role for mapping</returns>
    Task<OperatorDefaultRoleInfo> GetDefaultRoleForDocumentMappingAsync(Guid operatorId, CancellationToken cancellationToken = default);
}
