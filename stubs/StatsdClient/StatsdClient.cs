// Stands in for the StatsdClient package (statsd-csharp-client, not served): the client types that
// StatisticsRepository calls (IStatsd, Statsd, StatsdUDP, the metric types). 006 holds NullStatsd and
// RandomGenerator. Each Send writes one StatsD line ("name:value|unit[|@rate]") as a UDP datagram.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using StatsdClient.MetricTypes;

namespace StatsdClient.MetricTypes
{
    public abstract class Metric
    {
        internal abstract string Unit { get; }
    }

    public class Counting : Metric, IAllowsInteger, IAllowsSampleRate { internal override string Unit => "c"; }

    public class Timing : Metric, IAllowsInteger, IAllowsSampleRate { internal override string Unit => "ms"; }

    public class Gauge : Metric, IAllowsDouble { internal override string Unit => "g"; }

    public class Histogram : Metric, IAllowsInteger { internal override string Unit => "h"; }
}

namespace StatsdClient
{
    public interface IAllowsInteger { }
    public interface IAllowsDouble { }
    public interface IAllowsString { }
    public interface IAllowsSampleRate { }

    public interface IRandomGenerator
    {
        bool ShouldSend(double sampleRate);
    }

    public interface IStatsd
    {
        void Send<TCommandType>(string name, int value) where TCommandType : Metric, IAllowsInteger, new();
        void Send<TCommandType>(string name, double value) where TCommandType : Metric, IAllowsDouble, new();
        void Send<TCommandType>(string name, string value) where TCommandType : Metric, IAllowsString, new();
        void Send<TCommandType>(string name, int value, double sampleRate) where TCommandType : Metric, IAllowsInteger, IAllowsSampleRate, new();
        void Send(Action actionToTime, string statName, double sampleRate = 1.0);
    }

    public interface IStatsdUDP
    {
        void Send(string command);
    }

    public class StatsdUDP : IStatsdUDP, IDisposable
    {
        readonly UdpClient client;
        readonly int maxPacketSize;

        public StatsdUDP(string name, int port, int udpMaxPacketSize = 512)
        {
            maxPacketSize = udpMaxPacketSize;
            client = new UdpClient();
            client.Connect(name, port);
        }

        public void Send(string command)
        {
            var bytes = Encoding.UTF8.GetBytes(command);
            if (bytes.Length <= maxPacketSize)
                client.Send(bytes, bytes.Length);
        }

        public void Dispose() { client.Close(); }
    }

    public class Statsd : IStatsd
    {
        public class Configuration
        {
            public IStatsdUDP Udp { get; set; }
            public string Prefix { get; set; }
        }

        readonly IStatsdUDP udp;
        readonly string prefix;
        readonly IRandomGenerator random = new RandomGenerator();

        public Statsd(Configuration configuration)
        {
            udp = configuration.Udp;
            prefix = string.IsNullOrEmpty(configuration.Prefix) ? "" : configuration.Prefix + ".";
        }

        public void Send<TCommandType>(string name, int value) where TCommandType : Metric, IAllowsInteger, new() { Send<TCommandType>(name, value.ToString(CultureInfo.InvariantCulture), 1.0); }

        public void Send<TCommandType>(string name, double value) where TCommandType : Metric, IAllowsDouble, new() { Send<TCommandType>(name, value.ToString(CultureInfo.InvariantCulture), 1.0); }

        public void Send<TCommandType>(string name, string value) where TCommandType : Metric, IAllowsString, new() { Send<TCommandType>(name, value, 1.0); }

        public void Send<TCommandType>(string name, int value, double sampleRate) where TCommandType : Metric, IAllowsInteger, IAllowsSampleRate, new() { Send<TCommandType>(name, value.ToString(CultureInfo.InvariantCulture), sampleRate); }

        public void Send(Action actionToTime, string statName, double sampleRate = 1.0)
        {
            var stopwatch = Stopwatch.StartNew();
            try { actionToTime(); }
            finally { Send<Timing>(statName, (int)stopwatch.ElapsedMilliseconds, sampleRate); }
        }

        void Send<TCommandType>(string name, string value, double sampleRate) where TCommandType : Metric, new()
        {
            if (!random.ShouldSend(sampleRate))
                return;
            var command = prefix + name + ":" + value + "|" + new TCommandType().Unit;
            if (sampleRate < 1.0)
                command += "|@" + sampleRate.ToString(CultureInfo.InvariantCulture);
            udp.Send(command);
        }
    }
}
