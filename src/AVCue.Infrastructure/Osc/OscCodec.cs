using System.Buffers.Binary;
using System.Text;

namespace AVCue.Infrastructure.Osc;

/// <summary>An incoming OSC message decoded from a packet.</summary>
/// <remarks>
/// Argument values are restricted to <see cref="int"/>, <see cref="float"/>, <see cref="string"/>
/// and <c>null</c> (OSC nil, normalized to null).
/// </remarks>
public sealed record OscMessage( string Address, IReadOnlyList<object?> Arguments )
{
    /// <summary>
    /// Only a stored int counts; a float argument returns null rather than being converted.
    /// Booleans decode as 1 or 0.
    /// </summary>
    public int? GetInt( int index ) => index >= 0 && index < Arguments.Count && Arguments[index] is int i ? i : null;
    public string? GetString( int index ) => index >= 0 && index < Arguments.Count ? Arguments[index] as string : null;
}

/// <summary>
/// OSC 1.0 wire format. The encoder emits int32 (also for booleans and longs), float32, strings and nil.
/// The decoder unpacks bundles, reads int32, float32, strings, booleans and nil, skips blobs, and stops
/// reading arguments at an unknown type tag while keeping those already read. A malformed packet is
/// rejected as a whole.
/// </summary>
public static class OscCodec
{
    /// <summary>Builds a packet from a literal address and ints/floats/strings (null encodes as nil).</summary>
    public static byte[] Encode( string address, params object?[] arguments )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace( address );

        StringBuilder TypeTags = new( "," );
        List<byte[]> Data = new( arguments.Length );
        foreach ( object? Arg in arguments )
        {
            switch ( Arg )
            {
                case null:
                    TypeTags.Append( 'N' );
                    break;
                case bool Value:
                    TypeTags.Append( 'i' );
                    Data.Add( WriteInt( Value ? 1 : 0 ) );
                    break;
                case int I:
                    TypeTags.Append( 'i' );
                    Data.Add( WriteInt( I ) );
                    break;
                case long L:
                    TypeTags.Append( 'i' );
                    // Values outside the int range keep only their low 32 bits; for example,
                    // 4294967297 is sent as 1.
                    Data.Add( WriteInt( (int)L ) );
                    break;
                case float F:
                    TypeTags.Append( 'f' );
                    Data.Add( WriteFloat( F ) );
                    break;
                case double D:
                    TypeTags.Append( 'f' );
                    // The value is narrowed to float precision because only float32 goes on the
                    // wire.
                    Data.Add( WriteFloat( (float)D ) );
                    break;
                case string S:
                    TypeTags.Append( 's' );
                    Data.Add( WriteString( S ) );
                    break;
                // Any other type is sent as its ToString text with an 's' tag.
                default:
                    TypeTags.Append( 's' );
                    Data.Add( WriteString( Arg.ToString( ) ?? string.Empty ) );
                    break;
            }
        }

        using MemoryStream Packet = new( );
        Packet.Write( WriteString( address ) );
        // The tag string always starts with ','; a message with no arguments still sends ","
        // padded to one word.
        Packet.Write( WriteString( TypeTags.ToString( ) ) );
        foreach ( byte[] Chunk in Data )
            Packet.Write( Chunk );
        return Packet.ToArray( );
    }

    /// <summary>
    /// Decodes a packet into its contained messages. Bundle timetags are ignored: messages execute
    /// immediately on receipt, the appropriate semantics for show control. Returns false (and no
    /// messages) if anything is malformed.
    /// </summary>
    public static bool TryDecode( ReadOnlySpan<byte> packet, out List<OscMessage> messages )
    {
        messages = new( );
        if ( packet.Length == 0 )
            return false;
        try
        {
            if ( !TryParseElement( packet, messages, depth: 0 ) )
            {
                messages.Clear( );
                return false;
            }
            // A well-formed bundle that holds no messages still reports false.
            return messages.Count > 0;
        }
        catch ( Exception )       // defensive: a bad packet never throws to the caller
        {
            messages.Clear( );
            return false;
        }
    }

    private static bool TryParseElement( ReadOnlySpan<byte> data, List<OscMessage> output, int depth )
    {
        // Depth 0 is the packet itself, so at most eight bundles may nest inside it.
        if ( depth > 8 )
            return false;         // guard against pathological nesting

        // Bundle detection needs the 8-byte marker plus the 8-byte timetag. Shorter data is parsed
        // as a message and rejected, because its address does not start with '/'.
        if ( data.Length >= 16 && data.Slice( 0, 8 ).SequenceEqual( BundleHeader ) )
        {
            int Offset = 16;      // header + 8-byte timetag
            // Trailing bytes too short to hold a length prefix are ignored.
            while ( Offset + 4 <= data.Length )
            {
                int ElementLength = BinaryPrimitives.ReadInt32BigEndian( data.Slice( Offset ) );
                Offset += 4;
                // Zero-length elements are rejected, and each element must fit inside the bundle
                // that holds it.
                if ( ElementLength <= 0 || Offset + ElementLength > data.Length )
                    return false;
                if ( !TryParseElement( data.Slice( Offset, ElementLength ), output, depth + 1 ) )
                    return false;
                Offset += ElementLength;
            }
            return true;
        }

        return TryParseMessage( data, output );
    }

    private static bool TryParseMessage( ReadOnlySpan<byte> data, List<OscMessage> output )
    {
        int Offset = 0;
        if ( !TryReadString( data, ref Offset, out string Address ) || Address.Length == 0 || Address[0] != '/' )
            return false;

        List<object?> Args = new( );
        // A message that ends right after its address is accepted with no arguments.
        if ( Offset < data.Length )
        {
            if ( !TryReadString( data, ref Offset, out string Tags ) || Tags.Length == 0 || Tags[0] != ',' )
                return false;

            for ( int I = 1; I < Tags.Length; I++ )
            {
                switch ( Tags[I] )
                {
                    case 'i':
                        if ( !TryReadInt( data, ref Offset, out int I32 ) ) return false;
                        Args.Add( I32 );
                        break;
                    case 'f':
                        if ( !TryReadFloat( data, ref Offset, out float F32 ) ) return false;
                        Args.Add( F32 );
                        break;
                    case 's':
                        if ( !TryReadString( data, ref Offset, out string Str ) ) return false;
                        Args.Add( Str );
                        break;
                    case 'T':
                        // T and F carry no data bytes. They become 1 and 0, matching how the
                        // encoder sends booleans as ints.
                        Args.Add( 1 );
                        break;
                    case 'F':
                        Args.Add( 0 );
                        break;
                    case 'N':
                        Args.Add( null );
                        break;
                    case 'b':
                        if ( !TryReadInt( data, ref Offset, out int BlobLength ) || BlobLength < 0 ) return false;
                        if ( Offset + BlobLength > data.Length ) return false;
                        // For example, a blob at offset 8 with length 5 moves the offset to (8 + 5
                        // + 3) & ~3 = 16.
                        Offset = ( Offset + BlobLength + 3 ) & ~3;   // blob contents are skipped
                        break;
                    default:
                        I = Tags.Length;      // unknown tag: stop reading arguments
                        break;
                }
            }
        }

        // Bytes after the last declared argument are ignored.
        output.Add( new OscMessage( Address, Args ) );
        return true;
    }

    /// <summary>The OSC 1.0 bundle marker, including its trailing NUL.</summary>
    private static ReadOnlySpan<byte> BundleHeader => "#bundle\0"u8;

    private static bool TryReadString( ReadOnlySpan<byte> data, ref int offset, out string value )
    {
        value = string.Empty;
        // Starting exactly at the end fails, so a string that should be there but is missing
        // counts as malformed.
        if ( offset < 0 || offset >= data.Length )
            return false;
        int End = offset;
        while ( End < data.Length && data[End] != 0 )
            End++;
        if ( End >= data.Length )
            return false;                 // unterminated string

        // Bytes above 0x7F decode as '?'.
        value = Encoding.ASCII.GetString( data.Slice( offset, End - offset ) );
        // For example, "/a" ends with its NUL at 2, giving (2 + 4) & ~3 = 4. "/abc" has its NUL at
        // 4, giving 8.
        offset = ( End + 4 ) & ~3;        // strings pad to a 4-byte boundary, always at least a full word
        return offset <= data.Length;
    }

    private static bool TryReadInt( ReadOnlySpan<byte> data, ref int offset, out int value )
    {
        value = 0;
        if ( offset + 4 > data.Length )
            return false;
        value = BinaryPrimitives.ReadInt32BigEndian( data.Slice( offset ) );
        offset += 4;
        return true;
    }

    private static bool TryReadFloat( ReadOnlySpan<byte> data, ref int offset, out float value )
    {
        value = 0;
        if ( offset + 4 > data.Length )
            return false;
        value = BinaryPrimitives.ReadSingleBigEndian( data.Slice( offset ) );
        offset += 4;
        return true;
    }

    /// <summary>Null-terminated ASCII, zero-padded to a 4-byte boundary. Always writes at least one
    /// terminator, so a string that is already 4-aligned still gets a full pad word.</summary>
    private static byte[] WriteString( string value )
    {
        // Characters outside ASCII are written as '?'.
        byte[] Raw = Encoding.ASCII.GetBytes( value ?? string.Empty );
        // A 3-byte string takes 4 bytes and a 4-byte string takes 8, so a NUL is always present.
        byte[] Padded = new byte[( Raw.Length / 4 + 1 ) * 4];
        Array.Copy( Raw, Padded, Raw.Length );
        return Padded;
    }

    private static byte[] WriteInt( int value )
    {
        byte[] Bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian( Bytes, value );
        return Bytes;
    }

    private static byte[] WriteFloat( float value )
    {
        byte[] Bytes = new byte[4];
        BinaryPrimitives.WriteSingleBigEndian( Bytes, value );
        return Bytes;
    }
}
