/*
 * Registers and evaluates a Nelder-Mead minimiser as a worksheet function that takes 2, 3, 6 or 10
 * arguments. LowLevelEvaluation reads the arguments, reduces the start point or simplex to a
 * single-column matrix of vertices, strips units and checks the coefficients. It then calls
 * trySolve, which repeatedly ranks the vertices by objective value and replaces the worst one by a
 * reflected, expanded or contracted point, or shrinks the whole simplex toward the best vertex.
 * The loop ends when the spread of the vertex values falls below a threshold or the iteration
 * limit runs out. The best vertex is returned with its units restored, optionally with an
 * iteration count and a summary matrix. All arithmetic is done by assembling postfix Term lists
 * and evaluating them through Computation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SMath.Math;
using SMath.Manager;

namespace NonlinearSolvers.Primitives
{
    /// <summary>
    /// Static entry point holding the function's metadata and the solver; all state lives in locals
    /// passed between the methods.
    /// </summary>
    public class NelderMead
    {
        /// <summary>
        /// Function name matched by IsSupport and reported by every TermInfo getter; it is a
        /// mutable static field, so changing it renames the function everywhere.
        /// </summary>
        public static string SMathPrimitiveName = "NelderMead";


        /// <summary>
        /// Signature for the 2-argument form (objective, start point); the description text is
        /// formatted with the current decimal-places setting, which also sets the default
        /// tolerance.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            return new TermInfo(
                SMathPrimitiveName,
                TermType.Function,
                string.Format(Translator.GetString("OPT_NM_dialog_2"), GlobalParams.DecimalPlaces),
                FunctionSections.None, true,
                new[] 
                {
                    new ArgumentInfo(ArgumentSections.Expression),
                    new ArgumentInfo(ArgumentSections.Matrix)
                });
        }
        /// <summary>
        /// Signature for the 3-argument form, which adds a tolerance matrix argument.
        /// </summary>
        public static TermInfo GetTermInfos_3()
        {
            return new TermInfo(
                SMathPrimitiveName,
                TermType.Function,
                Translator.GetString("OPT_NM_dialog_3"),
                FunctionSections.None, true,
                new[] 
                {
                    new ArgumentInfo(ArgumentSections.Expression),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix),
                });
        }
        /// <summary>
        /// Signature for the 6-argument form, which adds the three coefficients used for
        /// reflection, contraction and expansion.
        /// </summary>
        public static TermInfo GetTermInfos_6()
        {
            return new TermInfo(
                SMathPrimitiveName,
                TermType.Function,
                Translator.GetString("OPT_NM_dialog_6"),
                FunctionSections.None, true,
                new[] 
                {
                    new ArgumentInfo(ArgumentSections.Expression),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix)
                });
        }
        /// <summary>
        /// Signature for the 10-argument form: a Default-section iteration limit followed by three
        /// Simple flag arguments.
        /// </summary>
        public static TermInfo GetTermInfos_10()
        {
            return new TermInfo(
                SMathPrimitiveName,
                TermType.Function,
                Translator.GetString("OPT_NM_dialog_10"),
                FunctionSections.None, true,
                new[] 
                {
                    new ArgumentInfo(ArgumentSections.Expression),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Matrix),
                    new ArgumentInfo(ArgumentSections.Default),
                    new ArgumentInfo(ArgumentSections.Simple),
                    new ArgumentInfo(ArgumentSections.Simple),
                    new ArgumentInfo(ArgumentSections.Simple)
                });
        }


        /// <summary>
        /// Accepts a term only when both the name and the argument count match one of the four
        /// published signatures; any other count falls through to false.
        /// </summary>
        public static bool IsSupport(Term root)
        {
            // The name must match exactly, so text differing only in case is rejected.
            if (root.Text == SMathPrimitiveName)
            {
                if ((root.ArgsCount == 2) || (root.ArgsCount == 3) || (root.ArgsCount == 6) || (root.ArgsCount == 10))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads and normalises all arguments, runs trySolve on a dedicated store and packs the
        /// outputs into result. It always returns true; invalid coefficients or a malformed simplex
        /// surface as exceptions instead.
        /// </summary>
        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // The objective expression, kept symbolic so it can later be evaluated at each vertex.
            Term[] functions = Computation.Preprocessing(args[0], ref context);
            Term[] firstGuess_and_simplex = Computation.Preprocessing(args[1], ref context);
            // With only 2 arguments the tolerance starts as "0" and is replaced below by 10 raised
            // to minus the decimal places.
            Term[] epsilon_Δf = (root.ArgsCount >= 3) ? Computation.Preprocessing(args[2], ref context) : TermsConverter.ToTerms("0");
            // Pattern of the user's start point, computed from the raw input before it is
            // reshaped; PostProcessing uses it to give the answer the same shape as the input.
            Term[] simplexInputPattern = simplexPattern2std(firstGuess_and_simplex, ref context);

            //use the store from the panel as standard (it is a specific request)
            Store sto = context.Scope.CreateStore();
            // The new store inherits the file name and numeric settings of the calling context; it
            // is the store used for the tolerance, the coefficient checks and the whole solve.
            sto.FileName = context.FileName;
            sto.Optimization = context.Optimization;
            sto.FractionsTypeNumeric = context.FractionsTypeNumeric;


            // Must run before simplex2std overwrites the input: the first guess is the guess
            // itself, or the first vertex of a user-supplied simplex, and it fixes the variables
            // the objective is written in.
            Term[] firstGuess = getFirstGuess(context.Scope, firstGuess_and_simplex);
            // Rewrites the objective against the first-guess variables so that substituting a
            // vertex later evaluates it.
            functions = SharedFunctions.equations2std(context.Scope, functions, firstGuess);

            // Turns the input into a column matrix of n+1 vertices, whatever shape the user
            // supplied.
            firstGuess_and_simplex = simplex2std(context.Scope, firstGuess_and_simplex);

            // The tolerance is reduced with variables2std before its units are stripped below.
            epsilon_Δf = SharedFunctions.variables2std(context.Scope, epsilon_Δf);

            // Units are read from the first guess before anything is stripped; they are reattached
            // to the solution in PostProcessing, so the solve itself runs on plain numbers.
            Term[] var_units = UoM.getUnits(context.Scope, firstGuess);
            // Objective, simplex and tolerance all lose their units so the comparisons in trySolve
            // work on dimensionless values.
            functions = UoM.remUnits(context.Scope, functions);
            firstGuess_and_simplex = UoM.remUnits(context.Scope, firstGuess_and_simplex);
            epsilon_Δf = UoM.remUnits(context.Scope, epsilon_Δf);


            //[Ref: (cont. 13) The RC and the CC (9,10)]
            // (1)
            if (root.ArgsCount == 2)
            {
                // Postfix for 10^(-DecimalPlaces): with 4 decimal places the tolerance becomes
                // 0.0001.
                epsilon_Δf = Computation.SymbolicCalculation
                    (
                        new List<Term>
                        {
                            new Term("10", TermType.Constant, 0),
                            new Term(GlobalParams.DecimalPlaces.ToString(), TermType.Constant, 0),
                            new Term("-", TermType.Operator, 1),
                            new Term("^", TermType.Operator, 2)
                        }.ToArray(),
                        ref sto
                    );
            }

            // Defaults are reflection 1, contraction 1/2 and expansion 2; the 6- and 10-argument
            // forms replace any of them whose argument is not 0.
            Term[] alpha = TermsConverter.ToTerms("1");
            Term[] beta = TermsConverter.ToTerms("1/2");
            Term[] gamma = TermsConverter.ToTerms("2");

            // (2) 
            if (root.ArgsCount >= 6)
            {
                List<Term> sto_terms = new List<Term>();

                // An argument that evaluates to exactly "0" keeps the default, so 0 acts as "use
                // the default". Each nonzero argument is preprocessed a second time to take its
                // value.
                alpha = TermsConverter.ToString(Computation.Preprocessing(args[3], ref context)) != "0" ? Computation.Preprocessing(args[3], ref context) : alpha;
                beta = TermsConverter.ToString(Computation.Preprocessing(args[4], ref context)) != "0" ? Computation.Preprocessing(args[4], ref context) : beta;
                gamma = TermsConverter.ToString(Computation.Preprocessing(args[5], ref context)) != "0" ? Computation.Preprocessing(args[5], ref context) : gamma;

                // Checks alpha ≤ 0; if the check evaluates to 1, the reflection coefficient is
                // rejected.
                sto_terms.Clear();
                sto_terms.AddRange(alpha);
                sto_terms.Add(new Term("0", TermType.Constant, 0));
                sto_terms.Add(new Term("≤", TermType.Operator, 2));
                sto_terms.Add(new Term(Functions.Eval, TermType.Function, 1));
                // Comparison results come back as the text "1" for true, so only a literal "1"
                // triggers the error.
                if (Computation.Preprocessing(sto_terms.ToArray(), ref sto)[0].Text == "1")
                {
                    throw new Exception(Translator.GetString("error_NM_RC"));
                }

                // Builds (beta ≤ 0) | (beta ≥ 1), so beta must lie strictly between 0 and 1; for
                // example, beta = 1 raises the contraction error.
                sto_terms.Clear();
                sto_terms.AddRange(beta);
                sto_terms.Add(new Term("0", TermType.Constant, 0));
                sto_terms.Add(new Term("≤", TermType.Operator, 2));
                sto_terms.AddRange(beta);
                sto_terms.Add(new Term("1", TermType.Constant, 0));
                sto_terms.Add(new Term("≥", TermType.Operator, 2));
                sto_terms.Add(new Term("|", TermType.Operator, 2));
                sto_terms.Add(new Term(Functions.Eval, TermType.Function, 1));
                if (Computation.Preprocessing(sto_terms.ToArray(), ref sto)[0].Text == "1")
                {
                    throw new Exception(Translator.GetString("error_NM_CC"));
                }


                // Expansion must exceed 1: gamma ≤ 1 raises the expansion error, so gamma = 1 is
                // rejected.
                sto_terms.Clear();
                sto_terms.AddRange(gamma);
                sto_terms.Add(new Term("1", TermType.Constant, 0));
                sto_terms.Add(new Term("≤", TermType.Operator, 2));
                sto_terms.Add(new Term(Functions.Eval, TermType.Function, 1));
                if (Computation.Preprocessing(sto_terms.ToArray(), ref sto)[0].Text == "1")
                {
                    throw new Exception(Translator.GetString("error_NM_EC"));
                }
            }

            // The 100-iteration limit and the three flags are fixed unless the 10-argument form
            // supplies values.
            int maxIterations = 100;
            bool showSummary = false;
            bool saveSummary = false;
            bool supportInoperative = false;
            if (root.ArgsCount == 10)
            {
                // The iteration argument must evaluate to integer text or int.Parse throws; zero
                // or a negative count keeps the default of 100.
                int iterations = int.Parse(TermsConverter.ToString(Computation.SymbolicCalculation(args[6], ref context)));
                maxIterations = (iterations > 0) ? iterations : maxIterations;
                // For each flag, any evaluated text other than "0" turns it on.
                showSummary = TermsConverter.ToString(Computation.Preprocessing(args[7], ref context)) != "0" ? true : showSummary;
                saveSummary = TermsConverter.ToString(Computation.Preprocessing(args[8], ref context)) != "0" ? true : saveSummary;
                supportInoperative = TermsConverter.ToString(Computation.Preprocessing(args[9], ref context)) != "0" ? true : supportInoperative;
            }

            // outputs[0] is the best vertex, outputs[1] the reported iteration count and
            // outputs[2] the summary matrix.
            Term[][] outputs = trySolve(functions, firstGuess_and_simplex, epsilon_Δf, alpha, beta, gamma, maxIterations, saveSummary, supportInoperative, ref sto);

            // The solution goes first: its units and original pattern are restored here.
            List<Term> resultsMatrix = new List<Term>();
            resultsMatrix.AddRange(SharedFunctions.PostProcessing(context.Scope, outputs[0], var_units, simplexInputPattern, ref context));


            // Counts how many items will be returned; when it stays at 1, the bare solution is
            // returned without a wrapping matrix.
            int numOfElements = 1;
            // The iteration count is wrapped as a 1×1 matrix so it sits in the result as a matrix
            // element.
            if (showSummary)
            {
                resultsMatrix.AddRange(outputs[1]);
                resultsMatrix.Add(new Term("1", TermType.Constant, 0));
                resultsMatrix.Add(new Term("1", TermType.Constant, 0));
                resultsMatrix.Add(new Term(Functions.Mat, TermType.Function, 3));
                numOfElements++;
            }

            // The summary matrix from trySolve is appended as the next element.
            if (saveSummary)
            {
                resultsMatrix.AddRange(outputs[2]);
                numOfElements++;
            }

            // With both extras enabled this builds a 3×1 matrix [solution; iterations; summary];
            // the Mat term takes numOfElements entries plus the two size terms.
            if (numOfElements > 1)
            {
                resultsMatrix.Add(new Term(numOfElements.ToString(), TermType.Constant, 0));
                resultsMatrix.Add(new Term("1", TermType.Constant, 0));
                resultsMatrix.Add(new Term(Functions.Mat, TermType.Function, 2 + numOfElements));

            }

            // The result is postfix terms that the caller evaluates; nothing here is evaluated
            // further.
            result = resultsMatrix.ToArray();
            return true;
        }

        /// <summary>
        /// Runs the Nelder-Mead iterations on a single-column simplex matrix of vertices. Vertex
        /// indices are 1-based, matching the worksheet el() function. The simplex is rebuilt in
        /// place through simplexUpdate, and the vertex ranks h and l are recomputed at the top of
        /// every pass.
        /// </summary>
        public static Term[][] trySolve
            (Term[] functions, Term[] simplex, Term[] epsilon_Δf, Term[] var_α, Term[] var_β, Term[] var_γ,
            int maxIterations, bool showSummary, bool saveSummary, ref Store context)
        {
            // One scratch list is reused for every expression and must be cleared before each
            // build.
            List<Term> tmp = new List<Term>();

            //[Ref: (Specific for Summary tool)
            Summary sum = new Summary("Nelder-Mead", context.FileName);
            if (showSummary | saveSummary)
            {
                // A header row is written only when one of the two summary flags passed in is set.
                sum.AddLine(new[] { "i", "simplex", "h:argmax(f(simplex))", "l:argmin(f(simplex))", "f(x.l)" }, saveSummary);
            }

            //[Ref: (6) search for l,h
            int x = 0;
            // After ranking, h is the index of the vertex with the smallest objective value and l
            // the index of the vertex with the largest.
            int h = 0;
            int l = 0;
            // When the objective has several component functions their count is used below; with 0
            // the objective is taken as a single scalar expression.
            int numOfFunctions = SharedFunctions.getNumOfFunctions(context.Scope, functions, simplex);
            int numOfVertices = SharedFunctions.getNumOfElements(context.Scope, simplex);

            Term[] one = TermsConverter.ToTerms("1");
            Term[] two = TermsConverter.ToTerms("2");

            // Sizes are held as term arrays so they can be spliced directly into the postfix
            // expressions.
            Term[] count_functions = TermsConverter.ToTerms(numOfFunctions.ToString());
            Term[] count_vertices = TermsConverter.ToTerms(numOfVertices.ToString());
            // The centroid is that of the vertices other than l, so it is divided by one less.
            Term[] count_others = TermsConverter.ToTerms((numOfVertices - 1).ToString());


            // Scalar objective actually minimised at each vertex.
            Term[] allModuli = null;
            // For several functions the objective is half their sum of squares: with f1 and f2 it
            // is (f1² + f2²)/2, so a common root has objective 0.
            if (numOfFunctions > 0)
            {
                tmp.Clear();
                tmp.AddRange(functions);
                tmp.Add(new Term("__k__", TermType.Constant, 0));
                tmp.Add(new Term(Functions.El, TermType.Function, 2));
                tmp.AddRange(two);
                tmp.Add(new Term("^", TermType.Operator, 2));
                tmp.Add(new Term("__k__", TermType.Constant, 0));
                tmp.AddRange(one);
                tmp.AddRange(count_functions);
                tmp.Add(new Term(Functions.Sum, TermType.Function, 4));
                tmp.AddRange(two);
                tmp.Add(new Term("/", TermType.Operator, 2));
                allModuli = Computation.Preprocessing(tmp.ToArray(), ref context);
            }
            else
            {
                // A single function is minimised as given, without squaring.
                allModuli = functions;
            }

            // Stays false if the loop exits by reaching the limit, which changes how the iteration
            // count is reported.
            bool convergence = false;

            Term[] xvalues, xvalues_l;
            List<Term> sto;
            Term[] yc, yr, ye;
            int z;
            Term[] y;

            //[Ref: (7)] 
            for (; x <= maxIterations; x++)
            {
                // The loop runs for x = 0 through maxIterations inclusive, so it allows
                // maxIterations + 1 passes; on each pass the best and worst trackers and the value
                // list are reset.
                xvalues = null;
                xvalues_l = null;
                sto = new List<Term>();

                // (7.1)
                for (z = 1; z <= numOfVertices; z++)
                {
                    // Evaluates the objective at vertex z; each value is compared with the current
                    // best and worst in turn.
                    y = setValuesFromSimplex(context.Scope, allModuli, simplex, z);
                    if (z == (1))
                    {
                        // (7.1.0)
                        xvalues = xvalues_l = y;
                        // The first vertex seeds both trackers, so a simplex where every value is
                        // equal leaves h = l = 1.
                        h = l = z;
                    }
                    else
                    {
                        // (7.1.1)
                        tmp.Clear();
                        // Builds y < best, so ties keep the earlier index as h.
                        tmp.AddRange(y);
                        tmp.AddRange(xvalues);
                        tmp.Add(new Term("<", TermType.Operator, 2));
                        tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                        // A true comparison means vertex z has a smaller objective value, so it
                        // becomes the new best.
                        if (Computation.Preprocessing(tmp.ToArray(), ref context)[0].Text == "1")
                        {
                            xvalues = y;
                            h = z;
                        }
                        // (7.1.2)
                        tmp.Clear();
                        // Builds y > worst; as with the best, ties keep the earlier index as l.
                        tmp.AddRange(y);
                        tmp.AddRange(xvalues_l);
                        tmp.Add(new Term(">", TermType.Operator, 2));
                        tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                        // A true comparison means vertex z has a larger objective value, so it
                        // becomes the new worst.
                        if (Computation.Preprocessing(tmp.ToArray(), ref context)[0].Text == "1")
                        {
                            xvalues_l = y;
                            l = z;
                        }
                    }

                    // Values are collected in vertex order to form a matrix parallel to the
                    // simplex.
                    sto.AddRange(y);
                }

                // Reuses the simplex's last three terms, which in the form simplex2std builds are
                // the vertex count, 1 and the matrix function, so the values become a column with
                // one entry per vertex.
                sto.Add(simplex[simplex.Length - 3]);
                sto.Add(simplex[simplex.Length - 2]);
                sto.Add(simplex[simplex.Length - 1]);
                sto.Add(new Term(Functions.Eval, TermType.Function, 1));
                // Column of objective values, one per vertex.
                Term[] all_ysimplex = Computation.Preprocessing(sto.ToArray(), ref context);

                // (7.2)
                tmp.Clear();
                // Mean of the vertex values: the sum of the column divided by the vertex count.
                tmp.AddRange(all_ysimplex);
                tmp.Add(new Term(Functions.Sum, TermType.Function, 1));
                tmp.AddRange(count_vertices);
                tmp.Add(new Term("/", TermType.Operator, 2));
                tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // Mean objective value, used for the spread test.
                Term[] y_mean = Computation.Preprocessing(tmp.ToArray(), ref context);

                // (7.3)
                tmp.Clear();
                // Population standard deviation sqrt(Σ(y_k − mean)² / n). For values 1, 2, 3 the
                // mean is 2 and the result is sqrt(2/3) ≈ 0.816.
                tmp.AddRange(all_ysimplex);
                tmp.Add(new Term("__k__", TermType.Constant, 0));
                tmp.Add(new Term(Functions.El, TermType.Function, 2));
                tmp.AddRange(y_mean);
                tmp.Add(new Term("-", TermType.Operator, 2));
                tmp.AddRange(two);
                tmp.Add(new Term("^", TermType.Operator, 2));
                tmp.Add(new Term("__k__", TermType.Constant, 0));
                tmp.AddRange(one);
                tmp.AddRange(count_vertices);
                tmp.Add(new Term(Functions.Sum, TermType.Function, 4));
                tmp.AddRange(count_vertices);
                tmp.Add(new Term("/", TermType.Operator, 2));
                tmp.Add(new Term(Functions.Sqrt, TermType.Function, 1));
                // Converged when this spread is below the tolerance; testing happens before any
                // move, so a simplex that already satisfies it returns unchanged at x = 0.
                convergence = SharedFunctions.isTargetBelowThreshold(context.Scope, tmp.ToArray(), epsilon_Δf);



                if (showSummary | saveSummary)
                {
                    // Records the pass number, the whole simplex, both indices and the objective
                    // value at h, which is the lowest.
                    sum.AddLine(context.Scope, new[] { TermsConverter.ToTerms(x.ToString()), simplex, TermsConverter.ToTerms(l.ToString()), TermsConverter.ToTerms(h.ToString()), setValuesFromSimplex(context.Scope, allModuli, simplex, h) }, saveSummary);
                }


                // (7.4)
                if (convergence)
                {
                    // Leaving here keeps x equal to the pass on which convergence was found.
                    break;
                }

                //[REF: I (8) The candidates

                // (8.1)
                tmp.Clear();
                // Centroid of all vertices except l: the sum of every vertex minus vertex l,
                // divided by the count of the others.
                tmp.AddRange(simplex);
                tmp.Add(new Term("__i__", TermType.Constant, 0));
                tmp.Add(new Term(Functions.El, TermType.Function, 2));
                tmp.Add(new Term("__i__", TermType.Constant, 0));
                tmp.AddRange(one);
                tmp.AddRange(count_vertices);
                tmp.Add(new Term(Functions.Sum, TermType.Function, 4));
                tmp.AddRange(simplex);
                tmp.Add(new Term(l.ToString(), TermType.Constant, 0));
                tmp.Add(new Term(Functions.El, TermType.Function, 2));
                tmp.Add(new Term("-", TermType.Operator, 2));
                tmp.AddRange(count_others);
                tmp.Add(new Term("/", TermType.Operator, 2));
                tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // Centroid of the vertices other than the worst.
                yc = Computation.Preprocessing(tmp.ToArray(), ref context);

                // (8.2)
                tmp.Clear();
                // Reflection of the worst vertex through the centroid: (1 + α)·centroid − α·x_l;
                // with α = 1 this is 2·centroid − x_l.
                tmp.AddRange(one);
                tmp.AddRange(var_α);
                tmp.Add(new Term("+", TermType.Operator, 2));
                tmp.AddRange(yc);
                tmp.Add(new Term("*", TermType.Operator, 2));
                tmp.AddRange(var_α);
                tmp.AddRange(simplex);
                tmp.Add(new Term(l.ToString(), TermType.Constant, 0));
                tmp.Add(new Term(Functions.El, TermType.Function, 2));
                tmp.Add(new Term("*", TermType.Operator, 2));
                tmp.Add(new Term("-", TermType.Operator, 2));
                tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // Reflected point yr.
                yr = Computation.Preprocessing(tmp.ToArray(), ref context);

                // (9)
                // (9.1)
                tmp.Clear();
                // Compares f(yr) with the value at h, the lowest; a new overall minimum leads to
                // trying an expansion.
                tmp.AddRange(SharedFunctions.setValues(context.Scope, allModuli, yr));
                tmp.AddRange(setValuesFromSimplex(context.Scope, allModuli, simplex, h));
                tmp.Add(new Term("<", TermType.Operator, 2));
                tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // The reflected point beats the best vertex.
                if (Computation.Preprocessing(tmp.ToArray(), ref context)[0].Text == "1")
                {
                    // (9.2)
                    tmp.Clear();
                    // Expanded point (1 + γ)·yr − γ·centroid; with γ = 2 this is 3·yr −
                    // 2·centroid.
                    tmp.AddRange(one);
                    tmp.AddRange(var_γ);
                    tmp.Add(new Term("+", TermType.Operator, 2));
                    tmp.AddRange(yr);
                    tmp.Add(new Term("*", TermType.Operator, 2));
                    tmp.AddRange(var_γ);
                    tmp.AddRange(yc);
                    tmp.Add(new Term("*", TermType.Operator, 2));
                    tmp.Add(new Term("-", TermType.Operator, 2));
                    tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                    // Expanded point ye.
                    ye = Computation.Preprocessing(tmp.ToArray(), ref context);

                    // (9.2.1)
                    tmp.Clear();
                    // The expanded point replaces the worst vertex only if it also beats the best
                    // vertex; otherwise yr replaces it.
                    tmp.AddRange(SharedFunctions.setValues(context.Scope, allModuli, ye));
                    tmp.AddRange(setValuesFromSimplex(context.Scope, allModuli, simplex, h));
                    tmp.Add(new Term("<", TermType.Operator, 2));
                    tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                    // Chooses between ye and yr for slot l.
                    if (Computation.Preprocessing(tmp.ToArray(), ref context)[0].Text == "1")
                    {
                        // (9.2.1.1)
                        simplexUpdate(ye, l, ref simplex);
                    }
                    else
                    {
                        // (9.2.1.2)
                        simplexUpdate(yr, l, ref simplex);
                    }
                }
                else
                {
                    // (9.3)
                    int k = 1;
                    // flag stays true only when f(yr) is greater than the value at every vertex
                    // other than l; a single vertex with a value not below f(yr) clears it and
                    // stops the scan.
                    bool flag = true;
                    // The scan starts at vertex 1 and skips vertex l itself.
                    for (; k <= numOfVertices; k++)
                    {
                        // The worst vertex is not compared with its own reflection.
                        if (k != l)
                        {
                            tmp.Clear();
                            tmp.AddRange(SharedFunctions.setValues(context.Scope, allModuli, yr));
                            tmp.AddRange(setValuesFromSimplex(context.Scope, allModuli, simplex, k));
                            tmp.Add(new Term(">", TermType.Operator, 2));
                            tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                            // A false comparison means f(yr) is not greater than this vertex's
                            // value.
                            if (Computation.Preprocessing(tmp.ToArray(), ref context)[0].Text == "0")
                            {
                                flag = false;
                                break;
                            }
                        }
                    }

                    // (9.3.1)
                    if (flag)
                    {
                        // (9.3.1.1)
                        tmp.Clear();
                        // If yr is still no worse than x_l, it replaces x_l first, so the
                        // contraction below starts from the updated worst slot.
                        tmp.AddRange(SharedFunctions.setValues(context.Scope, allModuli, yr));
                        tmp.AddRange(setValuesFromSimplex(context.Scope, allModuli, simplex, l));
                        tmp.Add(new Term("≤", TermType.Operator, 2));
                        tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                        // Replaces x_l with yr when f(yr) ≤ f(x_l).
                        if (Computation.Preprocessing(tmp.ToArray(), ref context)[0].Text == "1")
                        {
                            // (9.3.1.1.1)
                            simplexUpdate(yr, l, ref simplex);
                        }
                        // (9.3.1.2)
                        tmp.Clear();
                        // Contracted point β·x_l + (1 − β)·centroid, using the possibly updated
                        // simplex; with β = 1/2 it is the midpoint of x_l and the centroid.
                        tmp.AddRange(var_β);
                        tmp.AddRange(simplex);
                        tmp.Add(new Term(l.ToString(), TermType.Constant, 0));
                        tmp.Add(new Term(Functions.El, TermType.Function, 2));
                        tmp.Add(new Term("*", TermType.Operator, 2));
                        tmp.AddRange(one);
                        tmp.AddRange(var_β);
                        tmp.Add(new Term("-", TermType.Operator, 2));
                        tmp.AddRange(simplex);
                        tmp.Add(new Term("__i__", TermType.Constant, 0));
                        tmp.Add(new Term(Functions.El, TermType.Function, 2));
                        tmp.Add(new Term("__i__", TermType.Constant, 0));
                        tmp.AddRange(one);
                        tmp.AddRange(count_vertices);
                        tmp.Add(new Term(Functions.Sum, TermType.Function, 4));
                        tmp.AddRange(simplex);
                        tmp.Add(new Term(l.ToString(), TermType.Constant, 0));
                        tmp.Add(new Term(Functions.El, TermType.Function, 2));
                        tmp.Add(new Term("-", TermType.Operator, 2));
                        tmp.AddRange(count_others);
                        tmp.Add(new Term("/", TermType.Operator, 2));
                        tmp.Add(new Term("*", TermType.Operator, 2));
                        tmp.Add(new Term("+", TermType.Operator, 2));
                        tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                        // Contracted point ys.
                        Term[] ys = Computation.Preprocessing(tmp.ToArray(), ref context);

                        // (9.3.1.3)
                        tmp.Clear();
                        // Compares the contracted value with the value now stored at slot l.
                        tmp.AddRange(SharedFunctions.setValues(context.Scope, allModuli, ys));
                        tmp.AddRange(setValuesFromSimplex(context.Scope, allModuli, simplex, l));
                        tmp.Add(new Term(">", TermType.Operator, 2));
                        tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                        // If contraction made things worse, every vertex is halved toward vertex
                        // h: x_i becomes (x_i + x_h)/2, which leaves x_h itself unchanged.
                        if (Computation.Preprocessing(tmp.ToArray(), ref context)[0].Text == "1")
                        {
                            // The split is taken once before the loop, so every midpoint uses the
                            // vertices as they were before shrinking began.
                            Term[][] tmp_all_ysimplex = Expression.Split(simplex, simplex.Length - 1);
                            // Updates each vertex in turn, by 1-based index.
                            for (int i = 1; i <= numOfVertices; i++)
                            {
                                tmp.Clear();
                                tmp.AddRange(tmp_all_ysimplex[i - 1]);
                                // h is the lowest-valued vertex found at the top of this pass.
                                tmp.AddRange(tmp_all_ysimplex[h - 1]);
                                tmp.Add(new Term("+", TermType.Operator, 2));
                                tmp.AddRange(two);
                                tmp.Add(new Term("/", TermType.Operator, 2));
                                tmp.Add(new Term(Functions.Eval, TermType.Function, 1));
                                simplexUpdate(tmp.ToArray(), i, ref simplex);
                            }
                        }
                        else
                        {
                            // The contraction succeeded, so ys takes the worst slot.
                            simplexUpdate(ys, l, ref simplex);
                        }
                    }
                    else
                    {
                        // yr is better than at least one other vertex, so it simply replaces the
                        // worst vertex.
                        simplexUpdate(yr, l, ref simplex);
                    }
                }

                // (9.4)
                // goto (1) next element:
            }

            //[Ref: (9.5) Output the solution }

            Term[][] outputs = new Term[3][];
            // Returns vertex h from the last ranking. After a non-converged final pass the simplex
            // has been updated since that ranking, so h refers to the index chosen before that
            // update.
            outputs[0] = Expression.SplitSingle(simplex, simplex.Length - 1, h - 1);
            // On convergence x is the converging pass; when the limit is reached, x has been
            // incremented past maxIterations and is stepped back, so a 100-pass limit reports 100.
            outputs[1] = TermsConverter.ToTerms((convergence) ? x.ToString() : (--x).ToString());
            // The summary matrix is returned in every case.
            outputs[2] = sum.GetMatrix();

            return outputs;
        }

        // Sub-routines
        /// <summary>
        /// Data Validation and arrange simplex.
        /// </summary>
        /// <param name="simplex">a single guess point or a simplex matrix.</param>
        /// <param name="context">context.</param>
        /// <returns>validated simplex matrix.</returns>
        static Term[] simplexPattern2std(Term[] simplex, ref Store context)
        {
            // Works on the value part only; any left-hand side is removed first.
            Term[] strip_simplex = SharedFunctions.stripLHS(simplex);
            // Scalars (0 elements) go straight to pattern2std.
            if (SharedFunctions.getNumOfElements(context.Scope, strip_simplex) > 0)
            {
                List<Term> temp = new List<Term>();
                temp.AddRange(strip_simplex);
                temp.Add(new Term(Functions.Cols, TermType.Function, 1));
                temp.Add(new Term("1", TermType.Constant, 0));
                temp.Add(new Term("≡", TermType.Operator, 2));
                temp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // A single-column input is one start point and keeps its own pattern.
                if (Computation.Preprocessing(temp.ToArray(), ref context)[0].Text == "1")
                {
                    // Single-column input is passed to pattern2std unchanged.
                    return SharedFunctions.pattern2std(simplex, ref context);
                }
                else
                {
                    // For a multi-column simplex, the pattern of one vertex is used. A trailing
                    // unary minus is stepped over so that the matrix term itself is split.
                    int tmp = simplex.Length - 1;
                    // Checks whether the outermost term is a unary minus.
                    if (simplex[tmp].Type == TermType.Operator &&
                        simplex[tmp].ArgsCount == 1 && simplex[tmp].Text == "-")
                    {
                        tmp = tmp - 1;
                    }

                    // Takes operand 0 of the matrix term, so the answer is shaped like the first
                    // vertex.
                    return SharedFunctions.pattern2std(
                        Expression.SplitSingle(simplex, tmp, 0), ref context);
                }
            }
            else
            {
                // Scalar or non-matrix input gives its pattern directly.
                return SharedFunctions.pattern2std(simplex, ref context);
            }
        }

        /// <summary>
        /// Evaluating first guess value so as to have a square matrix on the simplex.
        /// </summary>
        /// <param name="scope">current context.</param>
        /// <param name="simplex">a single guess point or a simplex matrix.</param>
        /// <returns>first guess evaluated</returns>
        static Term[] getFirstGuess(EvaluationContext scope, Term[] simplex)
        {
            // Only the value part of the argument is used.
            simplex = SharedFunctions.stripLHS(simplex);
            // A scalar guess is returned as it is.
            if (SharedFunctions.getNumOfElements(scope, simplex) > 0)
            {
                // Evaluates if(cols(s) ≡ 1, s, el(s, 1)): a column vector is itself the guess,
                // while a matrix of vertices yields its first element.
                Store store = scope.CreateStore();
                List<Term> temp = new List<Term>();
                temp.AddRange(simplex);
                temp.Add(new Term(Functions.Cols, TermType.Function, 1));
                temp.Add(new Term("1", TermType.Constant, 0));
                temp.Add(new Term("≡", TermType.Operator, 2));
                temp.AddRange(simplex);
                temp.AddRange(simplex);
                temp.Add(new Term("1", TermType.Constant, 0));
                temp.Add(new Term(Functions.El, TermType.Function, 2));
                temp.Add(new Term(Functions.If, TermType.Function, 3));
                temp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // The evaluation runs on a fresh store from the scope, separate from the caller's
                // store.
                return Computation.Preprocessing(temp.ToArray(), ref store);
            }

            // Scalar case: the guess is returned without evaluation.
            return simplex;
        }

        /// <summary>
        /// Data validation and fix shape of simplex matrix.
        /// </summary>
        /// <param name="scope">current context.</param>
        /// <param name="simplex">a single guess point or a simplex matrix.</param>
        /// <returns>letters suppressed and fixed shape of simplex matrix</returns>
        static Term[] simplex2std(EvaluationContext scope, Term[] simplex)
        {
            // All intermediate evaluations use a fresh store from the scope.
            Store store = scope.CreateStore();
            List<Term> temp = new List<Term>();

            //[Ref: removing fist guess part and preparing
            simplex = SharedFunctions.stripLHS(simplex);

            // A scalar input has no elements, so cols stays 0 and the scalar branch runs.
            int cols = 0;
            if (SharedFunctions.getNumOfElements(scope, simplex) != 0)
            {
                temp.Clear();
                temp.AddRange(simplex);
                temp.Add(new Term(Functions.Cols, TermType.Function, 1));
                temp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // The column count text is parsed as an int.
                cols = int.Parse(Computation.Preprocessing(temp.ToArray(), ref store)[0].Text);
            }

            //[Ref: (3.a,b) classifing cols]
            if (cols == 0)
            {
                // A scalar s becomes the 2×1 simplex [s; (1 + |s|)/2]: for s = 3 the second vertex
                // is 2, and for s = 0 it is 0.5.
                temp.Clear();
                temp.Add(new Term("1", TermType.Constant, 0));
                temp.AddRange(simplex);
                temp.Add(new Term(Functions.Abs, TermType.Function, 1));
                temp.Add(new Term("+", TermType.Operator, 2));
                temp.Add(new Term("2", TermType.Constant, 0));
                temp.Add(new Term("/", TermType.Operator, 2));
                // Value of the second vertex.
                Term[] value = Computation.Preprocessing(temp.ToArray(), ref store);
                temp.Clear();
                temp.AddRange(simplex);
                temp.AddRange(value);
                temp.Add(new Term("2", TermType.Constant, 0));
                temp.Add(new Term("1", TermType.Constant, 0));
                temp.Add(new Term(Functions.Mat, TermType.Function, 4));
                temp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // The evaluated 2×1 simplex.
                simplex = Computation.Preprocessing(temp.ToArray(), ref store);
            }
            else if (cols == 1)
            {
                // A column vector of n variables becomes n + 1 vertices: the guess followed by the
                // n columns of (3 + identity(n))/2.
                simplex = SharedFunctions.variables2std(scope, simplex);
                // rows is the vertex count n + 1, one more than the number of variables.
                int rows = SharedFunctions.getNumOfElements(scope, simplex) + 1;

                // Builds (3 + identity(n))/2; column i of this matrix becomes vertex i + 1.
                temp.Clear();
                temp.Add(new Term("3", TermType.Constant, 0));
                temp.Add(new Term((rows - 1).ToString(), TermType.Constant, 0));
                temp.Add(new Term(Functions.Identity, TermType.Function, 1));
                temp.Add(new Term("+", TermType.Operator, 2));
                temp.Add(new Term("2", TermType.Constant, 0));
                temp.Add(new Term("/", TermType.Operator, 2));
                // Matrix whose columns supply the extra vertices.
                Term[] value = Computation.Preprocessing(temp.ToArray(), ref store);

                temp.Clear();
                temp.AddRange(simplex);
                // Adds col(value, i) for i = 1..n after the guess; for n = 2 the simplex holds the
                // guess, column 1 and column 2.
                for (int i = 1; i < rows; i++)
                {
                    temp.AddRange(value);
                    temp.Add(new Term(i.ToString(), TermType.Constant, 0));
                    temp.Add(new Term(Functions.Col, TermType.Function, 2));
                }
                // Wraps the n + 1 vertices as an (n + 1)×1 matrix; the Mat term takes rows entries
                // plus the two size terms.
                temp.Add(new Term(rows.ToString(), TermType.Constant, 0));
                temp.Add(new Term("1", TermType.Constant, 0));
                temp.Add(new Term(Functions.Mat, TermType.Function, rows + 2));
                temp.Add(new Term(Functions.Eval, TermType.Function, 1));
                simplex = Computation.Preprocessing(temp.ToArray(), ref store);
            }
            else //cols = rows+1
            {
                // The input is taken as a user-given set of vertices. A trailing unary minus is
                // noted so that it can be reapplied to each vertex after splitting.
                int idx = simplex.Length - 1;
                bool with_minus = false;
                // Detects a unary minus around the whole matrix.
                if (simplex[idx].Text == "-" && simplex[idx].ArgsCount == 1)
                {
                    with_minus = true;
                    idx--;
                }

                // Splits the operands of the matrix term; the first cols of them are the vertices.
                Term[][] token = Expression.Split(simplex, idx);
                // The expected column count is the first vertex's element count plus one, and at
                // least 2; for a 3-variable vertex, exactly 4 columns are required.
                int cols_variables = Math.Max(1, SharedFunctions.getNumOfElements(scope, SharedFunctions.variables2std(scope, token[0]))) + 1;
                // A different column count raises error_simplex carrying the expected count.
                if (cols != cols_variables)
                {
                    throw new Exception(string.Format(Translator.GetString("error_simplex"), cols_variables));
                }

                // Each vertex is standardised and, when the input was negated, negated on its own.
                temp.Clear();
                for (int i = 0; i < cols; i++)
                {
                    temp.AddRange(SharedFunctions.variables2std(scope, token[i]));
                    // Reapplies the unary minus to this vertex.
                    if (with_minus)
                    {
                        temp.Add(new Term("-", TermType.Operator, 1));
                    }
                }
                // Result is a column with one vertex per row, matching the other two branches.
                temp.Add(new Term(cols_variables.ToString(), TermType.Constant, 0));
                temp.Add(new Term("1", TermType.Constant, 0));
                temp.Add(new Term(Functions.Mat, TermType.Function, cols + 2));
                temp.Add(new Term(Functions.Eval, TermType.Function, 1));
                simplex = Computation.Preprocessing(temp.ToArray(), ref store);
            }

            // Every branch returns an evaluated single-column matrix of vertices.
            return simplex;
        }
        /// <summary>
        /// Get functions values given variables simplex matrix on the given point.
        /// </summary>
        /// <param name="scope">current context.</param>
        /// <param name="functions">target function.</param>
        /// <param name="simplex">variables simplex matrix</param>
        /// <param name="index">index of vertex</param>
        /// <returns>output of functions</returns>
        static Term[] setValuesFromSimplex(EvaluationContext scope, Term[] functions, Term[] simplex, int index)
        {
            // Picks vertex index (1-based) out of the outer matrix term; index 1 gives operand 0.
            Term[] value = Expression.SplitSingle(simplex, simplex.Length - 1, index - 1);
            // The vertex is substituted into the expression by setValues.
            return SharedFunctions.setValues(scope, functions, value);
        }


        /// <summary>
        /// updating value vertex.
        /// </summary>
        /// <param name="newPoint">new value</param>
        /// <param name="index">index of vertex</param>
        /// <param name="simplex">current simplex.</param>
        static void simplexUpdate(Term[] newPoint, int index, ref Term[] simplex)
        {
            // The operands of the outer matrix term are the vertices followed by the two size
            // terms; only a vertex slot is replaced, so the sizes are kept.
            Term[][] old = Expression.Split(simplex, simplex.Length - 1);
            // Converts the 1-based vertex index to the 0-based operand position.
            index--;

            List<Term> tmp = new List<Term>();
            // Rebuilds the operand list, swapping in newPoint at the target position.
            for (int n = 0; n < old.Length; n++)
            {
                if (n == index)
                {
                    tmp.AddRange(newPoint);
                }
                else
                {
                    tmp.AddRange(old[n]);
                }
            }
            // Re-appends the outer term, such as the matrix function, so the rebuilt array keeps
            // the same shape.
            tmp.Add(simplex[simplex.Length - 1]);
            simplex = tmp.ToArray();
        }

    }
}
