/*
 * Follows a chain of linked pages and keeps their constituent names in page order. Subscribing to
 * the chain name opens a single-item stream; each refresh is checked, its link slots are stored,
 * and the next-page name from a template-specific field triggers another subscription until that
 * field is empty. OpenAsync waits on every open task, including ones added by refreshes during the
 * wait. Later updates to link slots or REF_COUNT replace, append or trim stored names and report
 * global positions counted across earlier pages. Template, slot map, skip counters and stored
 * pages are shared parse state, cleared on close and on session recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.Pricing
{
    internal class ChainStream : IChainStream, IStream, IDisposable
    {
        static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        CancellationToken _cancelToken;

        /// <summary>
        /// The first entry whose next-link field is present in a refresh sets the template; its
        /// Link prefix plus a slot number 1 to 14 names each link field, e.g. "LONGLINK3" for
        /// Template85.
        /// </summary>
        static readonly Dictionary<Template, ChainFields> s_chainFields = new()
        {
            { Template.Template80, new ChainFields { NextLR = "NEXT_LR", Link = "LINK_"} },
            { Template.Template85, new ChainFields { NextLR = "LONGNEXTLR", Link = "LONGLINK" } },
            { Template.Template32766, new ChainFields { NextLR = "BR_NEXTLR", Link = "BR_LINK" } }
        };

        /// <summary>
        /// Stored names per page, without skipped summary slots; the lists are edited in place by
        /// updates.
        /// </summary>
        private readonly Dictionary<string, IList<string>> constituents = new ();
        /// <summary>
        /// Page names in the order their refreshes arrived; Constituents and GetChainIndex walk
        /// this order to flatten pages and compute global positions.
        /// </summary>
        private readonly List<string> constituentsIdx = new ();
        private readonly List<IOMMItemStream> _Subscriptions = new ();
        /// <summary>
        /// Open tasks of page subscriptions; OpenAsync awaits them and clears the list once all are
        /// done.
        /// </summary>
        private readonly List<Task<Stream.State>> _tasks = new ();
        readonly object lockObj = new object();
        /// <summary>
        /// None until a refresh reveals a known next-link field; DefineTemplate sets it once, and
        /// close or recovery resets it.
        /// </summary>
        Template currentTemplate;
        /// <summary>
        /// Null until the first page is parsed, and again after a close or recovery. After that it
        /// only counts down, so summary links to skip can span more than one page.
        /// </summary>
        uint? skipSummaryCnt;
        /// <summary>
        /// Summary links skipped on each page, keyed by page name. Link field slots and REF_COUNT
        /// count them, the stored list does not.
        /// </summary>
        private readonly Dictionary<string, int> skippedLinks = new ();
        readonly IOMMStreamDefinition _itemParams;
        /// <summary>
        /// Set by any add, replace or remove during an update and consumed by
        /// ReportChainUpdateComplete.
        /// </summary>
        bool isChainChanged;
        public bool StreamingUpdates { get; set; } = true;

        /// <summary>
        /// Shared by all instances and loaded from the "chains.omm.templates" content parameter at
        /// construction while still null; maps a display value to a count of summary links to skip.
        /// </summary>
        static IDictionary<string, uint> ChainTemplates { get; set; }

        public ChainStream(ISession session, IChainsDefinitionParams request, IOMMStreamDefinition definition = null)
        {
            RequestParams = request;
            Session = session;
            StreamSession = session as ISessionStream;
            // Without an explicit definition, page streams use the service named in the request.
            _itemParams = definition ?? OMMStream.Definition().Service(RequestParams.Service);
            if (ChainTemplates == null)
            {
                ChainTemplates = session.ConfigDb.ContentParam("chains.omm.templates")?.ToObject<IDictionary<string, uint>>();
            }
            // On streaming recovery the parse state is reset so pages refreshed again are parsed
            // as a new chain; subscriptions and State are left as they are.
            session.OnEvent((eventCode, msg, c) =>
            {
                if (eventCode == MELTANO.Data.Core.Session.EventCode.StreamingRecovering)
                {
                    currentTemplate = Template.None;
                    constituents.Clear();
                    constituentsIdx.Clear();
                    linkFields.Clear();
                    skippedLinks.Clear();
                    skipSummaryCnt = null;
                }
            });
        }

        private ISession Session { get; }
        private ISessionStream StreamSession { get; }
        internal IChainsDefinitionParams RequestParams { get; }
        private Stream.State State { get; set; }

        // Callbacks
        internal Action<int, string, IChainStream> AddCb { get; set; }
        internal Action<int, string, IChainStream> RemoveCb { get; set; }
        internal Action<int, string, string, IChainStream> UpdateCb { get; set; }
        internal Action<string, JObject, IChainStream> StatusCb { get; set; }
        internal Action<string, JObject, IChainStream> ErrorCb { get; set; }
        internal Action<IChainStream> OnUpdateCompleteCb { get; set; }
        internal Action<IChainStream> OnRefreshCompleteCb { get; set; }

        public Stream.State Open(CancellationToken cancellationToken = default)
        {
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<Stream.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            // Opening only proceeds from Closed and with a streaming session; otherwise the
            // current state is returned unchanged.
            if (OpenState == Stream.State.Closed && StreamSession != null)
            {
                _cancelToken = cancellationToken;
                State = Stream.State.Pending;
                Subscribe(RequestParams.Name, _cancelToken);

                // Each refresh may subscribe to the next page while WhenAll is pending, growing
                // _tasks. If the count rose, the wait repeats over the longer list: page 1 alone
                // gives count 1, its refresh adds page 2, so the loop then awaits both.
                do
                {
                    var count = _tasks.Count;
                    await Task.WhenAll(_tasks).ConfigureAwait(false);
                    // if during await we did repair stream and new task has added
                    if (_tasks.Count > count)
                        continue;
                    // The chain counts as Opened unless any page open returned Closed.
                    State = Stream.State.Opened;
                    foreach (var t in _tasks)
                        if (t.Result == Stream.State.Closed)
                        {
                            State = Stream.State.Closed;
                            break;
                        }
                    // all await tasks of chains has complete
                    _tasks.Clear();
                    break;
                }
                while (true);
            }

            return OpenState;
        }

        public Stream.State OpenState => State;

        ISession IStream.Session => Session;

        public void Close()
        {
            CloseAsync().GetAwaiter().GetResult();
        }

        public async Task CloseAsync()
        {
            // A page error or closed status sets Closed while the other pages are still open.
            if (State == Stream.State.Opened || (State == Stream.State.Closed && _Subscriptions.Count > 0))
            {
                // Every page stream is closed in turn before the parse state is reset, so a later
                // OpenAsync starts again from the first page without tripping the duplicate check.
                foreach (var s in _Subscriptions)
                {
                    await s.CloseAsync().ConfigureAwait(false);
                }
                _Subscriptions.Clear();
                State = Stream.State.Closed;
                currentTemplate = Template.None;
                constituents.Clear();
                constituentsIdx.Clear();
                linkFields.Clear();
                skippedLinks.Clear();
                skipSummaryCnt = null;
            }
        }

        // Properties
        public IChainsDefinitionParams Definition => RequestParams;
        public IChainStream OnAdd(Action<int, string, IChainStream> addCb)
        {
            AddCb = addCb;
            return this;
        }

        public IChainStream OnRemove(Action<int, string, IChainStream> removeCb)
        {
            RemoveCb = removeCb;
            return this;
        }

        public IChainStream OnUpdate(Action<int, string, string, IChainStream> updateCb)
        {
            UpdateCb = updateCb;
            return this;
        }

        public IChainStream OnUpdateComplete(Action<IChainStream> callback)
        {
            OnUpdateCompleteCb = callback;
            return this;
        }

        public IChainStream OnRefreshComplete(Action<IChainStream> callback)
        {
            OnRefreshCompleteCb = callback;
            return this;
        }

        public IChainStream OnStatus(Action<string, JObject, IChainStream> statusCb)
        {
            StatusCb = statusCb;
            return this;
        }

        public IChainStream OnError(Action<string, JObject, IChainStream> errorCb)
        {
            ErrorCb = errorCb;
            return this;
        }

        // Gets updated whenever the chain data is fetched/updated
        public IList<string> Constituents
        {
            get
            {
                var result = new List<string>();
                // Builds a new flattened list under the lock, pages in arrival order, so later
                // updates do not change what a caller holds.
                lock (lockObj)
                {
                    foreach (var name in constituentsIdx)
                    {
                        result.AddRange(constituents[name]);
                    }
                    return result;
                }
            }
        }
        public IChainStream Streaming(bool streaming)
        {
            StreamingUpdates = streaming;
            return this;
        }

        public string DisplayName { get; internal set; }

        void Subscribe(string ric, CancellationToken cancellationToken = default)
        {
            // A page name already among the subscriptions is not subscribed twice.
            if (_Subscriptions.Any(x => x.Definition.Name.Contains(ric)))
            {
                logger.Warn("Duplicate subscription attempt detected for chain " + ric);
                return;
            }
            // Each page gets its own single-item stream whose messages are routed to the Process
            // methods; its open task joins _tasks so OpenAsync waits for it.
            var stream = _itemParams.Name(new [] { ric }).GetStream(Session).Streaming(StreamingUpdates)
                .OnRefresh((item, msg, s) => ProcessRefresh(item, msg))
                .OnUpdate((item, msg, s) => ProcessUpdate(item, msg))
                .OnStatus((item, msg, s) => ProcessStatus(item, msg))
                .OnError((item, msg, s) => ProcessError(item, msg));
            _Subscriptions.Add(stream);
            _tasks.Add(stream.OpenAsync(cancellationToken));
        }

        void ProcessRefresh(string item, JObject refresh)
        {
            // A refresh is rejected with an Invalid Chain status when it lacks Fields, REF_COUNT
            // or a recognised template, or has no next-link field; checks run in that order, so a
            // page can already be stored by ProcessConstituents and still be reported invalid by
            // the last check.
            if (!(refresh["Fields"] is JObject fields))
            {
                StatusInvalidChain(item, refresh);
                return;
            }

            var refCnt = fields["REF_COUNT"]?.Value<int?>();
            if (refCnt == null)
            {
                StatusInvalidChain(item, refresh);
                return;
            }

            if (!ProcessConstituents(item, fields, refCnt.Value))
            {
                StatusInvalidChain(item, refresh);
                return;
            }

            var nextLR = GetNextLR(fields);
            if (nextLR == null)
            {
                StatusInvalidChain(item, refresh);
                return;
            }

            // Taken from the first valid page that carries DSPLY_NAME.
            if (DisplayName == null)
            {
                DisplayName = fields["DSPLY_NAME"]?.ToString();
            }

            // If empty, then we got all the chain data. Call the callback and return
            if (string.IsNullOrEmpty(nextLR))
            {
                logger.Trace($"Refresh Complete Event generated for chain {Definition.Name}. Constituents count {constituentsIdx.Count}");
                OnRefreshCompleteCb?.Invoke(this);
                return;
            }
            // Create a new sub for the next link and request data
            Subscribe(nextLR, _cancelToken);
        }

        void StatusInvalidChain(string item, JObject refresh)
        {
            StatusCb?.Invoke(item, new JObject
            {
                ["Contents"] = new JObject
                {
                    ["error"] = new JObject
                    {
                        ["status"] = "Not Found",
                        ["message"] = "Invalid Chain RIC"
                    }
                }
            }, this);
            logger.Warn($"Invalid Chain: {refresh}");
        }

        /// <summary>
        /// Returns null when no template is known or its next-link field is missing, and an empty
        /// string on the last page.
        /// </summary>
        string GetNextLR(JObject refresh)
        {
            DefineTemplate(refresh);
            return currentTemplate == Template.None ? null : refresh[s_chainFields[currentTemplate].NextLR]?.ToString();
        }

        void DefineTemplate(JObject refresh)
        {
            if (currentTemplate == Template.None)
            {
                // Runs only while the template is unknown; the match also fills linkFields, e.g.
                // "LINK_1" to 0 through "LINK_14" to 13 for Template80.
                foreach (var pair in s_chainFields)
                {
                    if (refresh[pair.Value.NextLR] != null)
                    {
                        currentTemplate = pair.Key;
                        for (var l = 1; l <= 14; l++)
                        {
                            linkFields.Add($"{s_chainFields[currentTemplate].Link}{l}", l - 1);
                        }
                        break;
                    }
                }
            }
        }

        bool ProcessConstituents(string item, JObject refresh, int refCnt)
        {
            DefineTemplate(refresh);
            if (currentTemplate == Template.None)
            {
                return false;
            }

            // Set only on the first parsed page; later pages keep counting down what remains. It
            // is 0 unless SkipSummaryLinks is requested.
            skipSummaryCnt ??= RequestParams.SkipSummaryLinks ? SkipSummaryCnt(refresh) : 0;

            // Count the number of existing constituents
            int startCount = 0;
            // Names already stored on earlier pages offset the positions passed to AddCb, so the
            // count is only needed when that callback is set.
            if (AddCb != null)
            {
                foreach (var k in constituents)
                {
                    startCount += k.Value.Count;
                }
            }

            string link = s_chainFields[currentTemplate].Link;
            var data = new List<string>();
            uint skipBefore = skipSummaryCnt.Value;
            // Slots 1 to REF_COUNT are read. With a skip count of 2 and REF_COUNT 14, slots 1 and
            // 2 are dropped and 3 to 14 are stored; with a skip count of 16 the first page drops
            // all 14 and the second page drops its first 2.
            for (var i = 1; i < refCnt + 1; i++)
            {
                if (skipSummaryCnt > 0)
                {
                    skipSummaryCnt = skipSummaryCnt - 1;
                }
                else
                {
                    var name = refresh[$"{link}{i}"]?.ToString();
                    // A missing or empty slot is stored as is, and takes a position, unless
                    // SkipEmptyLinks is set.
                    if (!(string.IsNullOrEmpty(name) && RequestParams.SkipEmptyLinks))
                    {
                        data.Add(name);
                        AddCb?.Invoke(startCount + data.Count - 1, name, this);
                    }
                }
            }
            // Each page name can be stored once; Dictionary.Add throws if the same page is parsed
            // again before a close or recovery clears it.
            constituents.Add(item, data);
            constituentsIdx.Add(item);
            // Slots skipped on this page, e.g. 16 before and 2 after gives 14.
            skippedLinks.Add(item, (int)(skipBefore - skipSummaryCnt.Value));
            return true;

        }

        void ProcessUpdate(string item, JObject update)
        {
            if (!(update["Fields"] is JObject fields))
            {
                return;
            }
            
            // Check for an existing chain. If none, update is missing fields COUNT and prev LR
            // received in the chain refresh. So, ignore it.
            if (constituents.TryGetValue(item, out var chain))
            {
                int chainSize = chain.Count;
                // Defaults to the stored size, so an update without REF_COUNT never trims.
                int refCount = chainSize;

                // Position of this page's first stored name across all pages, used for the
                // positions passed to callbacks.
                int chainIndex = GetChainIndex(item);
                // Skipped summary links hold the first slots of the page and are not stored.
                int skipped = skippedLinks[item];

                // Process links
                foreach (var pair in fields)
                {
                    // A slot index is shifted by the page's skipped count to give the stored
                    // position; slots inside the skipped range are ignored. With 2 skipped, LINK_5
                    // has index 4 and updates position 2.
                    if (linkFields.TryGetValue(pair.Key, out var linkIndex))
                    {
                        if (linkIndex >= skipped)
                        {
                            AddOrUpdateChain(item, chain, chainIndex, pair, linkIndex - skipped);
                        }
                    }
                    else if (pair.Key.Equals("REF_COUNT"))
                    {
                        // REF_COUNT also counts skipped slots, so they are subtracted: 10 with 2
                        // skipped means 8 stored names.
                        refCount = pair.Value.Value<int>() - skipped;
                    }
                }

                // Trimming runs after all fields, whatever order REF_COUNT arrived in.
                ReduceChainSize(chain, chainSize, refCount, chainIndex);
                ReportChainUpdateComplete();
            }
        }

        void ReportChainUpdateComplete()
        {
            if (!isChainChanged)
                return;
            isChainChanged = false;

            // The update-complete event fires only when a change happened and no name appears
            // twice across all pages; a duplicate suppresses it.
            var dataElemsCount = constituents.SelectMany(x => x.Value).ToList();
            var distinctElemsCount = new HashSet<string>(dataElemsCount);

            // Verify number of unique tokens == number of tokens, make sure no duplicated constituents
            if (dataElemsCount.Count == distinctElemsCount.Count)
            {
                logger.Trace("Update Complete Event generated for chain " + Definition.Name);
                OnUpdateCompleteCb?.Invoke(this);
            }
        }

        void AddOrUpdateChain(string item, IList<string> chain, int chainIndex, KeyValuePair<string, JToken> field, int index)
        {
            // A position inside the list replaces a name, the position just past the end appends
            // one, and anything further is dropped with a warning, keeping the list free of gaps.
            if (index < chain.Count)
            {
                string oldval = chain[index];
                chain[index] = field.Value.ToString();
                isChainChanged = true;
                logger.Trace("Update Event generated for chain " + Definition.Name + ". Replacing " + oldval + " with " + chain[index]);
                UpdateCb?.Invoke(chainIndex + index, oldval, chain[index], this);
            }
            else if (index == chain.Count)
            {
                chain.Add(field.Value.ToString());
                isChainChanged = true;
                logger.Trace($"Add Event generated for chain {Definition.Name}. Added {field.Value}. Chain records count: {constituentsIdx.Count}");
                AddCb?.Invoke(chainIndex + index, field.Value.ToString(), this);
            }
            else
            {
                logger.Warn($"New constituent {field} within Chain {item} not added.  Misaligned addition to chain containing {chain.Count} link records.");
            }
        }

        void ReduceChainSize(IList<string> chain, int chainSize, int refCount, int chainIndex)
        {
            if (refCount >= chainSize)
                return;

            // Names are removed from the end; with 12 stored and refCount 8, positions 11, 10, 9
            // and 8 go in that order, each reported at chainIndex plus that position.
            for (var j = 0; j < chainSize - refCount; j++)
            {
                var oldval = chain[chainSize - j - 1];
                chain.RemoveAt(chainSize - j - 1);
                isChainChanged = true;
                logger.Trace($"Remove Event generated for chain {Definition.Name}. Removed {oldval}. Chain records count: {constituentsIdx.Count}");
                RemoveCb?.Invoke(chainIndex + chainSize - j - 1, oldval, this);
            }
        }

        int GetChainIndex(string chainName)
        {
            int chainIndex = 0;
            // The offset only feeds callbacks, so without any it is 0.
            if (UpdateCb == null && AddCb == null && RemoveCb == null)
            {
                return chainIndex;
            }
            // Sums the stored sizes of pages before this one in arrival order; pages of 12 and 14
            // names give 26 for the third page.
            foreach (var chainIdx in constituentsIdx)
            {
                if (chainName == chainIdx) break;
                if (constituents.TryGetValue(chainIdx, out var chain))
                {
                    chainIndex += chain.Count;
                }
            }
            return chainIndex;
        }

        void ProcessStatus(string item, JObject status)
        {
            // A stream state of Closed on any page marks the whole chain Closed; every status is
            // forwarded either way.
            var cvtValue = status.SelectToken("State.Stream")?.ToString();
            if (cvtValue != null && cvtValue == "Closed")
            {
                State = Stream.State.Closed;
                StatusCb?.Invoke(item, status, this);
            }
            else
            {
                StatusCb?.Invoke(item, status, this);
            }
        }

        void ProcessError(string item, JObject error)
        {
            // Any page error marks the whole chain Closed before forwarding it.
            State = Stream.State.Closed;
            ErrorCb?.Invoke(item, error, this);
        }

        static uint SkipSummaryCnt(JObject refresh)
        {
            // Uses the first display field present. The count is 0 when none is present, no map is
            // configured or the value is not in it.
            var preferredTemplateCategory = refresh["PREF_DISP"]?.ToString() ?? refresh["PREV_DISP"]?.ToString() ?? refresh["RDNDISPLAY"]?.ToString();
            return preferredTemplateCategory != null && ChainTemplates?.TryGetValue(preferredTemplateCategory, out var skipCnt) == true ? skipCnt : 0;
        }

        /// <summary>
        /// Field names a template uses: the next-page field and the prefix of the numbered link
        /// slots.
        /// </summary>
        private class ChainFields {
            public string NextLR { get; set; }
            public string Link { get; set; }
        }

        private enum Template
        {
            /// <summary>
            /// None means no template has been detected yet.
            /// </summary>
            None = 0,
            Template80 = 1,
            Template85 = 2,
            Template32766 = 3
        }
        #region IDisposable Support
        /// <summary>
        /// Slot field name to zero-based slot index, filled by DefineTemplate and cleared with the
        /// rest of the parse state.
        /// </summary>
        private readonly Dictionary<string, int> linkFields = new Dictionary<string, int>();
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // Disposal, explicit or from the finalizer, closes the chain once; disposedValue stops
            // a second close.
            if (!disposedValue)
            {
                Close();
                disposedValue = true;
            }
        }

        ~ChainStream()
        {
            Dispose(false);
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
