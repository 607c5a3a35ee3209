/*
 * Pins Module1's numeric helpers to fixed inputs and expected outputs. The helpers cover
 * coordinate mapping for magnitude, phase, group delay, SWR and polar plots, clipped line drawing
 * and transmit-level conversion. They also cover a seven-element median, polar addition,
 * delay-label parsing and an FFT checked against a direct sum. Pointers are used where a helper
 * returns results through out-parameters or works on raw buffers.
 */
using System;
using System.Drawing;
using Xunit;

public class CalculationTests
{
    [Fact]
    public unsafe void DisplayCoordinates()
    {
        // A larger magnitude gives a smaller y. Here 0.1 maps to 80, 10.0 reaches the top edge 0,
        // and 1E-08 ends at the full height 400.
        Assert.Equal(80, Module1.ToDisplayRectMag(0.1, 400, 10, 0));
        Assert.Equal(0, Module1.ToDisplayRectMag(10.0, 400, 10, 0));
        Assert.Equal(400, Module1.ToDisplayRectMag(1E-08, 400, 10, 0));
        // Phase maps linearly across the height: -180 goes to 0, 0 to the midpoint 200, and +180
        // to 400.
        Assert.Equal(new[] { 0, 200, 400 }, new[] { Module1.ToDisplayRectPhs(-180.0, 400), Module1.ToDisplayRectPhs(0.0, 400), Module1.ToDisplayRectPhs(180.0, 400) });
        // With the same 400 and 10 arguments, 5E-09 gives the midpoint and 2E-08 the full height.
        Assert.Equal(200, Module1.ToDisplayRectGD(5E-09, 400, 10));
        Assert.Equal(400, Module1.ToDisplayRectGD(2E-08, 400, 10));
        // On a 400-pixel scale with argument 4, 1.0 sits at the top edge and 0.5 at mid-height
        // 200.
        Assert.Equal(200, Module1.ToDisplayAsSWR(0.5, 400, 4));
        Assert.Equal(0, Module1.ToDisplayAsSWR(1.0, 400, 4));
        int x, y;
        // The results place the circle's centre at (110, 120) with radius 100. At 0 degrees the
        // point reaches (210, 120); at 90 degrees it reaches about (110, 20), the ranges allowing
        // for rounding of cos 90.
        Module1.ToDisplayPolar(1.0, 0.0, 100, 10, 20, &x, &y);
        Assert.Equal(new[] { 210, 120 }, new[] { x, y });
        Module1.ToDisplayPolar(1.0, 90.0, 100, 10, 20, &x, &y);
        Assert.InRange(x, 109, 110);
        Assert.InRange(y, 20, 21);
    }

    /// <summary>
    /// Draws once onto a blank 50 by 50 bitmap with a 20 by 20 rectangle at (10, 10), so any pixel
    /// the call does not touch keeps alpha 0.
    /// </summary>
    private static Bitmap Drawn(Action<Graphics, Rectangle, Pen> draw)
    {
        Bitmap bitmap = new Bitmap(50, 50);
        using (Graphics gr = Graphics.FromImage(bitmap))
        {
            draw(gr, new Rectangle(10, 10, 20, 20), Pens.Black);
        }
        return bitmap;
    }

    [Fact]
    public void DrawLineBoundStopsAtTheRectangleEdge()
    {
        // The segment runs from x 15 to 45 on row 20, but the rectangle ends at x 30. Only pixels
        // 15 through 30 may be painted, and the int and Point overloads must give identical
        // pixels.
        Bitmap ints = Drawn((gr, r, pen) => Module1.DrawLineBound(gr, r, pen, 15, 20, 45, 20));
        Bitmap points = Drawn((gr, r, pen) => Module1.DrawLineBound(gr, r, pen, new Point(15, 20), new Point(45, 20)));
        for (int x = 0; x < 50; x++)
        {
            Assert.Equal(x >= 15 && x <= 30, ints.GetPixel(x, 20).A != 0);
            Assert.Equal(ints.GetPixel(x, 20), points.GetPixel(x, 20));
        }
    }

    [Fact]
    public void TransmitLevel()
    {
        // 0 dB gives 2895 and -6 dB gives 1451, roughly half. dBFromLinear turns 1451 back into a
        // value within 0.01 of -6.
        Assert.Equal(2895, Module1.TxLevLinear(0));
        Assert.Equal(1451, Module1.TxLevLinear(-6));
        Assert.InRange(Module1.dBFromLinear(1451), -6.01f, -5.99f);
    }

    [Fact]
    public void Median7iSortsAndReturnsTheMedian()
    {
        // Median7i sorts the passed array in place in ascending order and returns the middle
        // element at index 3.
        int[] numbers = { 70000, -3, 90000, 1, -7, 66000, 100000 };
        Assert.Equal(66000, Module1.Median7i(numbers));
        Assert.Equal(new[] { -7, -3, 1, 66000, 70000, 90000, 100000 }, numbers);
    }

    [Fact]
    public unsafe void PolarMath()
    {
        double mag = 1.0, phase = 0.0;
        // Adding unit vectors at 0 and 90 degrees updates mag and phase through the pointers, to
        // sqrt 2 and 45 degrees.
        Module1.AddPolar(&mag, &phase, 1.0, 90.0);
        Assert.Equal(1.41421, mag, 4);
        Assert.Equal(45.0, phase, 4);
        // Both functions take (1, 0) to pi/2, so the first argument plays the y role.
        Assert.Equal(Math.PI / 2, Module1.atan2(1f, 0f), 5);
        Assert.Equal(Math.PI / 2, Module1.atan2f(1f, 0f), 5);
    }

    [Fact]
    public void MeasureDelayLabels()
    {
        // "100 us" parses to 2 and "10 ms" to 160, while "Fast", "30 us" and "5 s" all give 0.
        string[] labels = { "Fast", "30 us", "100 us", "300 us", "1 ms", "3 ms", "10 ms", "5 s" };
        Assert.Equal(new[] { 0, 0, 2, 6, 0x10, 0x30, 160, 0 }, Array.ConvertAll(labels, Module1.MeasureDelayStringToCount));
    }

    [Fact]
    public unsafe void FFTMatchesADirectTransformAndInverts()
    {
        double[] input = { 1, 2, -3, 0.5, 4, -1, 0, 2.5 };
        double[] real = (double[]) input.Clone(), imag = new double[8];
        fixed (double* re = real, im = imag)
        {
            Module1.FFT(re, im, 8, false);
            for (int k = 0; k < 8; k++)
            {
                double sumReal = 0, sumImag = 0;
                for (int n = 0; n < 8; n++)
                {
                    // The reference is X[k] = sum of x[n](cos - i sin)(2 pi k n / 8). Matching it
                    // means the forward FFT uses the negative exponent and no scaling.
                    sumReal += input[n] * Math.Cos(2 * Math.PI * k * n / 8);
                    sumImag -= input[n] * Math.Sin(2 * Math.PI * k * n / 8);
                }
                Assert.Equal(sumReal, real[k], 9);
                Assert.Equal(sumImag, imag[k], 9);
            }
            // Passing true inverts in place, including the division by 8, since real returns to
            // the input and imag to zero.
            Module1.FFT(re, im, 8, true);
        }
        for (int n = 0; n < 8; n++)
        {
            Assert.Equal(input[n], real[n], 9);
            Assert.Equal(0.0, imag[n], 9);
        }
    }
}
