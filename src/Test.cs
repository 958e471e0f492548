#region System Headers
#endregion

#region SMath Headers
using SMath.Math;
using SMath.Manager;
#endregion

namespace NonlinearSolvers.Primitives
{
    public class Test
    {
        /// <summary>
        /// Matched against the term text in IsSupport, so renaming it changes which calls this
        /// handler accepts.
        /// </summary>
        public static string SMathPrimitiveName = "TEST";

        public static TermInfo GetTermInfos()
        {
            return new TermInfo(SMathPrimitiveName, TermType.Function, "Development Test function.", FunctionSections.Unknown, true, new ArgumentInfo[0]);
        }

        public static bool IsSupport(Term root)
        {
            // The name is compared, and a call with no argument is refused, as LowLevelEvaluation
            // reads args[0].
            if (root.Text == SMathPrimitiveName && root.ArgsCount > 0)
                return true;
            return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // Reads args[0] only; IsSupport takes no call without it.
            result = SharedFunctions.pattern2std(args[0], ref context);
            return true;
        }

    }
}
