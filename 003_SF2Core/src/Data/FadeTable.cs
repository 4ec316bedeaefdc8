using System.Collections.Immutable;
using SF2.Core.Data.Graphics;

namespace SF2.Core.Data;

/// <summary>The fading rows: eight bytes a setting, with step values and loop markers.</summary>
public sealed class FadeTable
{
    public const int Pulsating1 = 5;

    /// <summary>The frames each step is held by default.</summary>
    public const int FramesPerStep = 3;

    private const int RowLength = 8;
    private const byte EndMarker = 128;

    private readonly ImmutableArray<byte> _data;

    public FadeTable(ImmutableArray<byte> data)
    {
        if (data.IsDefaultOrEmpty)
        {
            throw new ArgumentException("A fade table has data.", nameof(data));
        }

        _data = data;
    }

    public ImmutableArray<byte> Data => _data;

    /// <summary>
    /// The level after each of one setting's steps: markers step the read pointer back, and the
    /// end marker ends the animation.
    /// </summary>
    public IEnumerable<int> Steps(int setting)
    {
        // Settings are numbered from 1, and setting n reads the row starting at (n - 1) * 8.
        if (setting < 1 || (setting - 1) * RowLength >= _data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(setting), $"Fading setting {setting} has no row.");
        }

        var pointer = 0;
        var sinceStep = 0;

        while (true)
        {
            var index = (setting - 1) * RowLength + pointer;

            // The unsigned compare also catches an index that a back-jump drove below zero.
            if ((uint)index >= (uint)_data.Length)
            {
                throw new InvalidDataException($"Fading setting {setting} runs off the table.");
            }

            var value = _data[index];

            if (value == EndMarker)
            {
                yield break;
            }

            // The bytes 0x81 to 0x8f jump back by their low nibble, so 0x82 rereads the byte two
            // places earlier. 0x80 is the end marker and is caught above.
            if ((value & 0b11110000) == 0b10000000)
            {
                pointer -= value & 0b1111;

                // A run of markers longer than the table holds can only be a loop with no step.
                if (++sinceStep > _data.Length)
                {
                    throw new InvalidDataException($"Fading setting {setting} loops without a step.");
                }

                continue;
            }

            sinceStep = 0;
            // Values are signed, so 0xfe is a step of -2.
            yield return (sbyte)value;
            pointer++;
        }
    }

    /// <summary>
    /// The level of [setting] on each frame, a new row byte read every [framesPerStep] frames.
    /// </summary>
    /// <remarks>
    /// [firstCounter] is the count of frames before the first byte is read.
    /// </remarks>
    public IEnumerable<int> Frames(int setting, int framesPerStep = FramesPerStep, int firstCounter = 1)
    {
        if (setting < 1 || (setting - 1) * RowLength >= _data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(setting), $"Fading setting {setting} has no row.");
        }

        var counter = firstCounter;
        var pointer = 0;
        var current = 0;
        var spins = 0;

        while (true)
        {
            // The counter is decremented before the test. With firstCounter 3 the frames yield 0,
            // 0 and then the first value.
            while (--counter == 0)
            {
                counter = framesPerStep;

                var index = (setting - 1) * RowLength + pointer;

                if ((uint)index >= (uint)_data.Length)
                {
                    throw new InvalidDataException($"Fading setting {setting} runs off the table.");
                }

                var value = _data[index];

                if (value == EndMarker)
                {
                    yield break;
                }

                if ((value & 0b11110000) == 0b10000000)
                {
                    // A marker uses up a read. With three frames a step, the old level is held
                    // three more frames, and only at one frame a step is the jump free.
                    pointer -= value & 0b1111;

                    // The same loop guard applies as in Steps, scaled because a marker can take a
                    // read's frames.
                    if (++spins > _data.Length * framesPerStep)
                    {
                        throw new InvalidDataException($"Fading setting {setting} loops without a step.");
                    }

                    continue;
                }

                spins = 0;
                current = (sbyte)value;
                pointer++;
                break;
            }

            yield return current;
        }
    }

    /// <summary>
    /// A colour with each channel's level moved by the step and limited to 0-7.
    /// </summary>
    public static MdColor Fade(MdColor color, int step)
    {
        // Each 3-bit channel sits at bits 9, 5 and 1. A level of 6 with step +3 gives 7, and 2
        // with step -5 gives 0.
        var word = (Channel(color.Blue, step) << 9)
            | (Channel(color.Green, step) << 5)
            | (Channel(color.Red, step) << 1);

        return new MdColor((ushort)word);
    }

    /// <summary>
    /// Every colour of a palette faded by the step.
    /// </summary>
    public static Palette Fade(Palette palette, int step)
        => new([.. palette.Colors.Select(c => Fade(c, step))]);

    internal static int Channel(int level, int step) => Math.Clamp(level + step, 0, 7);
}
