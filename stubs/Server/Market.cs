// Stand-in for the exchange/contributor price feed behind the data platform: the instruments of
// data/instruments.json with their fields, moved by a deterministic walk (tick n of an instrument
// depends only on its data and n), so streams get real, repeatable updates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    /// <summary>Changed fields per instrument after one tick (each JObject is the caller's own copy).</summary>
    public sealed class MarketTick
    {
        public long Number { get; set; }
        public IReadOnlyDictionary<string, JObject> Changes { get; set; }
    }

    public sealed class Market
    {
        private sealed class Instrument
        {
            public string Name;
            public JObject Fields;
            public decimal Tick;
            public decimal Spread;
            public int Decimals;
            public long Lot;
        }

        private readonly ServerState _state;
        private readonly object _lock = new object();
        private Dictionary<string, Instrument> _instruments;
        private Timer _timer;

        public Market(ServerState state)
        {
            _state = state;
        }

        /// <summary>Number of ticks so far.</summary>
        public long TickCount { get; private set; }

        /// <summary>Raised after each tick, on a timer thread; handlers must not block.</summary>
        public event Action<MarketTick> Ticked;

        public IEnumerable<string> Names => Instruments.Keys;

        /// <summary>A copy of the instrument's current fields, or null when unknown.</summary>
        public JObject Snapshot(string name)
        {
            if (name == null || !Instruments.TryGetValue(name, out var inst))
            {
                return null;
            }
            lock (_lock)
            {
                return (JObject)inst.Fields.DeepClone();
            }
        }

        public void Start()
        {
            var interval = (int?)_state.Data("omm.json")?["UpdateIntervalMs"] ?? 750;
            _timer = new Timer(_ => Step(), null, interval, interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private Dictionary<string, Instrument> Instruments
        {
            get
            {
                if (_instruments == null)
                {
                    lock (_lock)
                    {
                        _instruments ??= Load();
                    }
                }
                return _instruments;
            }
        }

        private Dictionary<string, Instrument> Load()
        {
            var result = new Dictionary<string, Instrument>();
            if (_state.Data("instruments.json") is not JObject data)
            {
                return result;
            }
            foreach (var prop in data.Properties())
            {
                var fields = (JObject)prop.Value["fields"].DeepClone();
                var tick = (decimal?)prop.Value["tick"] ?? 0.01m;
                var bid = (decimal?)fields["BID"];
                var ask = (decimal?)fields["ASK"];
                result[prop.Name] = new Instrument
                {
                    Name = prop.Name,
                    Fields = fields,
                    Tick = tick,
                    Spread = bid.HasValue && ask.HasValue ? ask.Value - bid.Value : 2 * tick,
                    Decimals = BitConverter.GetBytes(decimal.GetBits(tick)[3])[2],
                    Lot = (long?)prop.Value["lot"] ?? 100
                };
            }
            return result;
        }

        /// <summary>Moves every priced instrument one step and raises Ticked.</summary>
        public MarketTick Step()
        {
            var changes = new Dictionary<string, JObject>();
            long n;
            lock (_lock)
            {
                n = ++TickCount;
                foreach (var inst in Instruments.Values)
                {
                    var change = Move(inst, n);
                    if (change != null)
                    {
                        changes[inst.Name] = change;
                    }
                }
            }
            var tick = new MarketTick { Number = n, Changes = changes };
            Ticked?.Invoke(tick);
            return tick;
        }

        private static JObject Move(Instrument inst, long n)
        {
            var f = inst.Fields;
            decimal? last = (decimal?)f["TRDPRC_1"];
            decimal? bid = (decimal?)f["BID"];
            // Trades move TRDPRC_1 with the quote around it; a quote-only instrument (FX) moves its BID.
            decimal? basePrice = last ?? bid;
            if (basePrice == null)
            {
                return null;
            }

            ulong h = Hash(inst.Name, n);
            int step = (int)(h % 5) - 2;
            decimal price = basePrice.Value + step * inst.Tick;
            if (price <= inst.Tick)
            {
                price = basePrice.Value + Math.Abs(step) * inst.Tick;
            }
            price = Math.Round(price, inst.Decimals);

            var change = new JObject();
            void Set(string field, decimal value)
            {
                if (f[field] != null)
                {
                    f[field] = value;
                    change[field] = value;
                }
            }

            Set("TRDPRC_1", price);
            decimal newBid = last.HasValue ? Math.Round(price - inst.Spread / 2, inst.Decimals + 1) : price;
            Set("BID", newBid);
            Set("ASK", newBid + inst.Spread);
            if ((decimal?)f["HIGH_1"] < price)
            {
                Set("HIGH_1", price);
            }
            if ((decimal?)f["LOW_1"] > price)
            {
                Set("LOW_1", price);
            }
            if ((decimal?)f["HST_CLOSE"] is decimal close && close != 0)
            {
                Set("NETCHNG_1", Math.Round(price - close, inst.Decimals));
                Set("PCTCHNG", Math.Round(100 * (price - close) / close, 2));
            }
            if (f["ACVOL_1"] != null)
            {
                long volume = inst.Lot * (1 + (long)((h >> 8) % 10));
                Set("TRDVOL_1", volume);
                Set("ACVOL_1", (decimal)f["ACVOL_1"] + volume);
            }
            return change;
        }

        /// <summary>FNV-1a over "name:n": the same instrument and tick always give the same step.</summary>
        private static ulong Hash(string name, long n)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in name + ":" + n)
            {
                h = (h ^ c) * 1099511628211UL;
            }
            return h;
        }
    }
}
