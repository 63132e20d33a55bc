using System;

namespace PelbeTec
{
    public class ProdFormatter
    {
        // Класс для работы с текстом коммерческих весов. Для форматирования текста перед печатью.
        private bool blDebugFlag = false;       // флаг печати с отладкой    
        LogDEBUG m_logDebug = null;
        public void PassDEBUG(LogDEBUG logDEBUG)
        {
            m_logDebug = logDEBUG;
        }

        protected enum FontSize
        {
            fs14x07 = 3,
            fs20x10 = 8,
            fs30x15 = 13,
            fsUnspecified = 0
        }
        /// <summary>
        /// These settings are static, so SetFontAttrs on one instance changes the layout for every
        /// ProdFormatter.
        /// </summary>
        private static int iF14x07Symb = 45;      // количество символов на строке до переноса при печати 14x7
        private static int iF14x07Lines = 4;      // максимальное количество строк для печати 14x7
        private static int iF20x10Symb = 33;      // количество символов на строке до переноса при печати 20x10
        private static int iF20x10Lines = 3;      // максимальное количество строк для печати 20x10
        private static int iF30x15Symb = 23;      // количество символов на строке до переноса при печати 30x15
        private static int iF30x15Lines = 2;      // максимальное количество строк для печати 30x15
        private static int m_iAutoFormatText = 1; // 0 - не использовать Автоперенос Товаров, 1 - использовать Автоперенос Товаров

        // ==========================
        // служебные
        // ==========================
        protected static int CharsInLine(FontSize fs)
        {
            // вычисление длины символьной строки для конкретного шрифта
            int chs = 0;
            switch (fs)
            {
                case FontSize.fs14x07: chs = 45; break;     // кол-во символов в строке на таком шрифте
                case FontSize.fs20x10: chs = 33; break;     // кол-во символов в строке на таком шрифте
                case FontSize.fs30x15: chs = 23; break;     // кол-во символов в строке на таком шрифте
                default: chs = 45; break;
            }
            return (chs);
        }

        // добавление пробелов до указанной длины в конкретную строку iRange - нужная длина строки, stData - исходная строка
        protected static string StretchLine2Range(int iRange, string stData)
        {
            string stReturnData = "";
            int ch;
            int cix;
            // nAdds counts from the trimmed length, but the pad loop works on the untrimmed copy,
            // because TrimStart/TrimEnd with an empty char array still strip whitespace; e.g.
            // range 33 and "ab cd" (5 chars) gives 28 spaces to add.
            int nAdds = iRange - stData.Trim().Length;
            bool blReverse = false;
            bool blRet = false;

            stReturnData = stData.TrimStart(new char[] { }).TrimEnd(new char[] { });
            // Padding only goes next to spaces that are already there, so a line with no space is
            // returned as is and can stay shorter than iRange.
            for (cix = 0; cix < stReturnData.Length; cix++)
            {
                if (stReturnData[cix] == ' ')
                {
                    blRet = true;
                }
            }
            if (blRet == true)
            {
                // пробелы добавляются только к уже имеющимся пробелам, попеременно с начала и с конца строки
                ch = stReturnData.Length;
                // If nAdds is zero or negative (line already full or too long), the string is
                // returned trimmed and nothing is added.
                if (nAdds > 0)
                {
                    // Each outer pass walks the line once forward and then once backward, so the
                    // added spaces spread out from both ends instead of piling up on one gap.
                    do
                    {
                        if (blReverse == false)
                        {
                            cix = 0;
                        }
                        else
                        {
                            cix = stReturnData.Length - 1;
                        }
                        do
                        {
                            if (blReverse == false)
                            {
                                if (cix < ch)
                                {
                                    if (cix > 0)
                                    {
                                        // On the forward walk a space goes in before the space
                                        // that ends a gap, so the gap grows by one and the word
                                        // after it moves right.
                                        if (stReturnData[cix - 1] == ' ' && stReturnData[cix] != ' ')
                                        {
                                            blRet = true;
                                            stReturnData = stReturnData.Insert(cix - 1, " ");
                                            nAdds--;
                                            if (nAdds == 0)
                                            {
                                                break;
                                            }
                                            // This extra step jumps over the space just inserted,
                                            // so the same gap is not widened twice in one pass.
                                            cix++;  // след. символ - пробел
                                        }
                                    }
                                    cix++;
                                }
                                else
                                {
                                    break;
                                }

                            }
                            else
                            {
                                if (cix >= 0)
                                {
                                    if (cix < stReturnData.Length - 1)
                                    {
                                        // On the backward walk a space goes in right after a word
                                        // that a space follows, which widens the same gaps from
                                        // the right side.
                                        if (stReturnData[cix + 1] == ' ' && stReturnData[cix] != ' ')
                                        {
                                            stReturnData = stReturnData.Insert(cix + 1, " ");
                                            nAdds--;
                                            if (nAdds == 0)
                                            {
                                                break;
                                            }
                                            cix--;  // пред. символ - пробел
                                        }
                                    }
                                    cix--;
                                }
                                else
                                {
                                    break;
                                }
                            }
                        } while (true);
                        if (nAdds == 0)
                        {
                            break;
                        }
                        else if (blReverse == false)
                        {
                            // blRet is true whenever the line has a space, so the forward pass
                            // always hands over to the backward pass and the loop only ends when
                            // nAdds reaches zero; a line of spaces only has no word edges for this
                            // to work on.
                            if (blRet)
                            {
                                blReverse = true;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            blReverse = false;
                        }
                    } while (true);
                }
            }
            return (stReturnData);
        }

        // ==========================
        // iAutoFormatText - не использовать/использовать Автоперенос Товаров
        // i14x07Symb - кол-во символов при печати 14x7
        // i14x07Lines - кол-во строк при печати 14x7
        // i20x10Symb - кол-во символов при печати 20x10
        // i20x10Lines - кол-во строк при печати 20x10
        // i30x15Symb - кол-во символов при печати 30x15
        // i30x15Lines - кол-во строк при печати 30x15
        public void SetFontAttrs(int i14x07Symb, int i14x07Lines,
            int i20x10Symb, int i20x10Lines, int i30x15Symb,
            int i30x15Lines, int iAutoFormatText)
        {
            // установка параметров печати
            if ((i14x07Symb >= 10) && (i14x07Symb <= CharsInLine(FontSize.fs14x07)))
            {
                iF14x07Symb = i14x07Symb;
            }

            // Line counts are accepted from 1 to 10; anything else keeps the previous setting.
            if ((i14x07Lines >= 1) && (i14x07Lines <= 10))
            {
                iF14x07Lines = i14x07Lines;
            }

            if ((i20x10Symb >= 10) && (i20x10Symb <= CharsInLine(FontSize.fs20x10)))
            {
                iF20x10Symb = i20x10Symb;
            }

            if ((i20x10Lines >= 1) && (i20x10Lines <= 10))
            {
                iF20x10Lines = i20x10Lines;
            }

            if ((i30x15Symb >= 10) && (i30x15Symb <= CharsInLine(FontSize.fs30x15)))
            {
                iF30x15Symb = i30x15Symb;
            }

            if ((i30x15Lines >= 1) && (i30x15Lines <= 10))
            {
                iF30x15Lines = i30x15Lines;
            }

            // Unlike the other settings this one is taken without a range check; any value above 0
            // turns on word wrap.
            m_iAutoFormatText = iAutoFormatText; // AutoFormatText - не использовать/использовать Автоперенос Товаров
        }

        public string MakeCommodityName(string stDataBuff)
        {
            // создание товарной строки для печати из строки, пришедшей из прайса
            char ch14x7 = (char)FontSize.fs14x07;
            char ch20x10 = (char)FontSize.fs20x10;
            char ch = ' ';
            int ix;       // счетчик по всему буферу
            int j;        // первый символ отрезка строки
            int cix;      // последний символ отрезка строки
            int iSpaceBeg;
            int cx;     // счетчик идущих подряд пробелов
            int hx;     // для поиска пробела при переносе
            int nCharsInLine = 0;    // для расчета шрифта
            int nTotalChars = 0;     // количество символов всего без разбивки
            int iLocFontSize = iF14x07Symb;     // количество символов в строке при печати 14x7
            int iLineSize = 0;       // количество символов в текущем отрезке
            int iSpaceCounter = 0;
            int iLineCounter = 0;
            int ixx = 0;
            bool blCRLF = false;
            bool blOk = false;
            bool blSkipSpace = false;
            bool blWasBreak = false;
            bool blNewLine = false;
            bool blFlag_AutoFormatText = false;
            FontSize fs = FontSize.fsUnspecified;
            string stLine = "";
            string stBufLocal = "";
            string sttRet = "";

            // A name shorter than 3 chars gets a fixed placeholder line, because the code below
            // always reads the first two chars as font codes and cuts them off.
            if (stDataBuff.Length < 3)
            {
                sttRet = "\"\\x0d\\x03 ---\"";
            }
            else
            {
                // убираем лишние пробелы из имени товара перед печатью
                cx = 0;
                // The loop keeps only the first space of any run, and puts a space after ';', ','
                // or '.' when the next char is not already a space.
                for (cix = 0; cix < stDataBuff.Length; cix++)
                {
                    ch = stDataBuff[cix];
                    if (ch == ' ')
                    {
                        cx++;
                    }
                    else
                    {
                        cx = 0;
                    }
                    if (cx <= 1)
                    {
                        if (ch == ';' || ch == ',' || ch == '.')
                        {
                            if (cix < stDataBuff.Length - 1)
                            {
                                if (stDataBuff[(cix + 1)] != ' ')
                                {
                                    blSkipSpace = true;
                                }
                            }
                        }
                        stBufLocal = stBufLocal + ch;
                        if (blSkipSpace)
                        {
                            stBufLocal = stBufLocal + ' ';
                            blSkipSpace = false;
                        }
                    }
                }

                // приведение всех кавычек к одному формату
                iSpaceBeg = 0;
                cix = 0;
                for (ix = 0; ix < stBufLocal.Length; ix++)
                {
                    ch = stBufLocal[ix];
                    // Only the first 0x0d after the first two chars counts as the line break and
                    // is stored as '|'; later ones are dropped, and the index of the first one is
                    // kept in iSpaceBeg.
                    if ((ix > 1) && (ch == 0x0d) && (blCRLF != false))
                    {
                        // повтор 0x0d - не обрабатываем
                        blOk = true;
                    }
                    else
                    {
                        if ((ix > 1) && (ch == 0x0d) && (blCRLF == false))
                        {
                            // первый 0x0d - запоминаем место разрыва строки
                            blOk = true;
                            blCRLF = true;
                            iSpaceBeg = ix;
                            ch = '|';
                        }
                        // Double quotes become backquotes, because the result is wrapped in double
                        // quotes and a quote inside it would end the string early.
                        if (ch == '"')
                        {
                            ch = '`';
                        }
                        stLine = stLine + ch;
                    }
                }
                // ---
                if (blOk)
                {
                    // если есть символы шрифтов, записываем их в формат
                    fs = (FontSize)stLine[0];
                    switch (fs)
                    {
                        case FontSize.fs14x07:
                        case FontSize.fs20x10:
                        case FontSize.fs30x15:
                            {
                                ch14x7 = (char)fs;
                                nCharsInLine = CharsInLine(fs);
                            }
                            break;
                        default:
                            {
                                ch14x7 = (char)FontSize.fs14x07;
                                // An unknown first code falls back to 14x07, and CharsInLine
                                // returns 45 for it.
                                nCharsInLine = CharsInLine(fs);
                            }
                            break;
                    }
                    fs = (FontSize)stLine[1];
                    switch (fs)
                    {
                        case FontSize.fs14x07:
                        case FontSize.fs20x10:
                            {
                                ch20x10 = (char)fs;
                            }
                            break;
                        default:
                            {
                                ch20x10 = (char)FontSize.fs14x07;
                            }
                            break;
                    }

                    // The second font's configured width: 20x10 or 14x07.
                    iLocFontSize = (ch20x10 == (char)FontSize.fs20x10) ? iF20x10Symb : iF14x07Symb;
                }
                else
                {
                    // варианты без символов шрифтов	
                    fs = FontSize.fs14x07;
                    ch14x7 = (char)fs;
                    nCharsInLine = CharsInLine(FontSize.fs14x07);
                    ch20x10 = ch14x7;
                    iLocFontSize = iF14x07Symb;     
                }

                // The first two chars are cut off when they are font codes: always with a break,
                // and without one when the name starts with a control char.
                if (blOk || stLine[0] < ' ')
                {
                    stLine = stLine.Substring(2);   // отбрасываем первые два символа (символы шрифтов)
                    // This shifts the break index to match the cut string; with no break iSpaceBeg
                    // goes from 0 to -2, so the iSpaceBeg == 0 and > 0 tests both treat it as no
                    // break.
                    iSpaceBeg = iSpaceBeg - 2;
                }

                sttRet = "\"";

                nTotalChars = stLine.Length;  // количество символов всего без разбивки

                blFlag_AutoFormatText = false;
                do
                {
                    // With no break every line uses the second font code and the configured width
                    // iF14x07Symb.
                    if (iSpaceBeg == 0)
                    {
                        // разрыва строки нет - печатаем вторым шрифтом
                        ch = ch20x10;
                        iLineSize = iLocFontSize;
                    }
                    else
                    {
                        // после разрыва строки печатаем вторым шрифтом
                        if (ixx >= (iSpaceBeg - 1))
                        {
                            ch = ch20x10;
                            iLineSize = iLocFontSize;
                        }
                        else
                        {
                            ch = ch14x7;
                            iLineSize = nCharsInLine;
                        }
                    }
                    j = ixx;    // первый символ отрезка строки
                    // cix is the last char of the segment before word wrap; e.g. j = 0 and width
                    // 45 gives cix = 44, and word wrap looks one char further for a space.
                    cix = j + iLineSize - 1; // последний символ отрезка строки - стандартная схема

                    // The segment that reaches the end of the text is the last one, unless the
                    // break is still ahead: blWasBreak ends the loop after it is printed, and it
                    // is not padded.
                    if ((cix >= nTotalChars - 1) && (iSpaceBeg <= j))
                    {
                        if (j >= nTotalChars)
                        {
                            break;
                        }
                        else
                        {
                            cix = nTotalChars - 1;
                            blWasBreak = true;
                        }
                    }
                    else
                    {
                        if (iSpaceBeg > 0)
                        {
                            if (cix >= (iSpaceBeg - 1))
                            {
                                if (j > (iSpaceBeg - 1))
                                {
                                    ixx = cix + 1;
                                    blFlag_AutoFormatText = true;
                                }
                                else
                                {
                                    // отрезок заканчивается на месте разрыва строки
                                    cix = iSpaceBeg - 1;
                                    ixx = iSpaceBeg + 1;
                                    blNewLine = true;
                                }
                            }
                            else
                            {
                                ixx = cix + 1;
                            }
                        }
                        else
                        {
                            ixx = cix + 1;
                            blFlag_AutoFormatText = true;
                        }
                    }
					
                    // естественный перенос строки по пробелу
                    if (!blNewLine && cix != nTotalChars - 1 && m_iAutoFormatText > 0)
                    {
                        iSpaceCounter = 0;
                        for (hx = cix + 1; hx >= j; hx--)
                        {
                            if (stLine[hx] == ' ')
                            {
                                iSpaceCounter = hx;
                                break;
                            }
                        }
                        if (iSpaceCounter > 0)
                        {
                            cix = iSpaceCounter;
                            ixx = iSpaceCounter + 1;
                        }
                    }
                    // ---
                    if (!blWasBreak)
                    {
                        // не последний отрезок строки
                        if (j < cix)
                        {
                            stBufLocal = stLine.Substring(j, Math.Abs(cix - j) + 1);
                            if (iSpaceBeg > 0)
                            {
                                // Text before the break is printed as it is; segments after the
                                // break and all segments of an unbroken name are padded to the
                                // line width.
                                if ((j < iSpaceBeg) && (cix < iSpaceBeg))
                                {
                                    // Every line starts with the literal text \x0d and the font
                                    // code as two hex digits, plus a space, e.g. font 8 gives
                                    // "\x0d\x08 ".
                                    sttRet = sttRet + "\\x0d\\x" + String.Format("{0:x02}", (int)ch) + " " + stBufLocal;
                                }
                                else
                                {
                                    sttRet = sttRet + "\\x0d\\x" + String.Format("{0:x02}", (int)ch) + " " + StretchLine2Range(iLineSize, stBufLocal);
                                }
                            }
                            else
                            {
                                // первая строка
                                sttRet = sttRet + "\\x0d\\x" + String.Format("{0:x02}", (int)ch) + " " + StretchLine2Range(iLineSize, stBufLocal);
                            }
                            // Only segments cut by width (not by the break) count toward the line
                            // limit.
                            if (blFlag_AutoFormatText)
                            {
                                iLineCounter++;
                            }
                        }
                    }
                    else
                    {
                        // последний отрезок строки
                        if (j <= cix)
                        {
                            sttRet = sttRet + "\\x0d\\x" + String.Format("{0:x02}", (int)ch) + " " + stLine.Substring(j, Math.Abs(cix - j) + 1);
                            if (blFlag_AutoFormatText)
                            {
                                iLineCounter++;
                            }
                        }
                    }
                    // When the number of width-wrapped lines reaches iF14x07Lines the rest of the
                    // name is dropped; this limit is used for every font.
                    if (iF14x07Symb > 0 && iF14x07Lines > 0)
                    {
                        if ((blFlag_AutoFormatText) && (!blNewLine) && (iLineCounter == iF14x07Lines))
                        {
                            blWasBreak = true;
                        }
                    }
                    if (blNewLine)
                    {
                        // After the line ended by the break, one more line with font code 03 is
                        // added.
                        sttRet = sttRet + "\\x0d\\x03  ";
                        blNewLine = false;
                    }
                } while (blWasBreak == false);
                sttRet = sttRet + "\"";
            }
            return (sttRet);
        }
    }
}
