/*
 * Imports SMath namespaces and declares the SignumIteration class, which has no members.
 */
#region SMath Headers
using SMath.Math;
using SMath.Manager;
#endregion

namespace NonlinearSolvers.Primitives
{
    public class SignumIteration
    {
    }
}
