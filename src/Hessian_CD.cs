using SMath.Manager;
using SMath.Math;

namespace NonlinearSolvers.Primitives
{
    /// <summary>The Hessian of an objective g at x: the Jacobian of its gradient, by central differences.</summary>
    public static class Hessian_CD
    {
        public static Term[] getHessian(EvaluationContext scope, Term[] g, Term[] x, Term[] perturbation) =>
            Jacobian_CD.getJacobian(scope, v => Gradient_CD.getGradient(scope, g, v, perturbation), x, perturbation);
    }
}
