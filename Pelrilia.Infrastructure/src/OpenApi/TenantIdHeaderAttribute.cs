/*
 * Adds an optional "tenantid" header parameter to the OpenAPI description of each action marked
 * with tenantidHeaderAttribute. The processor runs once per operation while NSwag builds the
 * document. It looks for the attribute in the endpoint metadata and leaves every other operation
 * unchanged.
 */
using NSwag;
using NSwag.Generation.AspNetCore;
using NSwag.Generation.Processors;
using NSwag.Generation.Processors.Contexts;
using Pelrilia.Infrastructure.Multitenancy;

namespace Pelrilia.Infrastructure.OpenApi;

/// <summary>
/// Marks an action that takes the tenant from the "tenantid" header; the OpenAPI document lists
/// the header on it.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class tenantidHeaderAttribute : Attribute
{
}

internal class TenantIdHeaderProcessor : IOperationProcessor
{
    public bool Process(OperationProcessorContext context)
    {
        // Only ASP.NET Core contexts carry endpoint metadata. An attribute on either the class or
        // the method shows up there.
        if (context is AspNetCoreOperationProcessorContext aspContext
            && aspContext.ApiDescription.ActionDescriptor.EndpointMetadata.OfType<tenantidHeaderAttribute>().Any())
        {
            context.OperationDescription.Operation.Parameters.Add(new OpenApiParameter
            {
                Name = CurrentTenant.TenantHeader,
                Kind = OpenApiParameterKind.Header,
                Description = "Tenant id; the signed-in user's tenant wins over it.",
                IsRequired = false,
                Schema = new NJsonSchema.JsonSchema { Type = NJsonSchema.JsonObjectType.String }
            });
        }

        // Returning true keeps the operation in the document; NSwag drops an operation whose
        // processor returns false.
        return true;
    }
}
