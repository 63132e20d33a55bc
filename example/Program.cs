/*
 * Command-line host that loads one PLU into a scale through the IScale COM interface and prints
 * the scale's current status. Type, IP and Port are set before Open. InitData is called before the
 * PLU fields are assigned. SendPlu and then ReadCurrentStatus use the open connection. Close runs
 * in the finally block whatever happened.
 */
using System;

namespace PelbeTec.Example
{
    /// <summary>
    /// Does the host's part: sends one PLU to a scale and prints the scale's status.
    /// Usage: Example &lt;Type&gt; &lt;IP&gt; &lt;Port&gt; &lt;PLU number&gt; &lt;name&gt; &lt;price&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: Example <Type> <IP> <Port> <PLU number> <name> <price>");
                // Exit code 2 marks a usage error, 1 a scale error and 0 success.
                return 2;
            }
            IScale scale = new Scale();
            try
            {
                scale.Type = int.Parse(args[0]);
                scale.IP = args[1];
                scale.Port = int.Parse(args[2]);
                scale.Open();
                scale.InitData();
                // The department is fixed at 1; only the PLU number, name and price come from the
                // command line.
                scale.pluDept = 1;
                scale.pluNumber = uint.Parse(args[3]);
                scale.pluName1 = args[4];
                scale.pluPrice = uint.Parse(args[5]);
                scale.SendPlu();
                Console.WriteLine("PLU " + scale.pluNumber + " sent");
                scale.ReadCurrentStatus();
                Console.WriteLine("weight " + scale.statusWeight + ", price " + scale.statusPrice + ", tare " + scale.statusWeightTare
                                  + ", stable " + scale.statusStable + ", department " + scale.statusDept + ", PLU " + scale.statusPlu);
                return 0;
            }
            catch (Scale.ScaleException e)
            {
                // The inner exception's message is added in parentheses when there is one, so the
                // error shown also carries its underlying cause.
                Console.WriteLine("error " + e.ErrorNumber + ": " + e.Message
                                  + (e.InnerException != null ? " (" + e.InnerException.Message + ")" : ""));
                return 1;
            }
            finally
            {
                scale.Close();
            }
        }
    }
}
