// Stand-in for the worksheet host: the evaluation context and the settings a plug-in reads.
namespace SMath.Math
{
    /// <summary>A scope of the worksheet; each store made from it shares it.</summary>
    public class EvaluationContext
    {
        public Store CreateStore() => new Store { Scope = this };
    }

    public class Store
    {
        public EvaluationContext Scope { get; set; }
        /// <summary>The worksheet's file; empty for a worksheet never saved.</summary>
        public string FileName { get; set; } = "";
        public bool Optimization { get; set; }
        public bool FractionsTypeNumeric { get; set; }
    }
}

namespace SMath.Manager
{
    public static class GlobalParams
    {
        /// <summary>The decimal places the worksheet shows results with.</summary>
        public static int DecimalPlaces { get; set; } = 4;
    }
}
