/*
 * Subscribes to a machine-readable news feed over an OMM stream in the NewsTextAnalytics domain
 * and turns its fragmented, gzip-compressed updates into callbacks. OpenAsync builds the
 * underlying stream once from the definition params. It sends refresh and status messages to
 * ProcessStatus, updates to ProcessNewsUpdate and errors to the error callback. ProcessNewsUpdate
 * collects multi-part messages in NewsEnvelope objects until complete; SendResultToClient then
 * unzips the JSON and picks a callback by MRN type and item name. Callbacks are read as each
 * message arrives, so they may be registered before or after opening.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using static MELTANO.Data.Content.News.MachineReadableNews;
using Stream = MELTANO.Data.Delivery.Stream.Stream;

namespace MELTANO.Data.Content.News
{
    class MRNStream : IMRNStream
    {
        /// <summary>
        /// A running merge of every state object received from refresh and status messages, guarded
        /// by LockObj.
        /// </summary>
        private JObject Status { get; set; }=new JObject();
        private readonly object LockObj = new object();
        /// <summary>
        /// Partly received messages, keyed by item name, MRN source and GUID. An entry is added by
        /// the first fragment of a multi-part message and removed once the message is complete.
        /// </summary>
        internal readonly Dictionary<string, NewsEnvelope> _envelopes = new Dictionary<string, NewsEnvelope>();

        /// <summary>
        ///  Gets and sets the callback function invoked handling news story events
        /// </summary>
        internal Action<IMRNStoryData, IMRNStream> NewsStoryCb { get; set; }

        /// <summary>
        ///  Gets and sets the callback function invoked handling news analytic assets update events
        /// </summary>
        internal Action<IMRNAnalyticsData, IMRNStream> NewsAnalyticsAssetsCb { get; set; }

        /// <summary>
        ///  Gets and sets the callback function invoked handling news analytics events update
        /// </summary>
        internal Action<IMRNAnalyticsData, IMRNStream> NewsAnalyticsEventsCb { get; set; }

        /// <summary>
        ///  Gets and sets the callback function invoked handling raw updates events
        /// </summary>
        internal Action<JObject, IMRNStream> NewsGenericEventsCb { get; set; }

        /// <summary>
        /// Gets and sets the callback function invoked upon stream status changes
        /// </summary>
        internal Action<JObject, IMRNStream> StatusCb { get; set; }

        /// <summary>
        /// Gets and sets the callback function invoked upon stream errors
        /// </summary>
        internal Action<JObject, IMRNStream> ErrorCb { get; set; }

        public MRNStream(ISession session, IMRNDefinitionParams requestParams)
        {
            RequestParams = requestParams;
            Session = session;
        }

        private ISession Session { get; }
        private IMRNDefinitionParams RequestParams { get; }

        /// <summary>
        /// Created by the first OpenAsync and set back to null by Dispose; while it is null,
        /// OpenState reports Closed.
        /// </summary>
        private IStream Stream { get; set; } = null;

        /// <summary>
        /// Set from the first fragment of a message and read by SendResultToClient when that
        /// message is dispatched.
        /// </summary>
        private string MRNType { get; set; }

        public Stream.State Open(CancellationToken cancellationToken = default)
        {
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Only the first call builds the subscription. Later calls reuse the existing stream and
        /// open it again, so changes made to the definition params after that point have no effect.
        /// </summary>
        public Task<Stream.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            if (Stream == null)
            {
                var definition = OMMStream.Definition(new string[] { RequestParams.DataFeed })
                 .Domain("NewsTextAnalytics")
                 .Service(RequestParams.Service)
                 .ExtendedParams(RequestParams.ExtendedParams);

                Stream = definition.GetStream(Session)
                .OnRefresh((item, msg, s) =>
                {
                    // Refresh and status messages both pass their State object to ProcessStatus,
                    // so the status callback fires for either kind.
                    ProcessStatus((JObject)msg["State"]);
                })
                .OnUpdate((item, msg, s) =>
                {
                    ProcessNewsUpdate(item, msg);
                })
                .OnStatus((item, status, s) =>
                {
                    ProcessStatus((JObject)status["State"]);
                })
                .OnError((item, err, s) =>
                {
                    ErrorCb?.Invoke(err,this);
                });
            }

            return Stream.OpenAsync(cancellationToken);
        }

        public Stream.State OpenState
        {
            get
            {
                if (Stream != null)
                {
                    return Stream.OpenState;
                }
                else
                {
                    return MELTANO.Data.Delivery.Stream.Stream.State.Closed;
                }
            }
        }

        ISession IStream.Session
        {
            get
            {
                return this.Session;
            }
            
        }

        public void Close()
        {
            Stream.Close();
        }

        public Task CloseAsync()
        {
            return Stream.CloseAsync();
        }

        public IMRNDefinitionParams Definition
        {
            get { return RequestParams; }
        }

        //error
        public IMRNStream OnError(Action<JObject, IMRNStream> errorCb)
        {
            ErrorCb = errorCb;
            return this;
        }

        //Machine Readable News Story feed
        public IMRNStream OnNewsStory(Action<IMRNStoryData, IMRNStream> newsCb)
        {
            NewsStoryCb = newsCb;
            return this;
        }

        //News analytics assets feed
        public IMRNStream OnNewsAnalyticsAssets(Action<IMRNAnalyticsData, IMRNStream> newsCb)
        {
            NewsAnalyticsAssetsCb = newsCb;
            return this;
        }
        
        //News analytics events
        public IMRNStream OnNewsAnalyticsEvents(Action<IMRNAnalyticsData, IMRNStream> newsCb)
        {
            NewsAnalyticsEventsCb = newsCb;
            return this;
        }


        public IMRNStream OnNewsGenericEvents(Action<JObject, IMRNStream> newsCb)
        {
            NewsGenericEventsCb = newsCb;
            return this;
        }

        //stream status changes
        public IMRNStream OnStatus(Action<JObject, IMRNStream> statusCb)
        {
            StatusCb = statusCb;
            return this;
        }

        //update
        private void ProcessNewsUpdate(string item, JObject update)
        {
            byte[] consolidatedPayload = null;
            var fields = update["Fields"];
            var fragment = fields["FRAGMENT"]?.ToObject<byte[]>();
            var fragNum = ((uint?)(fields["FRAG_NUM"]));
            // Only a FRAG_NUM of 1 starts a message and carries TOT_SIZE and MRN_TYPE. Any other
            // value, or a missing FRAG_NUM, is handled as a continuation of a stored message.
            if (fragNum is uint and 1)
            {
                var totalSize = (uint)fields["TOT_SIZE"];

                MRNType = fields["MRN_TYPE"]?.ToString();
                // Check if fragment is actually bigger than allowed and multi-part.
                // If so add to dictionary and allow rest to be consumed.  Don't issue callback

                if (fragment != null && fragment.Length < totalSize)
                {
                    // Example: a TOT_SIZE of 5000 with a 3000-byte first fragment is stored here
                    // and nothing is dispatched; a later 2000-byte fragment with the same key
                    // completes it. Dictionary.Add throws if an envelope with this key is already
                    // waiting.
                    var item_key = $"{update.SelectToken("Key.Name")}:{fields["MRN_SRC"]}:{fields["GUID"]}";

                    _envelopes.Add(item_key, new NewsEnvelope(fragment, totalSize));
                    return;
                }
                // A first fragment at least as large as TOT_SIZE is taken as the whole payload.
                consolidatedPayload = fragment;
            }
            else
            {
                //Combine all fragments
                var item_key = $"{update.SelectToken("Key.Name")}:{fields["MRN_SRC"]}:{fields["GUID"]}";
                // The key must be built exactly as it was for the first fragment; otherwise the
                // stored envelope is not found.
                if (_envelopes.TryGetValue(item_key, out var mrnUpdate))
                {
                    mrnUpdate.AppendFragment(fragment);
                    // AppendFragment throws InvalidDataException for a null fragment or one that
                    // would overrun the announced size; the throw happens before Remove, so the
                    // envelope stays in the dictionary.
                    if (!mrnUpdate.IsComplete())
                    {
                        return;
                    }
                    consolidatedPayload = mrnUpdate.FragmentBytes;
                    _envelopes.Remove(item_key);
                }
                else
                {
                    // A continuation with no stored first part cannot be joined, so it surfaces as
                    // an exception from the update handler instead of being dropped.
                    throw new InvalidDataException($"Error.  Received the news update and can't find the first part(s): {update}");
                }
            }
            SendResultToClient(item, consolidatedPayload);
        }

        /// <summary>
        /// Parses the unzipped payload as JSON and dispatches it by MRN type. STORY goes to the
        /// story callback. NA goes to the assets or events callback when the item is MRN_NA_ENT0 or
        /// MRN_NA_DOC, and to the generic callback otherwise. Any other type also goes to the
        /// generic callback.
        /// </summary>
        private void SendResultToClient(string item, byte[] result)
        {
            var eventJson = JObject.Parse(Unzip(result));

            switch (MRNType)
            {
                case "STORY":
                    NewsStoryCb?.Invoke(new MRNStoryData(eventJson), this);
                    break;
                case "NA"://News analytics
                    if (item.Equals(Datafeed.MRN_NA_ENT0.ToString()))//assets feed
                    {
                        NewsAnalyticsAssetsCb?.Invoke(new MRNAnalyticsData(eventJson), this);
                    }
                    else if (item.Equals(Datafeed.MRN_NA_DOC.ToString()))//events feed
                    {
                        NewsAnalyticsEventsCb?.Invoke(new MRNAnalyticsData(eventJson), this);
                    }
                    else
                    {
                        NewsGenericEventsCb?.Invoke(eventJson, this);
                    }
                    break;
                default:
                    NewsGenericEventsCb?.Invoke(eventJson, this);
                    break;
            }
        }

        /// <summary>
        /// Decompresses the whole gzip payload in memory and reads it as text with StreamReader's
        /// default UTF-8 encoding.
        /// </summary>
        private static string Unzip(byte[] data)
        {

            using var outMemoryStream = new MemoryStream();
            using (var inMemoryStream = new MemoryStream(data))
            using (GZipStream gzipStream = new GZipStream(inMemoryStream, CompressionMode.Decompress))
            {
                gzipStream.CopyTo(outMemoryStream);
            }
            // CopyTo leaves the position at the end of the stream; without rewinding, ReadToEnd
            // would return an empty string.
            outMemoryStream.Position = 0;

            using (var reader = new StreamReader(outMemoryStream))
			{
                return reader.ReadToEnd();
			}
        }
        
        /// <summary>
        /// Only the merge into Status is locked. The callback runs outside the lock and receives
        /// the incoming state, not the merged one.
        /// </summary>
        private void ProcessStatus(JObject status)
        {
            lock (LockObj)
            {
                Status.Merge(status);
            }
            StatusCb?.Invoke(status,this);
        }


        #region IDisposable Support
        private bool disposedValue = false;

        //Managed and unmanaged resource free
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                Stream?.Dispose();
                Stream = null;
                disposedValue = true;
            }
        }

        ~MRNStream()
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
