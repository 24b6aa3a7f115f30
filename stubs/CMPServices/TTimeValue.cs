// Replacement of the services library's TTimeValue (CMPServices): a time held as a true Julian
// date in days, where JD 2451544.5 is 2000-01-01 00:00.
using System;

namespace CMPServices
{
    public class TTimeValue
    {
        private const double JD2000 = 2451544.5;
        private static readonly DateTime FEpoch = new DateTime(2000, 1, 1);
        private double FJulianDate;

        public TTimeValue()
        {
            FJulianDate = JD2000;
        }

        public void setFromDateTime(DateTime dateTime)
        {
            FJulianDate = JD2000 + (dateTime - FEpoch).TotalDays;
        }

        public double asJulianDate()
        {
            return FJulianDate;
        }

        public static DateTime JDToDateTime(double JD)
        {
            return FEpoch.AddTicks((long)Math.Round((JD - JD2000) * TimeSpan.TicksPerDay));
        }

        /// <summary>
        /// Splits a Julian date into its calendar fields; the second keeps its fraction.
        /// </summary>
        public static void JDToDateTime(ref int year, ref uint month, ref uint day, ref uint hour, ref uint minute, ref double second, double JD)
        {
            DateTime Rvalue = JDToDateTime(JD);
            year = Rvalue.Year;
            month = (uint)Rvalue.Month;
            day = (uint)Rvalue.Day;
            hour = (uint)Rvalue.Hour;
            minute = (uint)Rvalue.Minute;
            second = Rvalue.Second + (Rvalue.Ticks % TimeSpan.TicksPerSecond) / (double)TimeSpan.TicksPerSecond;
        }
    }
}
