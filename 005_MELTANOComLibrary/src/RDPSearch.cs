/*
 * Runs search requests for COM callers and returns the matching values as a flat string array. The
 * view, filter and select settings for each asset class are read once from the library
 * configuration into a static dictionary that all instances share. GetData copies one class's
 * settings into instance fields and builds a search definition from them plus the caller's
 * criteria. It then applies the optional row-count and sort options parsed by SearchParameters and
 * SortParameter. Failures are logged and reach the caller as COMException, and every GetData call
 * overwrites the instance fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using meltano.vba.net48.Session;
using MELTANO.Data.Content.SearchService;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;
using NLog;
using static MELTANO.Data.Content.SearchService.Search;

namespace MELTANO.ComLibrary
{
    [ComVisible(true)]
    [Guid("3299A1DF-E840-4F52-869F-E40BD4CFCAE9")]
    [ClassInterface(ClassInterfaceType.None)]
    public class RDPSearch : IRDPSearch
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only the first constructor call that finds this null builds it. A configuration without
        /// the AssetClasses array still leaves an empty, non-null dictionary, so every class then
        /// uses the defaults in DefineSearchParams.
        /// </summary>
        private static IDictionary<AssetClassEnum, IAssetClass> _assetClasses;
        private View _view;
        private string _filter;
        private string _select;

        /// <summary>
        /// Reused across calls; ParseInput clears the previous Count and Sort before it reads new
        /// options.
        /// </summary>
        private readonly SearchParameters _parameters = new SearchParameters();

        /// <summary>
        /// Case-insensitive, and group 1 takes everything after the first 'query=', e.g. 'Query=
        /// apple' yields ' apple', which is trimmed before use.
        /// </summary>
        private static readonly Regex queryRegex = new Regex(@"(?i)query=(.*)", RegexOptions.Compiled);

        public RDPSearch()
        {
            if (_assetClasses is null)
            {
                // defines SearchParameters for all AssetClasses
                _assetClasses = new Dictionary<AssetClassEnum, IAssetClass>();

                // Relies on WorkspaceConfig.Init having run, since LibraryConfig is null before
                // then.
                if (WorkspaceConfig.LibraryConfig.SelectToken("RDPSearch.AssetClasses") is JArray assetClasses)
                {
                    foreach (JToken assetClassObj in assetClasses)
                    {
                        // converts View string to Search.View enum type
                        if (assetClassObj.SelectToken("View") is JToken accessToken && Enum.TryParse(accessToken.ToString(), out View view))
                        {
                            AssetClass asset = new AssetClass
                            {
                                Asset = assetClassObj["Asset"].ToString(),
                                View = view,
                                Filter = assetClassObj["Filter"].ToString(),
                                Select = assetClassObj["Select"].ToString()
                            };

                            // Asset names must match an AssetClassEnum member exactly in case; a
                            // later entry with the same name replaces an earlier one.
                            if (Enum.TryParse<AssetClassEnum>(asset.Asset, out AssetClassEnum asset_class_enum))
                            {
                                // uses AssetClasEnum as the key
                                _assetClasses[asset_class_enum] = asset;
                            }
                            else
                            {
                                logger.Warn($"Failed to convert asset class {asset.Asset} to AssetClassEnum");
                            }
                        }
                        else
                        {
                            logger.Warn($"Failed to convert '{nameof(View)}' within asset class {assetClassObj}. Does not exist or invalido {nameof(View)}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null searchCriteria means the asset class filter alone. The parameters string holds
        /// options such as 'NBROWS:10 SORT:Name:desc', which limits the search to 10 hits ordered
        /// by 'Name desc'.
        /// </summary>
        public object GetData(AssetClassEnum assetClass, string searchCriteria, string parameters = null)
        {
            // defines search properties for a specific asset class
            DefineSearchParams(assetClass);

            // by default, range is set to ExploreView.Entities.
            ISearchDefinition definition = Definition(Search.ExploreView.Entities).View(_view);

            logger.Debug(() => "RDPSearch request. Asset: [" + assetClass + "] SearchCriteria: [" + searchCriteria + "] Parameters: [" + parameters + "]");

            if (searchCriteria != null)
            {
                ApplySearchCriteria(definition, searchCriteria);
            }
            else
            {
                definition.Filter(_filter);
            }

            // Option errors thrown by ParseInput or SortParameter happen before the try block, so
            // they reach the caller without the extra wrapping below.
            if (parameters != null)
            {
                // sets hard limit on number or max results
                _parameters.ParseInput(parameters);

                if (_parameters.Count is uint count)
                {
                    definition.Top(count);
                }

                if (_parameters.Sort != null)
                {
                    SortParameter sortParams = new SortParameter();
                    sortParams.ParseInput(_parameters.Sort);

                    // With no direction, OrderBy gets the bare property. It gets an empty string
                    // when the sort text did not match the expected pattern, e.g. 'Name:up'.
                    definition.OrderBy(sortParams.SortDirection is null ? sortParams.Property ?? "" : $"{sortParams.Property} {sortParams.SortDirection}");
                }
            }

            definition.Select(_select);

            try
            {
                ISearchResponse response = definition.GetData();

                if (response.IsSuccess)
                {
                    return CreateArray(response.Data);
                }

                // The handler below catches this exception too, so for a 404 the caller sees
                // 'Search request failed. Search request failed. 404. See logs for details.'
                throw DefineCOMException($"Search request failed. {response.HttpStatus}");
            }
            catch (Exception ex)
            {
                throw DefineCOMException(ex, "Search request failed. " + ex.Message + ". See logs for details.");
            }
        }

        /// <summary>
        /// Splits on ';' and handles the pieces in order. The first 'query=' piece sets the
        /// free-text query, and the first other piece is joined with the asset class filter. Later
        /// pieces of either kind are skipped once the definition already holds that property.
        /// Example: _filter 'A' with 'query=x; B; C' gives query 'x' and filter 'A  and B', and C
        /// is not used.
        /// </summary>
        private void ApplySearchCriteria(ISearchDefinition definition, string searchCriteria)
        {
            // passing searchCriteria directly within string form (in case of complex query, with ";") is allowed
            IEnumerable<string> criteria = Regex.Split(searchCriteria, @"[;]")
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s));

            foreach (string criterion in criteria.ToArray())
            {
                Match match = queryRegex.Match(criterion);

                if (match.Success)
                {
                    if (definition.Properties.Query is null)
                    {
                        definition.Query(match.Groups[1].Value.Trim());
                    }
                }
                else if (definition.Properties.Filter is null)
                {
                    // A blank asset filter drops the ' and ', so criterion 'B' with an empty
                    // filter becomes ' B'.
                    definition.Filter(_filter + " " + (string.IsNullOrWhiteSpace(_filter) || string.IsNullOrWhiteSpace(criterion) ? "" : " and ") + criterion);
                }
            }

            // A query alone keeps the asset class filter.
            if (definition.Properties.Filter is null)
            {
                definition.Filter(_filter);
            }
        }

        /// <summary>
        /// An unconfigured class falls back to EquityQuotes, no filter and the RIC field, and a
        /// warning is logged.
        /// </summary>
        private void DefineSearchParams(AssetClassEnum assetClass)
        {
            if (_assetClasses.TryGetValue(assetClass, out IAssetClass search_params))
            {
                _view = search_params.View;
                _filter = search_params.Filter;
                _select = search_params.Select;
            }
            else
            {
                logger.Warn($"Unable to define {nameof(RDPSearch)} properties for asset class: {assetClass}. View not defined.  Defaulting values.");
                _view = View.EquityQuotes;
                _filter = "";
                _select = "RIC";
            }
        }

        /// <summary>
        /// Fills one slot per hit from the first property of each hit object. A string adds one
        /// entry, an array adds its elements, and any other type ends the filling. The length stays
        /// at the hit count, so one array value can fill all remaining slots, and unused slots stay
        /// null. Example: two hits whose first holds ['a','b','c'] give ['a','b'].
        /// </summary>
        private string[] CreateArray(ISearchData data)
        {
            string[] dataArray = new string[data.Hits.Count];
            int index = 0;

            foreach (JObject jobject in data.Hits)
            {
                // A hit with no properties is skipped without taking a slot.
                if (jobject.Properties().Any())
                {
                    JToken value = jobject.Properties().First().Value;

                    if (value.Type == JTokenType.Array)
                    {
                        foreach (JToken res in (JArray)value)
                        {
                            dataArray[index++] = res.ToString();

                            if (index >= data.Hits.Count)
                            {
                                break;
                            }
                        }
                    }
                    else if (value.Type == JTokenType.String)
                    {
                        dataArray[index++] = value.ToString();
                    }
                    else
                    {
                        // stops on any value with an unknown type
                        index = data.Hits.Count;
                    }

                    if (index >= data.Hits.Count)
                    {
                        break;
                    }
                }
            }

            return dataArray;
        }

        /// <summary>
        /// Logs the message and returns the exception rather than throwing it, so callers write
        /// 'throw DefineCOMException(...)'.
        /// </summary>
        private static COMException DefineCOMException(string err)
        {
            logger.Error(err);
            return new COMException(err);
        }

        private COMException DefineCOMException(Exception ex, string err)
        {
            logger.Error(ex, err);
            return new COMException(err);
        }
    }
}
