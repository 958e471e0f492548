/*
 * Tests NelderMead on a column of two expressions whose entries both vanish at x=1, y=-2, and on
 * (x-3)^2 with one unknown. The first guess is given either as one point or as a whole simplex.
 * Coefficient lists outside their ranges must raise the translated message of each key, and an
 * option list returns a three-row column that holds a table.
 */
using System;
using SMath.Manager;
using Xunit;

public class NelderMeadTests
{
    const string Functions = "mat(x-1, y+2, 2, 1)";

    /// <summary>
    /// Checks only the first two numbers of the result, each within the margin given, so the
    /// trailing matrix sizes are ignored.
    /// </summary>
    static void AssertNear(double x, double y, string result, double within)
    {
        double[] numbers = Host.Numbers(result);
        Assert.InRange(numbers[0], x - within, x + within);
        Assert.InRange(numbers[1], y - within, y + within);
    }

    [Fact]
    public void MinimizesFromAFirstGuess_ToTheToleranceGiven()
    {
        AssertNear(1, -2, Host.Run($"NelderMead({Functions}, mat(x, y, 2, 1)=mat(0, 0, 2, 1))"), 0.02);
        AssertNear(1, -2, Host.Run($"NelderMead({Functions}, mat(x, y, 2, 1)=mat(0, 0, 2, 1), 10^-8)"), 0.001);
    }

    [Fact]
    public void ReflectsThroughTheCentroidOfTheOtherVertices_ForOneUnknown()
    {
        Assert.InRange(Host.Numbers(Host.Run("NelderMead((x-3)^2, x=0)"))[0], 2.98, 3.02);
    }

    [Fact]
    public void TakesAWholeSimplex_OfOneVertexMoreThanUnknowns()
    {
        // mat(..., 1, 3) is a row of three column vertices, one more than the two unknowns. The
        // failing call gives two, and its message is formatted with the three needed.
        AssertNear(1, -2, Host.Run($"NelderMead({Functions}, mat(x, y, 2, 1)=mat(mat(0, 0, 2, 1), mat(1, 0, 2, 1), mat(0, 1, 2, 1), 1, 3))"), 0.02);
        var error = Assert.ThrowsAny<Exception>(() =>
            Host.Run($"NelderMead({Functions}, mat(x, y, 2, 1)=mat(mat(0, 0, 2, 1), mat(1, 0, 2, 1), 1, 2))"));
        Assert.Equal(string.Format(Translator.GetString("error_simplex"), 3), error.Message);
    }

    [Theory]
    [InlineData("-1, 0, 0", "error_NM_RC")]
    [InlineData("0, 1, 0", "error_NM_CC")]
    [InlineData("0, 0, 1", "error_NM_EC")]
    public void RefusesCoefficientsOutOfTheirRange(string coefficients, string key)
    {
        var error = Assert.ThrowsAny<Exception>(() =>
            Host.Run($"NelderMead({Functions}, mat(x, y, 2, 1)=mat(0, 0, 2, 1), 10^-6, {coefficients})"));
        Assert.Equal(Translator.GetString(key), error.Message);
    }

    [Fact]
    public void OptionsGiveTheResultTheCountAndTheTable()
    {
        string column = Host.Run($"NelderMead({Functions}, mat(x, y, 2, 1)=mat(0, 0, 2, 1), 10^-6, 0, 0, 0, 200, 1, 1, 0)");
        AssertNear(1, -2, column, 0.02);
        Assert.Contains("mat(\"i\", \"simplex\", \"h:argmax(f(simplex))\", \"l:argmin(f(simplex))\", \"f(x.l)\", 0, mat(mat(0, 0, 2, 1)", column);
        Assert.EndsWith(", 5), 3, 1)", column);
    }
}
