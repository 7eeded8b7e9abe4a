/*
 * Carries the input for creating a bulletin (an operator id, a title and an uploaded form file),
 * sent through MediatR and answered with a Guid.
 */
using System;
using Microsoft.AspNetCore.Http;
using MediatR;
using System.Text.Json.Serialization;

namespace Pelrilia.Application.Requests.Publication.Bulletins
{
    public class CreateBulletinRequest : IRequest<Guid>
    {
        public Guid OperatorId { get; set; }
        public string Title { get; set; }
        public IFormFile File { get; set; }
    }
}
