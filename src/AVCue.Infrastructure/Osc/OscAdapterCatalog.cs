/*
 * Lists the IPv4 addresses of adapters that are up, one choice per address, and picks one by a
 * saved Id. Resolve enumerates again on each call, so a stale Id falls back to the first
 * non-loopback choice, then to the first choice.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AVCue.Infrastructure.Osc;

/// <param name="Id">Stable IP address identity, suitable for profile persistence.</param>
/// <param name="Name">Operator-friendly interface name and IP address.</param>
/// <param name="Address">IPv4 address of the adapter.</param>
public sealed record OscAdapterChoice( string Id, string Name, IPAddress Address );

/// <summary>Enumerates usable IPv4 adapters.</summary>
public static class OscAdapterCatalog
{
    public static IReadOnlyList<OscAdapterChoice> Enumerate( )
    {
        List<OscAdapterChoice> Choices = [];
        foreach ( NetworkInterface Adapter in NetworkInterface.GetAllNetworkInterfaces( ) )
        {
            if ( Adapter.OperationalStatus != OperationalStatus.Up )
                continue;

            string InterfaceName = Adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback
                ? "Loopback (this computer)" : Adapter.Name;
            foreach ( UnicastIPAddressInformation Unicast in Adapter.GetIPProperties( ).UnicastAddresses )
            {
                // Only IPv4 addresses are kept, so one adapter can yield several choices or none.
                if ( Unicast.Address.AddressFamily != AddressFamily.InterNetwork )
                    continue;

                // The address text doubles as Id, so a saved Id matches only while that exact
                // address is assigned.
                Choices.Add( new OscAdapterChoice(
                    Unicast.Address.ToString( ),
                    $"{InterfaceName} - {Unicast.Address}",
                    Unicast.Address ) );
            }
        }

        // Loopback sorts last (key 1 versus 0); each group is then ordered by name, ignoring case.
        return [.. Choices
            .OrderBy( choice => IPAddress.IsLoopback( choice.Address ) ? 1 : 0 )
            .ThenBy( choice => choice.Name, StringComparer.CurrentCultureIgnoreCase )];
    }

    /// <summary>Prefers the requested address, then a non-loopback adapter, then the first choice.</summary>
    public static OscAdapterChoice? Resolve( string? id )
    {
        IReadOnlyList<OscAdapterChoice> Choices = Enumerate( );
        if ( Choices.Count == 0 )
            return null;
        // A blank or unmatched id falls through to the first non-loopback choice; Choices[0] wins
        // only when all choices are loopback.
        return ( string.IsNullOrWhiteSpace( id )
                ? null
                : Choices.FirstOrDefault( choice => string.Equals( choice.Id, id, StringComparison.Ordinal ) ) )
            ?? Choices.FirstOrDefault( choice => !IPAddress.IsLoopback( choice.Address ) )
            ?? Choices[0];
    }
}
