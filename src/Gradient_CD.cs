using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    /// <summary>The gradient of an objective g at x by central differences, a column of n.</summary>
    public static class Gradient_CD
    {
        public static Term[] getGradient(EvaluationContext scope, Term[] g, Term[] x, Term[] perturbation)
        {
            Term[][] d = Jacobian_CD.differences(scope, v => SharedFunctions.setValues(scope, g, v), x, perturbation);
            return SharedFunctions.evaluate(scope, SharedFunctions.build(SharedFunctions.getNumOfElements(scope, x), 0, (i, j) => d[i - 1]));
        }
    }
}
