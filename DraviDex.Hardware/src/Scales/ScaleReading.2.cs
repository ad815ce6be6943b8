/*
 * A single parsed weight with its unit and an optional stable flag. WeightKg divides by 1000 only
 * for the unit g and treats every other unit as kilograms.
 */
namespace DraviDex.Hardware.Scales
{
    public sealed class ScaleReading
    {
        public ScaleReading(decimal weight, string unit, bool? isStable)
        {
            Weight = weight;
            Unit = unit ?? "kg";
            IsStable = isStable;
        }

        public decimal Weight { get; }

        public string Unit { get; }

        public bool? IsStable { get; }

        public decimal WeightKg => Unit == "g" ? Weight / 1000m : Weight;
    }
}
