/*
 * Pairs a CueTransition value with the name shown for it.
 */
using AVCue.Core.Cues;

namespace AVCue.App.ViewModels;

public sealed record TransitionChoice(CueTransition Value, string Name);
