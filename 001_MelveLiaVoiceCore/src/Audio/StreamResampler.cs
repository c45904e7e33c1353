namespace MelveLia.Voice.Core.Audio;

/// <summary>
/// Band-limited streaming resampler. Each output sample is a windowed-sinc
/// (Kaiser) interpolation over the most recent input samples seen so far.
/// Reductions low-pass at the new Nyquist (cutoff = 0.45 * min(rate)), so this
/// is an anti-aliased decimation; upsampling reuses the input-rate filter and
/// only interpolates between samples.
/// </summary>
/// <remarks>
/// A capture callback may call Process with whatever block the endpoint hands
/// over, including blocks of a single sample; the resampler accepts such blocks
/// and the result is independent of how the stream is chunked.
/// </remarks>
public sealed class StreamResampler
{
    public const double CutoffFraction = 0.45;
    private const int ZeroCrossings = 24;
    private const double KaiserBeta = 8.0;
    private const int MaxPhases = 1024;

    private readonly int _step;
    private readonly int _den;
    private readonly int _phases;
    private readonly int _half;
    private readonly int _taps;
    private readonly float[] _kernel;

    private float[] _buf;
    private int _count;
    private long _bufStart;
    private long _inputCount;
    private long _pos;
    private int _frac;
    private bool _started;
    private bool _flushed;

    /// <exception cref="ArgumentOutOfRangeException">When a rate is not positive.</exception>
    public StreamResampler(int sourceRate, int targetRate = Pcm.TargetRate)
    {
        if (sourceRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceRate));
        }

        if (targetRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetRate));
        }

        SourceRate = sourceRate;
        TargetRate = targetRate;
        var gcd = Gcd(sourceRate, targetRate);
        _step = sourceRate / gcd;
        _den = targetRate / gcd;
        // Phases are capped at 1024; above that, fractional positions round to the nearest phase.
        _phases = Math.Min(_den, MaxPhases);

        // One window serves both directions: at the low rate's cutoff it is the
        // decimation anti-alias filter, and at the high rate's cutoff the reused
        // input filter is what keeps the upsampled audio free of images.
        var cutoff = CutoffFraction * Math.Min(sourceRate, targetRate) / sourceRate;
        // Example: 48000 to 16000 gives cutoff 0.15 and half = ceil(24 / 0.3) = 80, so 160 taps.
        _half = Math.Max(2, (int)Math.Ceiling(ZeroCrossings / (2.0 * cutoff)));
        _taps = 2 * _half;
        _kernel = BuildKernel(_phases, _half, cutoff);
        // 4096 floats to start; Ensure doubles the buffer as needed.
        _buf = new float[1 << 12];
    }

    public int SourceRate { get; }

    public int TargetRate { get; }

    /// <summary>Taps on each side of the interpolated point, the filter reaches back this many input samples.</summary>
    public int HalfWidth => _half;

    public bool IsPassthrough => SourceRate == TargetRate;

    /// <summary>Consumes a block of input and returns whatever output it completes.</summary>
    public float[] Process(ReadOnlySpan<float> input)
    {
        if (_flushed)
        {
            return [];
        }

        if (IsPassthrough)
        {
            // Equal rates copy the input without filtering or buffering.
            return input.ToArray();
        }

        if (input.IsEmpty)
        {
            return [];
        }

        if (!_started)
        {
            _started = true;
            // Buffer positions are absolute input indices, starting at -half so the padding sits
            // before sample 0.
            _bufStart = -_half;

            // Zeroth-order start repeated back into the past; the -half output
            // can emit before the first real sample arrives.
            Append(input[0], _half);
        }

        Append(input);
        _inputCount += input.Length;
        return Drain();
    }

    /// <summary>Confirms the stream end by repeating the last sample, holding the tail at its live level, and drains everything still pending.</summary>
    /// <remarks>Ends the stream, later calls return empty.</remarks>
    public float[] Flush()
    {
        if (_flushed || IsPassthrough || !_started)
        {
            _flushed = true;
            return [];
        }

        _flushed = true;
        // half + 1 copies give the last points their full right-hand taps, which the drain loop's
        // bound requires.
        Append(_buf[_count - 1], _half + 1);
        return Drain();
    }

    private float[] Drain()
    {
        var available = _bufStart + _count;
        var output = new List<float>(EstimateOutputs(available));

        // A point near the top may still see future input, so hold back until its
        // taps are buffered unless the stream has ended.
        while (_pos < _inputCount && _pos + _half + 1 < available)
        {
            // When phases are capped, frac is scaled to the nearest phase; rounding up to _phases
            // moves on to phase 0 of the next input sample.
            var phase = _phases == _den ? _frac : (int)(((long)_frac * _phases + (_den / 2)) / _den);
            var index = _pos;
            if (phase == _phases)
            {
                phase = 0;
                index++;
            }

            // Taps run from index - half + 1 to index + half, matching x = frac + half - 1 - t in
            // BuildKernel.
            var basePos = (int)(index - _half + 1 - _bufStart);
            var kernelBase = phase * _taps;
            var acc = 0f;
            for (var t = 0; t < _taps; t++)
            {
                acc += _buf[basePos + t] * _kernel[kernelBase + t];
            }

            output.Add(acc);

            // frac stays in [0, den): each output advances step/den input samples, e.g. 3/1 for 48
            // kHz to 16 kHz.
            _frac += _step;
            _pos += _frac / _den;
            _frac %= _den;
        }

        Compact();
        return output.ToArray();
    }

    // How many points the pending buffer will yield, so most drains reserve their
    // output list once instead of growing it.
    private int EstimateOutputs(long available)
    {
        var usable = Math.Max(0, Math.Min(_inputCount, available - _half - 1) - _pos);
        // Clamped so a very long pending span cannot overflow the list capacity; the +2 covers
        // rounding.
        return (int)Math.Min(0x3FFFFFFF, usable * _den / _step + 2);
    }

    // Leaves the filter half-width behind the next point so its taps stay as
    // real samples, then advances _bufStart so _buf[0] stays at input position _bufStart.
    private void Compact()
    {
        // Clamped to the buffered count, so nothing before the window the next point needs is
        // kept.
        var drop = (int)Math.Clamp(_pos - _half - _bufStart, 0, _count);
        if (drop == 0)
        {
            return;
        }

        Array.Copy(_buf, drop, _buf, 0, _count - drop);
        _count -= drop;
        _bufStart += drop;
    }

    private void Append(float value, int times)
    {
        Ensure(times);
        Array.Fill(_buf, value, _count, times);
        _count += times;
    }

    private void Append(ReadOnlySpan<float> input)
    {
        Ensure(input.Length);
        input.CopyTo(_buf.AsSpan(_count));
        _count += input.Length;
    }

    private void Ensure(int extra)
    {
        var need = _count + extra;
        if (need <= _buf.Length)
        {
            return;
        }

        var grow = _buf.Length;
        while (grow < need)
        {
            grow *= 2;
        }

        Array.Resize(ref _buf, grow);
    }

    private static float[] BuildKernel(int phases, int half, double cutoff)
    {
        var taps = 2 * half;
        var kernel = new float[phases * taps];
        var izero = BesselI0(KaiserBeta);
        var raw = new double[taps];
        for (var phase = 0; phase < phases; phase++)
        {
            var frac = (double)phase / phases;
            var total = 0.0;
            for (var t = 0; t < taps; t++)
            {
                var x = frac + (half - 1) - t;
                var arg = 2 * cutoff * x;
                var ideal = Math.Abs(arg) < 1e-12 ? 1.0 : Math.Sin(Math.PI * arg) / (Math.PI * arg);
                var u = x / half;
                // Kaiser window, zero at and beyond half taps from the centre.
                var window = Math.Abs(u) >= 1 ? 0.0 : BesselI0(KaiserBeta * Math.Sqrt(1 - (u * u))) / izero;
                raw[t] = ideal * window;
                total += raw[t];
            }

            // Unity DC gain, so a constant input maps to itself.
            for (var t = 0; t < taps; t++)
            {
                kernel[(phase * taps) + t] = (float)(raw[t] / total);
            }
        }

        return kernel;
    }

    private static double BesselI0(double x)
    {
        var sum = 1.0;
        var term = 1.0;
        var half = x * x / 4.0;
        // At most 63 terms, and it stops early once a term adds less than 1e-15 of the sum.
        for (var k = 1; k < 64; k++)
        {
            term *= half / (k * k);
            sum += term;
            if (term < sum * 1e-15)
            {
                break;
            }
        }

        return sum;
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            var t = b;
            b = a % b;
            a = t;
        }

        return a;
    }
}
