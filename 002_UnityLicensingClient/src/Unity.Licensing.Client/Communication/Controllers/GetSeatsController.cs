using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Ipc.Messages;
using Response = Unity.Licensing.Ipc.Messages.Response;
using GenesisModels = Unity.Licensing.Genesis.Models;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Builds the seat list for an organization from the Genesis service and flags each seat whose id
/// matches an entitlement group id already on this machine.
/// </summary>
internal class GetSeatsController : Controller<GetSeatsRequest>
{
    private readonly IGenesisLicensingService m_GenesisLicensingService;
    private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

    public GetSeatsController(IGenesisLicensingService genesisLicensingService, IEntitlementResolverProvider entitlementResolverProvider)
    {
        m_GenesisLicensingService = genesisLicensingService;
        m_EntitlementResolverProvider = entitlementResolverProvider;
    }
        
    // Make a synchronous call to avoid throwing ApiException if an internal controller method throws
    public override Response HandleRequest(GetSeatsRequest request)
    {
        var genesisRequest = new GenesisModels.GetSeatsRequest
        {
            orgId = request.orgId,
        };

        var seatsResponse = m_GenesisLicensingService.GetSeats(genesisRequest).ConfigureAwait(false).GetAwaiter().GetResult();

        var responseSeats = new List<Seat>();
        // On failure, Seats stays an empty list rather than null, and the status text carries the
        // service error; the code is passed through either way.
        if (seatsResponse.Success)
        {
            var entitlementResolver = m_EntitlementResolverProvider.Resolver;
            // Materialized once so that the Contains check for each seat does not enumerate the
            // resolver again.
            var seatIdsOnCurrentMachine = entitlementResolver.GetAllEntitlementGroupIds().ToList();

            responseSeats.AddRange(seatsResponse.Value.Seats.Select(seat => FromGenesisSeat(seat, seatIdsOnCurrentMachine)));
        }

        var clientResponse = new GetSeatsResponse
        { 
            Seats = responseSeats,
            ResponseCode = seatsResponse.Code,
            ResponseStatus = seatsResponse.Success ? "Successfully processed get seats call" : seatsResponse.Error
        };

        return clientResponse;
    }

    /// <summary>
    /// IsActivatedOnThisMachine is true only when SeatId exactly equals one of the entitlement
    /// group ids on this machine.
    /// </summary>
    private static Seat FromGenesisSeat(GenesisModels.Seat seat, ICollection<string> seatIdsOnCurrentMachine)
    {
        return new Seat
        {
            OrganizationId = seat.OrganizationId,
            OrganizationName = seat.OrganizationName,
            SubscriptionName = seat.SubscriptionName,
            SeatId = seat.SeatId,
            StartDate = seat.StartDate,
            EndDate = seat.EndDate,
            ActivationsLeft = seat.ActivationsLeft,
            IsActivatedOnThisMachine = seatIdsOnCurrentMachine.Contains(seat.SeatId)
        };
    }
}
