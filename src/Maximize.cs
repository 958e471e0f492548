/*
 * Registers a function named Maximize that takes two, three or four arguments. The GetTermInfos
 * methods describe each arity, IsSupport accepts a term by exact name and argument count, and
 * LowLevelEvaluation preprocesses each supplied argument against the shared context before
 * returning a constant string term.
 */
using System;
using System.Text;
using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    public class Maximize {        
        /// <summary>
        /// The description for the two-argument form inserts the current GlobalParams.DecimalPlaces
        /// into the translated format string, so it reflects that setting when this method is
        /// called.
        /// </summary>
        public static TermInfo GetTermInfos_2() {
            return new TermInfo(SMathPrimitiveName, TermType.Function, string.Format(Translator.GetString("wrapper_FR_dialog_2"), GlobalParams.DecimalPlaces), FunctionSections.Unknown, true, new ArgumentInfo[2]
            {            
                new ArgumentInfo(ArgumentSections.NotConvertable),
                new ArgumentInfo(ArgumentSections.NotPrecompilable)
            });
        }
        /// <summary>
        /// Like the other arities, the first argument is NotConvertable and every later one is
        /// NotPrecompilable.
        /// </summary>
        public static TermInfo GetTermInfos_3() {
            return new TermInfo(SMathPrimitiveName, TermType.Function, Translator.GetString("wrapper_FR_dialog_3"), FunctionSections.Unknown, true, new ArgumentInfo[3]
            {
                new ArgumentInfo(ArgumentSections.NotConvertable),
                new ArgumentInfo(ArgumentSections.NotPrecompilable),
                new ArgumentInfo(ArgumentSections.NotPrecompilable)
            });
        }
        public static TermInfo GetTermInfos_4() {
            return new TermInfo(SMathPrimitiveName, TermType.Function, Translator.GetString("wrapper_FR_dialog_4"), FunctionSections.Unknown, true, new ArgumentInfo[4]
            {
                new ArgumentInfo(ArgumentSections.NotConvertable),
                new ArgumentInfo(ArgumentSections.NotPrecompilable),
                new ArgumentInfo(ArgumentSections.NotPrecompilable),
                new ArgumentInfo(ArgumentSections.NotPrecompilable)
            });
        }
        /// <summary>
        /// The name comparison is ordinal and case-sensitive. For example, Maximize with 3
        /// arguments gives true, while 1 or 5 arguments give false.
        /// </summary>
        public static bool IsSupport(Term root) {
            if (root.Text != SMathPrimitiveName)
                return false;
            else if (root.ArgsCount >= 2 && root.ArgsCount <= 4)
                return true;
            else
                return false;
        }
        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {

            // Arguments are processed in order with one context passed by reference, so each step
            // sees any change the previous one made. The first two indexes are read
            // unconditionally, so ArgsCount must be at least 2.
            Computation.Preprocessing(args[0], ref context);
            Computation.Preprocessing(args[1], ref context); 

            if (root.ArgsCount >= 3)
                Computation.Preprocessing(args[2], ref context);

            if (root.ArgsCount >= 4)
                Computation.Preprocessing(args[3], ref context);
            result = TermsConverter.ToTerms("\"under development :)\"");
            return true;
        }
        public static string SMathPrimitiveName = "Maximize";
    }
}
