/*
 * Shared static settings: date strings taken when the class first loads, point ranges for each
 * rank, and file paths under the application's base directory.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuanoVik
{
    class VariableStorage
    {
        /// <summary>
        /// Runs longer than ten digits are left as they are, because PadLeft never shortens a
        /// string.
        /// </summary>
        public static string PadNumbers(string input)
        {
            // Pads each run of digits to ten characters, so "a12" becomes "a0000000012".
            return Regex.Replace(input, "[0-9]+", match => match.Value.PadLeft(10, '0'));
        }

        /// <summary>
        /// These are computed once, so they stay fixed while the process runs, and they are not
        /// zero-padded: March gives "3", not "03".
        /// </summary>
        public static string year = DateTime.Now.Year.ToString();
        public static string month = DateTime.Now.Month.ToString();
        public static string day = DateTime.Now.Day.ToString();
        public static string fordate = year + "-" + month;
        public static string LastDate = year + "-" + month + "-" + day;
        public static string puppeteer = "100000000000000001";

        /// <summary>
        /// Range(start, count) makes consecutive bands that match Ranks in order: Turkey 0–24,
        /// Amber 25–49, Jade 50–99, Amethyst 100–249, Topaz 250–499, Sapphire 500–749, Ruby
        /// 750–999, Onyx 1000–10998.
        /// </summary>
        public static int[] TurkeyReq = Enumerable.Range(0, 25).ToArray();
        public static int[] AmberReq = Enumerable.Range(25, 25).ToArray();
        public static int[] JadeReq = Enumerable.Range(50, 50).ToArray();
        public static int[] AmethystReq = Enumerable.Range(100, 150).ToArray();
        public static int[] TopazReq = Enumerable.Range(250, 250).ToArray();
        public static int[] SapphireReq = Enumerable.Range(500, 250).ToArray();
        public static int[] RubyReq = Enumerable.Range(750, 250).ToArray();
        public static int[] OnyxReq = Enumerable.Range(1000, 9999).ToArray();
        public static string[] Ranks = { "Turkey", "Amber", "Jade", "Amethyst", "Topaz", "Sapphire", "Ruby", "Onyx" };


        /// <summary>
        /// Paths are built from the base directory, not the working directory.
        /// </summary>
        public static string loc = AppDomain.CurrentDomain.BaseDirectory;
        public static string PlayerDirectory = loc + "/Database/Players/";
        public static string datetxt = year + "-" + month + ".txt";
        public static string temporaryloc = loc + "/Database/Temp/";
        public static string ruswitchloc = loc + "/Database/Switch/ru.txt";
        public static string rdswitchloc = loc + "/Database/Switch/rd.txt";
        public static string settings = loc + "/Database/Settings.json";
        public static string updaterloc = loc + "/Updater.sh";
        public static string logLoc = loc + "/Database/Log.txt";

    }
}
