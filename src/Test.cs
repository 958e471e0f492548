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
            // Only the name is compared; argument count is not checked here.
            if (root.Text == SMathPrimitiveName)
                return true;
            return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // Reads args[0] only, so it assumes at least one argument; with none this indexing
            // throws.
            result = SharedFunctions.pattern2std(args[0], ref context);
            return true;
        }

    }
}
