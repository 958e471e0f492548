/*
 * Solves a system of equations by Newton iteration, with a Jacobian recomputed numerically at each
 * x from a perturbation vector instead of a prebuilt expression. LowLevelEvaluation preprocesses
 * the arguments and normalizes the equations, start vector, tolerances and perturbation. It
 * records units from the start vector, step tolerance and perturbation, strips all units, and
 * fills defaults before calling trySolve in a fresh store. trySolve evaluates f and the Jacobian
 * at x on every pass, tests both tolerances and steps x by J^-1·f. The root gets its units and
 * shape back, optionally stacked with the step count and a summary table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
	public class NewtonRaphson_CD
	{
		//Constructor
		public NewtonRaphson_CD() { }

		//Fields
		public static string SMathPrimitiveName = SharedFunctions.setPrimitiveName("NewtonRaphson.CD");

		public static TermInfo GetTermInfos_2()
		{
			// Two-argument form takes the equations and the start vector; DecimalPlaces is passed
			// to the message, matching the default f tolerance of 10^-DecimalPlaces.
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_CD_dialog_2"),
				"Newton", GlobalParams.DecimalPlaces), FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Vector)
				});
		}

		public static TermInfo GetTermInfos_3()
		{
			// Three-argument form adds the f(x) tolerance.
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_CD_dialog_3"),
				"Newton"), FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector)
				});
		}

		public static TermInfo GetTermInfos_4()
		{
			// Four-argument form adds the step tolerance.
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_CD_dialog_4"),
				"Newton"), FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector)
				});
		}
		public static TermInfo GetTermInfos_5()
		{
			// Five-argument form adds the perturbation vector handed to Jacobian_CD.
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_CD_dialog_5"),
				"Newton"), FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector)
				});
		}
		public static TermInfo GetTermInfos_9()
		{
			// Nine-argument form adds an integer iteration cap and three flags: show the count,
			// show the summary and save the summary.
			return new TermInfo(SMathPrimitiveName, TermType.Function, String.Format(Translator.GetString("RFM_multi_CD_dialog_9"),
				"Newton"), FunctionSections.None, true,
				new ArgumentInfo[] {
					new ArgumentInfo(ArgumentSections.Open + ArgumentSections.Range + ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Vector),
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
				// Accepts 2 to 5 or 9 arguments, the counts that have a GetTermInfos form; 6 to 8
				// are rejected.
				if ((root.ArgsCount >= 2 && root.ArgsCount <= 5) || root.ArgsCount == 9)
					return true;
			}

			return false;
		}

		public static bool LowLevelEvaluation(Term root, Term[][] args, ref SMath.Math.Store context, ref Term[] result)
		{
			Term[] functions = Computation.Preprocessing(args[0], ref context);
			Term[] variables = Computation.Preprocessing(args[1], ref context); 
			Term[] epsilon_fx = 
				root.ArgsCount >= 3 ?
				Computation.Preprocessing(args[2], ref context) :
				TermsConverter.ToTerms("0"); 
			Term[] epsilon_Δx = 
				root.ArgsCount >= 4 ?
				Computation.Preprocessing(args[3], ref context) :
				TermsConverter.ToTerms("0"); 
			// An omitted perturbation becomes the term 0 and is passed to Jacobian_CD unchanged.
			Term[] perturbation =
				root.ArgsCount >= 5 ?
				Computation.Preprocessing(args[4], ref context) :
				TermsConverter.ToTerms("0"); 

			// The pattern from the raw start vector is kept for PostProcessing, which shapes the
			// root like the input.
			Term[] pattern = SharedFunctions.pattern2std(args[1], ref context);

			// The solver and the default tolerance use this new store, which copies the caller's
			// file name, optimization and fraction settings.
			Store ctx = context.Scope.CreateStore();
			ctx.FileName = context.FileName;
			ctx.Optimization = context.Optimization;
			ctx.FractionsTypeNumeric = context.FractionsTypeNumeric;

			functions = SharedFunctions.equations2std(context.Scope, functions, variables);
			variables = SharedFunctions.variables2std(context.Scope, variables);
			epsilon_fx = SharedFunctions.variables2std(context.Scope, epsilon_fx);
			epsilon_Δx = SharedFunctions.variables2std(context.Scope, epsilon_Δx);
			perturbation = SharedFunctions.variables2std(context.Scope, perturbation);

			// Units are read before remUnits strips them below; the perturbation takes part in
			// this unit lookup alongside the start vector and step tolerance.
			Term[] units = UoM.getUnits(context.Scope, SharedFunctions.composeAbs(context.Scope, new Term[][] { variables, epsilon_Δx, perturbation }));

			functions = UoM.remUnits(context.Scope, functions);
			variables = UoM.remUnits(context.Scope, variables);     
			epsilon_fx = UoM.remUnits(context.Scope, epsilon_fx);
			epsilon_Δx = UoM.remUnits(context.Scope, epsilon_Δx);
			perturbation = UoM.remUnits(context.Scope, perturbation);

			// With two arguments, the f tolerance becomes 10^-DecimalPlaces in postfix form (10,
			// DecimalPlaces, unary minus, power). For example, DecimalPlaces 4 gives 10^-4.
			if (root.ArgsCount == 2) { epsilon_fx = Computation.Preprocessing(new Term[] { new Term("10", TermType.Operand, 0), new Term(GlobalParams.DecimalPlaces.ToString(), TermType.Operand, 0), new Term("-", TermType.Operator, 1), new Term("^", TermType.Operator, 2) }, ref ctx); }

			// Defaults apply unless all nine arguments are given.
			int maxIterations = 100;
                
			bool showIterations = false;
			bool showSummary = false;
			bool saveSummary = false;

			if (root.ArgsCount == 9)
			{	
				// The indices are one higher than in the eight-argument NewtonRaphson because of
				// the perturbation argument. The cap must evaluate to integer text for int.Parse;
				// a value of 0 or less keeps 100.
				int iterations = int.Parse(TermsConverter.ToString(Computation.SymbolicCalculation(args[5], ref context)));
				maxIterations = iterations > 0 ? iterations : maxIterations;
			  
				// Any evaluated flag text other than "0" switches the option on.
				showIterations =
					TermsConverter.ToString(Computation.Preprocessing(args[6], ref context)) != "0" ? true : showIterations;
				showSummary =
					TermsConverter.ToString(Computation.Preprocessing(args[7], ref context)) != "0" ? true : showSummary;
				saveSummary =
					TermsConverter.ToString(Computation.Preprocessing(args[8], ref context)) != "0" ? true : saveSummary;
			}

			// If trySolve reaches the cap without converging, it throws, and nothing here catches
			// it.
			Term[][] resultTerms = 
				trySolve(functions, variables, epsilon_fx, epsilon_Δx, perturbation, maxIterations, showSummary, saveSummary, ref ctx);

			List<Term> resultsMatrix = new List<Term>();
			// The root always comes first, with its units and input shape restored.
			resultsMatrix.AddRange(SharedFunctions.PostProcessing(context.Scope, resultTerms[0], units, pattern, ref context));

			int counter = 1;
			if (showIterations)
			{
				// The step count is wrapped as a 1×1 matrix: count, rows 1, cols 1, then mat with
				// 3 arguments.
				resultsMatrix.AddRange(resultTerms[1]);
				resultsMatrix.Add(new Term("1", TermType.Operand, 0));
				resultsMatrix.Add(new Term("1", TermType.Operand, 0));
				resultsMatrix.Add(new Term(Functions.Mat, TermType.Function, 3));
				counter ++;
			}

			if (showSummary)
			{
				resultsMatrix.AddRange(resultTerms[2]);
				counter ++;
			}

			// With more than one item, everything stacks into a counter×1 column. For example,
			// with only the summary shown, counter is 2 and mat takes 4 arguments (root, summary,
			// 2, 1).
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
		/// Returns {x, step count, summary matrix}, or throws after maxIterations + 1 passes
		/// without meeting either tolerance.
		/// </summary>
		public static Term[][] trySolve(Term[] functions, Term[] startingValues, Term[] epsilon_fx, Term[] epsilon_Δx, 
			Term[] perturbation, int maxIterations, bool showSummary, bool saveSummary, ref SMath.Math.Store context)
		{
			List<Term> tempListofTerms = new List<Term>();

			// The header row is added only when the table is shown or saved.
			Summary summary = new Summary("Newton-Raphson (CD)", context.FileName);
			if (showSummary || saveSummary)
				summary.AddLine(new string[] { "i", "x", "J(x)", "f(x)" }, saveSummary);

			int i = 0;
			Term[] negOne = TermsConverter.ToTerms("-1");

			Term[] x = startingValues;
			Term[] step = null;
			Term[] y = null;
			// Holds the numeric Jacobian at the current x; it is rebuilt on every pass rather than
			// derived once.
			Term[] Jacobian = null;

			bool shouldStop = false;
			// Each pass that does not stop applies one step, so on success i counts the steps
			// taken.
			for (; i <= maxIterations; i++)
			{
				y = SharedFunctions.setValues(context.Scope, functions, x);
				// The f test runs first; the step test runs only if it fails.
				shouldStop = SharedFunctions.isTargetBelowThreshold(context.Scope, y, epsilon_fx);
				// The step test only applies from the second pass onward, since step is null
				// before the first step.
				if (i > 0 && !shouldStop)
				{
					shouldStop = SharedFunctions.isTargetBelowThreshold(context.Scope, step, epsilon_Δx);
				}
					// the Jacobian must be updated at each iteration because the x may have changed
				Jacobian = Jacobian_CD.getJacobian(context.Scope, functions, x, perturbation);
                
				// The row is logged before the stop check, so the final x is included.
				if (showSummary || saveSummary)
					summary.AddLine(context.Scope, new Term[][] { TermsConverter.ToTerms(i.ToString()), x, Jacobian, y }, saveSummary);

				if (shouldStop) break;

				// Builds the Newton step J^-1 * y as a term list in postfix order; x - step is the
				// next estimate.
				tempListofTerms.Clear(); tempListofTerms.AddRange(Jacobian); tempListofTerms.AddRange(negOne);
				tempListofTerms.Add(new Term("^", TermType.Operator, 2)); tempListofTerms.AddRange(y);
				tempListofTerms.Add(new Term("*", TermType.Operator, 2)); tempListofTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
				// For one equation x²−2 at x=1 with an exact derivative, J=2 and f=−1 give step
				// −0.5 and next x 1.5; a finite perturbation may give a slightly different J.
				step = Computation.Preprocessing(tempListofTerms.ToArray(), ref context);

				tempListofTerms.Clear(); tempListofTerms.AddRange(x); tempListofTerms.AddRange(step);
				tempListofTerms.Add(new Term("-", TermType.Operator, 2)); tempListofTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
				x = Computation.Preprocessing(tempListofTerms.ToArray(), ref context);
			}

			// On failure, i leaves the loop at maxIterations + 1, so --i reports maxIterations.
			if (shouldStop)
				return new Term[][] { x, TermsConverter.ToTerms(i.ToString()), summary.GetMatrix() };
			else
				throw new Exception(String.Format(Translator.GetString("error_iterations"), --i));
		}
	}
}
