// Stand-in for Open.NAT (not served here): a router can't be had, so the one device found keeps its port mappings in memory.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Open.Nat
{
    public enum Protocol { Tcp, Udp }

    public enum PortMapper { Pmp = 1, Upnp = 2 }

    public class Mapping
    {
        public Mapping(Protocol protocol, int privatePort, int publicPort, string description)
        {
            Protocol = protocol; PrivatePort = privatePort; PublicPort = publicPort; Description = description;
        }
        public Protocol Protocol { get; }
        public int PrivatePort { get; }
        public int PublicPort { get; }
        public string Description { get; }
        public bool IsExpired() => false; // the stand-in's mappings are permanent
    }

    public class NatDevice
    {
        readonly List<Mapping> mappings = new List<Mapping>();
        public Task<IEnumerable<Mapping>> GetAllMappingsAsync() { lock (mappings) return Task.FromResult<IEnumerable<Mapping>>(mappings.ToList()); }
        public Task CreatePortMapAsync(Mapping mapping) { lock (mappings) mappings.Add(mapping); return Task.CompletedTask; }
        public Task DeletePortMapAsync(Mapping mapping) { lock (mappings) mappings.Remove(mapping); return Task.CompletedTask; }
        public override string ToString() => "stand-in UPnP router";
    }

    public class NatDiscoverer
    {
        static readonly NatDevice router = new NatDevice();
        public Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource) => Task.FromResult(router);
    }
}
