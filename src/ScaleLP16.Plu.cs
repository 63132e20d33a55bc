using System.IO;
using System.Text;
using System;

namespace PelbeTec
{
    public partial class ScaleLP16
    {
        // 1.0
        byte[] CreatePluDataLP16(UInt32 number, UInt32 price, UInt32 item, UInt32 msgN, UInt32 life, UInt32 tare,
                                 UInt32 groupCode, string[] names, UInt32 logo, string logoStr)
        {
            using (MemoryStream memoryStream = new MemoryStream(106))
            using (BinaryWriter bw = new BinaryWriter(memoryStream))
            {
                // PLU frame: opcode 0x80, PLU number, price and item code as little-endian
                // UInt32, message number, shelf life, tare and group code as UInt16, then the two
                // names, the logo number as one byte and the logo text. 106 bytes in all.
                bw.Write((byte)0x80);
                bw.Write(number);
                bw.Write(price);
                bw.Write(item);
                bw.Write((UInt16)msgN);
                bw.Write((UInt16)life);
                bw.Write((UInt16)tare);
                bw.Write((UInt16)groupCode);
                AddText28(bw, names[0]);
                AddText28(bw, names[1]);
                bw.Write((byte)logo);
                AddText28(bw, logoStr);

                bw.Flush();
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Writes a 28-byte text field in code page 866 as SendShopName does: cut to 28 characters,
        /// then padded with zero bytes.
        /// </summary>
        void AddText28(BinaryWriter bw, string text)
        {
            if (text.Length > 28)
            {
                text = text.Substring(0, 28);
            }
            byte[] barr = Encoding.GetEncoding(866).GetBytes(text);
            bw.Write(barr);
            for (int i = 0; i < 28 - barr.Length; i++)
            {
                bw.Write((byte)0x00);
            }
        }
    }
}
