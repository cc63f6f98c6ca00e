/*
 * Gathers the options of a historical summaries request into one Params object and turns them into
 * an endpoint call. Setters run first and fill RequestParams. GetStream then hands this same
 * definition object to a SummariesStream, while Params.GetDataAsync builds and sends the request
 * itself. The interval also steers live bar building, because SummariesContainer passes
 * Properties.IsInterday() and Properties.View on to the summarizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Mutable builder: each setter overwrites its value in Params and returns this. Daily and
    /// longer intervals (or none) go to the interday-summaries view, the others to
    /// intraday-summaries.
    /// </summary>
    internal class SummariesDefinition : HistoricalPricingDefinition<ISummariesDefinitionParams, SummariesDefinition.Params>, ISummariesDefinition
    {
        /// <summary>
        /// Summaries.Definition() calls this with an empty array, so a definition can start with no
        /// instruments and get them later through Universe.
        /// </summary>
        public SummariesDefinition(params string[] universe)
        {
            // The array is stored as given, with no copy, so a caller who later changes its
            // elements changes the requested universe too.
            RequestParams.Universe = universe;
        }

        public ISummariesDefinition Universe(params string[] universe)
        {
            RequestParams.Universe = universe;
            return this;
        }

        public ISummariesDefinition Universe(IEnumerable<string> universe)
        {
            // ToArray evaluates a lazy sequence once, here, not when the request is sent.
            return Universe(universe.ToArray());
        }

        public ISummariesDefinition Fields(params string[] fields)
        {
            // Fields are stored as View; SummariesContainer passes View to the summarizer as its
            // user definition fields, so this list also shapes the live bars.
            RequestParams.View = fields;
            return this;
        }

        public ISummariesDefinition Fields(IEnumerable<string> fields)
        {
            return Fields(fields.ToArray());
        }

        public ISummariesDefinition Interval(Summaries.Interval interval)
        {
            // Besides the interval query parameter, this choice picks the endpoint view through
            // IsInterday.
            RequestParams.Interval = interval;
            return this;
        }

        public ISummariesDefinition Start(DateTime date)
        {
            // Both overloads end in the same StartDate string; a DateTime is first turned into
            // text by HistoricalPricingRequest.Format.
            return Start(HistoricalPricingRequest.Format(date));
        }

        public ISummariesDefinition Start(string date)
        {
            RequestParams.StartDate = date;
            return this;
        }

        public ISummariesDefinition End(DateTime date)
        {
            return End(HistoricalPricingRequest.Format(date));
        }

        public ISummariesDefinition End(string date)
        {
            RequestParams.EndDate = date;
            return this;
        }

        public ISummariesDefinition Adjustments(params Events.Adjustments[] adjustments)
        {
            RequestParams.Adjustments = adjustments;
            return this;
        }

        public ISummariesDefinition Adjustments(IEnumerable<Events.Adjustments> adjustments)
        {
            return Adjustments(adjustments.ToArray());
        }

        public ISummariesDefinition Count(uint count)
        {
            // Kept as a nullable uint; GetDataAsync passes it to Window as a string, or null when
            // Count was never called.
            RequestParams.MaxCount = count;
            return this;
        }

        public ISummariesDefinition Sessions(params HistoricalPricing.Sessions[] sessions)
        {
            RequestParams.Sessions = sessions;
            return this;
        }

        public ISummariesDefinition Sessions(IEnumerable<HistoricalPricing.Sessions> sessions)
        {
            return Sessions(sessions.ToArray());
        }

        public ISummariesDefinition TimestampLabel(Summaries.TimestampLabel label)
        {
            RequestParams.TimestampLabel = label;
            return this;
        }

        public ISummariesDefinition Qos(HistoricalPricing.Qos qos)
        {
            RequestParams.Qos = qos;
            return this;
        }

        public ISummariesDefinition Service(string service)
        {
            RequestParams.Service = service;
            return this;
        }

        public ISummariesDefinition PinStart(bool pinStart)
        {
            RequestParams.PinStart = pinStart;
            return this;
        }

        public ISummariesDefinition ExtendedParams(JObject extendedParams)
        {
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        public ISummariesDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public ISummariesStream GetStream()
        {
            // Uses the library default session; the overload below takes an explicit one.
            return GetStream(Session.DefaultSession);
        }

        public ISummariesStream GetStream(ISession session)
        {
            // Each call makes a new stream around this very definition object, not a snapshot of
            // its params.
            return new SummariesStream(session, this);
        }

        internal class Params : HistoricalPricingParams, IDataAccessor, ISummariesDefinitionParams
        {
            public string[] Universe { get; internal set; }
            public Summaries.Interval? Interval { get; internal set; }
            public uint? MaxCount { get; internal set; }
            public Summaries.TimestampLabel? TimestampLabel { get; internal set; }
            public string Service { get; internal set; }
            public bool? PinStart { get; internal set; }

            /// <summary>
            /// No interval counts as interday, the view's default being daily bars.
            /// </summary>
            public bool IsInterday()
            {
                // Enum order decides the view: P1D through P1Y are 0 to 6, so P1M (3) is interday,
                // while PT5M (8) and also Event (13) are greater than P1Y and go to
                // intraday-summaries.
                return Interval == null || Interval <= Summaries.Interval.P1Y;
            }

            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                // Each unset option gives null through ?.; the interval goes out as its enum name,
                // for example "PT5M". PinStart is lowered because bool.ToString gives "True" or
                // "False".
                var definition = Window(HistoricalPricingRequest.Definition(session, IsInterday() ? "interday-summaries" : "intraday-summaries", Universe, Closure)
                    .QueryParameter("interval", Interval?.ToString()), MaxCount?.ToString())
                    .QueryParameter("summaryTimestampLabel", TimestampLabel?.ToString())
                    .QueryParameter("qos", Qos?.ToString())
                    .QueryParameter("pinStart", PinStart?.ToString().ToLowerInvariant());
                // ExtendedParams is handed over separately from the query parameters built above.
                return HistoricalPricingRequest.GetDataAsync(definition, ExtendedParams, session, cancellationToken);
            }

            public override string ToString()
            {
                // The doubled braces print literal { and } around the list.
                return $"{{Universe: {HistoricalPricingRequest.Join(Universe)}, Interval: {Interval}, Start: {StartDate}, End: {EndDate}, Count: {MaxCount}, Fields: {HistoricalPricingRequest.Join(View)}}}";
            }
        }
    }
}
