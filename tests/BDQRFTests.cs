/*
 * Runs BDQRF calls in the text form through Host.Run and reads the answers back as numbers or
 * text: a plain expression and an equation, bounds in either order, a one-signed interval, bounds
 * with units, and the option list whose table is also saved beside the worksheet.
 */
using System;
using System.IO;
using SMath.Manager;
using Xunit;

public class BDQRFTests
{
    [Fact]
    public void FindsTheRootBetweenTheBounds_ToTheToleranceGiven()
    {
        Assert.Equal(Math.Sqrt(2), Host.Numbers(Host.Run("BDQRF(x^2-2, x=1, 2)"))[0], 4);
        // The root of x^3-2*x-5 near 2.0946 is checked to nine places under the tighter tolerances
        // passed.
        Assert.Equal(2.0945514815423265, Host.Numbers(Host.Run("BDQRF(x^3-2*x-5, x=2, 3, 10^-10, 10^-12)"))[0], 9);
    }

    [Fact]
    public void TakesAnEquation_AndTheBoundsInEitherOrder()
    {
        Assert.Equal(Math.Sqrt(2), Host.Numbers(Host.Run("BDQRF(x^2=2, x=2, 1)"))[0], 4);
    }

    [Fact]
    public void RefusesBoundsWhereTheFunctionHasOneSign()
    {
        var error = Assert.ThrowsAny<Exception>(() => Host.Run("BDQRF(x^2+1, x=1, 2)"));
        Assert.Equal(Translator.GetString("error_delimiters"), error.Message);
    }

    [Fact]
    public void PutsTheUnitsOfTheBoundsBackOnTheRoot()
    {
        // Host.Numbers finds no digits in 'm, so the root stays the first number it returns.
        string root = Host.Run("BDQRF(x^2-2*'m^2, x=1*'m, 2*'m)");
        Assert.EndsWith("*'m", root);
        Assert.Equal(Math.Sqrt(2), Host.Numbers(root)[0], 4);
    }

    [Fact]
    public void OptionsGiveAColumnOfRootCountAndTable_AndSaveTheTable()
    {
        string sheet = Host.Worksheet();
        string column = Host.Run("BDQRF(x^2-2, x=1, 2, 10^-8, 0, 50, 1, 1, 1)", sheet);
        Assert.StartsWith("mat(1.41421356", column);
        Assert.Contains(", mat(0, 1, 1), mat(\"i\", \"Xdn\", \"Xup\", \"X\", \"f(Xdn)\", \"f(Xup)\", \"f(X)\", 0, 1, 2, 1.41421356", column);
        Assert.EndsWith(", 2, 7), 3, 1)", column);
        string[] saved = File.ReadAllLines(Path.ChangeExtension(sheet, ".BDQRF.txt"));
        // Row 0 holds i=0, Xdn=1 and Xup=2, and the table ends with 2, 7, two rows of seven, so
        // the file holds only the header and this one row.
        Assert.Equal(new[] { "i\tXdn\tXup\tX\tf(Xdn)\tf(Xup)\tf(X)", "0\t1\t2" }, new[] { saved[0], saved[1].Substring(0, 5) });
        Assert.Equal(2, saved.Length);
    }
}
