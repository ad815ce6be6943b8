/*
 * Counts consecutive readings that stay within 0.001 kg of the first reading in the current run. A
 * run of the required length, or a single reading already flagged stable, gives a stable result.
 */
using System;

namespace DraviDex.Hardware.Scales
{
    public sealed class StableScaleTracker
    {
        private static readonly decimal ToleranceKg=0.001m;
        private readonly int _requiredSamples;
        private decimal? _lastWeight;
        private int _sampleCount;

        public StableScaleTracker(int requiredSamples=3)
        {
            if(requiredSamples<1)throw new ArgumentOutOfRangeException(nameof(requiredSamples));
            _requiredSamples=requiredSamples;
        }

        public ScaleStability Update(ScaleReading reading)
        {
            if(reading==null)throw new ArgumentNullException(nameof(reading));
            decimal weight=reading.WeightKg;
            // Each weight is compared with the run's first weight, not the previous one, so 1.000,
            // 1.001, 1.002 with three required gives counts 1, 2, then 1 again.
            if(_lastWeight.HasValue&&Math.Abs(weight-_lastWeight.Value)<=ToleranceKg)_sampleCount++;
            else{_lastWeight=weight;_sampleCount=1;}
            bool stable=reading.IsStable==true||_sampleCount>=_requiredSamples;
            return new ScaleStability(weight,stable,_sampleCount);
        }

        public void Reset(){_lastWeight=null;_sampleCount=0;}
    }
}
