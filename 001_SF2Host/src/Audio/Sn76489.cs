namespace SF2.Host.Audio;

// Texas Instruments SN76489 PSG: three square-wave tones and a noise channel, clocked at 3.579545 MHz.
public sealed class Sn76489(int sampleRate)
{
    private const int ClockHz = 3579545;

    private readonly int _sampleRate = sampleRate;
    private readonly int[] _tonePeriod = { 1023, 1023, 1023, 1023 };   // 0 acts as 1024
    private readonly int[] _attenuation = { 15, 15, 15, 15 };          // 2 dB per step, 15 silent
    private readonly double[] _phase = new double[3];
    private ushort _lfsr = 0x8000;
    private double _noisePhase;

    private int _noiseRegister;
    private int _latchedChannel;
    private bool _latchedVolume;

    public void Write(byte value)
    {
        // Bit 7 set marks a latch byte: bits 6-5 select the channel, bit 4 selects volume or
        // period, and the low 4 bits are data. Later data bytes go to the latched register.
        if ((value & 0x80) != 0)
        {
            _latchedChannel = value >> 5 & 3;
            _latchedVolume = (value & 0x10) != 0;
            if (_latchedVolume)
            {
                _attenuation[_latchedChannel] = value & 0x0F;
            }
            else if (_latchedChannel == 3)
            {
                _noiseRegister = value & 0x07;       // the shift clock depends on the tone 3 period
            }
            else
            {
                _tonePeriod[_latchedChannel] = _tonePeriod[_latchedChannel] & 0x3F0 | value & 0x0F;
            }
            return;
        }
        if (_latchedVolume)
        {
            _attenuation[_latchedChannel] = value & 0x0F;
        }
        else if (_latchedChannel == 3)
        {
            _noiseRegister = value & 0x07;
        }
        else
        {
            // A data byte supplies the upper 6 bits of the 10-bit period. Latch 0x8E followed by
            // 0x0F gives 0x0F << 4 | 0xE = 254.
            _tonePeriod[_latchedChannel] = _tonePeriod[_latchedChannel] & 0x00F | (value & 0x3F) << 4;
        }
    }

    public float Sample()
    {
        float sum = 0;
        for (int ch = 0; ch < 3; ch++)
        {
            int period = _tonePeriod[ch] == 0 ? 1024 : _tonePeriod[ch];
            // Period 254 gives 3579545 / (32 × 254) ≈ 440 Hz.
            double frequency = ClockHz / (32.0 * period);
            _phase[ch] += frequency / _sampleRate;
            // Floor keeps the phase in [0, 1) even if one step passes a whole cycle.
            if (_phase[ch] >= 1.0) _phase[ch] -= System.Math.Floor(_phase[ch]);
            sum += (_phase[ch] < 0.5 ? Level(_attenuation[ch]) : -Level(_attenuation[ch]));
        }
        sum += NoiseSample();
        return sum / 4f;
    }

    private float NoiseSample()
    {
        int rate = _noiseRegister & 3;
        double frequency = rate == 3 ? ClockHz / (64.0 * (_tonePeriod[2] == 0 ? 1024 : _tonePeriod[2]))
            : ClockHz / (64.0 * (16 << rate));
        _noisePhase += frequency / _sampleRate;
        // The shift clock can exceed the host rate (tone period 1 gives about 55.9 kHz), so
        // several shifts may happen per sample.
        while (_noisePhase >= 1.0)
        {
            _noisePhase -= 1.0;
            bool feedback = (_lfsr & 1) != 0;
            if ((_noiseRegister & 4) != 0) feedback ^= (_lfsr & 8) != 0;   // white noise taps
            _lfsr >>= 1;
            if (feedback) _lfsr |= 0x8000;
        }
        return (_lfsr & 1) == 0 ? -Level(_attenuation[3]) : Level(_attenuation[3]);
    }

    // 2 dB per attenuation step below a full scale of 0.8913, halved so that the three tones
    // plus the noise channel can be summed without clamping.
    private static float Level(int attenuation)
    {
        if (attenuation >= 15) return 0;        // 15 (or anything out of range) is silent
        // Attenuation 0 gives 0.4457, and each step multiplies by about 0.794.
        return 0.8913f * (float)System.Math.Pow(10, -2 * attenuation / 20.0) * 0.5f;
    }
}
