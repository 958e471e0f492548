using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SMath.Math;
using SMath.Manager;
using SMath.Math.Numeric;

namespace NonlinearSolvers.Primitives
{
    public class NewtonMethod_CD
    {
        public static String SMathPrimitiveName_1 = SharedFunctions.setPrimitiveName("NewtonMethod.CD");
        public static TermInfo GetTermInfos_2()
        {
            return new TermInfo(SMathPrimitiveName_1, TermType.Function, String.Format(Translator.GetString("OPT_NWT_CD_dialog_2"), GlobalParams.DecimalPlaces), FunctionSections.Unknown, true,
                new ArgumentInfo(ArgumentSections.Interval_Optional), new ArgumentInfo(ArgumentSections.ScalarOrPoint));
        }
        public static TermInfo GetTermInfos_3()
        {
            return new TermInfo(SMathPrimitiveName_1, TermType.Function, Translator.GetString("OPT_NWT_CD_dialog_3"), FunctionSections.Unknown, true,
                new ArgumentInfo(ArgumentSections.Interval_Optional), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint));
        }
        public static TermInfo GetTermInfos_4()
        {
            return new TermInfo(SMathPrimitiveName_1, TermType.Function, Translator.GetString("OPT_NWT_CD_dialog_4"), FunctionSections.Unknown, true,
                new ArgumentInfo(ArgumentSections.Interval_Optional), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint));
        }
        public static TermInfo GetTermInfos_8()
        {
            return new TermInfo(SMathPrimitiveName_1, TermType.Function, Translator.GetString("OPT_NWT_CD_dialog_8"), FunctionSections.Unknown, true,
                new ArgumentInfo(ArgumentSections.Interval_Optional), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.RealNumber), new ArgumentInfo(ArgumentSections.ScalarOrProgramOrIdentifier), new ArgumentInfo(ArgumentSections.ScalarOrProgramOrIdentifier), new ArgumentInfo(ArgumentSections.ScalarOrProgramOrIdentifier));
        }

        public static String SMathPrimitiveName_2 = SharedFunctions.setPrimitiveName("NewtonMethod.GSS;CD");
        public static TermInfo GetTermInfos_GSS_2()
        {
            return new TermInfo(SMathPrimitiveName_2, TermType.Function, String.Format(Translator.GetString("OPT_NWT_GSS_CD_dialog_2"), GlobalParams.DecimalPlaces), FunctionSections.Unknown, true,
                new ArgumentInfo(ArgumentSections.Interval_Optional), new ArgumentInfo(ArgumentSections.ScalarOrPoint));
        }
        public static TermInfo GetTermInfos_GSS_3()
        {
            return new TermInfo(SMathPrimitiveName_2, TermType.Function, Translator.GetString("OPT_NWT_GSS_CD_dialog_3"), FunctionSections.Unknown, true,
                new ArgumentInfo(ArgumentSections.Interval_Optional), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint));
        }
        public static TermInfo GetTermInfos_GSS_4()
        {
            return new TermInfo(SMathPrimitiveName_2, TermType.Function, Translator.GetString("OPT_NWT_GSS_CD_dialog_4"), FunctionSections.Unknown, true,
                new ArgumentInfo(ArgumentSections.Interval_Optional), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint));
        }
        public static TermInfo GetTermInfos_GSS_8()
        {
            return new TermInfo(SMathPrimitiveName_2, TermType.Function, Translator.GetString("OPT_NWT_GSS_CD_dialog_8"), FunctionSections.Unknown, true,
                new ArgumentInfo(ArgumentSections.Interval_Optional), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.ScalarOrPoint), new ArgumentInfo(ArgumentSections.RealNumber), new ArgumentInfo(ArgumentSections.ScalarOrProgramOrIdentifier), new ArgumentInfo(ArgumentSections.ScalarOrProgramOrIdentifier), new ArgumentInfo(ArgumentSections.ScalarOrProgramOrIdentifier));
        }

        public static bool IsSupport(Term root)
        {
            if (root.Text == SMathPrimitiveName_1 || root.Text == SMathPrimitiveName_2)
            {
                if (root.ArgsCount >= 2 && root.ArgsCount <= 4 || root.ArgsCount == 8)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            Term[] functions = Computation.Preprocessing(args[0], ref context);
            Term[] startingValues = Computation.Preprocessing(args[1], ref context);
            Term[] epsilon_Δx = root.ArgsCount >= 3 ? Computation.Preprocessing(args[2], ref context) : TermsConverter.ToTerms("0");
            Term[] perturbation = root.ArgsCount >= 4 ? Computation.Preprocessing(args[3], ref context) : TermsConverter.ToTerms("0");
            Term[] variables = SharedFunctions.pattern2std(args[1], ref context);
            Store ctx = context.Scope.CreateStore();
            ctx.FileName = context.FileName;
            ctx.Optimization = context.Optimization;
            ctx.FractionsTypeNumeric = context.FractionsTypeNumeric;
            functions = SharedFunctions.equations2std(context.Scope, functions, startingValues);
            startingValues = SharedFunctions.variables2std(context.Scope, startingValues);
            epsilon_Δx = SharedFunctions.variables2std(context.Scope, epsilon_Δx);
            perturbation = SharedFunctions.variables2std(context.Scope, perturbation);
            Term[] units = UoM.getUnits(context.Scope, startingValues);
            functions = UoM.remUnits(context.Scope, functions);
            startingValues = UoM.remUnits(context.Scope, startingValues);
            epsilon_Δx = UoM.remUnits(context.Scope, epsilon_Δx);
            perturbation = UoM.remUnits(context.Scope, perturbation);
            if (root.ArgsCount == 2)
            {
                epsilon_Δx = Computation.SymbolicCalculation(new Term[] { new Term("10", TermType.Operand, 0), new Term(GlobalParams.DecimalPlaces.ToString(), TermType.Operand, 0), new Term("-", TermType.Operator, 1), new Term("^", TermType.Operator, 2) }, ref ctx);
            }
            int maxIterations = 100;
            bool showSummary = false;
            bool saveSummary = false;
            bool useGSSstrategy = root.Text == SMathPrimitiveName_2;
            if (root.ArgsCount == 8)
            {
                int iterations = int.Parse(TermsConverter.ToString(Computation.SymbolicCalculation(args[4], ref context)));
                maxIterations = iterations > 0 ? iterations : maxIterations;
                showSummary = TermsConverter.ToString(Computation.Preprocessing(args[5], ref context)) != "0" ? true : showSummary;
                saveSummary = TermsConverter.ToString(Computation.Preprocessing(args[6], ref context)) != "0" ? true : saveSummary;
                useGSSstrategy = TermsConverter.ToString(Computation.Preprocessing(args[7], ref context)) != "0" ? true : useGSSstrategy;
            }
            Term[][] resultTerms = trySolve(functions, startingValues, epsilon_Δx, perturbation, maxIterations, showSummary, saveSummary, useGSSstrategy, ref ctx);
            List<Term> tmpResult = new List<Term>();
            tmpResult.AddRange(SharedFunctions.PostProcessing(context.Scope, resultTerms[0], units, variables, ref context));
            int array_count = 1;
            if (showSummary)
            {
                tmpResult.AddRange(resultTerms[1]);
                tmpResult.Add(new Term("1", TermType.Operand, 0));
                tmpResult.Add(new Term("1", TermType.Operand, 0));
                tmpResult.Add(new Term(Functions.Mat, TermType.Function, 3));
                array_count++;
            }
            if (saveSummary)
            {
                tmpResult.AddRange(resultTerms[2]);
                array_count++;
            }
            // additional results
            if (array_count > 1)
            {
                tmpResult.Add(new Term(array_count.ToString(), TermType.Operand, 0));
                tmpResult.Add(new Term("1", TermType.Operand, 0));
                tmpResult.Add(new Term(Functions.Mat, TermType.Function, 2 + array_count));
            }
            result = tmpResult.ToArray();
            return true;
        }

        public static Term[][] trySolve(Term[] functions, Term[] startingValues, Term[] epsilon_Δx, Term[] perturbation, int maxIterations, bool showSummary, bool saveSummary, bool useGSSstrategy, ref Store context)
        {
            List<Term> tmpterms = new List<Term>();
            Summary summary = new Summary("Newton", context.FileName);
            if (showSummary | saveSummary)
            {
                summary.AddLine(new String[] { "i", "x", "h", "α" }, saveSummary);
            }
            int k_iterates_step = 0;
            int functionSize = SharedFunctions.getNumOfFunctions(context.Scope, functions, startingValues);
            Term[] one = TermsConverter.ToTerms("1");
            Term[] two = TermsConverter.ToTerms("2");
            Term[] functionSize_converted = TermsConverter.ToTerms(functionSize.ToString());
            Term[] nextStep_x = startingValues;
            Term[] step = null;
            Term[] g_alpha = one;
            Term[] expr_g = null;
            Term[] var_x = SharedFunctions.getVariable(functions);
            Term[] value_lower = TermsConverter.ToTerms("-1");
            Term[] value_upper = TermsConverter.ToTerms("10");
            int value_maxiterator = 100;
            if (functionSize > 0)
            {
                tmpterms.Clear();
                tmpterms.AddRange(functions);
                tmpterms.Add(new Term("__k__", TermType.Operand, 0));
                tmpterms.Add(new Term(Functions.El, TermType.Function, 2));
                tmpterms.AddRange(two);
                tmpterms.Add(new Term("^", TermType.Operator, 2));
                tmpterms.Add(new Term("__k__", TermType.Operand, 0));
                tmpterms.AddRange(one);
                tmpterms.AddRange(functionSize_converted);
                tmpterms.Add(new Term(Functions.Sum, TermType.Function, 4));
                tmpterms.AddRange(two);
                tmpterms.Add(new Term("/", TermType.Operator, 2));
                expr_g = Computation.Preprocessing(tmpterms.ToArray(), ref context);
            }
            else
            {
                expr_g = functions;
            }
            bool foundSolution = false;
            while (k_iterates_step <= maxIterations)
            {
                tmpterms.Clear();
                tmpterms.AddRange(Hessian_CD.getHessian(context.Scope, expr_g, nextStep_x, perturbation));
                tmpterms.AddRange(one);
                tmpterms.Add(new Term("-", TermType.Operator, 1));
                tmpterms.Add(new Term("^", TermType.Operator, 2));
                tmpterms.AddRange(Gradient_CD.getGradient(context.Scope, expr_g, nextStep_x, perturbation));
                tmpterms.Add(new Term("-", TermType.Operator, 1));
                tmpterms.Add(new Term("*", TermType.Operator, 2));
                tmpterms.Add(new Term(Functions.Eval, TermType.Function, 1));
                step = Computation.Preprocessing(tmpterms.ToArray(), ref context);
                tmpterms.Clear();
                tmpterms.AddRange(step);
                tmpterms.AddRange(two);
                tmpterms.Add(new Term("^", TermType.Operator, 2));
                tmpterms.Add(new Term(Functions.Sqrt, TermType.Function, 1));
                foundSolution = SharedFunctions.isTargetBelowThreshold(context.Scope, tmpterms.ToArray(), epsilon_Δx);
                if (showSummary | saveSummary)
                {
                    summary.AddLine(context.Scope, new Term[][] { TermsConverter.ToTerms(k_iterates_step.ToString()), nextStep_x, step, g_alpha }, saveSummary);
                }
                if (foundSolution)
                {
                    break;
                }
                if (useGSSstrategy)
                {
                    tmpterms.Clear();
                    tmpterms.AddRange(nextStep_x);
                    tmpterms.AddRange(var_x);
                    tmpterms.AddRange(step);
                    tmpterms.Add(new Term("*", TermType.Operator, 2));
                    tmpterms.Add(new Term("+", TermType.Operator, 2));
                    g_alpha = GoldenSectionSearch.trySolve(SharedFunctions.setValues(context.Scope, expr_g, Computation.Preprocessing(tmpterms.ToArray(), ref context)), value_lower, value_upper, epsilon_Δx, value_maxiterator, false, saveSummary, true, ref context)[0];
                }
                tmpterms.Clear();
                tmpterms.AddRange(nextStep_x);
                tmpterms.AddRange(g_alpha);
                tmpterms.AddRange(step);
                tmpterms.Add(new Term("*", TermType.Operator, 2));
                tmpterms.Add(new Term("+", TermType.Operator, 2));
                tmpterms.Add(new Term(Functions.Eval, TermType.Function, 1));
                nextStep_x = Computation.Preprocessing(tmpterms.ToArray(), ref context);
                k_iterates_step++;
            }
            // result
            return new Term[][] { nextStep_x, (foundSolution ? TermsConverter.ToTerms(k_iterates_step.ToString()) : TermsConverter.ToTerms((--k_iterates_step).ToString())), summary.GetMatrix() };
        }
    }
}
