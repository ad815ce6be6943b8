/*
 * Tracker output: the weight in kilograms, whether it counts as stable, and how many consecutive
 * matching samples produced it.
 */
namespace DraviDex.Hardware.Scales
{
    public sealed class ScaleStability
    {
        public ScaleStability(decimal weightKg,bool isStable,int sampleCount)
        {
            WeightKg=weightKg;
            IsStable=isStable;
            SampleCount=sampleCount;
        }

        public decimal WeightKg{ get; }
        public bool IsStable{ get; }
        public int SampleCount{ get; }
    }
}
