using System;

namespace PelbeTec
{
    /// <summary>
    /// The Ishida WM-Nano takes the same frames and reply as the CWM-4000, but its commodity name
    /// is laid out by ProdFormatter.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ScaleWM_Nano : ScaleCWM4
    {
        private ProdFormatter m_prodFormatter = new ProdFormatter();

        /// <summary>
        /// Only the name is laid out. MakeCommodityName wraps it in double quotes, which are cut
        /// off here because FieldContainer adds its own.
        /// </summary>
        protected override string CreateCommonName(string stName, string stShelfLife_, string stIngred)
        {
            string stCommonName = m_prodFormatter.MakeCommodityName(stName);
            return stCommonName.Substring(1, stCommonName.Length - 2);
        }
    }
}
