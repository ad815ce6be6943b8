/*
 * Holds the result of one tracker update: the weight in kilograms, whether it counts as stable,
 * and how many matching samples in a row led to it.
 */
namespace DraviDex.Hardware.Scales
{
    public sealed class ScaleStability
    {
        public ScaleStability(decimal weightKg, bool isStable, int sampleCount)
        {
            WeightKg = weightKg;
            IsStable = isStable;
            SampleCount = sampleCount;
        }

        public decimal WeightKg { get; }

        public bool IsStable { get; }

        public int SampleCount { get; }
    }
}
