/*
 * Ardalis specification that matches a contact with the given operator, type and grid position,
 * while leaving out the contact whose Id is the excluded one.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class ContactByGridPositionExcludingIdSpecification : Specification<OperatorContact>, ISingleResultSpecification<OperatorContact>
{
    public ContactByGridPositionExcludingIdSpecification(Guid operatorId, string type, int gridPosition, Guid excludeId)
    {
        Query.Where(c => c.OperatorId == operatorId && c.Type == type && c.GridPosition == gridPosition && c.Id != excludeId);
    }
}
