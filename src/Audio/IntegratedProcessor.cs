/*
 * Processes an interleaved float stream one frame at a time. Each frame gets an input gain and a
 * 25 Hz high-pass, then a wideband AGC. It is split into six bands that each get compression,
 * balance, makeup and de-essing, then passes through a seven-filter peaking EQ that crossfades
 * when it is replaced, a mid/side width stage, and an output AGC partly driven by
 * BroadcastLoudness. A look-ahead peak limiter with a delay line comes last. Settings arrive as
 * whole objects through Apply or ApplyPrepared, and Read ramps them smoothly across each block.
 * ProgrammeBus sums programme voices and a rebroadcast stream, then chains them through
 * PlaybackProcessor and TalkoverOutputProvider into a wave player.
 */
using System;
using System.Collections.Generic;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using AirRadioDemo.Models;

namespace AirRadioDemo.Audio
{
    /// <summary>
    /// Integrated 6-band compressor, EQ, AGC, stereo shaping, and look-ahead limiter whose DSP runs on the audio thread with no locks.
    /// </summary>
    internal sealed class IntegratedProcessor : ISampleProvider
    {
        /// <summary>
        /// Sets the size of every per-band array; the band split uses Bands - 1 low-pass filters,
        /// with the last band taking the remainder.
        /// </summary>
        const int Bands = 6;
        /// <summary>
        /// Expected share of the AGC'd input RMS for each band, used as the reference level that
        /// the slow balance stage pulls each band toward.
        /// </summary>
        static readonly float[] BandFractions = { 0.42f, 0.44f, 0.40f, 0.32f, 0.20f, 0.12f };
        /// <summary>
        /// Linear per-band compressor thresholds, multiplied by the BandDriveDb factor each block;
        /// higher bands start compressing at lower levels.
        /// </summary>
        static readonly float[] BandThresholds = { 0.17f, 0.14f, 0.12f, 0.10f, 0.075f, 0.055f };
        private readonly ISampleProvider source;
        /// <summary>
        /// Called after processing with the processed buffer, offset and count; skipped when null.
        /// </summary>
        private readonly Action<float[], int, int> mirror;
        /// <summary>
        /// Replaced whole by ApplyPrepared; Read copies the reference once per block so one block
        /// never mixes two settings objects.
        /// </summary>
        private ProcessorSettings settings;
        private readonly int channels;
        private readonly int rate;
        private readonly BiQuadFilter[] highPass;
        /// <summary>
        /// Five low-pass filters per channel at 100, 350, 1200, 3500 and 8000 Hz; differences
        /// between their outputs form the bands.
        /// </summary>
        private readonly BiQuadFilter[,] crossovers; // crossover, channel
        /// <summary>
        /// Overwritten every frame; for each channel the six values sum back to the AGC'd input
        /// because the top band is the remainder.
        /// </summary>
        private readonly float[,] split; // sub bass, bass, lower, middle, presence, top
        /// <summary>
        /// Per-channel scratch reused by every stage within one frame.
        /// </summary>
        private readonly float[] frame;
        private BiQuadFilter[][] equalizer;
        private BiQuadFilter[][] oldEqualizer;
        /// <summary>
        /// eqFade counts down the frames left in an EQ crossfade, and eqFadeFrames is its length;
        /// while eqFade is above zero, oldEqualizer is still mixed in.
        /// </summary>
        private int eqFade, eqFadeFrames;
        private readonly float[] envelopes = new float[Bands];
        private readonly float[] gains = { 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// Targets recomputed every 32 frames; gains chase them every frame with band-specific
        /// attack and release.
        /// </summary>
        private readonly float[] wantedGains = { 1, 1, 1, 1, 1, 1 };
        private int dynamicsClock;
        private readonly float[] bandEnergy = new float[Bands];
        private readonly float[] bandFastEnergy = new float[Bands];
        /// <summary>
        /// Slow average of each band's wanted reduction; a larger value lengthens the gain release
        /// for that band.
        /// </summary>
        private readonly float[] sustainedReduction = new float[Bands];
        /// <summary>
        /// Slow per-band correction toward the BandFractions profile, updated only on dynamics
        /// ticks while programme is present.
        /// </summary>
        private readonly float[] balance = { 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// rmsEnergy holds mean power, not amplitude; its start value 0.025 corresponds to about
        /// 0.158 RMS.
        /// </summary>
        private float agc = 1, rmsEnergy = 0.025f, limiterGain = 1;
        private readonly BroadcastLoudness loudness;
        private float outputEnergy = 0.025f, outputAgc = 1;
        private readonly float[] bandAttack = new float[Bands], bandRelease = new float[Bands], gainAttackByBand = new float[Bands], gainReleaseByBand = new float[Bands];
        /// <summary>
        /// limiterMemory is a smoothed average of recent limiting depth, used to slow the limiter's
        /// release after sustained limiting.
        /// </summary>
        private float fastBandRmsCoefficient, sustainedCoefficient, limiterFastRelease, limiterSlowRelease, limiterMemoryCoefficient, limiterMemory;
        /// <summary>
        /// The smooth* fields hold slewed settings in their raw units (dB or percent), not linear
        /// gains.
        /// </summary>
        private float gateEnergy, smoothInput = 1, smoothOutput = 1, smoothTarget = 1, smoothAmount, smoothBody, smoothWidth = 1, smoothDensity = 1;
        private bool initialized;
        private float deEssGain = 1;
        private readonly int lookAhead;
        /// <summary>
        /// Ring of lookAhead + 1 interleaved frames; the slot read each frame was written lookAhead
        /// frames earlier.
        /// </summary>
        private readonly float[] delay;
        private int delayFrame;
        private readonly float[] peakQueue;
        /// <summary>
        /// peakQueue and peakTimes form a monotonic sliding-maximum deque of frame peaks with their
        /// frame numbers; peakHead == peakTail means empty.
        /// </summary>
        private readonly long[] peakTimes;
        private int peakHead, peakTail;
        private long frameIndex;
        /// <summary>
        /// Replaced by a new object after each block, so a reader on another thread always sees one
        /// block's complete values.
        /// </summary>
        private volatile MeterSnapshot meter = new MeterSnapshot();
        private readonly float rmsCoefficient, agcAttack, agcRelease, gainRelease;
        private readonly float outputRmsCoefficient, outputAgcAttack, outputAgcRelease;
        private readonly float gateCoefficient, bandRmsCoefficient, balanceAttackBlock, balanceReleaseBlock;
        private readonly float deEssAttack, deEssRelease;

        /// <summary>
        /// Builds per-channel filters and buffers from the source format, treating a channel count
        /// below 1 as 1. It calls Apply last, so an equalizer exists before the first Read; that
        /// first Apply starts no crossfade because equalizer is still null.
        /// </summary>
        public IntegratedProcessor(ISampleProvider source, ProcessorSettings settings, Action<float[], int, int> mirror)
        {
            this.source = source;
            this.mirror = mirror;
            this.channels = Math.Max(1, source.WaveFormat.Channels);
            this.rate = source.WaveFormat.SampleRate;
            this.loudness = new BroadcastLoudness(rate, channels);
            this.highPass = new BiQuadFilter[channels];
            this.crossovers = new BiQuadFilter[channels, 5];
            this.split = new float[channels, Bands];
            this.frame = new float[channels];
            for (int channel = 0; channel < channels; channel++)
            {
                highPass[channel] = BiQuadFilter.HighPassFilter(rate, 25f, 0.707f);
                float[] crossover = { 100, 350, 1200, 3500, 8000 };
                for (int index = 0; index < 5; index++)
                {
                    // Caps each crossover at 0.43 of the sample rate. At 44100 Hz every frequency
                    // passes unchanged, but at 16000 Hz the 8000 Hz crossover becomes 6880 Hz.
                    crossovers[channel, index] = BiQuadFilter.LowPassFilter(rate, Math.Min(crossover[index], rate * 0.43f), 0.707f);
                }
            }
            // Look-ahead of 5 ms with a minimum of 1 frame; at 44100 Hz, 220.5 truncates to 220
            // frames.
            this.lookAhead = Math.Max(1, (int)(rate * 0.005));
            this.delay = new float[(lookAhead + 1) * channels];
            // At most lookAhead + 1 peaks are live at once, so capacity lookAhead + 3 keeps the
            // tail from ever reaching the head, and equal indices always mean empty.
            this.peakQueue = new float[lookAhead + 3];
            this.peakTimes = new long[lookAhead + 3];
            // Each Coefficient call turns a time constant in ms into a per-frame smoothing factor
            // for this sample rate.
            this.rmsCoefficient = Coefficient(300);
            this.agcAttack = Coefficient(250);
            this.agcRelease = Coefficient(3500);
            this.outputRmsCoefficient = Coefficient(1800);
            this.outputAgcAttack = Coefficient(700);
            this.outputAgcRelease = Coefficient(5000);
            this.gainRelease = Coefficient(100);
            this.deEssAttack = Coefficient(3);
            this.deEssRelease = Coefficient(90);
            this.gateCoefficient = Coefficient(12);
            this.bandRmsCoefficient = Coefficient(450);
            // Balance updates only once every 32 frames, so the per-frame factor is raised to the
            // 32nd power to keep its 650 ms and 2500 ms time constants in real time.
            this.balanceAttackBlock = (float)Math.Pow(Coefficient(650), 32);
            this.balanceReleaseBlock = (float)Math.Pow(Coefficient(2500), 32);
            this.fastBandRmsCoefficient = Coefficient(60);
            this.sustainedCoefficient = Coefficient(250);
            this.limiterFastRelease = Coefficient(45);
            this.limiterSlowRelease = Coefficient(180);
            this.limiterMemoryCoefficient = Coefficient(90);
            Apply(settings);
        }

        public WaveFormat WaveFormat { get { return source.WaveFormat; } }
        public MeterSnapshot Meter { get { return meter; } }

        /// <summary>
        /// Pairs a settings object with freshly built EQ filters so the filters can be constructed
        /// before the handover and swapped in as one unit.
        /// </summary>
        internal sealed class PreparedSettings
        {
            internal ProcessorSettings Value;
            internal BiQuadFilter[][] Equalizer;
        }

        /// <summary>
        /// Builds seven peaking filters per channel at Q 0.8, clamping each frequency to 0.45 of
        /// the rate; at 32000 Hz, 15000 becomes 14400. With EqEnabled false the filters are still
        /// built, but at 0 dB.
        /// </summary>
        public PreparedSettings Prepare(ProcessorSettings value)
        {
            PreparedSettings prepared = new PreparedSettings { Value = value, Equalizer = new BiQuadFilter[channels][] };
            float[] frequencies = { 50, 150, 400, 1000, 2400, 6000, 15000 };
            float[] db = { value.LowDb, value.Eq125Db, value.Eq500Db, value.MidDb, value.Eq2kDb, value.HighMidDb, value.Eq16kDb };
            for (int channel = 0; channel < channels; channel++)
            {
                prepared.Equalizer[channel] = new BiQuadFilter[7];
                for (int index = 0; index < 7; index++)
                {
                    prepared.Equalizer[channel][index] = BiQuadFilter.PeakingEQ(rate, Math.Min(frequencies[index], rate * 0.45f), 0.8f, value.EqEnabled ? db[index] : 0);
                }
            }
            return prepared;
        }

        public void Apply(ProcessorSettings value)
        {
            ApplyPrepared(Prepare(value));
        }

        /// <summary>
        /// When an equalizer already exists it becomes oldEqualizer, and a 100 ms crossfade starts
        /// (4410 frames at 44100 Hz). A new call during a fade makes the partly faded-in EQ the old
        /// one and restarts the count, dropping the earlier old EQ.
        /// </summary>
        public void ApplyPrepared(PreparedSettings prepared)
        {
            settings = prepared.Value;
            if (equalizer != null)
            {
                oldEqualizer = equalizer;
                eqFadeFrames = Math.Max(1, rate / 10);
                eqFade = eqFadeFrames;
            }
            equalizer = prepared.Equalizer;
        }

        /// <summary>
        /// Reads from the source and processes the samples in place in the caller's buffer, one
        /// interleaved frame at a time.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            if (read <= 0)
            {
                // No data means silent meters, so a zeroed snapshot replaces the last one.
                meter = new MeterSnapshot();
                return read;
            }
            ProcessorSettings current = settings;
            // Fraction of the way each setting moves toward its target this block, with a 120 ms
            // time constant; 512 frames at 44100 Hz give 1 - exp(-512/5292), about 0.092.
            float smoothCoefficient = 1 - (float)Math.Exp(-((double)read / channels) / (rate * 0.12));
            // On the first block the smoothed values jump straight to the settings, so processing
            // does not ramp up from the field defaults.
            if (!initialized)
            {
                smoothInput = current.InputGainDb;
                smoothOutput = current.OutputGainDb;
                smoothTarget = current.AgcTargetDb;
                smoothAmount = current.Compression;
                smoothBody = current.Fullness;
                smoothWidth = current.StereoWidth;
                smoothDensity = current.OutputTargetDb;
                initialized = true;
            }
            // Values at the block's start; the step values below ramp each one linearly to its
            // newly slewed value across the block's frames, avoiding steps at block edges.
            float inputGain = Db(smoothInput), outputGain = Db(smoothOutput), targetGain = Db(smoothTarget);
            float amount = Math.Max(0, Math.Min(1, smoothAmount / 100));
            float body = Math.Max(0, Math.Min(1, smoothBody / 100));
            // StereoWidth is a percentage where 100 leaves the image unchanged; it is clamped to
            // 75 to 125 %.
            float width = Math.Max(0.75f, Math.Min(1.25f, smoothWidth / 100));
            float outputDensity = Db(smoothDensity);
            smoothInput = Slew(smoothInput, current.InputGainDb, smoothCoefficient);
            smoothOutput = Slew(smoothOutput, current.OutputGainDb, smoothCoefficient);
            smoothTarget = Slew(smoothTarget, current.AgcTargetDb, smoothCoefficient);
            smoothAmount = Slew(smoothAmount, current.Compression, smoothCoefficient);
            smoothBody = Slew(smoothBody, current.Fullness, smoothCoefficient);
            smoothWidth = Slew(smoothWidth, current.StereoWidth, smoothCoefficient);
            smoothDensity = Slew(smoothDensity, current.OutputTargetDb, smoothCoefficient);
            // Frame count used to divide the ramps, floored at 1 to avoid division by zero.
            float frames = Math.Max(1, read / channels);
            float inputStep = (Db(smoothInput) - inputGain) / frames, outputStep = (Db(smoothOutput) - outputGain) / frames;
            float targetStep = (Db(smoothTarget) - targetGain) / frames;
            float amountStep = (Math.Max(0, Math.Min(1, smoothAmount / 100)) - amount) / frames;
            float bodyStep = (Math.Max(0, Math.Min(1, smoothBody / 100)) - body) / frames;
            float widthStep = (Math.Max(0.75f, Math.Min(1.25f, smoothWidth / 100)) - width) / frames;
            float densityStep = (Db(smoothDensity) - outputDensity) / frames;
            // BandDriveDb is clamped to 0 to 6 dB and lowers every band threshold; at 6 dB the
            // factor is about 0.501, so band 0 drops from 0.17 to about 0.085.
            float threshold = Db(-Math.Max(0, Math.Min(6, current.BandDriveDb)));
            for (int index = 0; index < Bands; index++)
            {
                // Attack time is AttackMs but never shorter than 16, 10, 5, 5, 2 and 2 ms from the
                // lowest band to the highest.
                bandAttack[index] = Coefficient(Math.Max(index == 0 ? 16 : index == 1 ? 10 : index < 4 ? 5 : 2, current.AttackMs));
                // Release is scaled per band and floored at 65 ms; ReleaseMs 200 gives 320, 250,
                // 200, 200, 130 and 130 ms.
                bandRelease[index] = Coefficient(Math.Max(65, current.ReleaseMs * (index == 0 ? 1.6f : index == 1 ? 1.25f : index < 4 ? 1 : 0.65f)));
                gainAttackByBand[index] = Coefficient(index == 0 ? 18f : index == 1 ? 14f : 8f);
                gainReleaseByBand[index] = Coefficient(index == 0 ? 180f : index == 1 ? 140f : 90f);
            }
            float maxReduction = 0;
            // Limiter ceiling is never above -0.5 dB, about 0.944 linear.
            float ceiling = Db(Math.Min(-0.5f, current.LimiterDb));
            float observedInputL = 0, observedInputR = 0, observedOutputL = 0, observedOutputR = 0;
            // Only whole frames are processed; a trailing partial frame is left as the source
            // wrote it.
            for (int frameOffset = 0; frameOffset + channels <= read; frameOffset += channels)
            {
                inputGain += inputStep;
                outputGain += outputStep;
                targetGain += targetStep;
                amount += amountStep;
                body += bodyStep;
                width += widthStep;
                outputDensity += densityStep;
                float power = 0;
                for (int channel = 0; channel < channels; channel++)
                {
                    float input = buffer[offset + frameOffset + channel];
                    // Replacing non-finite input with 0 keeps one bad sample from carrying forward
                    // through the recursive filter states.
                    if (float.IsNaN(input) || float.IsInfinity(input)) input = 0;
                    if (channel == 0) observedInputL = Math.Max(observedInputL, Math.Abs(input));
                    else if (channel == 1) observedInputR = Math.Max(observedInputR, Math.Abs(input));
                    frame[channel] = highPass[channel].Transform(input * inputGain);
                    power += frame[channel] * frame[channel];
                }
                power /= channels;
                // rmsEnergy follows the mean over about 300 ms, while gateEnergy reacts within
                // about 12 ms.
                rmsEnergy = rmsCoefficient * rmsEnergy + (1 - rmsCoefficient) * power;
                gateEnergy = gateCoefficient * gateEnergy + (1 - gateCoefficient) * power;
                float inputRms = (float)Math.Sqrt(Math.Max(0, rmsEnergy));
                // The gate opens above an energy of 1e-5, about -50 dBFS RMS; below that the AGCs
                // and balance hold their values.
                bool program = gateEnergy > 0.00001f;
                // Target AGC gain is target/RMS clamped to 0.35 to 3; a -18 dB target (0.126) and
                // 0.05 RMS give 2.52. Falling gain uses the 250 ms attack and rising gain uses the
                // 3500 ms release.
                float desiredAgc = program && inputRms > 0.001f ? Math.Max(0.35f, Math.Min(3, targetGain / inputRms)) : agc;
                float agcCoefficient = desiredAgc < agc ? agcAttack : agcRelease;
                agc = agcCoefficient * agc + (1 - agcCoefficient) * desiredAgc;
                for (int channel = 0; channel < channels; channel++)
                {
                    float value = frame[channel] * agc, previous = 0;
                    // Each band is the difference between two successive low-pass outputs, so the
                    // bands telescope and their sum equals the input value.
                    for (int index = 0; index < 5; index++)
                    {
                        float low = crossovers[channel, index].Transform(value);
                        split[channel, index] = low - previous;
                        previous = low;
                    }
                    split[channel, Bands - 1] = value - previous;
                }
                // Compressor and balance targets are computed on one frame in 32; envelopes and
                // applied gains still update every frame.
                bool dynamicsTick = ++dynamicsClock >= 32;
                if (dynamicsTick) dynamicsClock = 0;
                for (int index = 0; index < Bands; index++)
                {
                    float peak = 0, bandPower = 0;
                    for (int channel = 0; channel < channels; channel++)
                    {
                        peak = Math.Max(peak, Math.Abs(split[channel, index]));
                        bandPower += split[channel, index] * split[channel, index];
                    }
                    // Two power followers per band: a 450 ms one for balance and a 60 ms one that
                    // feeds the compressor trigger.
                    bandEnergy[index] = bandRmsCoefficient * bandEnergy[index] + (1 - bandRmsCoefficient) * bandPower / channels;
                    bandFastEnergy[index] = fastBandRmsCoefficient * bandFastEnergy[index] + (1 - fastBandRmsCoefficient) * bandPower / channels;
                    float envelope = envelopes[index];
                    float coefficient = peak > envelope ? bandAttack[index] : bandRelease[index];
                    envelope = coefficient * envelope + (1 - coefficient) * peak;
                    envelopes[index] = envelope;
                    if (dynamicsTick)
                    {
                        float bandThreshold = BandThresholds[index] * threshold;
                        // Acts as the compression ratio: with amount 1 it reaches 5:1 in the lower
                        // four bands and 3.5:1 in presence and top.
                        float amountScale = 1 + amount * (index >= 4 ? 2.5f : 4f);
                        // Trigger takes whichever is larger: 0.82 times the peak envelope or 1.35
                        // times the fast band RMS.
                        float triggerLevel = Math.Max(envelope * 0.82f, (float)Math.Sqrt(bandFastEnergy[index]) * 1.35f);
                        // Overshoot above the band threshold in dB, with the level floored at 1e-7
                        // so the log never sees zero.
                        float reduction = 20 * (float)Math.Log10(Math.Max(0.0000001f, triggerLevel) / bandThreshold);
                        // 6 dB soft knee
                        float soft = reduction <= -3 ? 0 : reduction >= 3 ? reduction : (reduction + 3) * (reduction + 3) / 12;
                        // Knee example: 0 dB overshoot gives 9/12 = 0.75 dB, and 3 dB gives 3,
                        // which meets the straight line. Depth is the knee output times (1 -
                        // 1/ratio), so 6 dB at ratio 5 gives 4.8 dB.
                        float depth = soft * (1 - 1 / amountScale);
                        // Makeup returns depth times BandMakeup, capped at 3 dB; depth 4.8 with
                        // BandMakeup 0.5 gives a net gain of -2.4 dB.
                        float makeup = Db(-depth + Math.Min(3, depth * current.BandMakeup));
                        float levels = (float)Math.Sqrt(bandEnergy[index]);
                        // Expected band level: AGC'd input RMS times the band's fraction, floored
                        // at 0.001.
                        float average = Math.Max(0.001f, inputRms * agc * BandFractions[index]);
                        float balanceTarget = 1;
                        // Balance moves only when programme is present and the band carries at
                        // least 0.003 RMS and 12 % of its expected level; otherwise the target is
                        // unity.
                        if (program && levels > 0.003f && levels > average * 0.12f)
                        {
                            float influence = (0.12f + amount * 0.25f + body * 0.2f) * (index >= 4 ? 0.55f : 1);
                            // dB gap between the expected and actual level, times influence,
                            // clamped to -2.5 dB up to +3.5 dB (+1.2 dB in the upper bands). A
                            // band at half its expected level gives about 6 dB times 0.12, or 0.72
                            // dB, at zero amount and body.
                            float ratio = 20 * (float)Math.Log10(average / levels) * influence;
                            balanceTarget = Db(Math.Max(-2.5f, Math.Min(index >= 4 ? 1.2f : 3.5f, ratio)));
                        }
                        float blockCoefficient = balanceTarget < balance[index] ? balanceAttackBlock : balanceReleaseBlock;
                        // Balance is frozen while the gate is closed, so silence does not pull
                        // bands toward unity.
                        if (program) balance[index] = blockCoefficient * balance[index] + (1 - blockCoefficient) * balanceTarget;
                        wantedGains[index] = makeup * balance[index];
                        // Meter reduction uses the gains actually applied, not the new targets.
                        maxReduction = Math.Max(maxReduction, 1 - gains[index]);
                    }
                    float wantedReduction = Math.Max(0, 1 - wantedGains[index]);
                    sustainedReduction[index] = sustainedCoefficient * sustainedReduction[index] + (1 - sustainedCoefficient) * wantedReduction;
                    float releaseBlend = Math.Min(1, sustainedReduction[index] * 3);
                    // Release blends from the 100 ms base toward the band's 180, 140 or 90 ms as
                    // sustained reduction grows, reaching the full band value at one third
                    // reduction, about 3.5 dB.
                    float releaseCoefficient = gainRelease + (gainReleaseByBand[index] - gainRelease) * releaseBlend;
                    float coefficientForGain = wantedGains[index] < gains[index] ? gainAttackByBand[index] : releaseCoefficient;
                    gains[index] = coefficientForGain * gains[index] + (1 - coefficientForGain) * wantedGains[index];
                }
                // De-esser: when presence and top exceed 38 % of the mid-to-top envelope sum,
                // those bands are cut by up to 0.3 linear (about -3.1 dB), scaled by sibilance
                // level up to 0.12. A ratio of 0.5 at full level gives a gain of 0.88.
                float sibilance = envelopes[4] + envelopes[5];
                float sibilanceRatio = sibilance / Math.Max(0.001f, envelopes[2] + envelopes[3] + sibilance);
                float desiredDeEss = 1 - Math.Min(0.3f, Math.Max(0, sibilanceRatio - 0.38f) * Math.Min(1, sibilance / 0.12f));
                float deEssCoefficient = desiredDeEss < deEssGain ? deEssAttack : deEssRelease;
                deEssGain = deEssCoefficient * deEssGain + (1 - deEssCoefficient) * desiredDeEss;
                // Fade rises from 0 toward 1 as eqFade counts down; it is computed before this
                // frame's decrement.
                float fade = eqFade > 0 ? 1 - (float)eqFade / eqFadeFrames : 1;
                for (int channel = 0; channel < channels; channel++)
                {
                    float dynamicsOutput = 0;
                    for (int index = 0; index < Bands; index++)
                    {
                        // Fullness lifts lower (+10 %), bass (+26 %) and sub bass (+18 %) at body
                        // 100; other bands are unchanged.
                        float fullnessLift = index == 2 ? 1 + body * 0.1f : index == 1 ? 1 + body * 0.26f : index == 0 ? 1 + body * 0.18f : 1;
                        dynamicsOutput += split[channel, index] * gains[index] * fullnessLift * (index >= 4 ? deEssGain : 1);
                    }
                    dynamicsOutput *= (1 + amount * 0.26f);
                    float result = dynamicsOutput;
                    for (int index = 0; index < 7; index++) result = equalizer[channel][index].Transform(result);
                    // During the fade both EQ chains filter the same input, so each keeps valid
                    // state; the output is a linear crossfade between them.
                    if (eqFade > 0 && oldEqualizer != null)
                    {
                        float old = dynamicsOutput;
                        for (int index = 0; index < 7; index++) old = oldEqualizer[channel][index].Transform(old);
                        result = old + (result - old) * fade;
                    }
                    frame[channel] = result * outputGain;
                }
                // Dropping the old EQ when the count reaches zero also ends the second filter
                // pass.
                if (eqFade > 0 && --eqFade == 0) oldEqualizer = null;
                // Mid/side width touches only the first two channels; width 1 returns them
                // unchanged, and 1.25 raises the side signal by 25 %.
                if (channels >= 2)
                {
                    float sum = (frame[0] + frame[1]) * 0.5f;
                    float difference = (frame[0] - frame[1]) * 0.5f * width;
                    frame[0] = sum + difference;
                    frame[1] = sum - difference;
                }
                float outputPower = 0;
                for (int channel = 0; channel < channels; channel++) outputPower += frame[channel] * frame[channel];
                outputEnergy = outputRmsCoefficient * outputEnergy + (1 - outputRmsCoefficient) * outputPower / channels;
                // The final AGC blends plain RMS with the ITU/EBU K-weighted programme level.
                float weightedPower = loudness.Follow(frame);
                // Output level blends 70 % plain energy with 30 % K-weighted power from
                // BroadcastLoudness.
                float outputRms = (float)Math.Sqrt(Math.Max(0, outputEnergy * 0.7f + weightedPower * 0.3f));
                // Output AGC aims at the density target, clamped to 0.5 to 3.2, and holds while
                // the gate is closed.
                float desiredOutputAgc = program && outputRms > 0.001f ? Math.Max(0.5f, Math.Min(3.2f, outputDensity / outputRms)) : outputAgc;
                float outCoefficient = desiredOutputAgc < outputAgc ? outputAgcAttack : outputAgcRelease;
                outputAgc = outCoefficient * outputAgc + (1 - outCoefficient) * desiredOutputAgc;
                float rawPeak = 0;
                for (int channel = 0; channel < channels; channel++) frame[channel] *= outputAgc;
                for (int channel = 0; channel < channels; channel++) rawPeak = Math.Max(rawPeak, Math.Abs(frame[channel]));
                // Sliding maximum: entries older than lookAhead frames leave from the head, and
                // tail entries not above the new peak are discarded. The head is then the largest
                // peak among the newest lookAhead + 1 frames.
                long minimumPeakTime = frameIndex - lookAhead;
                while (peakHead != peakTail && peakTimes[peakHead] < minimumPeakTime) peakHead = (peakHead + 1) % peakQueue.Length;
                while (peakHead != peakTail)
                {
                    int previous = (peakTail + peakQueue.Length - 1) % peakQueue.Length;
                    if (peakQueue[previous] > rawPeak) break;
                    peakTail = previous;
                }
                peakQueue[peakTail] = rawPeak;
                peakTimes[peakTail] = frameIndex;
                peakTail = (peakTail + 1) % peakQueue.Length;
                float currentPeak = peakQueue[peakHead];
                // Gain that would bring that maximum down to the ceiling; 1 when no peak exceeds
                // it.
                float wanted = currentPeak > ceiling ? ceiling / currentPeak : 1;
                limiterMemory = limiterMemoryCoefficient * limiterMemory + (1 - limiterMemoryCoefficient) * (1 - wanted);
                float limiterBlend = Math.Min(1, limiterMemory * 4);
                // Release blends from 45 ms toward 180 ms as the average limiting depth approaches
                // 25 %.
                float limiterRelease = limiterFastRelease + (limiterSlowRelease - limiterFastRelease) * limiterBlend;
                // Attack descends linearly by (1 - wanted)/lookAhead per frame, reaching wanted
                // within lookAhead frames, before the peak leaves the delay line.
                limiterGain = wanted < limiterGain
                    ? Math.Max(wanted, limiterGain - (1 - wanted) / lookAhead)
                    : limiterRelease * limiterGain + (1 - limiterRelease) * wanted;
                // Writes the current frame, then reads the next slot, which holds the frame from
                // lookAhead frames ago; during the first lookAhead frames it reads zeros.
                int writeIndex = delayFrame * channels;
                for (int channel = 0; channel < channels; channel++) delay[writeIndex + channel] = frame[channel];
                int readFrame = (delayFrame + 1) % (lookAhead + 1);
                int readIndex = readFrame * channels;
                float maximumOutput = 0;
                for (int channel = 0; channel < channels; channel++) maximumOutput = Math.Max(maximumOutput, Math.Abs(delay[readIndex + channel]));
                // If the delayed frame still exceeds the ceiling, its gain is cut directly to
                // ceiling/peak.
                float applied = maximumOutput > ceiling ? Math.Min(limiterGain, ceiling / maximumOutput) : limiterGain;
                for (int channel = 0; channel < channels; channel++)
                {
                    float output = delay[readIndex + channel] * applied;
                    buffer[offset + frameOffset + channel] = output;
                    if (channel == 0) observedOutputL = Math.Max(observedOutputL, Math.Abs(output));
                    else if (channel == 1) observedOutputR = Math.Max(observedOutputR, Math.Abs(output));
                }
                if (++delayFrame >= lookAhead + 1) delayFrame = 0;
                frameIndex++;
                maxReduction = Math.Max(maxReduction, 1 - limiterGain);
            }
            // Mono sources copy the left values into the right meter fields.
            meter = new MeterSnapshot { InputL = observedInputL, InputR = channels > 1 ? observedInputR : observedInputL, OutputL = observedOutputL, OutputR = channels > 1 ? observedOutputR : observedOutputL, GainReduction = maxReduction };
            if (mirror != null) mirror(buffer, offset, read);
            return read;
        }

        /// <summary>
        /// Per-frame factor exp(-1/(ms·rate/1000)), with ms floored at 1; larger values mean slower
        /// smoothing.
        /// </summary>
        private float Coefficient(float ms) { return (float)Math.Exp(-1 / (Math.Max(1, ms) * 0.001 * rate)); }
        /// <summary>
        /// Converts decibels to linear amplitude; -6 dB gives about 0.501.
        /// </summary>
        private static float Db(float db) { return (float)Math.Pow(10, db / 20); }
        /// <summary>
        /// Moves current the given fraction of the way toward target.
        /// </summary>
        private static float Slew(float current, float target, float amount) { return current + (target - current) * amount; }
    }

    /// <summary>
    /// ITU-R BS.1770 K-weighted programme level with the EBU/AES 400 ms
    /// mean indicator. Peak protection remains independent of loudness;
    /// this detector controls only the final spectral density stage.
    /// </summary>
    internal sealed class BroadcastLoudness
    {
        /// <summary>
        /// Two cascaded filter sections per channel, shelf first and then high-pass, each built
        /// from coefficients given for 48 kHz.
        /// </summary>
        private readonly Section[] shelf, highPass;
        /// <summary>
        /// Ring buffer holding each frame's weighted power; sum keeps their running total in
        /// double.
        /// </summary>
        private readonly float[] window;
        private int position, filled;
        private double sum;
        /// <summary>
        /// slow is an exponential average with a 3 s time constant.
        /// </summary>
        private double slow;
        private readonly double slowCoefficient;
        internal BroadcastLoudness(int rate, int channels)
        {
            shelf = new Section[channels];
            highPass = new Section[channels];
            for (int channel = 0; channel < channels; channel++)
            {
                shelf[channel] = new Section(rate, 1.53512485958697, -2.69169618940638, 1.19839281085285, -1.69065929318241, 0.73248077421585);
                highPass[channel] = new Section(rate, 1, -2, 1, -1.99004745483398, 0.99007225036621);
            }
            // Window of 0.4 s, at least one entry; 17640 frames at 44100 Hz.
            window = new float[Math.Max(1, (int)(rate * 0.4))];
            slowCoefficient = Math.Exp(-1 / (rate * 3.0));
        }
        /// <summary>
        /// Returns weighted mean power: the larger of the window mean and 0.7 times the slow
        /// average. Frame must hold at least as many values as the channel count given at
        /// construction.
        /// </summary>
        internal float Follow(float[] frame)
        {
            double power = 0;
            for (int channel = 0; channel < shelf.Length; channel++)
            {
                double weighted = highPass[channel].Transform(shelf[channel].Transform(frame[channel]));
                power += weighted * weighted;
            }
            power /= shelf.Length;
            float value = (float)power;
            // The running sum swaps the outgoing value for the incoming one instead of re-adding
            // the whole window each frame.
            sum += value - window[position];
            window[position] = value;
            if (++position == window.Length) position = 0;
            // While the window fills, the mean divides by the entries written so far, so early
            // readings are not diluted by empty slots.
            if (filled < window.Length) filled++;
            // The first value seeds slow, so it does not rise from zero over several seconds.
            if (filled == 1) slow = power;
            slow = slowCoefficient * slow + (1d - slowCoefficient) * power;
            // Max(0) clamps a slightly negative running sum left by rounding.
            return (float)Math.Max(0, Math.Max(sum / filled, slow * 0.7));
        }
        private sealed class Section
        {
            private readonly double b0, b1, b2, a1, a2;
            private double z1, z2;
            /// <summary>
            /// Re-derives the 48 kHz coefficients for this rate by scaling their first- and
            /// second-order parts by f and f². At 48000 Hz, f is 1, the divisor works out to 4, and
            /// a1 comes back as y1, so nothing changes.
            /// </summary>
            internal Section(int rate, double x0, double x1, double x2, double y1, double y2)
            {
                double f = rate / 48000.0, f2 = f * f;
                double a0 = 1 + y1 + y2, aLinear = 2 * (1 - y2) * f, aSquare = (1 - y1 + y2) * f2;
                double divisor = a0 + aLinear + aSquare;
                a1 = (2 * a0 - 2 * aSquare) / divisor; a2 = (a0 - aLinear + aSquare) / divisor;
                double b0Raw = x0 + x1 + x2, b1Raw = 2 * (x0 - x2) * f, b2Raw = (x0 - x1 + x2) * f2;
                b0 = (b0Raw + b1Raw + b2Raw) / divisor; b1 = (2 * b0Raw - 2 * b2Raw) / divisor; b2 = (b0Raw - b1Raw + b2Raw) / divisor;
            }
            /// <summary>
            /// Transposed direct form II; states below 1e-24 are flushed to zero so long silences
            /// do not leave denormal values in the recursion.
            /// </summary>
            internal double Transform(double x)
            {
                double y = b0 * x + z1;
                z1 = b1 * x - a1 * y + z2;
                z2 = b2 * x - a2 * y;
                if (Math.Abs(z1) < 1e-24) z1 = 0;
                if (Math.Abs(z2) < 1e-24) z2 = 0;
                return y;
            }
        }
    }

    /// <summary>
    /// Owns the mixer, the processing and talkover chain, the microphone source and the wave
    /// player; Dispose stops and releases them.
    /// </summary>
    internal sealed class ProgrammeBus : IDisposable
    {
        /// <summary>Mixes programme voices and the rebroadcast stream into one programme feed.</summary>
        private sealed class ProgrammeMixer : ISampleProvider, IProgrammeGainSource
        {
            private readonly List<ProgrammeVoice> voices = new List<ProgrammeVoice>();
            /// <summary>
            /// Rebuilt under the lock on each Add or Remove, so Read iterates a stable array
            /// without taking the lock.
            /// </summary>
            private volatile ProgrammeVoice[] snapshot = new ProgrammeVoice[0];
            private readonly float[] scratch = new float[4096];
            /// <summary>
            /// Fixed 44100 Hz stereo float format reported to the downstream chain.
            /// </summary>
            private readonly WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
            /// <summary>
            /// Set through SetRebroadcast; Read copies it once per call, so one call uses a single
            /// stream throughout.
            /// </summary>
            internal volatile ProgrammeStream Rebroadcast;
            /// <summary>
            /// Largest ControlGain among playing voices and the rebroadcast stream, as found in the
            /// last Read.
            /// </summary>
            public float ProgrammeGain { get; private set; }
            internal void Add(ProgrammeVoice voice)
            {
                lock (voices)
                {
                    voices.Add(voice);
                    snapshot = voices.ToArray();
                }
            }
            internal void Remove(ProgrammeVoice voice)
            {
                lock (voices)
                {
                    voices.Remove(voice);
                    snapshot = voices.ToArray();
                }
            }
            public int Read(float[] buffer, int offset, int count)
            {
                // Clearing first is required because every source is added into the buffer, and a
                // source that returns fewer samples leaves silence after its data.
                Array.Clear(buffer, offset, count);
                ProgrammeVoice[] voices = snapshot;
                ProgrammeStream rebroadcast = this.Rebroadcast;
                float gain = 0;
                // Only playing voices count toward the gain, but every voice in the snapshot is
                // still read.
                foreach (ProgrammeVoice voice in voices)
                    if (voice.PlaybackState == PlaybackState.Playing)
                        gain = Math.Max(gain, voice.ControlGain);
                if (rebroadcast != null) gain = Math.Max(gain, rebroadcast.ControlGain);
                // Mixes in chunks of at most 4096 samples through the shared scratch buffer.
                for (int written = 0; written < count;)
                {
                    int request = Math.Min(scratch.Length, count - written);
                    foreach (ProgrammeVoice voice in voices)
                    {
                        int read = voice.Read(scratch, 0, request);
                        for (int index = 0; index < read; index++) buffer[offset + written + index] += scratch[index];
                    }
                    if (rebroadcast != null)
                    {
                        int read = rebroadcast.Read(scratch, 0, request);
                        for (int index = 0; index < read; index++) buffer[offset + written + index] += scratch[index];
                    }
                    written += scratch.Length;
                }
                ProgrammeGain = gain;
                // A gain between 0 and 1 divides the mix by it, so 0.5 doubles the level; a gain
                // of 0 or at least 1 leaves the mix untouched.
                if (gain > 0.000001f && gain < 1f)
                    for (int index = 0; index < count; index++) buffer[offset + index] /= gain;
                // Returns count even when there are no voices, so the player keeps receiving
                // silence instead of reaching an end.
                return count;
            }
            public WaveFormat WaveFormat { get { return format; } }
        }

        internal readonly PlaybackProcessor Processor;
        internal readonly MicTalkoverSource Mic;
        internal readonly TalkoverOutputProvider Talkover;
        private readonly IWavePlayer output;
        private readonly ProgrammeMixer mixer = new ProgrammeMixer();
        private bool disposed;
        /// <summary>Creates the output bus and its mic/processing chain.</summary>
        internal ProgrammeBus(int device, string preset, bool enabled, Func<IWavePlayer> factory, MicSettings micSettings)
        {
            Processor = new PlaybackProcessor(mixer, preset, enabled);
            Mic = new MicTalkoverSource();
            Mic.ApplySettings(micSettings);
            Talkover = new TalkoverOutputProvider(Processor, Mic, preset, enabled);
            // Without a factory, a WaveOutEvent is used on the given device with 150 ms latency
            // and three buffers.
            output = factory == null ? new WaveOutEvent { DeviceNumber = device, DesiredLatency = 150, NumberOfBuffers = 3 } : factory();
            try { output.Init(new SampleToWaveProvider16(Talkover)); }
            catch { Mic.Dispose(); output.Dispose(); throw; }
        }
        /// <summary>
        /// Each voice receives the bus and is added to the mixer straight away.
        /// </summary>
        internal ProgrammeVoice Add(ProgrammeFileReader reader)
        {
            ProgrammeVoice voice = new ProgrammeVoice(reader, this);
            mixer.Add(voice); return voice;
        }
        /// <summary>
        /// Starts the player only when it is not disposed and not already playing.
        /// </summary>
        internal void EnsurePlaying() { if (!disposed && output.PlaybackState != PlaybackState.Playing) output.Play(); }
        internal void SetRebroadcast(ProgrammeStream source) { mixer.Rebroadcast = source; }
        /// <summary>
        /// Arming the mic also starts playback, so talkover is heard even when no programme is
        /// running.
        /// </summary>
        internal void SetMicEnabled(bool enabled) { if (!disposed) { Mic.SetArmed(enabled); if (enabled) EnsurePlaying(); } }
        internal void SetMicSettings(MicSettings settings)
        {
            if (!disposed) { Mic.ApplySettings(settings); Talkover.SetMicSettings(settings); }
        }
        /// <summary>
        /// Enable and preset changes go to both the programme processor and the talkover provider,
        /// keeping the two in step.
        /// </summary>
        internal void SetProcessorEnabled(bool enabled) { Processor.Enabled = enabled; Talkover.SetEnabled(enabled); }
        internal void SetProcessorPreset(string preset) { Processor.SetPreset(preset); Talkover.SetPreset(preset); }
        internal void Remove(ProgrammeVoice voice) { mixer.Remove(voice); }
        /// <summary>
        /// The disposed flag makes repeat calls do nothing; the finally block disposes the mic and
        /// player even if Stop throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { output.Stop(); } finally { Mic.Dispose(); output.Dispose(); }
        }
    }
}
