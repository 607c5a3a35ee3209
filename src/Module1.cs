/*
 * Gathers the numeric, drawing, file and native-memory helpers that a Windows Forms program starts
 * from, along with its entry point. Main packs the command line into a null-terminated byte buffer
 * and passes it through WinMain to Form1, whose message loop runs until the form closes. The
 * ToDisplay methods map measured magnitude, phase, group delay and SWR values to pixel offsets
 * within a plot of given height, and DrawLineBound keeps lines inside a rectangle. LoadCalDataSet
 * and SaveCalDataSet share one binary layout: a version string, then 1024 points of fourteen
 * doubles each, so their field order must stay identical. FFT transforms complex arrays in place,
 * and ConstructHelper, DestroyHelper and DeleteHelper pair native allocations with their releases.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using VNAR3;

/// <summary>
/// Holds only static members and no fields, so each helper works on its arguments alone.
/// </summary>
internal class Module1
{
    /// <summary>
    /// Entry point into the msvcrt allocator; a block obtained here must be released through delete
    /// below, not through managed code or another heap.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl, EntryPoint="??2@YAPAXI@Z", SetLastError=true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* @new(uint p0);
    [SuppressUnmanagedCodeSecurity, DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl, EntryPoint="??3@YAXPAX@Z", SetLastError=true), MethodImpl(MethodImplOptions.Unmanaged)]
    public unsafe static extern void delete(void* p0);
    /// <summary>
    /// Pointers passed to these device calls must stay pinned or unmanaged for the length of the
    /// call; SetLastError lets callers read the failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged), DllImport("kernel32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    public unsafe static extern int DeviceIoControl(void* p0, uint p1, void* p2, uint p3, void* p4, uint p5, uint* p6, _OVERLAPPED* p7);
    [SuppressUnmanagedCodeSecurity, DllImport("kernel32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true), MethodImpl(MethodImplOptions.Unmanaged)]
    public unsafe static extern int CloseHandle(void* p0);
    /// <summary>
    /// Takes the path as a null-terminated ANSI byte string.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity, DllImport("kernel32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    public unsafe static extern void* CreateFileA(sbyte* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);
    /// <summary>
    /// Blocks the calling thread for the given number of milliseconds.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void Sleep(uint p0);

    /// <summary>
    /// Computes in double and narrows to float; as with Math.Log10, zero gives negative infinity
    /// and a negative input gives NaN.
    /// </summary>
    internal static float log10f(float _X)
    {
        return (float) Math.Log10((double) _X);
    }

    internal static float log10(float _X)
    {
        return (float) Math.Log10((double) _X);
    }

    /// <summary>
    /// Maps magnitude, as a fraction of polarRad, and phase in degrees to pixels in a square of
    /// side 2*polarRad whose top-left is (xoffset, yoffset). Y is subtracted from polarRad because
    /// screen Y grows downward, so positive phase plots above the center. Example: magnitude 1,
    /// phase 90, polarRad 100 and zero offsets give X 100 and Y 0, the top of the circle.
    /// </summary>
    internal unsafe static void ToDisplayPolar(double magnitude, double phase, int polarRad, int xoffset, int yoffset, int* X, int* Y)
    {
        double radians = (phase / 180.0) * 3.1415926;
        *X = ((int) ((Math.Cos(radians) * magnitude) * polarRad)) + polarRad;
        *X += xoffset;
        *Y = polarRad - ((int) ((Math.Sin(radians) * magnitude) * polarRad));
        *Y += yoffset;
    }

    /// <summary>
    /// Returns an offset that grows as the level falls below refLevel, with dbScaleFactor dB per
    /// tenth of the height, clamped to 0..height. Example: refLevel 0, magnitude 0.1, dbScaleFactor
    /// 10 and height 400 give 20 dB below reference, so 20/100*400 = 80.
    /// </summary>
    internal static int ToDisplayRectMag(double magnitude, int height, int dbScaleFactor, int refLevel)
    {
        int num;
        double dBBelowRef;
        // Magnitudes under 1E-07 would drive Log10 toward negative infinity, so they are pinned at
        // 140 dB below reference, which reaches height for any scale of 14 dB per division or
        // less.
        if (magnitude < 1E-07)
        {
            dBBelowRef = 140.0;
        }
        else
        {
            dBBelowRef = refLevel - (Math.Log10(magnitude) * 20.0);
        }
        num = (int) ((dBBelowRef / (10.0 * dbScaleFactor)) * height);
        if (num > height)
        {
            num = height;
        }
        // A level above refLevel makes dBBelowRef negative, which this clamp turns into 0.
        if (num < 0)
        {
            num = 0;
        }
        return num;
    }

    /// <summary>
    /// Maps -180..180 degrees linearly onto 0..height, so 0 degrees lands at height/2; phases
    /// outside that range are not clamped.
    /// </summary>
    internal static int ToDisplayRectPhs(double phase, int height)
    {
        return (int) (((phase + 180.0) * height) / 360.0);
    }

    /// <summary>
    /// Converts seconds to nanoseconds and scales so that scaleFactor ns fills the height. Example:
    /// 5E-09 s, scaleFactor 10 and height 300 give 150. Only the upper end is clamped, so negative
    /// delays return negative offsets.
    /// </summary>
    internal static int ToDisplayRectGD(double groupdelay, int height, int scaleFactor)
    {
        groupdelay = ((groupdelay * 1E+09) / scaleFactor) * height;
        if (groupdelay > height)
        {
            groupdelay = height;
        }
        return (int) groupdelay;
    }

    /// <summary>
    /// Fills Cal from the file chosen in infile and returns true only when the header matches and
    /// all 1024 points were read; each failure shows a message box and returns false. Each Cal
    /// array needs at least 1024 elements.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool LoadCalDataSet(OpenFileDialog infile, CalDataSet Cal)
    {
        int num2;
        FileStream input = null;
        BinaryReader reader = null;
        try
        {
            string version;
            input = new FileStream(infile.FileName, FileMode.Open, FileAccess.Read);
            reader = new BinaryReader(input);
            version = "VNA Calibration Data Set Version 1.0.0";
            // ReadString expects the length-prefixed string that BinaryWriter.Write(string)
            // produces in SaveCalDataSet, and the comparison is exact and case-sensitive.
            if (string.Compare(version, reader.ReadString()) != 0)
            {
                MessageBox.Show("CalDataSet file is incompatible type or version.\n" + '\r' + "Expecting Version 1.0.0", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                reader.Close();
                input.Close();
                return false;
            }
            // Values are interleaved per point, fourteen doubles in this fixed order, so this loop
            // and the one in SaveCalDataSet must change together. A file that ends early throws
            // EndOfStreamException, an IOException, which the second handler reports.
            for (num2 = 0; num2 < 0x400; num2++)
            {
                Cal.EdReal[num2] = reader.ReadDouble();
                Cal.EdImag[num2] = reader.ReadDouble();
                Cal.EsReal[num2] = reader.ReadDouble();
                Cal.EsImag[num2] = reader.ReadDouble();
                Cal.EtReal[num2] = reader.ReadDouble();
                Cal.EtImag[num2] = reader.ReadDouble();
                Cal.ThReal[num2] = reader.ReadDouble();
                Cal.ThImag[num2] = reader.ReadDouble();
                Cal.S11openReal[num2] = reader.ReadDouble();
                Cal.S11openImag[num2] = reader.ReadDouble();
                Cal.S11shortReal[num2] = reader.ReadDouble();
                Cal.S11shortImag[num2] = reader.ReadDouble();
                Cal.S11termReal[num2] = reader.ReadDouble();
                Cal.S11termImag[num2] = reader.ReadDouble();
            }
            return true;
        }
        catch (FileNotFoundException exception1)
        {
            // FileNotFoundException derives from IOException, so its handler must stay ahead of
            // the general one to be reached.
            MessageBox.Show(exception1.Message + "\n\n" + '\r' + "Error trying to read Cal Data Set. The file cannot be found.\n" + '\r' + "Load a valid Fixture Calibration file in order to enable Fixture Calibration.", "Fixture Cal File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }
        catch (IOException exception2)
        {
            MessageBox.Show(exception2.Message + "\n\n" + '\r' + "Error trying to read Cal Data Set:\n" + '\r' + infile.FileName + "\n\n" + '\r' + "Either the file is corrupted or the file version is incompatible.\n" + '\r' + "Try creating a new Fixture Cal file, or Load a valid Fixture Calibration file\n" + '\r' + "in order to enable Fixture Calibration.", "Fixture Cal Data Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early version-mismatch return.
            if (reader != null)
            {
                reader.Close();
            }
            if (input != null)
            {
                input.Close();
            }
        }
    }

    /// <summary>
    /// Writes Cal to the file chosen in outfile in the layout LoadCalDataSet reads; FileMode.Create
    /// replaces an existing file. An IOException is only shown to the user, and the void return
    /// gives the caller no signal of failure.
    /// </summary>
    internal static void SaveCalDataSet(SaveFileDialog outfile, CalDataSet Cal)
    {
        int num2;
        FileStream output = null;
        BinaryWriter writer = null;
        try
        {
            string str;
            output = new FileStream(outfile.FileName, FileMode.Create, FileAccess.Write);
            writer = new BinaryWriter(output);
            str = "VNA Calibration Data Set Version 1.0.0";
            // Written first and length-prefixed; must match the text LoadCalDataSet compares
            // against.
            writer.Write(str);
            for (num2 = 0; num2 < 0x400; num2++)
            {
                writer.Write(Cal.EdReal[num2]);
                writer.Write(Cal.EdImag[num2]);
                writer.Write(Cal.EsReal[num2]);
                writer.Write(Cal.EsImag[num2]);
                writer.Write(Cal.EtReal[num2]);
                writer.Write(Cal.EtImag[num2]);
                writer.Write(Cal.ThReal[num2]);
                writer.Write(Cal.ThImag[num2]);
                writer.Write(Cal.S11openReal[num2]);
                writer.Write(Cal.S11openImag[num2]);
                writer.Write(Cal.S11shortReal[num2]);
                writer.Write(Cal.S11shortImag[num2]);
                writer.Write(Cal.S11termReal[num2]);
                writer.Write(Cal.S11termImag[num2]);
            }
        }
        catch (IOException exception)
        {
            MessageBox.Show(exception.Message, "Error");
        }
        finally
        {
            // Flushes the stream before the writer and stream are closed, on every exit path.
            if (output != null)
            {
                output.Flush();
            }
            if (writer != null)
            {
                writer.Close();
            }
            if (output != null)
            {
                output.Close();
            }
        }
    }

    /// <summary>
    /// Converts dB to a 16-bit linear value with 0 dB at 2895, rounding by adding 0.5 before
    /// truncation. Example: -20 gives 289.5 + 0.5, so 290. Results above 65535 keep only their low
    /// 16 bits.
    /// </summary>
    internal static ushort TxLevLinear(int tranLevel)
    {
        return (ushort) (((uint) ((Math.Pow(10.0, tranLevel / 20.0) * 2895.0) + 0.5)) & 65535);
    }

    /// <summary>
    /// Inverse of TxLevLinear: 290 gives about -19.99 dB, and 0 gives negative infinity.
    /// </summary>
    internal static float dBFromLinear(int DAClevel)
    {
        return ((float) Math.Log10(DAClevel / 2895f)) * 20f;
    }

    /// <summary>
    /// Converts reflection magnitude to SWR and maps SWR - 1 upward from the bottom, with scaledB
    /// SWR units spanning the full height, clamped to 0..height. Example: mag 0.5 gives SWR 3, so
    /// with scaledB 4 and height 200 the result is 200 - 100 = 100; mag 0 gives height.
    /// </summary>
    internal static int ToDisplayAsSWR(double mag, int height, int scaledB)
    {
        int num;
        if (mag > 1.0)
        {
            mag = 1.0;
        }
        // SWR = (1 + mag) / (1 - mag); subtracting one puts a perfect match at zero.
        double swrMinusOne = ((mag + 1.0) / (1.0 - mag)) - 1.0;
        num = height - ((int) ((swrMinusOne / scaledB) * height));
        if (num > height)
        {
            num = height;
        }
        if (num < 0)
        {
            num = 0;
        }
        return num;
    }

    /// <summary>
    /// Returns the median of the first seven elements by bubble-sorting them in place, so the
    /// caller's array comes back reordered and must hold at least seven values. Example:
    /// {5,1,9,3,7,2,8} sorts to {1,2,3,5,7,8,9} and returns 5.
    /// </summary>
    internal static int Median7i(int[] numbers)
    {
        int num;
        // Each pass carries the largest remaining value up to index num2, then shrinks the range
        // by one.
        int num2 = 6;
        do
        {
            num = 1;
            if (1 <= num2)
            {
                do
                {
                    int num3 = num - 1;
                    int num9 = numbers[num3];
                    int num5 = numbers[num];
                    if (num9 > num5)
                    {
                        numbers[num3] = num5;
                        numbers[num] = num9;
                    }
                    num++;
                }
                while (num <= num2);
            }
            num2--;
        }
        while (num2 >= 0);
        return numbers[3];
    }

    /// <summary>
    /// Clamps each endpoint coordinate to the rectangle independently rather than clipping the
    /// segment, so a line that leaves it is drawn with a changed slope and may run along an edge.
    /// Right and Bottom equal X + Width and Y + Height, so points on those edges are kept.
    /// </summary>
    internal static void DrawLineBound(Graphics gr, Rectangle r, Pen pen, int x1, int y1, int x2, int y2)
    {
        if (x1 < r.X)
        {
            x1 = r.X;
        }
        if (x1 > r.Right)
        {
            x1 = r.Right;
        }
        if (x2 < r.X)
        {
            x2 = r.X;
        }
        if (x2 > r.Right)
        {
            x2 = r.Right;
        }
        if (y1 < r.Y)
        {
            y1 = r.Y;
        }
        if (y1 > r.Bottom)
        {
            y1 = r.Bottom;
        }
        if (y2 < r.Y)
        {
            y2 = r.Y;
        }
        if (y2 > r.Bottom)
        {
            y2 = r.Bottom;
        }
        gr.DrawLine(pen, x1, y1, x2, y2);
    }

    /// <summary>
    /// Forwards to the coordinate overload.
    /// </summary>
    internal static void DrawLineBound(Graphics gr, Rectangle r, Pen pen, Point p1, Point p2)
    {
        DrawLineBound(gr, r, pen, p1.X, p1.Y, p2.X, p2.Y);
    }

    /// <summary>
    /// Adds two vectors given as magnitude and phase in degrees by summing their real and imaginary
    /// parts and converting back; the phase comes from Atan2 and lies within -180..180. Example:
    /// (1, 0) plus (1, 90) gives real 1 and imag 1, so magnitude about 1.414 and phase 45.
    /// </summary>
    internal unsafe static void AddPolar(double* mag, double* phase, double magadd, double phaseadd)
    {
        double radians = (*phase * 3.14159265358) / 180.0;
        double radiansAdd = (phaseadd * 3.14159265358) / 180.0;
        double real = (Math.Cos(radians) * *mag) + (Math.Cos(radiansAdd) * magadd);
        double imag = (Math.Sin(radians) * *mag) + (Math.Sin(radiansAdd) * magadd);
        *mag = Math.Sqrt((imag * imag) + (real * real));
        *phase = (Math.Atan2(imag, real) * 180.0) / 3.14159265358;
    }

    /// <summary>
    /// Matches the label exactly and case-sensitively; "Fast" and "30 us" both give 0, and any
    /// unlisted label, null included, falls through to 0.
    /// </summary>
    internal static int MeasureDelayStringToCount(string value)
    {
        if (string.Compare(value, "Fast") == 0)
        {
            return 0;
        }
        if (string.Compare(value, "30 us") == 0)
        {
            return 0;
        }
        if (string.Compare(value, "100 us") == 0)
        {
            return 2;
        }
        if (string.Compare(value, "300 us") == 0)
        {
            return 6;
        }
        if (string.Compare(value, "1 ms") == 0)
        {
            return 0x10;
        }
        if (string.Compare(value, "3 ms") == 0)
        {
            return 0x30;
        }
        if (string.Compare(value, "10 ms") == 0)
        {
            return 160;
        }
        return 0;
    }

    /// <summary>
    /// Float wrappers that compute in double and narrow the result.
    /// </summary>
    internal static float atan2f(float _Y, float _X)
    {
        return (float) Math.Atan2(_Y, _X);
    }

    internal static float sqrtf(float _X)
    {
        return (float) Math.Sqrt((double) _X);
    }

    internal static double abs(double _X)
    {
        return Math.Abs(_X);
    }

    internal static float atan2(float _Y, float _X)
    {
        return (float) Math.Atan2((double) _Y, (double) _X);
    }

    internal static float sqrt(float _X)
    {
        return (float) Math.Sqrt((double) _X);
    }

    /// <summary>
    /// Pins the joined, null-terminated argument bytes, encoded with Encoding.Default, for the
    /// duration of WinMain; Application.Run there returns only when the form closes, so the pointer
    /// stays valid for the whole message loop.
    /// </summary>
    [STAThread]
    internal unsafe static int Main(string[] args)
    {
        fixed (byte* cmdLine = System.Text.Encoding.Default.GetBytes(string.Join(" ", args) + "\0"))
        {
            return WinMain(null, null, (sbyte*) cmdLine, 1);
        }
    }

    /// <summary>
    /// Enables visual styles before any window is created, which it must do for them to apply, then
    /// runs Form1 with the command-line pointer and returns 0 once it closes.
    /// </summary>
    [STAThread]
    internal unsafe static int WinMain(HINSTANCE__* hInstance, HINSTANCE__* hPrevInstance, sbyte* lpCmdLine, int nCmdShow)
    {
        Application.EnableVisualStyles();
        Application.Run(new Form1(lpCmdLine));
        return 0;
    }

    /// <summary>
    /// In-place iterative radix-2 FFT on separate real and imaginary arrays; length must be a power
    /// of two. The forward transform uses negative-angle twiddles and is unscaled, while the
    /// inverse uses positive angles and divides by length, so forward then inverse returns the
    /// input.
    /// </summary>
    internal unsafe static void FFT(double* real, double* imag, int length, [MarshalAs(UnmanagedType.U1)] bool Inverse)
    {
        int index;
        int reversed;
        int bit;
        int bits;
        int span;
        int offset;
        int pair;
        double temp;
        double sign = -1.0;
        if (Inverse)
        {
            sign = 1.0;
        }
        // Bit-reversal permutation: bit starts at the top weight of the index range, and each set
        // low bit of index adds the mirrored weight. Example with length 8: index 1 (001) becomes
        // 4 (100) and index 3 (011) becomes 6 (110).
        for (index = 0; index < length; index++)
        {
            reversed = 0;
            bit = length >> 1;
            bits = index;
            while (bits != 0)
            {
                if ((bits & 1) != 0)
                {
                    reversed += bit;
                }
                bits = bits >> 1;
                bit = bit >> 1;
            }
            // Swapping only when reversed exceeds index keeps each pair from being swapped back.
            if (reversed > index)
            {
                temp = real[reversed];
                real[reversed] = real[index];
                real[index] = temp;
                temp = imag[reversed];
                imag[reversed] = imag[index];
                imag[index] = temp;
            }
        }
        // Each stage merges transforms of size span into size 2*span; angle is plus or minus
        // pi/span, the step between twiddle factors at this stage.
        for (span = 1; span < length; span = span * 2)
        {
            double angle = (sign * Math.PI) / span;
            double stepSin = Math.Sin(angle);
            double stepCos = Math.Cos(angle);
            double wReal = 1.0;
            double wImag = 0.0;
            for (offset = 0; offset < span; offset++)
            {
                // Butterfly: the element span positions away is rotated by the twiddle w to give
                // t, then the pair becomes index + t and index - t.
                for (index = offset; index < length; index += span * 2)
                {
                    pair = index + span;
                    double tReal = (real[pair] * wReal) - (wImag * imag[pair]);
                    double tImag = (real[pair] * wImag) + (wReal * imag[pair]);
                    real[pair] = real[index] - tReal;
                    imag[pair] = imag[index] - tImag;
                    real[index] = real[index] + tReal;
                    imag[index] = tImag + imag[index];
                }
                // Advances w by one angle step through complex multiplication with (stepCos,
                // stepSin) instead of calling Sin and Cos per offset; temp keeps the old real part
                // needed for the imaginary update.
                temp = wReal;
                wReal = (wReal * stepCos) - (wImag * stepSin);
                wImag = (temp * stepSin) + (wImag * stepCos);
            }
        }
        if (Inverse)
        {
            double divisor = length;
            for (index = 0; index < length; index++)
            {
                real[index] = real[index] / divisor;
                imag[index] = imag[index] / divisor;
            }
        }
    }

    /// <summary>
    /// Fills nine pointer slots with blocks from the native allocator; each block must be released
    /// through DestroyHelper, which frees exactly these slots. Slot 6 gets 0x800 bytes and slot 7
    /// gets 0x100, so the two assignments are not in slot order. Slot 8 is never set here and is
    /// never freed there.
    /// </summary>
    internal unsafe static Helper* ConstructHelper(Helper* helper)
    {
        ((void**) helper)[0] = @new(4);
        ((void**) helper)[1] = @new(4);
        ((void**) helper)[2] = @new(0x12);
        ((void**) helper)[3] = @new(6);
        ((void**) helper)[4] = @new(4);
        ((void**) helper)[5] = @new(0x400);
        ((void**) helper)[7] = @new(0x100);
        ((void**) helper)[6] = @new(0x800);
        ((void**) helper)[9] = @new(4);
        return helper;
    }

    /// <summary>
    /// Leaves the helper block itself allocated; DeleteHelper decides whether to free it as well.
    /// </summary>
    internal unsafe static void DestroyHelper(Helper* helper)
    {
        delete(((void**) helper)[0]);
        delete(((void**) helper)[1]);
        delete(((void**) helper)[2]);
        delete(((void**) helper)[3]);
        delete(((void**) helper)[4]);
        delete(((void**) helper)[5]);
        delete(((void**) helper)[7]);
        delete(((void**) helper)[6]);
        delete(((void**) helper)[9]);
    }

    /// <summary>
    /// Runs DestroyHelper, then also frees the helper block when bit 0 of flags is set; the
    /// returned pointer equals helper either way, so it must not be dereferenced after a freeing
    /// call.
    /// </summary>
    internal unsafe static void* DeleteHelper(Helper* helper, uint flags)
    {
        DestroyHelper(helper);
        if ((flags & 1) != 0)
        {
            delete(helper);
        }
        return helper;
    }
}
