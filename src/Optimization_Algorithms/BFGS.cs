/*
 * Declares two classes, _BFGS and _BFGS_CD, neither of which has any members.
 */
namespace NonlinearSolvers.Primitives.Optimization_Algorithms
{
    public class _BFGS
    {
    }
    public class _BFGS_CD
    {
        
    }
}
