/*
 * Builds ProcessorSettings for named presets from a fixed list. Create normalizes the name and
 * fills in base values shared by all presets. A first switch sets a seven-point EQ curve and
 * dynamics for each preset, and a second adds output-target and band-drive values for six of them.
 * Finally, the seven EQ points are spread over the ten EQ properties.
 */
using System;

namespace AirRadioDemo.Audio
{
static class ProcessorProfiles
{
    /// <summary>
    /// Create compares against these exact upper-case strings, and Names[0] is the fallback for any
    /// unknown input.
    /// </summary>
    public static readonly string[] Names = new[]{"QUARANO CLEAN","QUARANO FM PUNCH","QUARANO DANCE","QUARANO OLDIES","QUARANO WARM","QUARANO ROCK","QUARANO POP","QUARANO CHR","QUARANO SOFT","QUARANO VOCAL","QUARANO FULL DENSITY","QUARANO TALK","QUARANO LOUD"};
    public static ProcessorSettings Create(string name)
    {
        // Matching ignores case; null or unknown names fall back to the first entry, QUARANO
        // CLEAN.
        string n=(name ?? Names[0]).ToUpperInvariant(); if(Array.IndexOf(Names,n)<0) n=Names[0];
        float[] eq;
        // Base for every preset. Anything not set below, such as latency, the device fields,
        // EqEnabled and the -15 dB OutputTargetDb, keeps the ProcessorSettings constructor
        // default.
        var s=new ProcessorSettings{Preset=n,AutoStartProcessing=false,AgcTargetDb=-16f,OutputGainDb=-1.0f,LimiterDb=-1.2f,LookAheadMs=5f};
        switch(n)
        {
            // Each eq array holds seven gains in dB, from low to high, mapped onto the ten EQ
            // properties at the end of Create.
            case "QUARANO DANCE": eq=new[]{5.5f,1f,-2.5f,-1f,1.5f,2.5f,1.5f}; s.Compression=40f; s.StereoWidth=116; s.Fullness=65f; s.AttackMs=4f;s.ReleaseMs=130f; s.OutputGainDb=-1.5f; break;
            case "QUARANO FM PUNCH": eq=new[]{3.5f,4f,0.5f,-0.5f,1f,0.25f,-0.75f}; s.Compression=44f; s.StereoWidth=108; s.Fullness=72f; s.AttackMs=4f;s.ReleaseMs=190f; s.OutputGainDb=-1.5f; break;
            case "QUARANO OLDIES": eq=new[]{.5f,2f,1.5f,1.25f,-1f,-2.5f,-3f}; s.Compression=22f;s.StereoWidth=98;s.Fullness=52f;s.AttackMs=12f;s.ReleaseMs=300f;s.OutputGainDb=-.5f;break;
            case "QUARANO WARM": eq=new[]{5f,3f,1.5f,0f,-1.5f,-4.5f,-5.5f}; s.Compression=28f;s.StereoWidth=100;s.Fullness=68f;s.AttackMs=10f;s.ReleaseMs=320f;s.OutputGainDb=-1.5f;break;
            case "QUARANO ROCK": eq=new[]{2f,1f,-1.75f,.5f,3f,1.5f,-.5f}; s.Compression=32f;s.StereoWidth=110;s.Fullness=42f;s.AttackMs=12f;s.ReleaseMs=180f;break;
            case "QUARANO POP": eq=new[]{2f,1.5f,-.5f,.5f,1.5f,1f,.25f}; s.Compression=30f;s.StereoWidth=108;s.Fullness=48f;s.AttackMs=7f;s.ReleaseMs=210f;break;
            case "QUARANO CHR": eq=new[]{3.5f,1.5f,-1f,0f,1f,2f,.5f}; s.Compression=42f;s.StereoWidth=112;s.Fullness=58f;s.AttackMs=4f;s.ReleaseMs=150f;s.OutputGainDb=-1.5f;break;
            case "QUARANO SOFT": eq=new[]{.5f,1f,.5f,.25f,.25f,-1f,-1.5f}; s.Compression=12f;s.StereoWidth=100;s.Fullness=24f;s.AttackMs=28f;s.ReleaseMs=420f;s.OutputGainDb=0f;break;
            case "QUARANO VOCAL": eq=new[]{-3f,-.5f,1f,2.5f,2f,-.5f,-2f}; s.Compression=24f;s.StereoWidth=98;s.Fullness=32f;s.AttackMs=8f;s.ReleaseMs=240f;s.OutputGainDb=-.5f;break;
            case "QUARANO FULL DENSITY":
                eq=new[]{6.7f,-2.2f,-4.9f,-5.1f,-3.4f,0f,.2f}; s.Compression=48f;s.StereoWidth=106;s.Fullness=82f;s.AttackMs=5f;s.ReleaseMs=190f;s.OutputGainDb=-2f;break;
            case "QUARANO TALK":
                // Preserve low-mid vowel fundamentals; keep the mid/high music bed quiet.
                eq=new[]{-8f,-5f,0f,3f,2f,-1f,-6f}; s.Compression=26f;s.StereoWidth=90;s.Fullness=18f;s.AttackMs=6f;s.ReleaseMs=190f;s.OutputGainDb=-.5f;break;
            case "QUARANO LOUD":
                eq=new[]{2.5f,2f,-.5f,.5f,1f,.5f,-.5f}; s.Compression=55f;s.StereoWidth=108;s.Fullness=62f;s.AttackMs=3f;s.ReleaseMs=100f;s.OutputGainDb=-1.8f;break;
            // Reached only by the first name in Names, which has no case of its own: it gets a
            // flat EQ and light dynamics.
            default: eq=new float[7]; s.Compression=16f;s.StereoWidth=100;s.Fullness=28f;s.AttackMs=15f;s.ReleaseMs=260f;break;
        }
        // Presets not listed here keep an OutputTargetDb of -15 and zero band drive and makeup.
        switch(n)
        {
            case "QUARANO FM PUNCH":
                s.OutputTargetDb = -12.8f;s.BandDriveDb=3.0f;s.BandMakeup=.35f;break;
            // This overrides DANCE's Fullness, so its effective value is 78, not the 65 set in the
            // first switch.
            case "QUARANO DANCE": s.OutputTargetDb=-12.5f;s.BandDriveDb=3.5f;s.BandMakeup=.38f;s.Fullness=78f;break;
            case "QUARANO FULL DENSITY": s.OutputTargetDb=-11.6f;s.BandDriveDb=4f;s.BandMakeup=.40f;break;
            case "QUARANO LOUD": s.OutputTargetDb=-11.7f;s.BandDriveDb=4.5f;s.BandMakeup=.42f;break;
            case "QUARANO CHR": s.OutputTargetDb=-13f;s.BandDriveDb=2.5f;s.BandMakeup=.30f;break;
            case "QUARANO POP": s.OutputTargetDb=-13.8f;s.BandDriveDb=1.5f;s.BandMakeup=.25f;break;
        }
        // The first point feeds both Eq31Db and LowDb, the sixth feeds both HighMidDb and HighDb,
        // and LowMidDb averages the second and third. For DANCE that is (1 + -2.5) / 2 = -0.75 dB.
        s.Eq31Db=s.LowDb=eq[0]; s.Eq125Db=eq[1]; s.LowMidDb=(eq[1]+eq[2])/2f; s.Eq500Db=eq[2];
        s.MidDb=eq[3];s.Eq2kDb=eq[4];s.HighMidDb=s.HighDb=eq[5];s.Eq16kDb=eq[6];return s;
    }
}
}
