using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace PelbeTec
{
	/// <summary>
	/// Driver for the Ishida CWM-4000: only SendPLU is supported, and every other operation throws
	/// ScaleCWM4Exception. The stream must be set, and PassDEBUG called, before SendPLU, because
	/// CreateCommonName writes to the debug log without a null check.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class ScaleCWM4 : SenderScaleData
	{
		public Stream stream { get; set; }

		private LogDEBUG m_logDebug;
		private UInt32 m_uiDiscountPrice = 0;
		private bool m_blDoTextLayout;
		private int m_iIShidaNameFontSize;
		private int m_iIShidaNameRows;
		private int m_iIShidaNameCols;

		//параметры для шрифтов продукта
		private int m_iIShidaIngredFontSize;
		private int m_iIShidaIngredRows;
		private int m_iIShidaIngredCols;


		/// <summary>
		/// Must be called before SendPLU, since CreateCommonName logs through this object.
		/// </summary>
		public void PassDEBUG(LogDEBUG logDEBUG)
		{
			m_logDebug = logDEBUG;
		}

		public void SetAdditionalParams(string stArtikul, string stRollNumber, string stPartyNumber, uint uiNumberMsg2, uint uiNumberMsg3)
		{

		}

		/// <summary>
		/// Zero means no discount: SendPLU then writes 0 to fields 62 and 63. Any other value
		/// writes discount type 4 and this value.
		/// </summary>
		public void SetDiscountPrice(UInt32 uiDiscountPrice)
		{
			m_uiDiscountPrice = uiDiscountPrice;
		}
	
		/// <summary>
		/// Stored settings used by AddFontToStr. Font sizes are indexes into its font table and are
		/// clamped to 0..11. Rows cap how many lines are emitted, cols give the line width in
		/// characters, and blDoTextLayout turns on width justification for ingredients.
		/// </summary>
		public void SetIShidaFontAttrs(bool blDoTextLayout, int iNameFontSize, int iNameRows, int iNameCols, int iIngredFontSize, int iIngredRows, int iIngredCols)
		{
			m_blDoTextLayout = blDoTextLayout;
			m_iIShidaNameFontSize = iNameFontSize;
			m_iIShidaNameRows = iNameRows;
			m_iIShidaNameCols = iNameCols;

			m_iIShidaIngredFontSize = iIngredFontSize;
			m_iIShidaIngredRows = iIngredRows;
			m_iIShidaIngredCols = iIngredCols;
		}


		public void SendPLU(
			UInt32 pluDept,
			UInt32 pluNumber,
			UInt32 pluType,

			string pluName1,
			string pluName2,
			string pluStrLogo,

			UInt32 pluGroupCode,
			UInt32 pluItemCode,

			UInt32 pluFixedPrice,
			UInt32 pluPrice,
			UInt32 pluWeightTare,

			UInt32 pluDatePack,
			UInt32 pluTimePack,
			UInt32 pluDateLife,
			UInt32 pluTimeLife,

			UInt32 pluNumberMsg,
			string pluTextMessage,

			UInt32 pluNumberLabel,
			UInt32 pluNumberBarcode,
			UInt32 pluDateCreate,
			UInt32 pluTextNumber,
			UInt32 pluSYmbol,

			UInt32 pluExtPCS,
			UInt32 pluExtOrigin,
			UInt32 pluExtBar2,
			UInt32 pluExtFixedWeight,
			UInt32 pluLP16logoNumber
			)

		{
			SendPluCWM4(
				pluDept, pluNumber, pluType,
				pluName1, pluName2, pluStrLogo,
				pluGroupCode, pluItemCode,
				pluFixedPrice, pluPrice, pluWeightTare,
				pluDatePack, pluTimePack, pluDateLife, pluTimeLife,
				pluNumberMsg, pluTextMessage,
				pluNumberLabel, pluNumberBarcode, pluDateCreate, pluTextNumber, pluSYmbol,
				pluExtPCS, pluExtOrigin, pluExtBar2, pluExtFixedWeight, pluLP16logoNumber
				);
		}

		public void SendMSG(
			UInt32 pluDept,
			UInt32 pluNumber,
			UInt32 pluType,

			string pluName1,
			string pluName2,
			string pluStrLogo,

			UInt32 pluGroupCode,
			UInt32 pluItemCode,

			UInt32 pluFixedPrice,
			UInt32 pluPrice,
			UInt32 pluWeightTare,

			UInt32 pluDatePack,
			UInt32 pluTimePack,
			UInt32 pluDateLife,
			UInt32 pluTimeLife,

			UInt32 pluNumberMsg,
			string pluTextMessage,

			UInt32 pluNumberLabel,
			UInt32 pluNumberBarcode,
			UInt32 pluDateCreate,
			UInt32 pluTextNumber,
			UInt32 pluSYmbol,

			UInt32 pluExtPCS,
			UInt32 pluExtOrigin,
			UInt32 pluExtBar2,
			UInt32 pluExtFixedWeight,
			UInt32 pluLP16logoNumber
			)
		{
			// Создание ошибки и т.д.

			throw CreateException("Ishida CWM-4000", "This model not supported send msg");
		}

		public void ClearPluAndMsg()
		{
			throw CreateException("Ishida CWM-4000", "This model not supported clear all plu");
		}

		public ScaleCWM4Exception CreateException(string model, string error)
		{
			return new ScaleCWM4Exception("PelbeTec error. Model " + model + ", error: " + error);
		}

		public class ScaleCWM4Exception : Exception
		{
			public ScaleCWM4Exception(string error)
				: base(error)
			{

			}

			public ScaleCWM4Exception(string error, Exception inner)
				: base(error, inner)
			{

			}

		}

		//Переворачивает порядок байтов числа (старший байт первым)
		private byte[] BytesInvert(uint value)
		{
			byte[] buf;
			using (MemoryStream ms = new MemoryStream())
			{
				BinaryWriter writer = new BinaryWriter(ms);
				writer.Write(value);
				buf = ms.ToArray();
			}

			byte[] result = new byte[4];
			result[0] = buf[3];
			result[1] = buf[2];
			result[2] = buf[1];
			result[3] = buf[0];
			return result;
		}

		/// <summary>
		/// Builds the comma-separated record body. Ids above 85 are folded into 85, and ids below 1
		/// are stored but never emitted.
		/// </summary>
		private class FieldContainer
		{
			private int maxID = 85;
			private Dictionary<int, string> fields = new Dictionary<int, string>();

			public void AddField(int id, UInt32 value)
			{
				if (id > maxID)
					id = maxID;
				// Dictionary.Add throws ArgumentException on a repeated id, including two ids that
				// both clamp to 85.
				fields.Add(id, value.ToString());
			}

			public void AddField(int id, string value)
			{
				if (id > maxID)
					id = maxID;
				// Empty strings add no field, so their slot stays blank. Embedded quotes are
				// doubled, so a"b becomes "a""b".
				if (value.Length != 0)
					fields.Add(id, "\"" + value.Replace("\"", "\"\"") + "\"");
			}

			public string CompileResult()
			{
				StringBuilder buf = new StringBuilder();
				// Always emits 85 slots joined by 84 commas; missing ids give empty slots, so the
				// position of a value is its id.
				for (int i = 1; i <= maxID; i++)
				{
					string val = "";
					if (fields.ContainsKey(i))
						val = fields[i];
					if (buf.Length != 0)
						buf.Append(",");
					buf.Append(val);
				}
				return buf.ToString();
			}
		}

		//Возможные заначения для передачи, в фунцию SendProdDataStringIShida
		private enum ProdDataType
		{
			ProdName = 1,
			ProdShelfLife = 2,
			ProdIngred = 3
		}

		//Структура, для шрифтов (Принтер IShida). 
		//x,y - размер шрифта; number - порядковый номер шрифта
		private struct FontIShida
		{
			public int size_x;
			public int size_y;
			public char number;
			public FontIShida(int x, int y, char sym)
			{
				this.size_x = x;
				this.size_y = y;
				this.number = sym;
			}
		}

		/// <summary>
		/// Команда отправки на принтер. Плюс и Имя
		/// </summary>
		/// <param name="pluDept">Отдел. В нашем случае всегда 1</param>
		/// <param name="pluNumber">Нумерация товаров. Примениским номер товара в базе</param>
		/// <param name="pluType">тип весов: 1-товар взвешивается 2-товар с фиксированным весом, весы печатают информацию на уценку 3-товар с фиксированным весом</param>
		/// <param name="pluName1">Имя1 (первое) товара</param>
		/// <param name="pluName2">Имя2 (второе) товара</param>
		/// <param name="pluStrLogo">Лого</param>
		/// <param name="pluGroupCode">Group code. По умолчанию 1</param>
		/// <param name="pluItemCode">Item code. Add code. По умолчанию 1</param>
		/// <param name="pluFixedPrice">фиксированная цена , когда 0 - то вес расчитывает</param>
		/// <param name="pluPrice">цена товара в копейках</param>
		/// <param name="pluWeightTare">пакет/граммы. Сделать всегда 0-ые (нолик)</param>
		/// <param name="pluDatePack">Дата производства. В формате для сборки. Если 0 - то сегодня</param>
		/// <param name="pluTimePack">Время производства. В формате для сборки. Если 0 - то сейчас</param>
		/// <param name="pluDateLife">Дата срока годности</param>
		/// <param name="pluTimeLife">Время срока годности</param>
		/// <param name="pluNumberMsg">Номер сообщения. У шрифта</param>
		/// <param name="pluTextMessage">Печатаемое сообщение в определенном порядковом номере сообщения</param>
		/// <param name="pluNumberLabel">Печтной шаблон</param>
		/// <param name="pluNumberBarcode">Код для штриход. Если = 0, то авто</param>
		/// <param name="pluDateCreate">дата упаковки - per, если - 0 то сегодня сейчас</param>
		/// <param name="pluTextNumber">Может быть доп номер. Добавить в поле</param>
		/// <param name="pluSYmbol">Знак процента или не. 0-ой - нет. 1-ый - да. Нужно добавить в поле</param>
		/// <param name="pluExtPCS">0-нелегко. 1-легко считать Весы не очень</param>
		/// <param name="pluExtOrigin">0- Страна-01 1- Страна-02</param>
		/// <param name="pluExtBar2">Штихкод 2</param>
		/// <param name="pluExtFixedWeight">Фиксированный вес пакета (в граммах)</param>
		/// <param name="pluLP16logoNumber">AddInfo		1=GR1 (печать номера) 2=GR2 (печатается сообщение по номеру) 3=GR3 (Взвещено на нашем оборудовании)</param>
		/// 
		void SendPluCWM4(
		  UInt32 pluDept,
		  UInt32 pluNumber,
		  UInt32 pluType,

		  string pluName1,
		  string pluName2,
		  string pluStrLogo,

		  UInt32 pluGroupCode,
		  UInt32 pluItemCode,

		  UInt32 pluFixedPrice,
		  UInt32 pluPrice,
		  UInt32 pluWeightTare,

		  UInt32 pluDatePack,
		  UInt32 pluTimePack,
		  UInt32 pluDateLife,
		  UInt32 pluTimeLife,

		  UInt32 pluNumberMsg,
		  string pluTextMessage,

		  UInt32 pluNumberLabel,
		  UInt32 pluNumberBarcode,
		  UInt32 pluDateCreate,
		  UInt32 pluTextNumber,
		  UInt32 pluSYmbol,

		  UInt32 pluExtPCS,
		  UInt32 pluExtOrigin,
		  UInt32 pluExtBar2,
		  UInt32 pluExtFixedWeight,
		  UInt32 pluLP16logoNumber)
		{
			FieldContainer container = new FieldContainer();
			byte[] dataBuf = null;
			byte[] resultMessage = null;

			int i = 0;
			uint iWeightOrPcs = 0;
			BinaryWriter bw = null;
			string timec = "";
			string timel = "";


			#region Вычленение срока годности
			// A failure before the message is built is swallowed: a marker shorter than 16
			// characters or a null pluName2. The PLU is still sent, and field 28 stays unset
			// because timel is empty. An error raised by SendFreeMessage5 or its reply check fails
			// the send.
			try
			{
				//Вычленение срока годности
				i = pluName2.IndexOf("<P=", 0);
				if (i != -1)
				{
					// The marker is exactly 16 characters, "<P=" followed by 12 digits and one
					// closing character, and it is cut out of the printed name.
					timec = pluName2.Substring(i, 16);

					//Удаление срока годности из имени
					pluName2 = pluName2.Remove(i, 16);

					// Maps "<P=ddmmyyyyhhmm>" to "dd.mm.yyyyhh:mm", with no separator between the
					// year and the hour.
					timel = timec[3].ToString()
						+ timec[4].ToString()
						+ "." + timec[5].ToString() + timec[6].ToString()
						+ "." + timec[7].ToString() + timec[8].ToString() + timec[9].ToString() + timec[10].ToString()
						+ timec[11].ToString() + timec[12].ToString()
						+ ":" + timec[13].ToString() + timec[14].ToString();

					//Добавление управляющего кода для динамического вставлении срока годности
					SendFreeMessage5(1, timel);
				}
			}
			catch when (timel.Length == 0)
			{
			}
			#endregion

			#region Данные на плу
			// Добавление данных в контейнер
			container.AddField(1, pluNumber);
			container.AddField(2, pluItemCode);
			container.AddField(10, pluDateLife);
			container.AddField(11, pluTimeLife);
			container.AddField(18, pluNumberLabel);

			// Flag 28 is set only when the shelf-life message was built.
			if (timel.Length > 0)
				container.AddField(28, 1);
			// pluTextMessage is laid out in the ingredient font and rows, after the name.
			container.AddField(58, CreateCommonName(pluName1 + " " + pluName2, "", pluTextMessage));
			 
			// Types 2 and 3 (fixed weight) send 1; type 1 and anything lower send 0.
			if (pluType > 1)
				iWeightOrPcs = 1;

			//Пакет
			container.AddField(59, iWeightOrPcs);

			//Цена
			container.AddField(60, pluPrice);
			 
			//Фиксированная цена
			container.AddField(61, pluFixedPrice);
			  
			//Первая скидка в округлении
			if (m_uiDiscountPrice == 0)
			{
				container.AddField(62, 0);
				container.AddField(63, 0);
			}
			else
			{
				container.AddField(62, 4);
				container.AddField(63, m_uiDiscountPrice);
			}

			// Контейнер тары
			container.AddField(70, pluWeightTare);

			container.AddField(78, pluExtBar2);
			container.AddField(79, pluNumberBarcode);



			container.AddField(66, pluSYmbol);

			 
			//Контейнер передается со смещением в памяти, для байтовой передачи, позже он используется. В кодировке ИSO-8859-5
			dataBuf = Encoding.GetEncoding("ISO-8859-5").GetBytes(container.CompileResult());
			
			//Объединяем данные из ранее объявленнного MemoryStream, в массив типа byte[]
			using (MemoryStream frame = new MemoryStream())
			{
				//Передача наших данных
				bw = new BinaryWriter(frame);


				// Two 8-byte headers of 16, command, 0, 0 and a big-endian length. Command 1 is a
				// PLU record. The outer length counts the payload plus both headers. Example: a
				// 100-byte payload gives 116, then 100, for a 116-byte frame.
				bw.Write((byte)16);
				bw.Write((byte)1);
				bw.Write((byte)0);
				bw.Write((byte)0);
				bw.Write(BytesInvert((uint)(dataBuf.Length + 16)), 0, 4);

				bw.Write((byte)16);
				bw.Write((byte)1);
				bw.Write((byte)0);
				bw.Write((byte)0);
				bw.Write(BytesInvert((uint)dataBuf.Length), 0, 4);
				bw.Write(dataBuf); 
				// Общий сбор
				bw.Flush();

				//На выходе получаем готовый для печати массив 8ми битных данных
				resultMessage = frame.ToArray();
			}

			// В поток записываются данные. Чтобы получится отрпавка на принтер
			stream.Write(resultMessage, 0, resultMessage.Length);
			// Очищается поток переданных данных
			stream.Flush(); 
			//проверка на установку. Если не проходит - ошибка 
			CheckResult("Send plu");
		}

		#endregion

		#region Отправка сообщения
		/// <summary>
		/// Same framing as SendPluCWM4 with command 8. Field 1 is the message number and field 2 is
		/// the text.
		/// </summary>
		void SendFreeMessage5(uint iMsgNumber, string stText)
		{
			FieldContainer container = new FieldContainer();

			BinaryWriter bw = null;
			byte[] dataBuf = null;
			byte[] resultMessage = null;


			container.AddField(1, iMsgNumber);
			container.AddField(2, stText);
			dataBuf = Encoding.GetEncoding("ISO-8859-5").GetBytes(container.CompileResult());
			using (MemoryStream frame = new MemoryStream())
			{
				bw = new BinaryWriter(frame);

				//Отправляем сообшение
				bw.Write((byte)16);
				bw.Write((byte)8);
				bw.Write((byte)0);
				bw.Write((byte)0);
				bw.Write(BytesInvert((uint)(dataBuf.Length + 16)), 0, 4);

				//Отправляем длину сообшения
				bw.Write((byte)16);
				bw.Write((byte)8);
				bw.Write((byte)0);
				bw.Write((byte)0);
				bw.Write(BytesInvert((uint)dataBuf.Length), 0, 4);
				bw.Write(dataBuf);
				bw.Flush();

				//Выходные данные
				resultMessage = frame.ToArray();
			}
			
			// В поток записываются данные. Чтобы получится отрпавка на принтер
			stream.Write(resultMessage, 0, resultMessage.Length);
			// Очищается поток переданных данных
			stream.Flush();
			//проверка на установку. Если не проходит - ошибка 
			CheckResult("Send plu");
		}
			
		#endregion

		#region Проверка установки
		/// <summary>
		/// The reply skips 7 bytes, reads a length byte, skips that length minus 10, then reads a
		/// 2-byte status. Any nonzero status throws; example: 0x01 and 0x02 give error number 258.
		/// </summary>
		void CheckResult(string str)
		{
			BinaryReader br = new BinaryReader(stream);

			br.ReadBytes(7);
			byte len = br.ReadByte();
			// The byte arithmetic wraps, so a length byte below 10 gives a skip of 246 or more
			// bytes.
			len -= 10;
			br.ReadBytes(len);

			byte valueHi = br.ReadByte();
			byte valueLo = br.ReadByte();

			// Если установка не произошла, то ошибка вылетает
			if (valueHi != 0 || valueLo != 0)
			{
				Int32 errValue = (valueHi << 8) | valueLo;
				throw CreateException("Ishida CWM-4000", str + ". Bad result. Error number: " + errValue.ToString() + "   ");
			}
		}
		#endregion

		#region Установка време + про установку не думал + остальнеое не думал. Не юзается
		public void SendDateTime(UInt32 year, UInt32 month, UInt32 day, UInt32 hour, UInt32 min, UInt32 sec)
		{
			throw CreateException("Ishida CWM-4000", "This model not supported SendDateTime");
		}

		public void SendShopName(UInt32 shopNumber, string name1, string name2orAddress, string name3telnumber)
		{
			throw CreateException("Ishida CWM-4000", "This model not supported SendShopName");
		}

		public void SendSpeedkey(UInt32 SpeedkeyNumber, UInt32 SpeedkeyType, UInt32 keyNumber, UInt32 pluNumber)
		{
			throw CreateException("Ishida CWM-4000", "This model not supported SendSpeedkey");
		}

		public void SendSettingsLabelBarcode(uint GlobalLabel, uint GlobalBarcode, bool CLGlobalLabelHasPriority,
												uint CLLabelLengthInMM, uint CLTotalLabel, bool CLLabelInvert)
		{
			throw CreateException("Ishida CWM-4000", "This model not supported Settings label");
		}

		//Чтение статуса весов, чтобы взять с них данные
		public void ReadCurrentStatus(out string statusWeight, out string statusPrice, out string statusWeightTare, out bool statusStable, out uint statusDept, out uint statusPlu)
		{
			throw CreateException("Ishida CWM-4000", "This model not supported read status");
		}
		#endregion

		#region То, что надо для печати всяких плюх и т.д и т.п
		/// <summary>
		/// The shelf-life argument is normalised but not used in the output. Only the name and the
		/// ingredients are combined.
		/// </summary>
		protected virtual string CreateCommonName(string stName, string stShelfLife_, string stIngred)
		{
			string stCommonName = "";
			string stNameTmp = "";
			string stIngredTmp = "";

			stNameTmp = DelIntoSpaces(stName);

			//Убираем два или более пробелов между словами
			DelIntoSpaces(stShelfLife_);
			stIngredTmp = DelIntoSpaces(stIngred);

			//При помощи этой функции указываем (шрифт, количество строк, расстояние до каретки) Название, срок годности и состав продукта
			stCommonName = AddFontToStr(ProdDataType.ProdName, stNameTmp, this.m_iIShidaNameFontSize, false, false);
			stCommonName += AddFontToStr(ProdDataType.ProdIngred, stIngredTmp, this.m_iIShidaIngredFontSize, false, false);

			m_logDebug.Write("\r\n\r\n" + stCommonName);

			return stCommonName;
		}
		//Функция для удаления двух и более пробелов в продукте
		private string DelIntoSpaces(string stBuff)
		{
			string stTemp = "";
			int i = 0;
			bool bFlagContinueSpace = false;

			//Проеврка на NULL. Если NULL, значит приравниваем пустую строку
			if (stBuff == null)
				stBuff = "";
			stBuff = stBuff.Trim();

			//Проходим в цикле. Т.к первый символ в строке может быть пробелом. Пробегаемся по всей строке
			for (i = 0; i < stBuff.Trim().Length; i++)
			{
				//Если символом является пробел
				if (stBuff[i] == ' ')
				{
					//Флаг смены на настоящее время (чтобы убить следующие пробелы)
					bFlagContinueSpace = true;
				}
				else
				{
					if (bFlagContinueSpace)
					{
						//Если два пробела, переписываем только один раз
						bFlagContinueSpace = false;
						stTemp += ' ';
					}
					//Запись данных в выходную строку
					stTemp += stBuff[i];
				}
			}
			//Возвращаем строку
			return stTemp;
		}
		//Функция для изменения шрифта. 
		//Входные данные: PDType: тип данных, stInData: строка, которую нужно опитимизировать под шрифт и преобразование. 
		//fontType: тип шрифта, blCenter: по центру, или нет.
		//blLineFeed: перенос строки, или нет.
		//Выходные данные: перекодированная, по всем правилам строка. Далее она уходит в принтер
		private string AddFontToStr(ProdDataType PDType, string stInData, int fontType, bool blCenter, bool blLineFeed)
		{
			//Массив типа FontIShida. Шрифты
			FontIShida[] fonts = new FontIShida[]
			{
			new FontIShida(10,6, '\x01'),
			new FontIShida(14,7, '\x03'),
			new FontIShida(20,10, '\x08'),
			new FontIShida(22,10, '\x28'),
			new FontIShida(24,12, '\x0A'),
			new FontIShida(28,14, '\x2A'),
			new FontIShida(30,15, '\x0D'),
			new FontIShida(32,15, '\x2B'),
			new FontIShida(34,16, '\x2C'),
			new FontIShida(40,20, '\xF0'),
			new FontIShida(56,28, '\x2D'),
			new FontIShida(60,30, '\xF1')
			};
			//Номер трансформации строки
			char cLineStart = '\x0D';

			//Идентификатор расстояния до каретки = 0
			int iIndex = 0;

			//идентификатор + 1ка к количеству строк
			int iRowsCounter = 0;

			//Количество символов в строке, возможно, зачем-то будет остаток
			int iCharCounter = 0;

			string stBuff = "";
			string stBufferInIndex = "";
			string stNormalResult = "";

			//Корректирует значения, если мы выходя за рамки массива 
			if (fontType < 0)
				fontType = 0;
			// Out-of-range font sizes take the nearest table entry rather than throwing.
			if (fontType >= fonts.Length)
				fontType = fonts.Length - 1;

			//Номер трансформации строки
			char cNumberFont = fonts[fontType].number;


			//Длину строки приводим к необходимой (в зависимости от типа)
			if (PDType == ProdDataType.ProdName)
				iCharCounter = m_iIShidaNameCols;
			else if (PDType == ProdDataType.ProdIngred)
				iCharCounter = m_iIShidaIngredCols;
			else
				iCharCounter = 760 / fonts[fontType].size_x - 8;

			//Если данные должны быть в следующей строчке, от нее сохраняем данные
			if (blLineFeed)
			{
				//Переводим в HEX и добавляем в строку
				stNormalResult += CharToHexForIShida((byte)cLineStart);
				stNormalResult += CharToHexForIShida((byte)cNumberFont);
			}

			//Если данная строка, для печати влезет в рамки, разбивки производить не нужно
			//Вообще, здесь он вводит дополнительные переносы строки, это можно использовать для вебинаров 
			//в название которых туча слов, а рамки ограничены
			if (stInData.Length <= iCharCounter)
			{
				if (blCenter)
					stNormalResult += CenterLine(PDType, stInData, iCharCounter);
				else
					stNormalResult += stInData;
			}
			else
			{
				//Пока строка не закончилась, цикл выполняется
				while (stInData.Length != 0)
				{
					//Читаются шрифты и проводится обрезка, если это ше будет указано
					if ((PDType == ProdDataType.ProdName && iRowsCounter >= m_iIShidaNameRows) || (PDType == ProdDataType.ProdIngred && iRowsCounter >= m_iIShidaIngredRows))
					{
						//выходим
						break;
					}

					// The width is at most the remaining length, so Substring(0, iCharCounter) is
					// in range.
					if (iCharCounter <= stInData.Length)
					{
						if (PDType == ProdDataType.ProdIngred)
						{
							iIndex = iCharCounter;

							//При режиме распределения текста по ширине из-за избыточности добавленных пробелов
							//можем получить строки разной длины
							//В таком случае для рассчета отрубаемой подстроки будем использовать
							//длину куска исходной строки до определенной позиции
							if (m_blDoTextLayout)
							{
								iIndex = LastRightSpace(stInData.Substring(0, iCharCounter));
								if (iIndex == -1)
									iIndex = iCharCounter;
							}
						}
						else
							iIndex = LastRightSpace(stInData.Substring(0, iCharCounter));

						// A space only at position 0, or at a width of 0, gives 0 here, and no space
						// gives -1. Cutting the full width instead keeps the loop moving forward.
						if (iIndex <= 0)
							if (stInData.Length < iCharCounter)
								iIndex = stInData.Length - 1;
							else
								iIndex = iCharCounter;

						stNormalResult += CharToHexForIShida((byte)cLineStart);
						stNormalResult += CharToHexForIShida((byte)cNumberFont);
						iRowsCounter++;
						stBuff = stInData.Substring(0, iIndex).Trim();

						// Justification: an extra space is added after word gaps in turn until the
						// line reaches cols - 1. This only happens when the line has at least two
						// gaps, so the loop always finds a space.
						if (PDType == ProdDataType.ProdIngred && m_blDoTextLayout)
						{
							int iSpaceCount = 0;
							for (int j = FirstNoSpacePos(stBuff, 0); j < stBuff.Length; j++)
							{
								if (stBuff[j] != ' ' && j > 0 && stBuff[j - 1] == ' ')
									iSpaceCount++;
							}
							if (iSpaceCount > 1)
							{
								int start = FirstNoSpacePos(stBuff, 0);
								while (true)
								{
									start = stBuff.IndexOf(' ', start);
									if (start == -1)
									{
										if (stBuff.Length >= iCharCounter - 1)
											break;
										else
											start = FirstNoSpacePos(stBuff, 0);
									}
									else
									{
										stBufferInIndex = stBuff.Insert(start, " ");
										stBuff = stBufferInIndex;

										if (stBuff.Length >= iCharCounter - 1)
											break;
										else
											start = FirstNoSpacePos(stBuff, start + 1);
									}
								}
								start = 0;
							}
						}

						if (blCenter)
							stNormalResult += CenterLine(PDType, stBuff, iCharCounter);
						else
							stNormalResult += stBuff;

						// The rest keeps its leading space, and the next LastRightSpace call may
						// find it at 0, which the check above handles.
						if (stInData.Length > iIndex + 1)
							stInData = stInData.Substring(iIndex);
						else
							stInData = stInData.Substring(iIndex);
					}
					else
					{
						stNormalResult += CharToHexForIShida((byte)cLineStart);
						stNormalResult += CharToHexForIShida((byte)cNumberFont);
						iRowsCounter++;
						if (blCenter)
							stNormalResult += CenterLine(PDType, stInData, iCharCounter);
						else
							stNormalResult += stInData;
						stInData = "";
					}


				}
			}

			//Возвращаем полностью перекодированную строку
			return stNormalResult;
		}
		//Функция для перекодировки в HEX строки
		private string CharToHexForIShida(byte bByte)
		{
			string temp = "\\x";
			temp += string.Format("{0:x2}", bByte);
			return temp;
		}
		//Функция для центровки строки по центру
		private static string CenterLine(ProdDataType DataType, string stBuff, int iRightBorder)
		{
			// Pads left by half the free width, rounded down. Example: border 30 and length 10
			// give 10 spaces. Names get 4 more spaces, and text longer than the border gets no
			// padding.
			int i = 0;
			string stReturnValue = "";
			i = (iRightBorder - stBuff.Length) / 2;
			for (int j = 0; j < i; j++)
				stReturnValue += ' ';

			if (DataType == ProdDataType.ProdName)
				stReturnValue += "    ";
			stReturnValue += stBuff;

			//Результат
			return stReturnValue;
		}
		//Поиск последнего правого пробела в строке: начиная с конца, идет
		//до первого пробела,необходимо разделить
		private static int LastRightSpace(string stBuff)
		{
			int i = 0;
			int returnValue = -1;

			//Проверка данных
			if (stBuff == null)
				stBuff = "";

			//Ищем в цикле 
			for (i = stBuff.Length - 1; i >= 0; i--)
			{
				if (stBuff[i] == ' ')
				{
					returnValue = i;
					break;
				}
			}

			return returnValue;
		}
		/// <summary>
		/// Returns -1 when the start is outside the string or only spaces follow it.
		/// </summary>
		private int FirstNoSpacePos(string stData, int iStartPos)
		{
			int iReturnValue = -1;

			if (iStartPos >= 0 && iStartPos <= stData.Length - 1)
			{
				for (int i = iStartPos; i < stData.Length; i++)
				{
					if (stData[i] != ' ')
					{
						iReturnValue = i;
						break;
					}
				}
			}

			return iReturnValue;
		}
		#endregion
	}
}
