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
            bool vector = getNumOfElements(scope, stripLHS(variables)) > 0;
            return substitute(functions, t => !isName(t) || !names.Contains(t.Text) ? null : vector
                ? new[] { new Term(StandardUnknown, TermType.Operand, 0), number(names.IndexOf(t.Text) + 1), new Term(Functions.El, TermType.Function, 2) }
                : getVariable(functions));
        }

        public static Term[] getVariable(Term[] functions) => new[] { new Term(StandardUnknown, TermType.Operand, 0) };

        /// <summary>The unknowns in standard form: the standard unknown, or the column el(x, 1), …, el(x, n).</summary>
        public static Term[] mapUnknowns2std(EvaluationContext scope, Term[] functions, Term[] startValues, Term[] variable)
        {
            int n = getNumOfElements(scope, startValues);
            if (n == 0) return variable;
            var terms = new List<Term>();
            for (int i = 1; i <= n; i++)
            {
                terms.AddRange(variable);
                terms.Add(number(i));
                terms.Add(new Term(Functions.El, TermType.Function, 2));
            }
            terms.AddRange(new[] { number(n), number(1), new Term(Functions.Mat, TermType.Function, n + 2) });
            return terms.ToArray();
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
