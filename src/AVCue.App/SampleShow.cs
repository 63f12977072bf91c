/*
 * Builds an in-memory Show that holds one sequential cue list, "main", and a two-cue cart. The
 * three paths passed in are only stored on the audio, video and image cues, and the audio and
 * video paths are each reused by one cart cue. Cues appear in array order with string numbers. The
 * Auto waits and the group chain into the cues that follow them, and the final stop cue names the
 * list it sits in.
 */
using AVCue.Core.Cues;
using AVCue.Core.Show;

namespace AVCue.App;

/// <summary>
/// Builds the starter show that exercises the runtime chain.
/// The demo tone is a generated WAV.
/// </summary>
internal static class SampleShow
{
    public static Show Create(string demoAudioPath, string demoVideoPath, string demoImagePath)
    {
        var main = new CueList
        {
            Id = "main",
            Name = "Main",
        };

        // Array order sets the order of the list: 05, 10, 15, 20, 30, 35, 40 and then 50.
        main.Cues.AddRange(new Cue[]
        {
            new AudioCue
            {
                Number = "05",
                Name = "Demo tone (440 Hz)",
                FilePath = demoAudioPath,
                Volume = 0.25, // ~ -12 dB
                FadeIn = TimeSpan.FromSeconds(0.25),
                FadeOut = TimeSpan.FromSeconds(0.75),
                Notes = "Generated WAV. Proves decode, routing, fades, and end-of-file.",
                Routes =
                {
                    new AudioRoute
                    {
                        // Source channels 0 and 1 go to destination channels from 0 upward at
                        // unity gain, which passes stereo straight through.
                        SourceChannelStart = 0,
                        SourceChannelCount = 2,
                        DestinationChannelStart = 0,
                        Gain = 1.0,
                    },
                },
            },

            new WaitCue
            {
                Number = "10",
                Name = "Pre-show hold",
                Duration = TimeSpan.FromSeconds(1),
                ContinueMode = ContinueMode.Auto,
                Notes = "Auto-continues into the walk-in to demonstrate the chain.",
            },

            new VideoCue
            {
                Number = "15",
                Name = "Colour bars with tone (frame-lock + lip-sync)",
                FilePath = demoVideoPath,
                Volume = 0.25, // ~ -12 dB
                FadeIn = TimeSpan.FromSeconds(0.25),
                FadeOut = TimeSpan.FromSeconds(0.5),
                Notes = "Generated AVI: colour bars and a 440 Hz tone. Plays on every secondary display, or in the preview window on a single-screen laptop. The picture follows the sound card's clock.",
            },

            new WaitCue
            {
                Number = "20",
                Name = "Walk-in",
                PreWait = TimeSpan.FromSeconds(0.5),
                Duration = TimeSpan.FromSeconds(3),
            },

            new GroupCue
            {
                Number = "30",
                Name = "Opening sequence",
                ContinueMode = ContinueMode.Auto,
                Children =
                {
                    new WaitCue
                    {
                        // Child numbers are plain strings shaped as the parent number plus a
                        // suffix; nothing here ties "30.1" to "30" apart from nesting in Children.
                        Number = "30.1",
                        Name = "Sting",
                        Duration = TimeSpan.FromSeconds(1),
                        ContinueMode = ContinueMode.Auto,
                    },
                    new WaitCue
                    {
                        Number = "30.2",
                        Name = "Titles",
                        Duration = TimeSpan.FromSeconds(2.5),
                    },
                },
            },

            new ImageCue
            {
                Number = "35",
                Name = "Still image (5 s)",
                FilePath = demoImagePath,
                Duration = TimeSpan.FromSeconds(5),
                Notes = "Generated BMP. Proves still-image decode, fit scaling, and the default five-second hold.",
            },

            new WaitCue
            {
                Number = "40",
                Name = "Speaker intro",
                Duration = TimeSpan.FromSeconds(2),
                PostWait = TimeSpan.FromSeconds(0.5),
            },

            new StopCue
            {
                Number = "50",
                Name = "Blackout",
                TargetCueListId = "main",
            },
        });

        // The StopCue's TargetCueListId of "main" matches the Id given to this list when it was
        // created, so the target is the list being added here.
        var show = new Show { Name = "Sample show" };
        show.CueLists.Add(main);

        // The cart lives outside the sequential lists.
        show.Cart.AddRange(new Cue[]
        {
            new AudioCue
            {
                // Cart numbers such as "O1" are free-form strings and share no numbering with the
                // main list.
                Number = "O1",
                Name = "Override tone",
                FilePath = demoAudioPath,
                Volume = 0.25, // ~ -12 dB
                FadeIn = TimeSpan.FromSeconds(0.1),
            },
            new VideoCue
            {
                Number = "O2",
                Name = "Override colour bars",
                FilePath = demoVideoPath,
                Volume = 0.25, // ~ -12 dB
            },
        });

        // Returns the show built here, ready for the caller to use.
        return show;
    }
}
