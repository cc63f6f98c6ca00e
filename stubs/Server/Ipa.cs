// Stand-in for the data platform's quantitative analytics REST endpoint:
// POST /data/quantitative-analytics/v1/financial-contracts with {universe, fields?, outputs?} (bearer
// token required). Answers are computed by IpaPricing from the request; a request without a universe
// or with an unknown output gets the platform's 400 error reply.
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class Ipa
    {
        public const string FinancialContractsPath = "/data/quantitative-analytics/v1/financial-contracts";

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapPost(FinancialContractsPath, FinancialContractsAsync).RequireBearer();
        }

        private static async Task<IResult> FinancialContractsAsync(HttpContext ctx, ServerState state)
        {
            var request = await Reply.ReadJsonAsync(ctx.Request).ConfigureAwait(false) as JObject;
            var error = IpaPricing.Validate(request);
            if (error != null)
            {
                return Reply.Error(StatusCodes.Status400BadRequest, error);
            }
            return Reply.Json(IpaPricing.Reply(state, request));
        }
    }
}
