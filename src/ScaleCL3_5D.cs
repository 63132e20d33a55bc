using System.Runtime.InteropServices;

namespace PelbeTec
{
    /// <summary>
    /// The dynamic-memory variant of ScalePrimer5: a long PLU text goes out split over up to four
    /// frames.
    /// </summary>
    [ComVisible(false)]
    public class ScaleCL3_5D : ScalePrimer5
    {
        public ScaleCL3_5D()
        {
            DynamicMemory = true;
        }
    }
}
