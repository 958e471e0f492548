using System;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    /// <summary>The Jacobian at x by central differences: a row a function, a column an unknown.</summary>
    public static class Jacobian_CD
    {
        public static Term[] getJacobian(EvaluationContext scope, Term[] functions, Term[] x, Term[] perturbation) =>
            getJacobian(scope, v => SharedFunctions.setValues(scope, functions, v), x, perturbation);

        internal static Term[] getJacobian(EvaluationContext scope, Func<Term[], Term[]> f, Term[] x, Term[] perturbation)
        {
            Term[][] columns = differences(scope, f, x, perturbation);
            int m = SharedFunctions.getNumOfElements(scope, columns[0]);
            return SharedFunctions.evaluate(scope, SharedFunctions.build(m, SharedFunctions.getNumOfElements(scope, x),
                (i, j) => SharedFunctions.element(columns[j - 1], m, i)));
        }

        /// <summary>
        /// (f(x + h·e_j) − f(x − h·e_j)) / 2h for each unknown j, where h is the perturbation, or
        /// 10^-5 for a perturbation of 0.
        /// </summary>
        internal static Term[][] differences(EvaluationContext scope, Func<Term[], Term[]> f, Term[] x, Term[] perturbation)
        {
            int n = SharedFunctions.getNumOfElements(scope, x);
            Term[] h = TermsConverter.ToString(perturbation) != "0" ? perturbation : TermsConverter.ToTerms("10^-5");
            Term[] at(Term[] step, string sign) => f(SharedFunctions.evaluate(scope, x.Concat(step).Append(new Term(sign, TermType.Operator, 2))));
            return Enumerable.Range(1, Math.Max(n, 1)).Select(j =>
            {
                // h·e_j: h times column j of the identity; h itself for one unknown.
                Term[] step = n == 0 ? h : h.Concat(new[] { SharedFunctions.number(n), new Term(Functions.Identity, TermType.Function, 1),
                    SharedFunctions.number(j), new Term(Functions.Col, TermType.Function, 2), new Term("*", TermType.Operator, 2) }).ToArray();
                return SharedFunctions.evaluate(scope, at(step, "+").Concat(at(step, "-")).Append(new Term("-", TermType.Operator, 2))
                    .Append(SharedFunctions.number(2)).Concat(h).Append(new Term("*", TermType.Operator, 2)).Append(new Term("/", TermType.Operator, 2)));
            }).ToArray();
        }
    }
}
