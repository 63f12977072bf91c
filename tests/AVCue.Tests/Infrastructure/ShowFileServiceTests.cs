/*
 * Tests saving and loading show files: a full round trip across every cue type, how media paths
 * are written relative to the show's folder, and which files Load refuses. Round trips are
 * compared by serialising both shows with ShowJson, so every field the serializer writes takes
 * part in the check.
 */
using AVCue.Core.Cues;
using AVCue.Core.Show;
using AVCue.Infrastructure.Persistence;

namespace AVCue.Tests.Infrastructure;

public class ShowFileServiceTests : TempFolderTest
{
    private readonly ShowFileService _files = new();

    private string ShowPath => Path.Combine(Folder, "show.avcue");

    [Fact]
    public void SavedShowLoadsBackWithEveryCueType()
    {
        // This folder lies outside the show's folder, so these paths are expected to stay absolute
        // through save and load.
        var elsewhere = Path.Combine(Path.GetTempPath(), "avcue-elsewhere");
        Show show = new()
        {
            Name = "Gala",
            CueLists =
            {
                new CueList
                {
                    Id = "main",
                    Cues =
                    {
                        new AudioCue { Number = "1", FilePath = Path.Combine(elsewhere, "intro.wav"), Volume = 0.5, PreWait = TimeSpan.FromSeconds(1.5) },
                        new VideoCue { Number = "2", FilePath = Path.Combine(elsewhere, "film.mp4"), Loop = true, DisplayIds = { "display-1" } },
                        new ImageCue { Number = "3", FilePath = Path.Combine(elsewhere, "logo.png"), Duration = TimeSpan.FromSeconds(3) },
                        new GroupCue { Number = "4", Children = { new WaitCue { Duration = TimeSpan.FromSeconds(2) } } },
                        new StopCue { TargetCueNumber = "1" },
                        new VolumeCue { TargetCueNumber = "2", Volume = 0.2 },
                        new GotoCue { TargetCueNumber = "3" },
                        new SectionCue { Name = "Act 2" },
                    },
                },
            },
            Cart = { new AudioCue { Number = "C1", FilePath = Path.Combine(elsewhere, "applause.wav") } },
        };

        _files.Save(show, ShowPath);

        // Comparing the serialised JSON of both shows checks every written field in one assertion,
        // including the group's nested child and the cart.
        Assert.Equal(ShowJson.Serialize(show), ShowJson.Serialize(_files.Load(ShowPath)));
    }

    [Fact]
    public void MediaInsideTheShowFolderIsStoredRelativeAndLoadedAbsolute()
    {
        var media = Path.Combine(Folder, "media", "intro.wav");
        Show show = new() { CueLists = { new CueList { Cues = { new AudioCue { FilePath = media } } } } };

        _files.Save(show, ShowPath);

        // For a file inside the show folder, only its relative path with forward slashes is
        // written, here "media/intro.wav".
        Assert.Contains("\"media/intro.wav\"", File.ReadAllText(ShowPath));
        // Saving must leave the in-memory cue's path absolute. Only the written file holds the
        // relative form.
        Assert.Equal(media, ((AudioCue)show.CueLists[0].Cues[0]).FilePath);
        Assert.Equal(media, ((AudioCue)_files.Load(ShowPath).CueLists[0].Cues[0]).FilePath);
    }

    [Theory]
    [InlineData(ShowFileService.CurrentFormatVersion + 1, 1)]
    [InlineData(ShowFileService.CurrentFormatVersion, 0)]
    public void NewerFormatOrNoCueListsIsRefused(int formatVersion, int cueLists)
    {
        // The cases are one version ahead of the current format with one cue list, and the current
        // version with zero cue lists. Both saves succeed, but Load must throw.
        Show show = new() { FormatVersion = formatVersion, CueLists = Enumerable.Range(0, cueLists).Select(_ => new CueList()).ToList() };
        _files.Save(show, ShowPath);

        Assert.Throws<InvalidDataException>(() => _files.Load(ShowPath));
    }
}
