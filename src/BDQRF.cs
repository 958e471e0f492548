/*
 * Registers with SMath a function named BDQRF that finds a root of one equation between two
 * bounds, in forms taking 3, 4, 5 or 9 arguments. LowLevelEvaluation preprocesses the arguments,
 * records and strips units, fills in default tolerances and options, and calls trySolve in a new
 * store created from the caller's scope. It then reattaches units to the root and packs any extra
 * outputs with it. trySolve checks that the bounds enclose a sign change of f. It then repeatedly
 * fits a parabola through both bracket ends and their midpoint, takes the parabola's root, and
 * narrows the bracket with that root and the midpoint until a tolerance is met or the iteration
 * limit runs out. All arithmetic is built as postfix term lists and evaluated through
 * Computation.Preprocessing.
 */
using System.Collections.Generic;

using SMath.Math;
using SMath.Manager;

namespace NonlinearSolvers.Primitives
{
    public class BDQRF
    {
        /// <summary>
        /// IsSupport compares Term.Text against this name, and every TermInfo shows it. The field
        /// is static and not readonly, so changing it changes both.
        /// </summary>
        public static string SMathPrimitiveName = "BDQRF";

        /// <summary>
        /// Describes the three-argument form: equation, the variable that also gives the first
        /// bound, and the second bound. Its help text is formatted with GlobalParams.DecimalPlaces
        /// because this form's f(x) tolerance defaults to 10^−DecimalPlaces.
        /// </summary>
        public static TermInfo GetTermInfos_3()
        {
            return new TermInfo(SMathPrimitiveName,
                                TermType.Function,
                                string.Format(Translator.GetString("RFM_BDQRF_dialog_3"), GlobalParams.DecimalPlaces),
                                FunctionSections.Unknown,
                                true,
                                new ArgumentInfo[]
                                {
                                    new ArgumentInfo(ArgumentSections.SystemOfEquations),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                });
        }
        /// <summary>
        /// Four-argument form: adds the tolerance on f(x).
        /// </summary>
        public static TermInfo GetTermInfos_4()
        {
            return new TermInfo(SMathPrimitiveName,
                                TermType.Function,
                                Translator.GetString("RFM_BDQRF_dialog_4"),
                                FunctionSections.Unknown,
                                true,
                                new ArgumentInfo[]
                                {
                                    new ArgumentInfo(ArgumentSections.SystemOfEquations),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                });
        }
        /// <summary>
        /// Five-argument form: adds the tolerance on the change of the variable between passes.
        /// </summary>
        public static TermInfo GetTermInfos_5()
        {
            return new TermInfo(SMathPrimitiveName,
                                TermType.Function,
                                Translator.GetString("RFM_BDQRF_dialog_5"),
                                FunctionSections.Unknown,
                                true,
                                new ArgumentInfo[]
                                {
                                    new ArgumentInfo(ArgumentSections.SystemOfEquations),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                });
        }

        /// <summary>
        /// Nine-argument form: after the two tolerances come the iteration limit and three flags.
        /// The flags return the iteration count, return the summary matrix and save the summary.
        /// </summary>
        public static TermInfo GetTermInfos_9()
        {
            return new TermInfo(SMathPrimitiveName,
                                TermType.Function,
                                Translator.GetString("RFM_BDQRF_dialog_9"),
                                FunctionSections.Unknown,
                                true,
                                new ArgumentInfo[]
                                {
                                    new ArgumentInfo(ArgumentSections.SystemOfEquations),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.Matrix),
                                    new ArgumentInfo(ArgumentSections.RealNumber),
                                    new ArgumentInfo(ArgumentSections.Boolean),
                                    new ArgumentInfo(ArgumentSections.Boolean),
                                    new ArgumentInfo(ArgumentSections.Boolean),
                                });
        }

        #region Function

        public static bool IsSupport(Term root)
        {
            if (root.Text != SMathPrimitiveName) return false;
            // Only the argument counts described above are accepted, so a call with 6 to 8
            // arguments is rejected even though the name matches.
            if (root.ArgsCount >= 3 && root.ArgsCount <= 5 ||
                root.ArgsCount == 9) return true;
            return false;
        }

        /// <summary>
        /// Returns true on every path that completes. Solver failures surface as exceptions thrown
        /// by trySolve, and a bad iteration limit throws from int.Parse. The result is the root
        /// alone, or a column holding the root, the iteration count and the summary when those
        /// outputs are requested.
        /// </summary>
        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            Term[] function = Computation.Preprocessing(args[0], ref context);
            Term[] variable = Computation.Preprocessing(args[1], ref context);
            Term[] bound_P2 = Computation.Preprocessing(args[2], ref context);
            // Tolerance on f(x) (optional).
            Term[] epsilon_fx = root.ArgsCount >= 4 ? Computation.Preprocessing(args[3], ref context) : TermsConverter.ToTerms("0");
            // Tolerance on the variable (optional).
            Term[] epsilon_Δx = root.ArgsCount >= 5 ? Computation.Preprocessing(args[4], ref context) : TermsConverter.ToTerms("0");

            // Taken from the raw second argument before preprocessing; PostProcessing uses it when
            // shaping the returned root.
            Term[] pVal = SharedFunctions.pattern2std(args[1], ref context);
            // The file name is copied because trySolve passes it to Summary, and the numeric
            // settings are copied so the solver's evaluations follow the caller's options.
            Store scope = context.Scope.CreateStore();
            scope.FileName = context.FileName;
            scope.Optimization = context.Optimization;
            scope.FractionsTypeNumeric = context.FractionsTypeNumeric;

            // The equation is normalised against the variable, and both bounds are reduced to
            // standard form, before units are read or stripped.
            function = SharedFunctions.equations2std(context.Scope, function, variable);
            variable = SharedFunctions.variables2std(context.Scope, variable);
            bound_P2 = SharedFunctions.variables2std(context.Scope, bound_P2);

            // The units are taken from |variable| + |bound_P2|, so the result gets the common
            // unit of the bounds. PostProcessing reattaches them after all units are stripped
            // below.
            List<Term> list = new List<Term>();
            list.AddRange(variable);
            list.Add(new Term(Functions.Abs, TermType.Function, 1));
            list.AddRange(bound_P2);
            list.Add(new Term(Functions.Abs, TermType.Function, 1));
            list.Add(new Term("+", TermType.Operator, 2));
            // The list is in postfix order and reads abs(variable) abs(bound_P2) +.
            Term[] globalUnits = UoM.getUnits(context.Scope, list.ToArray());

            // Remove unit in order to avoid errors in comparsion.
            function = UoM.remUnits(context.Scope, function);
            variable = UoM.remUnits(context.Scope, variable);
            bound_P2 = UoM.remUnits(context.Scope, bound_P2);
            epsilon_fx = UoM.remUnits(context.Scope, epsilon_fx);
            epsilon_Δx = UoM.remUnits(context.Scope, epsilon_Δx);

            // Replace values null by default. 
            if (root.ArgsCount == 3) {
                // Builds 10^(−DecimalPlaces) in postfix as 10, DecimalPlaces, unary minus, ^. For
                // DecimalPlaces = 4 this gives 0.0001. epsilon_Δx stays 0 in both the three- and
                // four-argument forms.
                list.Clear();
                list.Add(new Term("10", TermType.Operand, 0));
                list.Add(new Term(GlobalParams.DecimalPlaces.ToString(), TermType.Operand, 0));
                list.Add(new Term("-", TermType.Operator, 1));
                list.Add(new Term("^", TermType.Operator, 2));
                epsilon_fx = Computation.Preprocessing(list.ToArray(), ref scope);
            }

            // Optional argument.
            int maxIterations = 100;
            bool showIterations = false;
            bool showSummary = false;
            bool saveSummary = false;

            Term[][] solution;
            List<Term> resultsMatrix;
            int nOut;

            if (root.ArgsCount == 9) {
                // The limit is parsed with int.Parse, so it must evaluate to integer text or a
                // FormatException is thrown. Zero or negative values keep the default of 100.
                int value = int.Parse(TermsConverter.ToString(Computation.SymbolicCalculation(args[5], ref context)));
                maxIterations = value > 0 ? value : maxIterations;
                // Each flag is turned on when its evaluated text is anything other than "0"; it
                // can only change the default false to true.
                showIterations = TermsConverter.ToString(Computation.Preprocessing(args[6], ref context)) != "0" ? true : showIterations;
                showSummary = TermsConverter.ToString(Computation.Preprocessing(args[7], ref context)) != "0" ? true : showSummary;
                saveSummary = TermsConverter.ToString(Computation.Preprocessing(args[8], ref context)) != "0" ? true : saveSummary;
            }

            // trySolve returns, in order, the root, the index of the last pass counted from zero,
            // and the summary matrix.
            solution = trySolve(function, variable, bound_P2, epsilon_fx, epsilon_Δx, maxIterations, showSummary, saveSummary, ref scope);

            resultsMatrix = new List<Term>();
            // Units and pattern are restored to the root only; the iteration count and summary are
            // appended unchanged.
            resultsMatrix.AddRange(SharedFunctions.PostProcessing(context.Scope, solution[0], globalUnits, pVal, ref context));

            nOut = 1;
            // Wraps the count as a 1×1 matrix: in postfix, value, 1 row, 1 column, then Mat with
            // three arguments.
            if (showIterations) {
                resultsMatrix.AddRange(solution[1]);
                resultsMatrix.Add(new Term("1", TermType.Operand, 0));
                resultsMatrix.Add(new Term("1", TermType.Operand, 0));
                resultsMatrix.Add(new Term(Functions.Mat, TermType.Function, 3));
                nOut++;
            }
            if (showSummary) {
                resultsMatrix.AddRange(solution[2]);
                nOut++;
            }
            // The pieces already in the list become the elements of an nOut×1 column. Mat takes
            // nOut elements plus a row count and a column count, hence 2 + nOut arguments. With
            // both flags on, nOut = 3 and the call is Mat(root, count, summary, 3, 1).
            if (nOut > 1) {
                resultsMatrix.Add(new Term(nOut.ToString(), TermType.Operand, 0));
                resultsMatrix.Add(new Term("1", TermType.Operand, 0));
                resultsMatrix.Add(new Term(Functions.Mat, TermType.Function, 2 + nOut));
            }

            result = resultsMatrix.ToArray();
            return true;
        }

        #endregion

        #region Method

        /// <summary>
        /// Bracketing root search. It throws unless f(bound_P1) and f(bound_P2) differ in sign or
        /// one of them is zero. Each pass takes the root of the parabola through the two ends and
        /// their midpoint as the new estimate. The search stops once either tolerance test passes,
        /// and throws after maxIterations + 1 passes without one.
        /// </summary>
        public static Term[][] trySolve(Term[] function, Term[] bound_P1, Term[] bound_P2, Term[] epsilon_fx, Term[] epsilon_Δx, int maxIterations,
                                        bool showSummary, bool saveSummary, ref Store context)
        {
            List<Term> terms = new List<Term>();

            // Rows are added only when the summary is shown or saved, but GetMatrix is still
            // called on a successful return either way.
            Summary summary = new Summary("BDQRF", context.FileName);

            // The header columns match the seven values written for each pass further down.
            if (showSummary | saveSummary) summary.AddLine(new string[] { "i", "Xdn", "Xup", "X", "f(Xdn)", "f(Xup)", "f(X)" }, saveSummary);

            int i = 0;
            // Constants are kept as term arrays so they can be spliced into the postfix lists.
            Term[] zero = TermsConverter.ToTerms("0"),
                   one = TermsConverter.ToTerms("1"),
                   two = TermsConverter.ToTerms("2"),
                   four = TermsConverter.ToTerms("4");
            // Xdn and Xup name the ends by the sign of f, not by size. After the ordering below,
            // f(Xdn) ≤ 0 and f(Xup) ≥ 0 except when a bound is itself a root. So Xdn can be the
            // larger number, and h can be negative.
            Term[] Xdn = bound_P1,
                   Xup = null,
                   Xupp = null;
            Term[] R_Xdn = SharedFunctions.setValues(context.Scope, function, Xdn),
                   R_Xup = null,
                   R_Xupp = null;
            // X holds the previous estimate for the step test. Its starting value of 10^300 is
            // never compared, because that test only runs when i > 0.
            Term[] h = null,
                   X = TermsConverter.ToTerms("10^300"),
                   curvature = null,
                   T = null,
                   P = null;

            // Postfix for eval(f(bound_P1) < 0). Here and below, only the text "1" counts as true,
            // so any other evaluation result takes the false branch.
            terms.Clear();
            terms.AddRange(R_Xdn);
            terms.AddRange(zero);
            terms.Add(new Term("<", TermType.Operator, 2));
            terms.Add(new Term(Functions.Eval, TermType.Function, 1));

            if (Computation.Preprocessing(terms.ToArray(), ref context)[0].Text == "1") {
                Xdn = bound_P1;
                Xup = bound_P2;
            } else {
                Xdn = bound_P2;
                Xup = bound_P1;
            }
            R_Xdn = SharedFunctions.setValues(context.Scope, function, Xdn);
            R_Xup = SharedFunctions.setValues(context.Scope, function, Xup);

            // Multiplies the signs of the two end values. Only a strictly positive product,
            // meaning both ends lie on the same side, is rejected, so a bound where f is zero
            // passes.
            terms.Clear();
            terms.AddRange(R_Xdn);
            terms.Add(new Term(Functions.Sign, TermType.Function, 1));
            terms.AddRange(R_Xup);
            terms.Add(new Term(Functions.Sign, TermType.Function, 1));
            terms.Add(new Term("*", TermType.Operator, 2));
            terms.AddRange(zero);
            terms.Add(new Term(">", TermType.Operator, 2));
            terms.Add(new Term(Functions.Eval, TermType.Function, 1));

            if (Computation.Preprocessing(terms.ToArray(), ref context)[0].Text == "1") throw new System.Exception(Translator.GetString("error_delimiters"));

            bool eOk = false;

            // Runs for i = 0 to maxIterations inclusive, so at most maxIterations + 1 passes.
            for (; i <= maxIterations; i++) {
                terms.Clear();
                terms.AddRange(Xup);
                terms.AddRange(Xdn);
                terms.Add(new Term("-", TermType.Operator, 2));
                terms.AddRange(two);
                terms.Add(new Term("/", TermType.Operator, 2));
                // h is half the signed bracket width; P below is the midpoint and T = f(P).
                h = Computation.Preprocessing(terms.ToArray(), ref context);

                terms.Clear();
                terms.AddRange(Xup);
                terms.AddRange(Xdn);
                terms.Add(new Term("+", TermType.Operator, 2));
                terms.AddRange(two);
                terms.Add(new Term("/", TermType.Operator, 2));
                P = Computation.Preprocessing(terms.ToArray(), ref context);
                T = SharedFunctions.setValues(context.Scope, function, P);

                terms.Clear();
                terms.AddRange(R_Xup);
                terms.AddRange(R_Xdn);
                terms.Add(new Term("+", TermType.Operator, 2));
                terms.AddRange(two);
                terms.AddRange(T);
                terms.Add(new Term("*", TermType.Operator, 2));
                terms.Add(new Term("-", TermType.Operator, 2));
                terms.AddRange(two);
                terms.AddRange(h);
                terms.AddRange(two);
                terms.Add(new Term("^", TermType.Operator, 2));
                terms.Add(new Term("*", TermType.Operator, 2));
                terms.Add(new Term("/", TermType.Operator, 2));

                // curvature = (f(Xup) + f(Xdn) − 2T) / (2h²). This is the coefficient a of
                // a·(x−P)² + b·(x−P) + T fitted through the three points.
                curvature = Computation.Preprocessing(terms.ToArray(), ref context);

                terms.Clear();
                terms.AddRange(R_Xup);
                terms.AddRange(R_Xdn);
                terms.Add(new Term("-", TermType.Operator, 2));
                terms.AddRange(two);
                terms.AddRange(h);
                terms.Add(new Term("*", TermType.Operator, 2));
                terms.Add(new Term("/", TermType.Operator, 2));

                // For now Xupp holds the slope b = (f(Xup) − f(Xdn)) / (2h) at P; it is
                // overwritten with the new estimate below.
                Xupp = Computation.Preprocessing(terms.ToArray(), ref context);

                // Root of the quadratic through (Xdn, P, Xup), taken in the stable form P − 2T /
                // (b·(1 + √(1 − 4·a·T / b²))) with a = curvature and b = Xupp, which avoids cancellation
                // when a is small. Example f(x)=x²−2 on [1, 2]: h=0.5, P=1.5, T=0.25, a=1, b=3,
                // giving 1.5 − 0.5/(3·(1+0.9428)) ≈ 1.41421.
                terms.Clear();
                terms.AddRange(P);
                terms.AddRange(two);
                terms.AddRange(T);
                terms.Add(new Term("*", TermType.Operator, 2));
                terms.AddRange(Xupp);
                terms.AddRange(one);
                terms.AddRange(one);
                terms.AddRange(four);
                terms.AddRange(curvature);
                terms.AddRange(T);
                terms.Add(new Term("*", TermType.Operator, 2));
                terms.Add(new Term("*", TermType.Operator, 2));
                terms.AddRange(Xupp);
                terms.AddRange(two);
                terms.Add(new Term("^", TermType.Operator, 2));
                terms.Add(new Term("/", TermType.Operator, 2));
                terms.Add(new Term("-", TermType.Operator, 2));
                terms.Add(new Term(Functions.Sqrt, TermType.Function, 1));
                terms.Add(new Term("+", TermType.Operator, 2));
                terms.Add(new Term("*", TermType.Operator, 2));
                terms.Add(new Term("/", TermType.Operator, 2));
                terms.Add(new Term("-", TermType.Operator, 2));
                terms.Add(new Term(Functions.Eval, TermType.Function, 1));

                Xupp = Computation.Preprocessing(terms.ToArray(), ref context);
                R_Xupp = SharedFunctions.setValues(context.Scope, function, Xupp);

                // First test: f at the new estimate against epsilon_fx.
                eOk = SharedFunctions.isTargetBelowThreshold(context.Scope, R_Xupp, epsilon_fx);

                // Second test, from the second pass on: the change from the previous estimate
                // against epsilon_Δx.
                if (i > 0 && !eOk) {
                    terms.Clear();
                    terms.AddRange(Xupp);
                    terms.AddRange(X);
                    terms.Add(new Term("-", TermType.Operator, 2));
                    eOk = SharedFunctions.isTargetBelowThreshold(context.Scope, terms.ToArray(), epsilon_Δx);
                }

                // The row is written before the break, so the pass that converges appears in the
                // summary.
                if (showSummary | saveSummary) summary.AddLine(context.Scope, new Term[][] { TermsConverter.ToTerms(i.ToString()), Xdn, Xup, Xupp, R_Xdn, R_Xup, R_Xupp }, saveSummary);

                // Breaking leaves i at the index of the converging pass, and that index is the
                // count returned.
                if (eOk) break;

                // Only reached without convergence; the estimate is kept for the next pass's step
                // test.
                X = Xupp;

                terms.Clear();
                terms.AddRange(R_Xupp);
                terms.AddRange(zero);
                terms.Add(new Term(">", TermType.Operator, 2));
                terms.Add(new Term(Functions.Eval, TermType.Function, 1));

                // A positive value at the estimate replaces the non-negative end. If the midpoint
                // lies on the other side (T < 0), it also replaces Xdn, narrowing the bracket from
                // both ends. End values move with their points, so f is not evaluated again.
                if (Computation.Preprocessing(terms.ToArray(), ref context)[0].Text == "1") {
                    Xup = Xupp;
                    R_Xup = R_Xupp;

                    terms.Clear();
                    terms.AddRange(T);
                    terms.AddRange(zero);
                    terms.Add(new Term("<", TermType.Operator, 2));
                    terms.Add(new Term(Functions.Eval, TermType.Function, 1));

                    if (Computation.Preprocessing(terms.ToArray(), ref context)[0].Text == "1") {
                        Xdn = P;
                        R_Xdn = T;
                    }
                } else {
                    // Otherwise the estimate replaces Xdn. This includes f ≤ 0 and any comparison
                    // that does not yield "1". A positive T also moves Xup to the midpoint.
                    Xdn = Xupp;
                    R_Xdn = R_Xupp;

                    terms.Clear();
                    terms.AddRange(T);
                    terms.AddRange(zero);
                    terms.Add(new Term(">", TermType.Operator, 2));
                    terms.Add(new Term(Functions.Eval, TermType.Function, 1));

                    if (Computation.Preprocessing(terms.ToArray(), ref context)[0].Text == "1") {
                        Xup = P;
                        R_Xup = T;
                    }
                }
            }

            // When the limit is used up, the loop leaves i at maxIterations + 1, so --i reports
            // maxIterations. With the default, the message gets 100.
            if (eOk) {
                return new Term[][] { Xupp, TermsConverter.ToTerms(i.ToString()), summary.GetMatrix() };
            } else throw new System.Exception(string.Format(Translator.GetString("error_iterations"), --i));
        }

        #endregion

    }
}
