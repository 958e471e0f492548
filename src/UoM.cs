using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    /// <summary>Units of measurement: the solvers iterate on plain numbers and put the units back.</summary>
    public static class UoM
    {
        /// <summary>The units of a value (of its first element, for a matrix) as a term; 1 when it has none.</summary>
        public static Term[] getUnits(EvaluationContext scope, Term[] terms)
        {
            Term[] value = SharedFunctions.evaluate(scope, terms);
            while (SharedFunctions.isMatrix(value))
                value = Expression.SplitSingle(value, value.Length - 1, 0);
            // A zero has the units of a one: 0*'m gives 'm.
            value = value.Select(t => t.Text == "0" || t.Text == "-0" ? new Term("1", t.Type, 0) : t).ToArray();
            return SharedFunctions.evaluate(scope, value.Concat(remUnits(scope, value)).Append(new Term("/", TermType.Operator, 2)));
        }

        /// <summary>The value with every unit taken as 1.</summary>
        public static Term[] remUnits(EvaluationContext scope, Term[] terms) =>
            SharedFunctions.evaluate(scope, terms.Select(t => t.Text.StartsWith("'") ? new Term("1", TermType.Operand, 0) : t));
    }
}
