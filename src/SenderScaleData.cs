/*
 * The per-model contract for getting data onto a scale and reading its state back. An
 * implementation is given the stream it writes to and a debug sink from outside. It is then asked
 * to send PLU records, messages, shop names, clock settings, speed keys and label settings, or to
 * report the current status. Values beyond SendPLU's fixed argument list, such as additional PLU
 * texts, a discount price and Ishida font layout, arrive through their own setter calls rather
 * than as send arguments.
 */
using System;
using System.IO;

namespace PelbeTec
{
    /// <summary>
    /// One sender per scale model. Scale keeps them in senderScale, hands each the open stream and
    /// the debug sink, and calls the chosen one for every operation.
    /// </summary>
    public interface SenderScaleData
    {
        /// <summary>
        /// Nothing in this interface opens or closes the stream; it is only set and read.
        /// </summary>
        Stream stream { get; set; }

        void PassDEBUG(LogDEBUG logDEBUG);

        void SetAdditionalParams(string stArtikul, string stRollNumber, string stPartyNumber, uint uiNumberMsg2, uint uiNumberMsg3);
        void SetDiscountPrice(uint uiDiscountPrice);
        void SetIShidaFontAttrs(bool blDoTextLayout, int iNameFontSize, int iNameRows, int iNameCols, int iIngredFontSize, int iIngredRows, int iIngredCols);

        /// <summary>
        /// SendPLU and SendMSG take the same 27 arguments in the same order, so one set of field
        /// values can be passed to either.
        /// </summary>
        void SendPLU(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType,
                     String pluName1, String pluName2, String pluStrLogo,
                     UInt32 pluGroupCode, UInt32 pluItemCode, UInt32 pluFixedPrice, UInt32 pluPrice,
                     UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack,
                     UInt32 pluDateLife, UInt32 pluTimeLife,
                     UInt32 pluNumberMsg, String pluTextMessage, UInt32 pluNumberLabel,
                     UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol,
                     UInt32 pluExtPCS, UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight,
                     UInt32 pluLP16logoNumber);

        void SendMSG(UInt32 pluDept, UInt32 pluNumber, UInt32 pluType,
                     String pluName1, String pluName2, String pluStrLogo,
                     UInt32 pluGroupCode, UInt32 pluItemCode, UInt32 pluFixedPrice, UInt32 pluPrice,
                     UInt32 pluWeightTare, UInt32 pluDatePack, UInt32 pluTimePack,
                     UInt32 pluDateLife, UInt32 pluTimeLife,
                     UInt32 pluNumberMsg, String pluTextMessage, UInt32 pluNumberLabel,
                     UInt32 pluNumberBarcode, UInt32 pluDateCreate, UInt32 pluTextNumber, UInt32 pluSYmbol,
                     UInt32 pluExtPCS, UInt32 pluExtOrigin, UInt32 pluExtBar2, UInt32 pluExtFixedWeight,
                     UInt32 pluLP16logoNumber);

        /// <summary>
        /// Takes no department or number, unlike SendPLU.
        /// </summary>
        void ClearPluAndMsg();

        void SendShopName(UInt32 shopNumber, string name1, string name2orAddress, string name3telnumber);
        void SendDateTime(UInt32 year, UInt32 month, UInt32 day, UInt32 hour, UInt32 min, UInt32 sec);
        void SendSpeedkey(UInt32 SpeedkeyNumber, UInt32 SpeedkeyType, UInt32 keyNumber, UInt32 pluNumber);
        void SendSettingsLabelBarcode(UInt32 GlobalLabel, UInt32 GlobalBarcode,
                                      Boolean CLGlobalLabelHasPriority, UInt32 CLLabelLengthInMM,
                                      UInt32 CLTotalLabel, Boolean CLLabelInvert);

        /// <summary>
        /// The status comes back through six out parameters: weight, price and tare as text,
        /// stability as a flag, and department and PLU as numbers. IScale exposes the same six as
        /// its status properties.
        /// </summary>
        void ReadCurrentStatus(out string statusWeight, out string statusPrice, out string statusWeightTare,
                               out Boolean statusStable, out UInt32 statusDept, out UInt32 statusPlu);
    }
}
