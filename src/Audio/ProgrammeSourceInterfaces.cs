/*
 * Declares two contracts with no behaviour of their own: a microphone sample stream that reports
 * arming, voice activity and its settings, and a source of a programme gain value.
 */
using AirRadioDemo.Models;
using NAudio.Wave;

namespace AirRadioDemo.Audio
{
    internal interface IMicProgrammeSource : ISampleProvider
    {
        bool Armed { get; }
        bool VoiceActive { get; }
        MicSettings Settings { get; }
    }

    internal interface IProgrammeGainSource
    {
        float ProgrammeGain { get; }
    }
}
