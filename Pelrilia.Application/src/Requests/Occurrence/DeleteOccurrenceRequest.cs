/*
 * MediatR request carrying an occurrence id for deletion; its handler answers with a Guid.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Occurrence
{
    public class DeleteOccurrenceRequest : IRequest<Guid>
    {
        /// <summary>
        /// Get-only, so the id is fixed once constructed.
        /// </summary>
        public Guid Id { get; }

        public DeleteOccurrenceRequest(Guid id)
        {
            Id = id;
        }
    }
}
