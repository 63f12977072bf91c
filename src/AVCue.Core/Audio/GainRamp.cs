/*
 * A linear gain ramp stepped once per frame. RampTo sets Target and a per-frame step, and each
 * Next call moves Current one step until it reaches Target. Because it is a mutable struct, calls
 * must go through the stored field or variable, since changes to a copy are lost.
 */
namespace AVCue.Core.Audio;

public struct GainRamp
{
    public float Current { get; private set; }

    public float Target { get; private set; }

    public float StepPerFrame { get; private set; }

    public void JumpTo(float gain)
    {
        Current = Target = Clamp(gain);
        StepPerFrame = 0;
    }

    public void RampTo(float target, int sampleRate, double seconds)
    {
        target = Clamp(target);
        if (seconds <= 0 || sampleRate <= 0)
        {
            JumpTo(target);
            return;
        }

        Target = target;
        // Example: ramping from 0 to 1 over 0.5 s at 48000 Hz gives a step of 1/24000 per frame.
        StepPerFrame = (Target - Current) / (float)(seconds * sampleRate);
        if (Math.Abs(Target - Current) < 0.000001f)
        {
            Current = Target;
            StepPerFrame = 0;
        }
    }

    public float Next()
    {
        if (StepPerFrame == 0)
        {
            return Current;
        }

        Current += StepPerFrame;
        // Snapping to Target stops float rounding from overshooting, and zeroing the step ends the
        // ramp.
        if ((StepPerFrame > 0 && Current >= Target) || (StepPerFrame < 0 && Current <= Target))
        {
            Current = Target;
            StepPerFrame = 0;
        }

        return Current;
    }

    private static float Clamp(float gain)
    {
        if (!float.IsFinite(gain))
        {
            return 0;
        }

        return Math.Clamp(gain, 0, 1);
    }
}
