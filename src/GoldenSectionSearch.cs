using System;
using System.Globalization;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    /// <summary>Golden-section search for the minimum (or maximum) of a function of the standard unknown.</summary>
    public static class GoldenSectionSearch
    {
        /// <summary>Returns {the point, the iteration count, the summary matrix}; the search stops when the bracket is narrower than the tolerance.</summary>
        public static Term[][] trySolve(Term[] function, Term[] lower, Term[] upper, Term[] tolerance, int maxIterations,
                                        bool showSummary, bool saveSummary, bool minimize, ref Store context)
        {
            EvaluationContext scope = context.Scope;
            Term[] terms(double x) => new[] { new Term(x.ToString("R", CultureInfo.InvariantCulture), TermType.Operand, 0) };
            double value(Term[] x) => double.Parse(SharedFunctions.evaluate(scope, x)[0].Text, CultureInfo.InvariantCulture);
            double f(double x) => value(SharedFunctions.setValues(scope, function, terms(x)));

            Summary summary = new Summary("Golden Section Search", context.FileName);
            if (showSummary | saveSummary) summary.AddLine(new[] { "i", "lower", "upper" }, saveSummary);

            double a = value(lower), b = value(upper), epsilon = value(tolerance), ratio = (Math.Sqrt(5) - 1) / 2;
            double c = b - ratio * (b - a), d = a + ratio * (b - a), fc = f(c), fd = f(d);
            int i = 0;
            // Each pass keeps one inner point, and its value, as an inner point of the narrower bracket.
            for (; i < maxIterations && Math.Abs(b - a) >= epsilon; i++)
            {
                if (showSummary | saveSummary) summary.AddLine(scope, new[] { terms(i), terms(a), terms(b) }, saveSummary);
                if (minimize ? fc < fd : fc > fd)
                {
                    (b, d, fd) = (d, c, fc);
                    c = b - ratio * (b - a);
                    fc = f(c);
                }
                else
                {
                    (a, c, fc) = (c, d, fd);
                    d = a + ratio * (b - a);
                    fd = f(d);
                }
            }
            return new Term[][] { terms((a + b) / 2), terms(i), summary.GetMatrix() };
        }
    }
}
