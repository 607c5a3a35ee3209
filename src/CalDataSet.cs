/*
 * Holds one fixture calibration as fourteen 1024-entry double arrays, with real and imaginary
 * halves side by side. Form1 keeps one instance, and the tests fill, save and load it back.
 */
namespace VNAR3
{
    /// <summary>
    /// Fixture calibration: fourteen arrays of 1024 entries, read and written by
    /// Module1.LoadCalDataSet and Module1.SaveCalDataSet.
    /// </summary>
    internal class CalDataSet
    {
        /// <summary>
        /// Each array is allocated at construction with 0x400 = 1024 slots. The tests reach these
        /// fields by reflection, so an added field changes what their round trip compares.
        /// </summary>
        internal double[] EdReal = new double[0x400];
        internal double[] EdImag = new double[0x400];
        internal double[] EsReal = new double[0x400];
        internal double[] EsImag = new double[0x400];
        internal double[] EtReal = new double[0x400];
        internal double[] EtImag = new double[0x400];
        internal double[] ThReal = new double[0x400];
        internal double[] ThImag = new double[0x400];
        internal double[] S11openReal = new double[0x400];
        internal double[] S11openImag = new double[0x400];
        internal double[] S11shortReal = new double[0x400];
        internal double[] S11shortImag = new double[0x400];
        internal double[] S11termReal = new double[0x400];
        internal double[] S11termImag = new double[0x400];
    }
}
