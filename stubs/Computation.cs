// Stand-in for the worksheet host: evaluation of terms, the names of the built-in functions, and
// the splitting of a term's arguments.
using SMath.Math.Numeric;

namespace SMath.Math
{
    public static class Functions
    {
        public const string Mat = "mat", Eval = "eval", El = "el", Sum = "sum", Sqrt = "sqrt", Abs = "abs", Sign = "sign",
            Cols = "cols", Col = "col", Identity = "identity", If = "if", Sin = "sin", Cos = "cos", Tan = "tan", Exp = "exp", Ln = "ln";
        /// <summary>diff(f, v): the derivative of f by v, a symbol or a subexpression such as el(x, 2).</summary>
        public const string Diff = "diff";
    }

    public static class Computation
    {
        /// <summary>Evaluates what can be evaluated; what holds a symbol with no value stays symbolic.</summary>
        public static Term[] Preprocessing(Term[] terms, ref Store context) =>
            Evaluator.ToTerms(Evaluator.Evaluate(Evaluator.Parse(terms)));

        /// <summary>The same evaluation: the stand-in keeps no definitions that would tell the two apart.</summary>
        public static Term[] SymbolicCalculation(Term[] terms, ref Store context) => Preprocessing(terms, ref context);
    }

    public static class Expression
    {
        /// <summary>The arguments of the term at index, each as its own postfix expression.</summary>
        public static Term[][] Split(Term[] terms, int index)
        {
            var args = new Term[terms[index].ArgsCount][];
            int end = index - 1;
            for (int k = args.Length - 1; k >= 0; k--)
            {
                int start = end;
                for (int need = 1; (need += terms[start].ArgsCount - 1) > 0; ) start--;
                args[k] = terms[start..(end + 1)];
                end = start - 1;
            }
            return args;
        }

        public static Term[] SplitSingle(Term[] terms, int index, int k) => Split(terms, index)[k];
    }
}
