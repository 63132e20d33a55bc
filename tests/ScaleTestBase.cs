using System;
using System.Collections.Generic;
using System.Linq;
using PelbeTec.Stubs;

namespace PelbeTec.Tests
{
    /// <summary>
    /// Starts scale stand-ins in-process on free ports and connects Scale to them as a caller does.
    /// </summary>
    public abstract class ScaleTestBase : IDisposable
    {
        private readonly List<ScaleStandIn> standIns = new List<ScaleStandIn>();

        protected ScaleStandIn StandIn(string format, int weight = 1250, int capacity = 0)
        {
            ScaleStandIn standIn = new ScaleStandIn(format, 0, weight, capacity);
            standIn.Start();
            standIns.Add(standIn);
            return standIn;
        }

        protected static Scale Open(ScaleStandIn standIn, int type)
        {
            Scale scale = new Scale();
            scale.Type = type;
            scale.IP = "127.0.0.1";
            scale.Port = standIn.Port;
            scale.Open();
            scale.InitData();
            return scale;
        }

        /// <summary>
        /// The last line the stand-in printed that starts with prefix.
        /// </summary>
        protected static string Line(ScaleStandIn standIn, string prefix)
        {
            // Gives an empty string when nothing matches, so a failing Assert.Equal shows ""
            // rather than null.
            return Lines(standIn, prefix).LastOrDefault() ?? "";
        }

        protected static List<string> Lines(ScaleStandIn standIn, string prefix)
        {
            // ToList runs inside the lock, so the caller gets a copy taken while the list is held.
            lock (standIn.Lines)
                return standIn.Lines.Where(l => l.StartsWith(prefix)).ToList();
        }

        protected static void SetPlu(Scale scale, uint dept, uint number, string name1, uint price, uint tare, string text)
        {
            scale.pluDept = dept;
            scale.pluNumber = number;
            scale.pluName1 = name1;
            scale.pluPrice = price;
            scale.pluWeightTare = tare;
            scale.pluTextMessage = text;
        }

        protected static decimal Number(string text)
        {
            // Comparing as decimals makes 1.25 equal 1.250, whatever trailing zeros the scale text
            // carries.
            return decimal.Parse(text);
        }

        public void Dispose()
        {
            foreach (ScaleStandIn standIn in standIns)
                standIn.Stop();
        }
    }
}
