/*
 * Tests NewtonRaphson, its .CD form and the NewtonMethod .CD and .GSS;CD forms. The systems are a
 * circle crossed by the line x=y, reached from (1, 2) at (√2, √2), and a pair whose zero is (1,
 * 1). The tests also check the iteration-limit message, that a perturbation of 0 gives the same
 * text as 10^-5, and the column of result, count and table, with its saved summary.
 */
using System;
using System.IO;
using System.Linq;
using SMath.Manager;
using Xunit;

public class NewtonTests
{
    const string Circle = "mat(x^2+y^2-4, x-y, 2, 1), mat(x, y, 2, 1)=mat(1, 2, 2, 1)";
    const string Rosenbrock = "mat(10*(y-x^2), 1-x, 2, 1), mat(x, y, 2, 1)=mat(-1.2, 1, 2, 1)";

    /// <summary>
    /// Numbers holds the values and then the rows and columns of the result, so a column of two
    /// yields four numbers, as in mat(1.41…, 1.41…, 2, 1).
    /// </summary>
    static void AssertColumn(double[] expected, string result, int digits)
    {
        double[] numbers = Host.Numbers(result);
        Assert.Equal(expected.Length + 2, numbers.Length);
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], numbers[i], digits);
    }

    [Fact]
    public void NewtonRaphson_SolvesASystemWithItsSymbolicJacobian()
    {
        AssertColumn(new[] { Math.Sqrt(2), Math.Sqrt(2) }, Host.Run($"NewtonRaphson({Circle})"), 4);
    }

    [Fact]
    public void NewtonRaphson_FailsPastTheIterationLimit()
    {
        // x^2+1 has no real zero, so the run goes on until the limit; 5 is the count the message
        // is formatted with.
        var error = Assert.ThrowsAny<Exception>(() =>
            Host.Run("NewtonRaphson(mat(x^2+1, y, 2, 1), mat(x, y, 2, 1)=mat(2, 1, 2, 1), 10^-8, 0, 5, 0, 0, 0)"));
        Assert.Equal(string.Format(Translator.GetString("error_iterations"), 5), error.Message);
    }

    [Fact]
    public void NewtonRaphson_OptionsGiveTheRootTheCountAndTheTable()
    {
        string column = Host.Run($"NewtonRaphson({Circle}, 10^-10, 0, 20, 1, 1, 0)");
        Assert.StartsWith("mat(mat(1.41421356", column);
        // Row 0 at (1, 2): f gives (1+4-4, 1-2) = (1, -1), and the Jacobian rows (2x, 2y) and (1,
        // -1) give 2, 4, 1, -1 row by row. The count of 4 fits the 6-by-4 table of a header row
        // and rows 0 to 4.
        Assert.Contains("mat(4, 1, 1), mat(\"i\", \"x\", \"J(x)\", \"f(x)\", 0, mat(1, 2, 2, 1), mat(2, 4, 1, -1, 2, 2), mat(1, -1, 2, 1)", column);
        Assert.EndsWith(", 6, 4), 3, 1)", column);
    }

    [Fact]
    public void NewtonRaphsonCD_SolvesASystemWithCentralDifferences()
    {
        AssertColumn(new[] { Math.Sqrt(2), Math.Sqrt(2) }, Host.Run($"NewtonRaphson.CD({Circle})"), 4);
    }

    [Fact]
    public void NewtonRaphsonCD_TakesADefaultStepForAPerturbationOfZero()
    {
        string byDefault = Host.Run($"NewtonRaphson.CD({Circle}, 10^-10, 0, 0)");
        Assert.Equal(Host.Run($"NewtonRaphson.CD({Circle}, 10^-10, 0, 10^-5)"), byDefault);
        AssertColumn(new[] { Math.Sqrt(2), Math.Sqrt(2) }, byDefault, 9);
    }

    [Fact]
    public void NewtonMethodCD_MinimizesTheHalfSumOfSquares()
    {
        AssertColumn(new[] { 1.0, 1.0 }, Host.Run($"NewtonMethod.CD({Rosenbrock})"), 3);
    }

    [Fact]
    public void NewtonMethodCD_MinimizesAScalarFunction()
    {
        Assert.Equal(3, Host.Numbers(Host.Run("NewtonMethod.CD((x-3)^2+1, x=0)"))[0], 3);
    }

    [Fact]
    public void NewtonMethodGSSCD_MinimizesWithALineSearch()
    {
        AssertColumn(new[] { 1.0, 1.0 }, Host.Run($"NewtonMethod.GSS;CD({Rosenbrock})"), 3);
    }

    [Fact]
    public void NewtonMethod_OptionsGiveTheCountAndTheTable_WhoseStepIsOneWithoutTheLineSearch()
    {
        string sheet = Host.Worksheet();
        string plain = Host.Run($"NewtonMethod.CD({Rosenbrock}, 10^-6, 0, 50, 1, 1, 0)", sheet);
        string searched = Host.Run($"NewtonMethod.CD({Rosenbrock}, 10^-6, 0, 50, 1, 1, 1)", sheet);
        foreach (string column in new[] { plain, searched })
        {
            Assert.Contains("mat(\"i\", \"x\", \"h\", \"α\", 0, mat(-1.2, 1, 2, 1)", column);
            Assert.EndsWith(", 4), 3, 1)", column);
        }
        // Row 1 ends with its step α, before row 2: 1 for the plain method, the search's choice with GSS.
        Assert.Contains(", 2, 1), 1, 2, mat(", plain);
        Assert.DoesNotContain(", 2, 1), 1, 2, mat(", searched);
        Assert.True(File.Exists(Path.ChangeExtension(sheet, ".Newton.txt")));
    }
}
