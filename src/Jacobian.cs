/*
 * Builds the postfix term diff(function i, unknown j) for every pair, picking elements with el
 * when either argument is a matrix, and lets the host's preprocessing work out the whole matrix
 * symbolically.
 */
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    /// <summary>The symbolic Jacobian: a row a function, a column an unknown.</summary>
    public static class Jacobian
    {
        public static Term[] getJacobian(Term[] functions, Term[] unknowns, Store context)
        {
            int m = SharedFunctions.getNumOfElements(context.Scope, functions), n = SharedFunctions.getNumOfElements(context.Scope, unknowns);
            // A scalar counts 0 and stays whole, so two functions and one scalar unknown give a
            // 2×1 column.
            Term[] terms = SharedFunctions.build(m, n, (i, j) => SharedFunctions.element(functions, m, i).Concat(SharedFunctions.element(unknowns, n, j))
                .Append(new Term(Functions.Diff, TermType.Function, 2)).ToArray());
            return Computation.Preprocessing(terms, ref context);
        }
    }
}
