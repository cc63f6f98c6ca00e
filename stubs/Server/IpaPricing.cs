// Stand-in for the data platform's quantitative analytics (financial contracts pricing). Real
// pricing models can't be had here, so each universe item gets a plain, stated computation from
// its own fields, the terms in data/ipa.json and the market of data/instruments.json:
// - Option on an equity (Eti): IntrinsicValue = max(0, S-K) for a call, max(0, K-S) for a put, where
//   S is pricingParameters.underlyingPrice or the underlying's last (else mid) price. A barrier that
//   is knocked (Up: S >= level, Down: S <= level) zeroes an "Out" option and arms an "In" one; a
//   binary pays its notionalAmount (default 1) when S is beyond level (NoTouch: when it is not).
//   MarketValueInDealCcy = +/- value * lotSize (minus for Sell).
// - Option on FX: the same with S the cross's spot (pricingParameters.fxSpotObject, else the mid of
//   the market's "CCY=" quote) and MarketValueInDealCcy = +/- intrinsic * notionalAmount; binaries pay
//   payoutAmount (default notional) when S is beyond trigger, double binaries when S leaves (DoubleOneTouch)
//   or stays within (DoubleNoTouch) [triggerDown, triggerUp].
// - Bond: the fixed coupons from endDate back to the valuation date, discounted at yieldPercent
//   (pricing parameter, else the bond's yield in ipa.json, else its coupon) compounded at the coupon
//   frequency over Act/365 years: DirtyPrice = 100 * sum(CF * (1 + y/f)^(-f*t)) / notional; Accrued is the
//   coupon share since the last coupon date; CleanPrice = DirtyPrice - AccruedPercent; Duration is the
//   PV-weighted mean time. roundingParameters price/yield rounding is applied to the prices/yield.
// Reply: {headers:[{type,name}], data:[row per universe item], statuses:[{code[,message]}]}, each part only
// when asked in "outputs" (default all); columns are "fields" in order, else every computed one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class IpaPricing
    {
        public static readonly string[] Outputs = { "Headers", "Data", "Statuses" };

        /// <summary>Why the request can't be priced at all (a 400), or null.</summary>
        public static string Validate(JObject request)
        {
            if (request == null)
            {
                return "The request body must be a JSON object";
            }
            if (request["universe"] is not JArray universe || universe.Count == 0)
            {
                return "The request must have a non-empty 'universe' array";
            }
            if (request["outputs"] is JArray outputs)
            {
                foreach (var output in outputs)
                {
                    if (output.Type != JTokenType.String || !Outputs.Contains((string)output, StringComparer.OrdinalIgnoreCase))
                    {
                        return $"Invalid output: {output.ToString(Newtonsoft.Json.Formatting.None)}. Expected one of {string.Join(", ", Outputs)}";
                    }
                }
            }
            return null;
        }

        /// <summary>The computed values of every universe item (an "ErrorMessage" entry when it can't be priced).</summary>
        public static List<JObject> Compute(ServerState state, JObject request)
        {
            var settings = state.Data("ipa.json") as JObject ?? new JObject();
            return ((JArray)request["universe"]).Select(item => ComputeItem(state, settings, item as JObject ?? new JObject())).ToList();
        }

        /// <summary>Column names: the requested fields, else every computed name in order of appearance.</summary>
        public static List<string> Columns(JObject request, List<JObject> rows)
        {
            if (request["fields"] is JArray fields)
            {
                return fields.Select(f => (string)f).ToList();
            }
            return rows.SelectMany(r => r.Properties().Select(p => p.Name)).Distinct().ToList();
        }

        public static JArray Row(JObject values, List<string> columns)
        {
            return new JArray(columns.Select(c => values[c]?.DeepClone() ?? JValue.CreateNull()));
        }

        /// <summary>The reply body for a request that passed Validate.</summary>
        public static JObject Reply(ServerState state, JObject request, List<JObject> rows = null)
        {
            rows ??= Compute(state, request);
            var columns = Columns(request, rows);
            var wanted = request["outputs"] is JArray outputs ? outputs.Select(o => ((string)o).ToLowerInvariant()).ToList() : Outputs.Select(o => o.ToLowerInvariant()).ToList();
            var reply = new JObject();
            if (wanted.Contains("headers"))
            {
                reply["headers"] = new JArray(columns.Select(c => new JObject { ["type"] = TypeOf(rows.Select(r => r[c]).FirstOrDefault(v => v != null && v.Type != JTokenType.Null)), ["name"] = c }));
            }
            if (wanted.Contains("data"))
            {
                reply["data"] = new JArray(rows.Select(r => Row(r, columns)));
            }
            if (wanted.Contains("statuses"))
            {
                reply["statuses"] = new JArray(rows.Select(r => r["ErrorMessage"] is JToken error
                    ? new JObject { ["code"] = "Error", ["message"] = error }
                    : new JObject { ["code"] = "OK" }));
            }
            return reply;
        }

        private static string TypeOf(JToken value)
        {
            switch (value?.Type)
            {
                case JTokenType.Integer: return "Integer";
                case JTokenType.Float: return "Float";
                case JTokenType.Boolean: return "Boolean";
                default: return "String";
            }
        }

        private static JObject ComputeItem(ServerState state, JObject settings, JObject item)
        {
            var def = item["instrumentDefinition"] as JObject ?? new JObject();
            var pricing = item["pricingParameters"] as JObject ?? new JObject();
            var values = new JObject();
            if (def["instrumentTag"] != null)
            {
                values["InstrumentTag"] = def["instrumentTag"];
            }
            values["ValuationDate"] = (string)pricing["valuationDate"] ?? (string)settings["ValuationDate"] ?? DateTime.UtcNow.ToString("yyyy-MM-dd");
            string error;
            switch ($"{item["instrumentType"]}/{(item["instrumentType"]?.ToString() == "Option" ? def["underlyingType"] : null)}")
            {
                case "Option/Eti":
                    error = EtiOption(state, settings, def, pricing, values);
                    break;
                case "Option/Fx":
                    error = FxOption(state, def, pricing, values);
                    break;
                case "Bond/":
                    error = Bond(settings, def, pricing, values);
                    break;
                default:
                    error = $"Unsupported instrumentType: {item["instrumentType"]} {def["underlyingType"]}".TrimEnd();
                    break;
            }
            if (error != null)
            {
                values["ErrorMessage"] = error;
            }
            return values;
        }

        private static string EtiOption(ServerState state, JObject settings, JObject def, JObject pricing, JObject values)
        {
            var code = (string)def["instrumentCode"];
            var terms = settings["options"]?[code ?? ""] as JObject ?? new JObject();
            var underlying = (string)def["underlyingDefinition"]?["instrumentCode"] ?? (string)terms["underlying"];
            var strike = (double?)def["strike"] ?? (double?)terms["strike"];
            var callPut = (string)def["callPut"] ?? (string)terms["callPut"] ?? "Call";
            var endDate = (string)def["endDate"] ?? (string)terms["endDate"];
            var lotSize = (double?)def["lotSize"] ?? (double?)terms["lotSize"] ?? 1;
            var spot = (double?)pricing["underlyingPrice"] ?? MarketPrice(state, underlying);

            values["InstrumentCode"] = code;
            values["UnderlyingRIC"] = underlying;
            values["CallPut"] = callPut;
            values["ExerciseStyle"] = (string)def["exerciseStyle"] ?? (string)terms["exerciseStyle"] ?? "Euro";
            values["EndDate"] = endDate;
            values["Strike"] = strike;
            values["UnderlyingPrice"] = spot;
            values["LotSize"] = lotSize;
            if (endDate != null)
            {
                values["DaysToExpiry"] = (long)(Date(endDate) - Date((string)values["ValuationDate"])).TotalDays;
            }
            if (strike == null)
            {
                return $"No strike for option {code}";
            }
            if (spot == null)
            {
                return $"No price for underlying {underlying ?? "(none)"}";
            }

            double value = Intrinsic(callPut, spot.Value, strike.Value);
            value = Barrier(def["barrierDefinition"] as JObject, spot.Value, value);
            // The binary is worth its full amount or nothing, depending on where the spot is now.
            // There is no discounting and no chance of ending beyond the level, both of which a
            // binary option model would weigh.
            if (def["binaryDefinition"] is JObject binary)
            {
                bool up = ((string)binary["upOrDown"] ?? (callPut == "Put" ? "Down" : "Up")) == "Up";
                bool beyond = up ? spot >= (double)binary["level"] : spot <= (double)binary["level"];
                bool pays = (string)binary["binaryType"] == "NoTouch" ? !beyond : beyond;
                value = pays ? (double?)binary["notionalAmount"] ?? 1 : 0;
            }
            values["IntrinsicValue"] = Math.Round(value, 6);
            values["MarketValueInDealCcy"] = Math.Round(Sign(def) * value * lotSize, 6);
            return null;
        }

        private static string FxOption(ServerState state, JObject def, JObject pricing, JObject values)
        {
            var cross = (string)def["underlyingDefinition"]?["fxCrossCode"];
            var strike = (double?)def["strike"];
            var callPut = (string)def["callPut"] ?? "Call";
            var notional = (double?)def["notionalAmount"] ?? 1;
            var quote = pricing["fxSpotObject"] as JObject;
            var spot = (double?)quote?["mid"] ?? ((double?)quote?["bid"] + (double?)quote?["ask"]) / 2 ?? FxSpot(state, cross);
            var endDate = (string)def["endDate"] ?? TenorDate((string)values["ValuationDate"], (string)def["tenor"]);

            values["FxCrossCode"] = cross;
            values["CallPut"] = callPut;
            values["EndDate"] = endDate;
            values["Strike"] = strike;
            values["FxSpot"] = spot;
            values["NotionalAmount"] = notional;
            values["NotionalCcy"] = (string)def["notionalCcy"] ?? cross?.Substring(0, Math.Min(3, cross.Length));
            if (strike == null && def["binaryDefinition"] == null && def["doubleBinaryDefinition"] == null)
            {
                return $"No strike for {cross} option";
            }
            if (spot == null)
            {
                return $"No spot for fxCrossCode {cross ?? "(none)"}";
            }

            double intrinsic = strike == null ? 0 : Intrinsic(callPut, spot.Value, strike.Value);
            intrinsic = Barrier(def["barrierDefinition"] as JObject, spot.Value, intrinsic);
            double value = intrinsic * notional;
            if (def["binaryDefinition"] is JObject binary)
            {
                var trigger = (double)binary["trigger"];
                bool beyond = callPut == "Put" ? spot <= trigger : spot >= trigger;
                value = ((string)binary["binaryType"] == "NoTouch" ? !beyond : beyond) ? (double?)binary["payoutAmount"] ?? notional : 0;
                intrinsic = value / notional;
            }
            // As with the single binary, the double binary is all or nothing at the current spot,
            // not a priced chance of the spot leaving or staying in the range before expiry.
            if (def["doubleBinaryDefinition"] is JObject doubleBinary)
            {
                bool inside = spot < (double)doubleBinary["triggerUp"] && spot > (double)doubleBinary["triggerDown"];
                value = ((string)doubleBinary["binaryType"] == "DoubleNoTouch" ? inside : !inside) ? (double?)doubleBinary["payoutAmount"] ?? notional : 0;
                intrinsic = value / notional;
            }
            values["IntrinsicValue"] = Math.Round(intrinsic, 8);
            values["MarketValueInDealCcy"] = Math.Round(Sign(def) * value, 4);
            return null;
        }

        private static string Bond(JObject settings, JObject def, JObject pricing, JObject values)
        {
            var code = (string)def["instrumentCode"];
            var terms = settings["bonds"]?[code ?? ""] as JObject ?? new JObject();
            string Term(string key) => (string)def[key] ?? (string)terms[key];
            var coupon = (double?)def["fixedRatePercent"] ?? (double?)terms["fixedRatePercent"];
            var endDate = Term("endDate");
            var notional = (double?)def["notionalAmount"] ?? (double?)terms["notionalAmount"] ?? 100;
            var frequency = Frequency(Term("interestPaymentFrequency") ?? "Annual");
            var yield = (double?)pricing["yieldPercent"] ?? (double?)terms["yieldPercent"] ?? coupon;

            values["InstrumentCode"] = code;
            values["EndDate"] = endDate;
            values["FixedRatePercent"] = coupon;
            values["NotionalAmount"] = notional;
            values["NotionalCcy"] = Term("notionalCcy");
            if (coupon == null || endDate == null)
            {
                return code == null ? "A bond needs fixedRatePercent and endDate" : $"Unknown bond {code}: give fixedRatePercent and endDate";
            }

            var valuation = Date((string)values["ValuationDate"]);
            var end = Date(endDate);
            if (end <= valuation)
            {
                return $"Bond {code} matured on {endDate}";
            }
            int months = frequency == 0 ? 0 : 12 / frequency;
            var dates = new List<DateTime> { end };
            while (months > 0 && dates[0].AddMonths(-months) > valuation)
            {
                dates.Insert(0, dates[0].AddMonths(-months));
            }
            var issue = Term("issueDate") is string issueDate ? Date(issueDate) : (DateTime?)null;
            var previous = months > 0 ? dates[0].AddMonths(-months) : issue ?? valuation;
            if (issue > previous)
            {
                previous = issue.Value;
            }

            double periods = frequency == 0 ? 1 : frequency;
            double couponAmount = notional * coupon.Value / 100 / periods;
            double pv = 0, weighted = 0;
            foreach (var date in dates)
            {
                double t = (date - valuation).TotalDays / 365;
                double cashFlow = (frequency == 0 ? notional * coupon.Value / 100 * (date - previous).TotalDays / 365 : couponAmount) + (date == end ? notional : 0);
                double discounted = cashFlow * Math.Pow(1 + yield.Value / 100 / periods, -periods * t);
                pv += discounted;
                weighted += t * discounted;
            }
            double accruedShare = (valuation - previous).TotalDays / Math.Max(1, (dates[0] - previous).TotalDays);
            double accruedPercent = frequency == 0 ? coupon.Value * (valuation - previous).TotalDays / 365 : coupon.Value / periods * accruedShare;
            double dirty = 100 * pv / notional;

            var rounding = pricing["roundingParameters"] as JObject;
            int priceDecimals = Decimals((string)rounding?["priceRounding"], 6);
            values["YieldPercent"] = Math.Round(yield.Value, Decimals((string)rounding?["yieldRounding"], 6));
            values["DirtyPrice"] = Math.Round(dirty, priceDecimals);
            values["CleanPrice"] = Math.Round(dirty - accruedPercent, priceDecimals);
            values["AccruedPercent"] = Math.Round(accruedPercent, 6);
            values["AccruedAmount"] = Math.Round(accruedPercent / 100 * notional, 4);
            values["MarketValueInDealCcy"] = Math.Round(Sign(def) * pv, 4);
            values["Duration"] = Math.Round(weighted / pv, 6);
            return null;
        }

        /// <summary>
        /// Only the payoff at the given spot counts here. Volatility, interest rates and time to
        /// expiry never enter, so two options that differ only in expiry get the same value,
        /// whereas an option pricing model takes those inputs into account.
        /// </summary>
        private static double Intrinsic(string callPut, double spot, double strike) => Math.Max(0, callPut == "Put" ? strike - spot : spot - strike);

        /// <summary>Sell positions (and bonds whose fixed leg is received) count negative.</summary>
        private static int Sign(JObject def) => (string)def["buySell"] == "Sell" || (string)def["direction"] == "Received" ? -1 : 1;

        /// <summary>
        /// Knock state comes from the given spot alone. A spot of 105 against an Up level of 100
        /// counts as knocked, and a spot of 99 leaves the plain value unchanged. A barrier option
        /// model would instead weigh the chance of the level being touched before expiry.
        /// </summary>
        private static double Barrier(JObject barrier, double spot, double value)
        {
            if (barrier == null)
            {
                return value;
            }
            double level = (double)barrier["level"];
            bool knocked = ((string)barrier["upOrDown"] ?? "Up") == "Up" ? spot >= level : spot <= level;
            bool knockIn = (string)barrier["inOrOut"] == "In";
            return knocked == knockIn ? value : 0;
        }

        /// <summary>Last trade, else the bid/ask mid, of a market instrument.</summary>
        public static double? MarketPrice(ServerState state, string ric)
        {
            var fields = state.Market.Snapshot(ric);
            if (fields == null)
            {
                return null;
            }
            return (double?)fields["TRDPRC_1"] ?? ((double?)fields["BID"] + (double?)fields["ASK"]) / 2;
        }

        /// <summary>"EURUSD" is quoted by "EUR=" (USD per EUR), "USDJPY" by "JPY=" (JPY per USD).</summary>
        public static string FxRic(string cross)
        {
            if (cross == null || cross.Length != 6)
            {
                return null;
            }
            return cross.Substring(3) == "USD" ? cross.Substring(0, 3) + "=" : cross.Substring(0, 3) == "USD" ? cross.Substring(3) + "=" : null;
        }

        private static double? FxSpot(ServerState state, string cross)
        {
            var fields = state.Market.Snapshot(FxRic(cross));
            return fields == null ? null : ((double?)fields["BID"] + (double?)fields["ASK"]) / 2;
        }

        private static DateTime Date(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).Date;

        /// <summary>"1M", "3M", "1Y", "2W", "10D" after the valuation date.</summary>
        private static string TenorDate(string valuation, string tenor)
        {
            if (tenor == null || tenor.Length < 2 || !int.TryParse(tenor.Substring(0, tenor.Length - 1), out int n))
            {
                return null;
            }
            var start = Date(valuation);
            switch (char.ToUpperInvariant(tenor[tenor.Length - 1]))
            {
                case 'D': return start.AddDays(n).ToString("yyyy-MM-dd");
                case 'W': return start.AddDays(7 * n).ToString("yyyy-MM-dd");
                case 'M': return start.AddMonths(n).ToString("yyyy-MM-dd");
                case 'Y': return start.AddYears(n).ToString("yyyy-MM-dd");
                default: return null;
            }
        }

        private static int Frequency(string name)
        {
            switch (name)
            {
                case "Zero": return 0;
                case "SemiAnnual": return 2;
                case "Quarterly": return 4;
                case "BiMonthly": return 6;
                case "Monthly": return 12;
                default: return 1;
            }
        }

        private static int Decimals(string rounding, int unset)
        {
            var names = new[] { "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight" };
            int index = Array.IndexOf(names, rounding);
            return index >= 0 ? index : unset;
        }
    }
}
