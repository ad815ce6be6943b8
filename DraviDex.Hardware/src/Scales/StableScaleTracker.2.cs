using System;

namespace DraviDex.Hardware.Scales
{
    /// <summary>
    /// Counts consecutive readings within 1 g of the run's first weight. The anchor never moves, so
    /// slow drift cannot stay in one run. Example with 3 required: 1.000, 1.001, 1.000 becomes
    /// stable on the third reading, while 1.002 would start a new run instead.
    /// </summary>
    public sealed class StableScaleTracker
    {
        private const decimal ToleranceKg = 0.001m;

        private readonly int _requiredSamples;
        private decimal? _lastWeight;
        private int _sampleCount;

        public StableScaleTracker(int requiredSamples = 3)
        {
            if (requiredSamples < 1)
                throw new ArgumentOutOfRangeException(nameof(requiredSamples));
            _requiredSamples = requiredSamples;
        }

        public ScaleStability Update(ScaleReading reading)
        {
            if (reading == null)
                throw new ArgumentNullException(nameof(reading));
            var weight = reading.WeightKg;
            if (_lastWeight.HasValue && Math.Abs(weight - _lastWeight.Value) <= ToleranceKg)
            {
                _sampleCount++;
            }
            else
            {
                _lastWeight = weight;
                _sampleCount = 1;
            }
            // A device stable flag makes the reading stable at once. An explicit unstable flag
            // does not block count-based stability.
            var stable = reading.IsStable == true || _sampleCount >= _requiredSamples;
            return new ScaleStability(weight, stable, _sampleCount);
        }

        public void Reset()
        {
            _lastWeight = null;
            _sampleCount = 0;
        }
    }
}
