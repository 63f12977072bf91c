using System.Text.Json;
using System.Text.Json.Serialization;
using AVCue.Core.Cues;
using AVCue.Core.Show;

namespace AVCue.Infrastructure.Persistence;

/// <summary>The single place .avcue documents are converted to and from the domain model.</summary>
public static class ShowJson
{
    /// <summary>
    /// One shared, read-only options instance. Reflection and converter lookup are not free, and
    /// System.Text.Json guarantees the options are safe to share once configured.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions( );

    public static string Serialize( Show show )
    {
        ArgumentNullException.ThrowIfNull( show );
        return JsonSerializer.Serialize( show, Options );
    }

    /// <exception cref="InvalidDataException">The text is not a valid show document.</exception>
    public static Show Deserialize( string json )
    {
        ArgumentNullException.ThrowIfNull( json );
        // The literal "null" document becomes InvalidDataException. Malformed JSON surfaces as the
        // serializer's JsonException instead.
        return JsonSerializer.Deserialize<Show>( json, Options ) ?? throw new InvalidDataException( "The show file is empty or not a show document." );
    }

    /// <summary>Round-trips a show through the document format, producing an independent deep copy.</summary>
    public static Show Clone( Show show ) => Deserialize( Serialize( show ) );

    /// <summary>Round-trips a single cue, producing an independent deep copy.</summary>
    public static Cue CloneCue( Cue cue )
    {
        ArgumentNullException.ThrowIfNull( cue );
        // Null properties are omitted when writing. On reading, such a property keeps whatever
        // default the type gives it, so a copy may not hold null where the source did.
        return JsonSerializer.Deserialize<Cue>( JsonSerializer.Serialize( cue, Options ), Options ) ?? throw new InvalidDataException( "The cue could not be copied." );
    }

    private static JsonSerializerOptions CreateOptions( )
    {
        JsonSerializerOptions opts = new( )
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            // PropertyName and propertyName are the same property; legacy shows should not fail
            // merely because their author spelled a camelCase key in PascalCase.
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        opts.Converters.Add( new SecondsTimeSpanConverter( ) );
        // Enums are written as camelCase names; numeric values are still accepted when reading.
        opts.Converters.Add( new JsonStringEnumConverter( JsonNamingPolicy.CamelCase, allowIntegerValues: true ) );
        return opts;
    }
}

/// <summary>
/// Media paths inside a show travel with it: a show must keep working when its project folder is
/// moved to another machine. A path that points inside the show's folder is stored relative to that
/// folder (always with forward slashes, so the file is portable across operating systems); anything
/// outside the folder is stored as-is.
/// </summary>
public static class ShowMediaPaths
{
    /// <summary>Resolves every relative media path against the show's folder, yielding absolute paths.</summary>
    public static void Resolve( Show show, string baseDirectory )
    {
        // The show is changed in place. A blank base directory leaves relative paths unchanged.
        Visit( show, p => ResolveOne( p, baseDirectory ) );
    }

    /// <summary>
    /// Rewrites absolute paths that live under <paramref name="baseDirectory"/> as relative ones,
    /// immediately before a show is written. Operates on a copy's worth of data the caller controls;
    /// call on a clone if the in-memory show must keep absolute paths.
    /// </summary>
    public static void MakePortable( Show show, string baseDirectory )
    {
        Visit( show, p => PortableOne( p, baseDirectory ) );
    }

    private static void Visit( Show show, Func<string, string> map )
    {
        ArgumentNullException.ThrowIfNull( show );
        // Cart cues are visited as well as every cue list. Only audio, video and image cues carry
        // paths, and groups are walked recursively.
        foreach ( CueList List in show.CueLists )
            VisitCues( List.Cues, map );
        VisitCues( show.Cart, map );
    }

    private static void VisitCues( IEnumerable<Cue> cues, Func<string, string> map )
    {
        foreach ( Cue C in cues )
        {
            switch ( C )
            {
                case AudioCue A:
                    A.FilePath = map( A.FilePath );
                    break;
                case VideoCue V:
                    V.FilePath = map( V.FilePath );
                    break;
                case ImageCue I:
                    I.FilePath = map( I.FilePath );
                    break;
                case GroupCue G:
                    VisitCues( G.Children, map );
                    break;
            }
        }
    }

    private static string ResolveOne( string path, string baseDirectory )
    {
        // Empty and already rooted paths are returned unchanged.
        if ( string.IsNullOrWhiteSpace( path ) || Path.IsPathRooted( path ) )
            return path;

        return string.IsNullOrWhiteSpace( baseDirectory )
            ? path
            : Path.GetFullPath( Path.Combine( baseDirectory, path ) );
    }

    private static string PortableOne( string path, string baseDirectory )
    {
        if ( string.IsNullOrWhiteSpace( path ) )
            return path;
        // Backslashes become forward slashes even when the path is only passed through.
        if ( !Path.IsPathRooted( path ) )
            return path.Replace( '\\', '/' );          // already relative
        if ( string.IsNullOrWhiteSpace( baseDirectory ) )
            return path;

        // Relative only if the file really is inside the show's folder; anything outside stays
        // absolute rather than gaining a meaningless chain of ".." segments.
        string Rel = Path.GetRelativePath( baseDirectory, path );
        // Matching ".." plus a separator, not just "..", keeps a folder named like "..media"
        // counted as inside. A rooted result occurs when the file sits under a different root than
        // the show.
        return Rel == ".." || Rel.StartsWith( $"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal )
            || Path.IsPathRooted( Rel )
                ? path
                : Rel.Replace( '\\', '/' );
    }
}
