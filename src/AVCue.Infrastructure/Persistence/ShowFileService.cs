using AVCue.Core.Show;

namespace AVCue.Infrastructure.Persistence;

/// <summary>
/// Saves and loads shows as JSON documents. Writes are atomic: the document is written to a sibling
/// temporary file and then replaced over the target, so a crash or power loss mid-save can never
/// leave a truncated show. Saves are serialized so two concurrent UI commands cannot race on the file.
/// </summary>
public sealed class ShowFileService
{
    private readonly object _sync = new( );

    /// <summary>
    /// Load refuses any document with a higher format than this, so raise it whenever the saved
    /// shape changes.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// Opens a show file, upgrades it if it was written by an older build, and resolves
    /// relative media paths against the file's own folder.
    /// </summary>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    /// <exception cref="InvalidDataException">The document is not a valid show, is malformed, or was written by a newer build.</exception>
    public Show Load( string path )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace( path );
        string FullPath = Path.GetFullPath( path );
        if ( !File.Exists( FullPath ) )
            throw new FileNotFoundException( $"Show file not found: {FullPath}", FullPath );

        Show Show = ShowJson.Deserialize( File.ReadAllText( FullPath, System.Text.Encoding.UTF8 ) );
        // Only newer formats are refused here. Older ones are accepted and then stamped with the
        // current version below.
        if ( Show.FormatVersion > CurrentFormatVersion )
            throw new InvalidDataException( $"This show was saved by a newer AV-Cue (format {Show.FormatVersion}). " +
                $"This build understands format {CurrentFormatVersion}." );

        // Every loaded show has at least one cue list, so callers may index the first one.
        if ( Show.CueLists.Count == 0 )
            throw new InvalidDataException( "The show has no cue lists." );

        // Normalize a legacy document so the rest of the engine sees one consistent model.
        Show.FormatVersion = CurrentFormatVersion;

        // GetDirectoryName gives null only for a root path, and the check below skips resolving
        // then.
        string Folder = Path.GetDirectoryName( FullPath )!;
        if ( !string.IsNullOrWhiteSpace( Folder ) )
            ShowMediaPaths.Resolve( Show, Folder );

        return Show;
    }

    /// <summary>Saves a show atomically. The temp file is removed if anything fails midway.</summary>
    /// <exception cref="IOException">The file could not be written.</exception>
    public void Save( Show show, string path )
    {
        ArgumentNullException.ThrowIfNull( show );
        ArgumentException.ThrowIfNullOrWhiteSpace( path );
        string FullPath = Path.GetFullPath( path );
        string Folder = Path.GetDirectoryName( FullPath ) ?? throw new InvalidOperationException( $"Cannot determine the folder for '{FullPath}'." );

        // The lock orders saves made through this instance only. Another instance, or another
        // process, writing the same path is not held back.
        lock ( _sync )
        {
            // Creates the folder if it is missing, so saving into a new folder works.
            Directory.CreateDirectory( Folder );

            // MakePortable is applied to the clone, never to show itself, so the caller's model
            // keeps its media paths as they are.
            Show Portable = ShowJson.Clone( show );
            ShowMediaPaths.MakePortable( Portable, Folder );

            AtomicFile.WriteAllText( FullPath, ShowJson.Serialize( Portable ) );
        }
    }
}
