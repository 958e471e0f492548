using System;
using System.Collections.Generic;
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
            Term[] terms = build(m, n, (i, j) => element(functions, m, i).Concat(element(unknowns, n, j))
                .Append(new Term(Functions.Diff, TermType.Function, 2)).ToArray());
            return Computation.Preprocessing(terms, ref context);
        }

        /// <summary>The m×n matrix of entry(i, j), a 0 standing for a scalar: the bare entry when both are.</summary>
        internal static Term[] build(int m, int n, Func<int, int, Term[]> entry)
        {
            var terms = new List<Term>();
            int rows = Math.Max(m, 1), cols = Math.Max(n, 1);
            for (int i = 1; i <= rows; i++)
                for (int j = 1; j <= cols; j++)
                    terms.AddRange(entry(i, j));
            if (m > 0 || n > 0)
                terms.AddRange(new[] { SharedFunctions.number(rows), SharedFunctions.number(cols), new Term(Functions.Mat, TermType.Function, rows * cols + 2) });
            return terms.ToArray();
        }

        /// <summary>Element i of a matrix of count elements; a scalar (count 0) itself.</summary>
        internal static Term[] element(Term[] terms, int count, int i) =>
            count == 0 ? terms : terms.Append(SharedFunctions.number(i)).Append(new Term(Functions.El, TermType.Function, 2)).ToArray();
    }
}
