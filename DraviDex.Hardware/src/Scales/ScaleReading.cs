/*
 * One parsed weight in the unit it was reported in. WeightKg divides by 1000 only when the unit is
 * exactly g, so 250 g gives 0.25.
 */
namespace DraviDex.Hardware.Scales
{
    public sealed class ScaleReading
    {
        public ScaleReading(decimal weight,string unit,bool? isStable)
        {
            Weight=weight;
            Unit=unit??"kg";
            IsStable=isStable;
        }

        public decimal Weight{ get; }
        public string Unit{ get; }
        public bool? IsStable{ get; }
        public decimal WeightKg=>Unit=="g"?Weight/1000m:Weight;
    }
}
