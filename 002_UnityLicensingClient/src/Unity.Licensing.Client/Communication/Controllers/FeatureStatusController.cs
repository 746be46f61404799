/*
 * Answers feature-status queries over IPC. Only the Borrow feature is checked: the floating
 * licensing service is asked whether the licensing server allows license borrowing. The
 * constructor tries to initialize that service once and only logs a failure, so later requests
 * still run against it. HandleRequest validates and parses the feature name.
 * GetBorrowFeatureStatus then checks the orchestrator's floating-licensing flag before it queries
 * the service and turns the result into a response code.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Communication.Controllers;

internal class FeatureStatusController : Controller<FeatureStatusRequest>
{
    private readonly ILogger<FeatureStatusController> m_Logger;
    private readonly IFloatingLicensingService m_FloatingLicensingService;
    private readonly ILicensingOrchestrator m_LicensingOrchestrator;

    public FeatureStatusController(
        ILogger<FeatureStatusController> logger,
        IFloatingLicensingService licensingService,
        ILicensingOrchestrator licensingOrchestrator)
    {
        m_LicensingOrchestrator = licensingOrchestrator;
        m_Logger = logger;
        m_FloatingLicensingService = licensingService;

        // A failed initialization does not stop construction. The error message is logged and the
        // controller stays in use.
        if (!m_FloatingLicensingService.TryInitialize(out var errorMessage))
        {
            m_Logger.LogError("Could not initialize the floating licensing service: {ErrorMessage}", errorMessage);
        }
    }

    public override Response HandleRequest(FeatureStatusRequest request)
    {
        // A feature name that is empty or only whitespace is rejected with 1400 before any
        // parsing.
        if (string.IsNullOrWhiteSpace(request.Feature))
        {
            return new FeatureStatusResponse()
            {
                ResponseCode = 1400,
                ResponseStatus = $"Request is missing the required field 'Feature'" 
            };
        }

        // This is the default answer. It is returned both for names that match no Feature member
        // and for members that have no handler in the switch below.
        var response = new FeatureStatusResponse
        {
            ResponseCode = 1404,
            ResponseStatus = $"'{request?.Feature}' feature not implemented"
        };

        // Parsing ignores case, so "borrow" and "BORROW" both select Feature.Borrow.
        if (!Enum.TryParse(request.Feature, true, out Feature selectedFeature))
        {
            return response;
        }

        return selectedFeature switch
        {
            Feature.Borrow => GetBorrowFeatureStatus().GetAwaiter().GetResult(),
            _ => response
        };
    }

    private async Task<FeatureStatusResponse> GetBorrowFeatureStatus()
    {
        // Without floating licensing the service is never queried, and 1412 is returned straight
        // away.
        if (!m_LicensingOrchestrator.IsFloatingLicensingEnabled)
        {
            return new FeatureStatusResponse
            {
                ResponseCode = 1412,
                ResponseStatus = "Floating licensing is not enabled"
            };
        }
		
        var result = await m_FloatingLicensingService.IsBorrowSupported();
        if (!result.Success)
        {
            // The service error is matched by its exact text. The three known messages map to 403,
            // 501 and 502. Any other text, including a slightly different wording of those
            // messages, falls through to 500.
            switch (result.Error)
            {
                case "License borrow is not allowed.":
                    return new FeatureStatusResponse
                    {
                        ResponseCode = 403, 
                        ResponseStatus = "Borrowing licenses is not allowed on the Licensing Server"
                    };
                case "License borrow is not supported.":
                    return new FeatureStatusResponse
                    {
                        ResponseCode = 501,
                        ResponseStatus = "Borrowing licenses is not supported on the Licensing Server"
                    };
                case "The Licensing Server is not healthy, please try again later. If the problem persists, contact an Administrator.":
                    return new FeatureStatusResponse
                    {
                        ResponseCode = 502,
                        ResponseStatus = "The Licensing Server is not healthy, please try again later. If the problem persists, contact an Administrator."
                    };
                default:
                    return new FeatureStatusResponse
                    {
                        ResponseCode = 500,
                        ResponseStatus = "Failed to check for license borrow support"
                    };
            }
        }

        return new FeatureStatusResponse
        {
            ResponseCode = 200,
            ResponseStatus = "Borrowing licenses is allowed on the Licensing Server"
        };
    }
}
