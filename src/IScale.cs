/*
 * The COM-visible contract for driving a scale: connection settings, PLU fields, status values and
 * text-layout settings are properties, and the operations are mostly methods that take few or no
 * arguments. A client sets the connection properties, calls Open, fills the plu properties and
 * then calls a send method, reading results back from the status properties afterwards. Its PLU,
 * status and layout members mirror, name for name, the arguments of SenderScaleData's methods,
 * which take the same values as explicit parameters instead.
 */
namespace PelbeTec
{
    using System;

    /// <summary>
    /// The COM face of Scale. CL5000J_SetParamStr stands in for the text overload of
    /// CL5000J_SetParam, because COM has no overloads.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IScale
    {
        void InitParam();
        void CL5000J_SetParamStr(uint n, string value);

        string IP { get; set; }
        int Port { get; set; }
        int Type { get; set; }
        void SetTimeout(int timeout);

        int ResultCode { get; }
        /// <summary>
        /// Weight, price and tare come back as strings, while department and PLU are numbers.
        /// </summary>
        string statusWeight { get; }
        string statusPrice { get; }
        string statusWeightTare { get; }
        bool statusStable { get; }
        uint statusDept { get; }
        uint statusPlu { get; }

        /// <summary>
        /// Each property from pluDept through pluLP16logoNumber matches, by name and order, one of
        /// the 27 parameters of SenderScaleData.SendPLU.
        /// </summary>
        uint pluDept { get; set; }
        uint pluNumber { get; set; }
        uint pluType { get; set; }
        string pluName1 { get; set; }
        string pluName2 { get; set; }
        string pluStrLogo { get; set; }
        uint pluGroupCode { get; set; }
        uint pluItemCode { get; set; }
        uint pluFixedPrice { get; set; }
        uint pluPrice { get; set; }
        uint pluWeightTare { get; set; }
        uint pluDatePack { get; set; }
        uint pluTimePack { get; set; }
        uint pluDateLife { get; set; }
        uint pluTimeLife { get; set; }
        uint pluNumberMsg { get; set; }
        string pluTextMessage { get; set; }
        uint pluNumberLabel { get; set; }
        uint pluNumberBarcode { get; set; }
        uint pluDateCreate { get; set; }
        uint pluTextNumber { get; set; }
        uint pluSYmbol { get; set; }
        uint pluExtPCS { get; set; }
        uint pluExtOrigin { get; set; }
        uint pluExtBar2 { get; set; }
        uint pluExtFixedWeight { get; set; }
        uint pluLP16logoNumber { get; set; }
        /// <summary>
        /// pluArtikul through pluNumberMsg3 line up with the five arguments of
        /// SenderScaleData.SetAdditionalParams, and pluDiscountPrice with SetDiscountPrice.
        /// </summary>
        string pluArtikul { get; set; }
        string pluRollNumber { get; set; }
        string pluPartyNumber { get; set; }
        uint pluNumberMsg2 { get; set; }
        uint pluNumberMsg3 { get; set; }
        uint pluDiscountPrice { get; set; }

        /// <summary>
        /// Program calls Open after setting Type, IP and Port, and pairs it with Close in a finally
        /// block.
        /// </summary>
        void Open();
        void Close();
        void InitData();
        /// <summary>
        /// SendPlu and SendMsg take no arguments; the data they carry is what the plu properties
        /// hold when they are called, as Program sets them first.
        /// </summary>
        void SendPlu();
        void SendMsg();
        void ClearPluAndMsg();
        /// <summary>
        /// SendShopName through SendSettingsLabelBarcode have the same names and arguments as the
        /// SenderScaleData methods.
        /// </summary>
        void SendShopName(uint shopNumber, string name1, string name2orAddress, string name3telnumber);
        void SendDateTime(uint year, uint month, uint day, uint hour, uint min, uint sec);
        void SendSpeedkey(uint SpeedkeyNumber, uint SpeedkeyType, uint keyNumber, uint pluNum);
        void SendSettingsLabelBarcode(uint GlobalLabel, uint GlobalBarcode, bool CLGlobalLabelHasPriority, uint CLLabelLengthInMM, uint CLTotalLabel, bool CLLabelInvert);
        /// <summary>
        /// The CL5000J_, CL7200S_ and LP16_ members have no counterpart in SenderScaleData.
        /// </summary>
        void CL5000J_SetParam(uint paramNumber, uint Value);
        string CL5000J_GetParam(uint paramNumber);
        /// <summary>
        /// Unlike ReadCurrentStatus, this returns its result as a ScaleCL5J.StatusInfo value.
        /// </summary>
        ScaleCL5J.StatusInfo CL5000J_ReadStatus();
        void CL5000J_DeletePlu(uint dept, uint plu);
        Boolean CL7200S_SendImage(uint uiDept, uint uiPlu, string stImageFileName);
        void CL5000J_SendLabel(string filename);
        /// <summary>
        /// It takes and returns nothing; its results are read back through the status properties,
        /// as Program does.
        /// </summary>
        void ReadCurrentStatus();
        void LP16_SetSettings(uint dept, uint label, uint barcode, uint adjust, bool priceEdit, bool priceEditSave, bool printPluNumber, bool printGroup, bool printDatePack, bool printLife, bool printLabelNumber, bool printTimePack, uint weightAutoPrint);
        void CL5000J_SendBarcode(uint barcodeNumber, uint barcodeType, string Value);
        void CL5000J_SendSaleMessage(uint saleMessageNumber, string Value);
        void CL5000J_SendScrollMessage(uint scrollMessageNumber, string Value);
        void CL5000J_SendOrigin(uint originNumber, string Value);
        void CL5000J_SendPCS(uint pcsNumber, string Value);

        /// <summary>
        /// These properties and IShidaFontAttrs carry the same seven values, in the same order, as
        /// SenderScaleData.SetIShidaFontAttrs.
        /// </summary>
        bool m_blDoTextLayout { get; set; }
        int m_iIShidaNameFontSize { get; set; }
        int m_iIShidaNameRows { get; set; }
        int m_iIShidaNameCols { get; set; }
        int m_iIShidaIngredFontSize { get; set; }
        int m_iIShidaIngredRows { get; set; }
        int m_iIShidaIngredCols { get; set; }
        void IShidaFontAttrs(bool blDoTextLayout, int iNameFontSize, int iNameRows, int iNameCols, int iIngredFontSize, int iIngredRows, int iIngredCols);
    }
}
