/*
 * Returns the current local time, or a given time, as DateTime values, and falls back to the
 * current time if anything throws.
 */
using System;
using System.Threading;
using BeldaVo;

namespace BeldaVo.Report_Cache
{
    class Utilities
    {
        public static DateTime getLocalizedDate()
        {
            try
            {
            if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
			{
				// Under any culture starting with "ar", the value is rebuilt from its Gregorian
				// fields. This drops the fractional second, so 10:15:30.750 becomes 10:15:30, and
				// leaves the Kind unspecified.
				DateTime currentTime = Convert.ToDateTime(DateTime.Now);
				System.Globalization.DateTimeFormatInfo info1 = new System.Globalization.CultureInfo("en-US", false).DateTimeFormat;
				return Convert.ToDateTime(new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, currentTime.Hour, currentTime.Minute, currentTime.Second), info1);
			}
			else
			{
                return Convert.ToDateTime(DateTime.Now, new System.Globalization.CultureInfo("en-US"));
			}
                    }
            catch
            {
                return Convert.ToDateTime(DateTime.Now, new System.Globalization.CultureInfo("en-US"));

            }  

        }

        public static DateTime ConverToEnUSDatetime(DateTime time)
        {
            try
            {
                return Convert.ToDateTime(time, new System.Globalization.CultureInfo("en-US"));
            }
            catch
            {
                // A failure yields the current time instead of the argument.
                return Convert.ToDateTime(DateTime.Now, new System.Globalization.CultureInfo("en-US"));

            }          

        }
    }
}
