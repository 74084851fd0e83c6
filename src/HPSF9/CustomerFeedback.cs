/*
 * Builds a query string from the registry session id (or a fresh GUID when none is stored),
 * machine and locale details and the caller's extra text. It returns the result of
 * ReportEngine.SendReport for the feedback page.
 */
using System;
using System.Xml.XPath;
using System.Web;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BeldaVo.HPSF9
{
    public class CustomerFeedback
    {
        public static bool SeedFeedback(string query)
        {
            string sessionId = CommonUtil.GetSessionIDFromReg();
            if (string.IsNullOrEmpty(sessionId))
            {
                sessionId = Guid.NewGuid().ToString();
            }
            // query is appended raw, so it must begin with & and already be encoded; OS, Cc and
            // the language code also go in unencoded.
            String footprint = "?SessionId=" + HttpUtility.UrlEncode(sessionId) + "&UUID=" + HttpUtility.UrlEncode(CommonUtil.UUID)+ "&OS=" + HPSFApp.OSVersion + "&Pname=" + HttpUtility.UrlEncode(CommonUtil.ProductName )
            + "&Cc=" + HPSFApp.HPSFCountry + "&Mfr=" + HttpUtility.UrlEncode(HPSFApp.GetManufacturer ()) + "&Lc=" + HPSFApp.MappedLanguageCode+query;
            return ReportEngine.SendReport("CustomerFeedback.html", footprint);
        } 
    }
}
