/*
 * Serves HTTP endpoints that read Jotform forms, form details, submissions and reports, and update
 * a form's flags. Each action copies its route and query values into a request object. It passes
 * that object, a fixed success message and the cancellation token to an inherited execute helper,
 * which produces the response. Reads require the View permission on Forms, and the flags update
 * requires Update. The controller keeps no state between calls, so actions can be called in any
 * order.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Forms;
using Pelrilia.Infrastructure.Auth.Permissions;

namespace Pelrilia.Host.Controllers.Forms;

/// <summary>
/// Inherits the FormsApi and ApiVersionNeutral attributes from FormsBaseController, so none of
/// these actions declares its own API version.
/// </summary>
public class JotFormsController : FormsBaseController
{
    /// <summary>
    /// ASP.NET Core routing ranks the literal segment list above the {formId} template, so GET list
    /// reaches this action and not GetFormDetailsAsync with formId set to list.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission(ActionConst.View, ResourceConst.Forms)]
    [OpenApiOperation("Get all forms from Jotform account.", "")]
    [ProducesResponseType(typeof(ApiResponse<JotformFormsListResponseDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetFormsAsync(
        [FromQuery] Guid? operatorId = null,
        [FromQuery] int offset = 0,
        [FromQuery] int limit = 100,
        [FromQuery] bool forceRefresh = false,
        [FromQuery] bool? isTraining = null,
        [FromQuery] bool? isForm = null,
        CancellationToken cancellationToken = default)
    {
        // A missing operatorId becomes Guid.Empty, while the two flags stay null, so the request
        // can tell an omitted filter from an explicit false. With no query string at all, the
        // request carries Offset 0, Limit 100 and ForceRefresh false.
        var request = new GetJotformFormsRequest
        {
            OperatorId = operatorId ?? Guid.Empty,
            Offset = offset,
            Limit = limit,
            ForceRefresh = forceRefresh,
            IsTraining = isTraining,
            IsForm = isForm,
        };
        // The second type argument fixes the payload type of the success response, matching the
        // 200 response declared above.
        return await ExecuteTypedRequestAsync<GetJotformFormsRequest, JotformFormsListResponseDto>(
            request,
            "Forms retrieved successfully.",
            cancellationToken);
    }

    [HttpGet("{formId}")]
    [MustHavePermission(ActionConst.View, ResourceConst.Forms)]
    [OpenApiOperation("Get form details by ID including analytics.", "")]
    [ProducesResponseType(typeof(ApiResponse<JotformFormDetailsDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetFormDetailsAsync(
        string formId,
        [FromQuery] Guid operatorId,
        CancellationToken cancellationToken = default)
    {
        // operatorId is a non-nullable Guid, so if the query omits it, model binding leaves
        // Guid.Empty and does not reject the request.
        var request = new GetJotformFormDetailsRequest 
        { 
            FormId = formId,
            OperatorId = operatorId
        };
        return await ExecuteTypedRequestAsync<GetJotformFormDetailsRequest, JotformFormDetailsDto>(
            request,
            "Form details retrieved successfully.",
            cancellationToken);
    }

    [HttpGet("{formId}/submissions")]
    [MustHavePermission(ActionConst.View, ResourceConst.Forms)]
    [OpenApiOperation("Get submissions for a specific form.", "")]
    [ProducesResponseType(typeof(ApiResponse<JotformSubmissionsListDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetFormSubmissionsAsync(
        string formId,
        [FromQuery] Guid operatorId,
        [FromQuery] int offset = 0,
        [FromQuery] int limit = 100,
        [FromQuery] string? orderBy = null,
        CancellationToken cancellationToken = default)
    {
        // Offset and Limit default to 0 and 100, as in the forms list; OrderBy stays null when not
        // supplied and is passed on unchanged.
        var request = new GetFormSubmissionsRequest
        {
            OperatorId = operatorId,
            FormId = formId,
            Offset = offset,
            Limit = limit,
            OrderBy = orderBy
        };
        return await ExecuteTypedRequestAsync<GetFormSubmissionsRequest, JotformSubmissionsListDto>(
            request,
            "Form submissions retrieved successfully.",
            cancellationToken);
    }

    /// <summary>
    /// The literal first segment keeps this template apart from {formId}/submissions:
    /// submissions/abc matches here, while abc/submissions reaches GetFormSubmissionsAsync.
    /// </summary>
    [HttpGet("submissions/{submissionId}")]
    [MustHavePermission(ActionConst.View, ResourceConst.Forms)]
    [OpenApiOperation("Get a specific submission by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<JotformSubmissionDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetSubmissionAsync(
        string submissionId,
        [FromQuery] Guid operatorId,
        CancellationToken cancellationToken = default)
    {
        var request = new GetSubmissionRequest
        {
            SubmissionId = submissionId,
            OperatorId = operatorId
        };
        return await ExecuteTypedRequestAsync<GetSubmissionRequest, JotformSubmissionDto>(
            request,
            "Submission retrieved successfully.",
            cancellationToken);
    }

    [HttpGet("{formId}/reports")]
    [MustHavePermission(ActionConst.View, ResourceConst.Forms)]
    [OpenApiOperation("Get reports/analytics for a specific form.", "")]
    [ProducesResponseType(typeof(ApiResponse<JotformReportsListDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetFormReportsAsync(
        string formId,
        [FromQuery] Guid operatorId,
        CancellationToken cancellationToken = default)
    {
        // Only the form and the operator identify the reports; no paging values are sent.
        var request = new GetFormReportsRequest
        {
            FormId = formId,
            OperatorId = operatorId
        };
        return await ExecuteTypedRequestAsync<GetFormReportsRequest, JotformReportsListDto>(
            request,
            "Form reports retrieved successfully.",
            cancellationToken);
    }

    /// <summary>
    /// This is the only write action here and the only one guarded by the Update permission rather
    /// than View.
    /// </summary>
    [HttpPut("{formId}/flags")]
    [MustHavePermission(ActionConst.Update, ResourceConst.Forms)]
    [OpenApiOperation("Update form flags (IsTraining, IsForm).", "")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> UpdateFormFlagsAsync(
        string formId,
        [FromBody] UpdateJotformFormFlagsRequest request,
        CancellationToken cancellationToken = default)
    {
        // The route value overwrites any FormId sent in the body, so the URL decides which form is
        // changed; it must be set before the request is sent.
        request.FormId = formId;
        // The untyped helper returns no payload, matching the plain ApiResponse declared for
        // status 200.
        return await ExecuteRequestAsync<UpdateJotformFormFlagsRequest>(
            request,
            "Form flags updated successfully.",
            cancellationToken);
    }

}
