// Stand-in for the licence server API that the licence client posts to under Licensing:ApiBaseUrl
// (trials, subscriptions/activate, device-authorizations and their token, activation refresh and
// deactivate). It grants nothing: every call is refused with HTTP 403 and an error body
// {code, title}, which the client turns into LicenseApiException with the title as its message.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BelviFen.CloudStandIn;

public static class LicenceApi
{
    public const string Refusal = "Serwer licencji (stand-in) odmawia: ta instalacja nie może otrzymać licencji ani wersji próbnej.";

    public static void Map(WebApplication app)
        => app.MapPost("/licensing/api/v1/{**operation}", () => Results.Json(new { code = "license_refused", title = Refusal }, statusCode: StatusCodes.Status403Forbidden));
}
