/*
 * Tracks a single on/off flag; Toggle flips it and returns the new state, and Dispose clears it
 * through Stop.
 */
using System;

namespace AirRadioDemo.Services
{
    sealed class ProcessorHost : IDisposable
    {
        bool enabled;
        public bool IsRunning
        {
            get { return enabled; }
        }
        public bool Toggle()
        {
            if (enabled) { Stop(); return false; }
            Start(); return true;
        }
        public void Start() { enabled = true; }
        public void Stop() { enabled = false; }
        public void Dispose() { Stop(); }
    }
}
