using Vortice.DXGI;

namespace AVCue.Media.Video;

/// <summary>One real hardware adapter that can open a video window.</summary>
/// <param name="Luid">
/// DXGI's locally-unique id, the value the app stores as its GPU setting and opens the device by.
/// </param>
public sealed record GpuAdapterInfo(long Luid, string Name, long DedicatedVideoMemory);

/// <summary>
/// The hardware a presentation window can target, as listed by DXGI.
/// Software adapters are left out: a window on one renders nothing.
/// </summary>
public static class GpuCatalog
{
    /// <summary>
    /// Adapters in DXGI's own order, with duplicate listings of one GPU folded together.
    /// </summary>
    public static IReadOnlyList<GpuAdapterInfo> Enumerate()
    {
        // Two adapter objects with the same identity are one GPU. Keep the copy with the most
        // outputs behind it; on a tie the first copy stays, which also preserves DXGI's index.
        var keep = new List<GpuAdapterInfo>();
        var outputs = new List<int>();
        // The key includes the LUID, so only listings that agree on it as well as on the hardware
        // ids and name fold together. Case is ignored across the whole key.
        var byIdentity = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint i = 0; ; i++)
            {
                var result = factory.EnumAdapters1(i, out var adapter);
                // Enumeration ends at the first index DXGI rejects, which is past the last
                // adapter.
                if (result.Failure) break;
                // The using also covers the software adapters skipped by continue, so every
                // adapter object is released.
                using (adapter)
                {
                    var d = adapter.Description1;
                    if ((d.Flags & AdapterFlags.Software) != 0) continue;
                    var info = new GpuAdapterInfo(
                        d.Luid, d.Description, (long)d.DedicatedVideoMemory.Value.ToUInt64());
                    var identity = $"{d.VendorId:X4}:{d.DeviceId:X4}:{d.SubsystemId:X8}" +
                                   $":{d.Revision:X2}:{d.Description}:{info.Luid:X16}";
                    // Counted before the lookup because the count decides which duplicate
                    // survives.
                    var count = CountOutputs(adapter);
                    if (!byIdentity.TryGetValue(identity, out var at))
                    {
                        byIdentity[identity] = keep.Count;
                        keep.Add(info);
                        outputs.Add(count);
                    }
                    else if (count > outputs[at])
                    {
                        keep[at] = info;
                        outputs[at] = count;
                    }
                }
            }
        }
        catch (Exception) { /* no DXGI on this system */ }
        // If DXGI throws partway, the adapters already gathered are returned. If no factory can be
        // made, the list is empty.
        return keep;
    }

    /// <summary>
    /// Only the number matters, so each output is released as soon as it is counted.
    /// </summary>
    private static int CountOutputs(IDXGIAdapter1 adapter)
    {
        int outputs = 0;
        for (uint i = 0; ; i++)
        {
            var result = adapter.EnumOutputs(i, out var output);
            if (result.Failure) break;
            outputs++;
            output.Dispose();
        }
        return outputs;
    }
}
