using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    /// <summary>
    /// What the solvers share: the standard form of their arguments, in which the functions are
    /// written in one standard unknown (a scalar for one unknown, a vector read with el for
    /// several), and the way back from it to the form the worksheet gave.
    /// </summary>
    public static class SharedFunctions
    {
        const string StandardUnknown = "__x__";

        /// <summary>The host's text keeps the "." and ";" inside a function's name, so the name stands as it is.</summary>
        public static string setPrimitiveName(string name) => name;

        internal static Term[] evaluate(EvaluationContext scope, IEnumerable<Term> terms)
        {
            Store store = scope.CreateStore();
            return Computation.Preprocessing(terms.ToArray(), ref store);
        }

        internal static Term number(int value) => new Term(value.ToString(), TermType.Operand, 0);

        internal static bool isMatrix(Term[] terms) =>
            terms[^1].Type == TermType.Function && terms[^1].Text == Functions.Mat;

        /// <summary>The m×n matrix of entry(i, j), a 0 standing for a scalar: the bare entry when both are.</summary>
        internal static Term[] build(int m, int n, Func<int, int, Term[]> entry)
        {
            var terms = new List<Term>();
            int rows = Math.Max(m, 1), cols = Math.Max(n, 1);
            for (int i = 1; i <= rows; i++)
                for (int j = 1; j <= cols; j++)
                    terms.AddRange(entry(i, j));
            if (m > 0 || n > 0)
                terms.AddRange(new[] { number(rows), number(cols), new Term(Functions.Mat, TermType.Function, rows * cols + 2) });
            return terms.ToArray();
        }

        /// <summary>Element i of a matrix of count elements; a scalar (count 0) itself.</summary>
        internal static Term[] element(Term[] terms, int count, int i) =>
            count == 0 ? terms : terms.Append(number(i)).Append(new Term(Functions.El, TermType.Function, 2)).ToArray();

        static bool isEquation(Term[] terms) =>
            terms.Length > 0 && terms[^1].Type == TermType.Operator && terms[^1].Text == "≡" && terms[^1].ArgsCount == 2;

        static bool isName(Term term) =>
            (term.Type == TermType.Operand || term.Type == TermType.Constant) && (char.IsLetter(term.Text[0]) || term.Text[0] == '_');

        static Term[] substitute(Term[] terms, Func<Term, Term[]> replacement) =>
            terms.SelectMany(t => replacement(t) ?? new[] { t }).ToArray();

        /// <summary>The left side of names = values, which the result is shaped in; the argument itself when it has none.</summary>
        public static Term[] pattern2std(Term[] args, ref Store context) =>
            isEquation(args) ? Expression.SplitSingle(args, args.Length - 1, 0) : args;

        public static Term[] stripLHS(Term[] terms) =>
            isEquation(terms) ? Expression.SplitSingle(terms, terms.Length - 1, 1) : terms;

        public static Term[] variables2std(EvaluationContext scope, Term[] terms) => evaluate(scope, stripLHS(terms));

        /// <summary>
        /// The functions, each equation a = b as a - b, with the unknowns named on the left of
        /// names = values put in terms of the standard unknown. Values with no names left take the
        /// functions' own names, in the order they first stand in.
        /// </summary>
        public static Term[] equations2std(EvaluationContext scope, Term[] functions, Term[] variables)
        {
            functions = substitute(functions, t => isEquation(new[] { t }) ? new[] { new Term("-", TermType.Operator, 2) } : null);
            List<string> names = (isEquation(variables) ? Expression.SplitSingle(variables, variables.Length - 1, 0) : functions)
                .Where(isName).Select(t => t.Text).Distinct().ToList();
            int count = getNumOfElements(scope, stripLHS(variables));
            return substitute(functions, t => isName(t) && names.Contains(t.Text) ? element(getVariable(functions), count, names.IndexOf(t.Text) + 1) : null);
        }

        public static Term[] getVariable(Term[] functions) => new[] { new Term(StandardUnknown, TermType.Operand, 0) };

        /// <summary>The unknowns in standard form: the standard unknown, or the column el(x, 1), …, el(x, n).</summary>
        public static Term[] mapUnknowns2std(EvaluationContext scope, Term[] functions, Term[] startValues, Term[] variable)
        {
            int n = getNumOfElements(scope, startValues);
            return build(n, 0, (i, j) => element(variable, n, i));
        }

        /// <summary>The functions with the values, or an expression, in place of the standard unknown, evaluated.</summary>
        public static Term[] setValues(EvaluationContext scope, Term[] functions, Term[] values) =>
            evaluate(scope, substitute(functions, t => isName(t) && t.Text == StandardUnknown ? values : null));

        /// <summary>|target| &lt; |threshold|, the modulus of a matrix being its norm.</summary>
        public static bool isTargetBelowThreshold(EvaluationContext scope, Term[] target, Term[] threshold) =>
            evaluate(scope, target.Append(new Term(Functions.Abs, TermType.Function, 1)).Concat(threshold)
                .Append(new Term(Functions.Abs, TermType.Function, 1)).Append(new Term("<", TermType.Operator, 2)))[0].Text == "1";

        /// <summary>|a| + |b| + …</summary>
        public static Term[] composeAbs(EvaluationContext scope, Term[][] terms)
        {
            var sum = new List<Term>();
            for (int i = 0; i < terms.Length; i++)
            {
                sum.AddRange(terms[i]);
                sum.Add(new Term(Functions.Abs, TermType.Function, 1));
                if (i > 0) sum.Add(new Term("+", TermType.Operator, 2));
            }
            return evaluate(scope, sum);
        }

        /// <summary>The count is read from the functions' own shape.</summary>
        public static int getNumOfFunctions(EvaluationContext scope, Term[] functions, Term[] values) =>
            getNumOfElements(scope, functions);

        /// <summary>The number of elements of a matrix; 0 for a scalar.</summary>
        public static int getNumOfElements(EvaluationContext scope, Term[] terms)
        {
            Term[] value = evaluate(scope, terms);
            return isMatrix(value) ? value[^1].ArgsCount - 2 : 0;
        }

        /// <summary>The result times its units, a matrix with the rows and columns of a matrix pattern.</summary>
        public static Term[] PostProcessing(EvaluationContext scope, Term[] result, Term[] units, Term[] pattern, ref Store context)
        {
            Term[] value = evaluate(scope, result.Concat(units).Append(new Term("*", TermType.Operator, 2)));
            if (!isMatrix(value) || !isMatrix(pattern) || value[^1].ArgsCount != pattern[^1].ArgsCount)
                return value;
            Term[][] shape = Expression.Split(pattern, pattern.Length - 1);
            return evaluate(scope, value[..^3].Concat(shape[^2]).Concat(shape[^1]).Append(pattern[^1]));
        }
    }
}
