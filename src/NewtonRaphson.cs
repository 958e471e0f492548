/*
 * Solves a system of equations by Newton iteration and is exposed as a multi-form function.
 * LowLevelEvaluation preprocesses the arguments and normalizes the equations and the start vector.
 * It records units from the start vector and step tolerance, strips all units, and fills defaults
 * for omitted arguments before calling trySolve in a fresh store. trySolve builds the Jacobian
 * expression once, then on each pass evaluates f and J at x, tests both tolerances and moves x by
 * J^-1·f. The root gets its units and input shape back and, if requested, is stacked with the
 * iteration count and a summary table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    public class NewtonRaphson
    {
		//Constructor
		public NewtonRaphson() { }

		//Fields
		public static string SMathPrimitiveName = "NewtonRaphson";

		//Properties
		public static TermInfo GetTermInfos_2()
		{
			// Two-argument form takes the equations (open, range or matrix) and the start vector.
			// The message format also receives DecimalPlaces, matching the default f tolerance of
			// 10^-DecimalPlaces set in LowLevelEvaluation.
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_dialog_2"),
				"Newton", GlobalParams.DecimalPlaces), FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix), 
					new ArgumentInfo(ArgumentSections.Vector)
				});
		}

		/// <summary>
		/// Three-argument form adds a tolerance on f(x); the step tolerance stays at 0.
		/// </summary>
		public static TermInfo GetTermInfos_3()
		{
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_dialog_3"),
				"Newton"), FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector)
				});
		}

		/// <summary>
		/// Four-argument form adds a tolerance on the step Δx.
		/// </summary>
		public static TermInfo GetTermInfos_4()
		{
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_dialog_4"),
				"Newton"),	FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector)
				});
		}

		/// <summary>
		/// Eight-argument form adds an iteration cap (integer) and three flags: show the iteration
		/// count, show the summary and save the summary.
		/// </summary>
		public static TermInfo GetTermInfos_8()
		{
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_dialog_8"),
				"Newton"), FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Integer),
					new ArgumentInfo(ArgumentSections.General),
					new ArgumentInfo(ArgumentSections.General),
					new ArgumentInfo(ArgumentSections.General)
				});
		}

		//Methods
		public static bool IsSupport(Term root)
		{
            if (root.Text == SMathPrimitiveName)
			{  
				// Accepts only the counts that have a GetTermInfos form: 2, 3, 4 or 8; counts 5 to
				// 7 are rejected.
				if ((root.ArgsCount >= 2 && root.ArgsCount <= 4) || root.ArgsCount == 8) 
					return true;
			}

			return false;
		}

		public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            Term[] functions = Computation.Preprocessing(args[0], ref context);
            Term[] variables = Computation.Preprocessing(args[1], ref context);
            // An omitted tolerance becomes the term 0, so both tolerances always reach trySolve as
            // term lists.
            Term[] epsilon_fx =
                root.ArgsCount >= 3 ?
                Computation.Preprocessing(args[2], ref context) :
                TermsConverter.ToTerms("0");
            Term[] epsilon_Δx =
                root.ArgsCount >= 4 ?
                Computation.Preprocessing(args[3], ref context) :
                TermsConverter.ToTerms("0");

            // The pattern comes from the raw start-vector argument and is later handed to
            // PostProcessing with the root.
            Term[] pattern = SharedFunctions.pattern2std(args[1], ref context);

			// The solver and the default tolerance run in this new store, which copies the
			// caller's file name, optimization and fraction settings. Preprocessing of the
			// arguments and post-processing use the caller's context.
			Store ctx = context.Scope.CreateStore();
			ctx.FileName = context.FileName;
            ctx.Optimization = context.Optimization;
			ctx.FractionsTypeNumeric = context.FractionsTypeNumeric;

			functions = SharedFunctions.equations2std(context.Scope, functions, variables);
            variables = SharedFunctions.variables2std(context.Scope, variables);
            epsilon_fx = SharedFunctions.variables2std(context.Scope, epsilon_fx);
            epsilon_Δx = SharedFunctions.variables2std(context.Scope, epsilon_Δx);

            // Units are read here, before remUnits strips them below, and are reapplied to the
            // root in PostProcessing.
            Term[] units = UoM.getUnits(context.Scope, SharedFunctions.composeAbs(context.Scope, new Term[][] { variables, epsilon_Δx }));

            functions = UoM.remUnits(context.Scope, functions);
            variables = UoM.remUnits(context.Scope, variables);
            epsilon_fx = UoM.remUnits(context.Scope, epsilon_fx);
            epsilon_Δx = UoM.remUnits(context.Scope, epsilon_Δx);

			// Builds 10^-DecimalPlaces in postfix order: 10, DecimalPlaces, unary minus, power.
			// With DecimalPlaces 4 this gives 10^-4, replacing the 0 default for the two-argument
			// call only.
			if (root.ArgsCount == 2) { epsilon_fx = Computation.Preprocessing(new Term[] { new Term("10", TermType.Operand, 0), new Term(GlobalParams.DecimalPlaces.ToString(), TermType.Operand, 0), new Term("-", TermType.Operator, 1), new Term("^", TermType.Operator, 2) }, ref ctx); }
           
			// Defaults used by every form except the eight-argument one.
			int maxIterations = 100;
            bool showIterations = false;
            bool showSummary = false;
			bool saveSummary = false;

			if (root.ArgsCount == 8)
			{
				// The cap is evaluated symbolically and parsed with int.Parse, which throws if the
				// text is not an integer; 0 or a negative value keeps 100.
				int iterations = int.Parse(TermsConverter.ToString(Computation.SymbolicCalculation(args[4], ref context)));
				maxIterations = iterations > 0 ? iterations : maxIterations;

				// Any evaluated flag text other than "0" turns the option on.
				showIterations =
					TermsConverter.ToString(Computation.Preprocessing(args[5], ref context)) != "0" ? true : showIterations;
				showSummary =
					TermsConverter.ToString(Computation.Preprocessing(args[6], ref context)) != "0" ? true : showSummary;
                saveSummary = 
                    TermsConverter.ToString(Computation.Preprocessing(args[7], ref context)) != "0" ? true : saveSummary;
			}

			// trySolve throws when the cap is reached without convergence, and that exception
			// leaves this method unhandled.
			Term[][] resultTerms =
                trySolve(functions, variables, epsilon_fx, epsilon_Δx, maxIterations, showSummary, saveSummary, ref ctx);

            List<Term> resultsMatrix = new List<Term>();
			resultsMatrix.AddRange(SharedFunctions.PostProcessing(context.Scope, resultTerms[0], units, pattern, ref context));

			int counter = 1;
			// Wraps the step count in a 1×1 matrix: in postfix order the count, rows 1, cols 1,
			// then mat with 3 arguments.
			if (showIterations)
			{
				resultsMatrix.AddRange(resultTerms[1]);
				resultsMatrix.Add(new Term("1", TermType.Operand, 0));
				resultsMatrix.Add(new Term("1", TermType.Operand, 0));
				resultsMatrix.Add(new Term(Functions.Mat, TermType.Function, 3));
				counter++;
			}
            if (showSummary)
            {
                resultsMatrix.AddRange(resultTerms[2]);
				counter++;
			}

			// counter is the number of stacked items. When it exceeds 1, they become a counter×1
			// column: with both flags on, counter is 3 and mat takes 5 arguments (root, count,
			// summary, 3, 1).
			if (counter > 1)
			{
				resultsMatrix.Add(new Term(counter.ToString(), TermType.Operand, 0));
				resultsMatrix.Add(new Term("1", TermType.Operand, 0));
				resultsMatrix.Add(new Term(Functions.Mat, TermType.Function, 2 + counter));
			}

			result = resultsMatrix.ToArray();

			return true;
		}

		/// <summary>
		/// Returns {x, step count, summary matrix}. The summary matrix is returned even when no
		/// lines were added to it.
		/// </summary>
		public static Term[][] trySolve(Term[] functions, Term[] startingValues, Term[] epsilon_fx, Term[] epsilon_Δx, 
			int maxIterations, bool showSummary, bool saveSummary, ref SMath.Math.Store context)
		{
			List<Term> tempListofTerms = new List<Term>();

			// The header row is written only when the table is shown or saved; saveSummary is also
			// passed to every AddLine.
			Summary summary = new Summary("Newton-Raphson", context.FileName);
			if (showSummary || saveSummary)
				summary.AddLine(new string[] { "i", "x", "J(x)", "f(x)" }, saveSummary);

			int i = 0;
            Term[] negOne = TermsConverter.ToTerms("-1");

            Term[] x = startingValues;
            Term[] step = null;
 	        Term[] y = null; 

            // The Jacobian is built once as an expression over the unknowns mapped from the
            // equations' variables. Each pass only substitutes x into it.
            Term[] variables = SharedFunctions.getVariable(functions);
            Term[] unknowns = SharedFunctions.mapUnknowns2std(context.Scope, functions, startingValues, variables);
            Term[] jacobian = Jacobian.getJacobian(functions, unknowns, context);
            Term[] jacobianAtX = null;

			bool shouldStop = false;
			// Runs up to maxIterations + 1 passes. A pass that does not stop applies one step, so
			// on success i equals the number of steps taken.
			for (; i <= maxIterations; i++)
			{
				y = SharedFunctions.setValues(context.Scope, functions, x);
				// The f test runs first; the step test is consulted only if f is not yet small
				// enough.
				shouldStop = SharedFunctions.isTargetBelowThreshold(context.Scope, y, epsilon_fx);
				// step is null on the first pass, so the step test starts at i = 1.
				if (i > 0 && !shouldStop)
				{
					shouldStop = SharedFunctions.isTargetBelowThreshold(context.Scope, step, epsilon_Δx);
				}

                // the Jacobian must be updated at each iteration because the x may have changed
                jacobianAtX = SharedFunctions.setValues(context.Scope, jacobian, x);

				// The row is logged before the stop check, so the converged x also appears in the
				// table.
				if (showSummary || saveSummary) 
					summary.AddLine(context.Scope, new Term[][] { TermsConverter.ToTerms(i.ToString()), x, jacobianAtX, y }, saveSummary);

				if (shouldStop) break;

				// Builds J(x)^-1 · f(x) in postfix form; the power -1 inverts the matrix. For x²−2
				// at x=1, J=2 and f=−1 give step −0.5 and next x 1.5.
				tempListofTerms.Clear(); tempListofTerms.AddRange(jacobianAtX); tempListofTerms.AddRange(negOne);
				tempListofTerms.Add(new Term("^", TermType.Operator, 2)); tempListofTerms.AddRange(y);
				tempListofTerms.Add(new Term("*", TermType.Operator, 2)); tempListofTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
				step = Computation.Preprocessing(tempListofTerms.ToArray(), ref context);

				tempListofTerms.Clear(); tempListofTerms.AddRange(x); tempListofTerms.AddRange(step);
				tempListofTerms.Add(new Term("-", TermType.Operator, 2)); tempListofTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
				x = Computation.Preprocessing(tempListofTerms.ToArray(), ref context);
			}

			// On failure the loop exits with i = maxIterations + 1, so --i reports maxIterations
			// in the message.
			if (shouldStop)
				return new Term[][] { x, TermsConverter.ToTerms(i.ToString()), summary.GetMatrix() };
			else
				throw new Exception(String.Format(Translator.GetString("error_iterations"), --i));
		}
	}
}
