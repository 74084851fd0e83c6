/*
 * Plain holder for an application name, a day count and a percentage; the properties store
 * whatever they are given, unchecked, and unset values stay null or zero.
 */
using System;

namespace BeldaVo.Report_Cache
{
    class AppReportConfig
    {
        private string appname;
        private int cachedays;
        private Double percentage;
        public string AppName
        {
            get { return appname; }
            set { appname = value; }
        }

        public int CacheDays
        {
            get { return cachedays; }
            set { cachedays = value; }
        }

        public Double Percentage
        {
            get { return percentage; }
            set { percentage = value; }
        }
    }
}
