/*
 * Static helpers that turn loosely typed values (strings, boxed database fields, booleans) into
 * numbers, dates, chars and arrays, and turn them back into display or delimited text. Most
 * converters catch parse failures and fall back to 0, false, '\0', null or a 1971-01-01 error
 * date. IsValidDate and DateToStr treat anything before 1980 as unset, so that error date reads as
 * invalid. The join helpers return null for an empty array and the split helpers return null for
 * empty text. The class also derives MD5 digests, a small number from a digest, and a reversible
 * XOR-plus-Base64 encoding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;

namespace TALRORO.Common.Util
{
    public class StringUtil
    {
        /// <summary>
        /// Splits a duration in seconds into hours, minutes and seconds, dropping the sign. Under a
        /// day it gives zero-padded "hh:mm:ss", e.g. 3725 gives hr 1, min 2, sec 5, so "01:02:05".
        /// From 24 hours up only a day count is shown, e.g. 90000 seconds is 25 hours, day 1, so "1
        /// day(s)".
        /// </summary>
        public static string FormatedTime(long seconds)
        { 
            if(seconds < 0)
               seconds = -seconds;

           int hr = (int)(seconds/3600);
           // (seconds%3600)/60 is the minute within the hour; hr counts total hours, but it is
           // only printed when it is under 24.
           int min = (int)(seconds%3600)/60;
           int sec = (int)(seconds%60);

           int day = hr/24;
           if(day > 0) {
               if(day > 365){
                   return 1.ToString() + " year";
               }
               else
                 return day.ToString() + " day(s)";
           }
           else
               return hr.ToString("00")+":"+min.ToString("00")+":"+sec.ToString("00");
        }
        
        /// <summary>
        /// Normalizes a path to forward slashes with one leading slash and no trailing slash; null
        /// or empty gives the root "/". Example: "a\b\" becomes "a/b/", then "/a/b/", then "/a/b".
        /// </summary>
        public static string FormatPath(string path) 
        {
            if(string.IsNullOrEmpty(path))
                return "/";
            path = path.Replace("\\","/");
            if(!path.StartsWith("/"))
            {
                path = "/" + path;
            }

            // A path that starts with "//" (for example from two leading backslashes) is placed
            // under a share root. Substring(1) keeps "/x" from "//x", giving "/sharedtome/x", or
            // "/wellanoshare/x" when the system host contains "wellano" past its first character.
            if (path.StartsWith("//") && !path.StartsWith("/wellanoshare") && !path.StartsWith("/sharedtome")){
                if(TALRORO.Common.WellaNoSystem.Instance.Host.IndexOf("wellano") > 0){
                    path = "/wellanoshare" + path.Substring(1);
                }
                else
                    path = "/sharedtome" + path.Substring(1);
            }

            // Only one trailing slash is removed, so "/a//" becomes "/a/"; the Length > 1 check
            // keeps a lone "/" as it is.
            if (path.Length>1 && path.LastIndexOf("/") == path.Length-1)
            {
                path = path.Substring(0, path.LastIndexOf("/"));
            }

            return path;
        }

        /// <summary>
        /// Gives a readable size in 1024 steps, with the unit letter put before strunit, so "B"
        /// yields "KB", "MB", "GB". Zero gives "0 KB", not "0 B". A negative size is formatted by
        /// its magnitude and then gets a minus sign.
        /// </summary>
        public static string FormatSize(long size, string strunit = "B") // size in Byte
        {
            bool isMinus = false;
            if(size < 0)  {
                isMinus = true;
                size = -size;
            }

                if (size == 0)
                {
                    return "0 K"+strunit;
                }
                else 
                {
                    string str;
                    // Below 1 MB, and from 10 MB up to 1 GB, the value is cut by integer division,
                    // e.g. 1536 gives "1 KB". Between 1 MB and 10 MB, and from 1 GB up, two
                    // decimals are kept through FormatCurrency, e.g. 1572864 is 1.5, which gives
                    // "1.50 MB".
                    if (size < 1024)
                        str = size.ToString() + " "+strunit;
                    else if (size < 1048576)
                        str = (size/1024).ToString() + " K"+strunit;
                    else if (size < 10485760)
                        str =  FormatCurrency(((double)size/(double)1048576), 2) + " M"+strunit;
                    else if (size < 1073741824)
                        str = (size/1048576).ToString() + " M"+ strunit;
                    else
                        str =  FormatCurrency(((double)size/1073741824.0), 2) + " G"+strunit;

                    if(isMinus)
                        return "-" + str;
                    else 
                        return str;
                }
        }

         /// <summary>
         /// Rounds to a fixed count of decimals by slicing text. The loop leaves precision at
         /// 10^-(decimals+1), so 5*precision is half a unit of the last kept digit and the
         /// magnitude rounds half up. The sign is put back at the end.
         /// </summary>
         public static string FormatCurrency(double money0,int decimals)
        {
            double precision = 0.1;
            for(int i=0; i<decimals; i++)
                precision = precision*0.1;

            double fixAmount;
            if(money0 >= 0)
                fixAmount = money0;
            else
                fixAmount = -money0;

            fixAmount = fixAmount + 5*precision;

            // The fraction is turned into text as 1 + fraction, so it always starts with "1." and
            // the decimals follow that two-character prefix. Example: 1.5 with decimals 2 gives
            // fixAmount 1.505, percent 1 and pt "1.505…"; Substring(2,2) is "50", so the result is
            // "1.50".
            int percent = (int)fixAmount;
            string pt  = (1 + fixAmount - (int)fixAmount) + "";

            string rtnstr;
            // If the fraction text is just "1", meaning no fraction is left, only the whole number
            // is returned. If it has fewer digits than asked, all of them are kept with no zero
            // padding.
            if (pt.Length < 2)
                rtnstr = percent + "";
            else if(pt.Length > 2+decimals)
                rtnstr = percent + "." + pt.Substring(2, decimals);
            else
                rtnstr = percent + "." + pt.Substring(2);

            if(money0 >= 0)
                return rtnstr;
            else 
                return "-" + rtnstr;

        }

        /// <summary>
        /// "", " " and "0" give 0, and "1" gives 1, without parsing. Anything int.Parse rejects,
        /// such as null, overflow or "1.5", also gives 0, so a 0 result may come from bad input.
        /// </summary>
        public static int StrToInt(string str)
        {
            int num = 0;
            if ((str == "" || str == "0") || str == " ")
                return 0;
            if (str == "1")
            {
                return 1;
            }
            try
            {
                num = int.Parse(str);
            }
            catch
            {
                return 0;
            }
            return num;
        }

        /// <summary>
        /// For boxed values such as database fields. Null and DBNull give 0, a bool maps to 1 or 0,
        /// a boxed int is returned as it is, and anything else goes through ToString and int.Parse
        /// with failures caught as 0. A boxed long above int range, or a double like 2.5, therefore
        /// yields 0.
        /// </summary>
        public static int StrToInt(object str)
        {
            if (str == null || str is DBNull)
                return 0;

            int num = 0;
            try
            {
                if (str is bool)
                {
                    num = (bool)str ? 1 : 0;
                }
                else
                {
                    if (str is int)
                        return (int)str;

                    string s = str.ToString();

                    if ((s == "" || s == "0") || s == " ")
                        return 0;

                    if (s == "1")
                    {
                        return 1;
                    }

                    num = int.Parse(s);
                }
            }
            catch
            {
                return 0;
            }
            return num;
        }

        /// <summary>
        /// Same rules as the int overload over the long range; here null is checked before parsing.
        /// </summary>
        public static long StrToLong(string str)
        {
            long num = 0;
            if ((str == null || str == "" || str == "0") || str == " ")
                return 0;
            if (str == "1")
            {
                return 1;
            }
            try
            {
                num = long.Parse(str);
            }
            catch
            {
                return 0;
            }
            return num;
        }

        /// <summary>
        /// A boxed long or int is returned directly; other types are parsed from their text, so a
        /// boxed short 7 gives 7 while a double 7.5 gives 0.
        /// </summary>
        public static long StrToLong(object str)
        {
            if (str == null || str is DBNull)
                return 0;

            long num = 0;
            try
            {
                if (str is bool)
                {
                    num = (bool)str ? 1 : 0;
                }
                else
                {
                    if (str is long)
                        return (long)str;

                    if (str is int)
                        return (int)str;

                    string s = str.ToString();

                    if ((s == "" || s == "0") || s == " ")
                        return 0;

                    if (s == "1")
                    {
                        return 1;
                    }

                    num = long.Parse(s);
                }
            }
            catch
            {
                return 0;
            }
            return num;
        }

        /// <summary>
        /// Only double and long skip parsing. A boxed int or float is turned into text and read
        /// with double.Parse, which follows the current culture's decimal separator. Text that
        /// cannot be parsed gives 0.
        /// </summary>
        public static double StrToDouble(object str)
        {
            if (str == null || str is DBNull)
                return 0;

            double num = 0;
            try
            {
                if (str is bool)
                {
                    num = (bool)str ? 1 : 0;
                }
                else
                {
                    if (str is double || str is long)
                    {
                        return Convert.ToDouble(str);
                    }

                    string s = str.ToString();

                    if ((s == "" || s == "0") || s == "0.0")
                        return 0;

                    num = double.Parse(s);
                }
            }
            catch
            {
                return 0;
            }
            return num;
        }

        /// <summary>
        /// True only for a bool true, or for text that lowercases to "true" or equals "1"; "yes",
        /// "2" and DBNull are all false.
        /// </summary>
        public static bool StrToBool(object str)
        {
            if (str == null || str is DBNull)
                return false;

            if (str is bool)
                return (bool)str;

            string temp = (str == null ? "" : str.ToString()).ToLower();

            if (temp == "true" || temp == "1")
                return true;

            return false;
        }

        /// <summary>
        /// Gives '\0' for null or empty text and the first character of longer text, e.g. "abc"
        /// gives 'a'. DBNull is not special-cased, but its text is empty, so it also gives '\0'.
        /// </summary>
        public static char StrToChar(object str)
        {
            if (str == null)
                return '\0';

            string temp = (str == null ? "" : str.ToString());

            if (string.IsNullOrEmpty(temp))
                return '\0';

            if (temp.Length > 1)
                return temp[0];

            char ch;
            try
            {
                ch = char.Parse(temp);
            }
            catch
            {
                ch = '\0';
            }
            return ch;
        }

        /// <summary>
        /// Returns the 1971-01-01 error date for null or DBNull and the value itself for a boxed
        /// DateTime; anything else is parsed from its text by StrToDate(string).
        /// </summary>
        public static DateTime StrToDate(object str)
        {
            if (str == null || str is DBNull)
                return new DateTime(1971, 1, 1);

            if (str is DateTime)
                return (DateTime)str;

            return StrToDate(str.ToString());
        }

        /// <summary>
        /// Dates before 1980 count as unset and print as empty text, which covers the 1971 error
        /// date from the parse helpers; other dates use the current culture's default format.
        /// </summary>
        public static string DateToStr(DateTime dt)
        {
            DateTime mydate = new DateTime(1980, 1, 1);

            if (dt < mydate)
                return "";
            return dt.ToString();
        }

        public static string DateToUTCStringFull(DateTime dt)
        {
            return DateToUTCStringFull(dt, "MM/dd/yyyy HH:mm:ss.fffffff");
        }

        /// <summary>
        /// Converts to UTC before formatting; ToUniversalTime treats a DateTime of Unspecified kind
        /// as local. The default format is month-first and 24-hour with seven fractional digits.
        /// </summary>
        public static string DateToUTCStringFull(DateTime dt, string format)
        {
            DateTime systemDate = dt.ToUniversalTime();
            string rtnvalue = systemDate.ToString(format);
            return rtnvalue;
        }

        /// <summary>
        /// Reads a UTC timestamp and returns it in local time. Parsing uses a new,
        /// culture-independent DateTimeFormatInfo, so month-first text reads the same on any
        /// machine. A FormatException gets one retry with the fallback pattern below; any other
        /// failure, or a second failure, gives the 1971-01-01 error date.
        /// </summary>
        public static DateTime UTCStringFullToDate(string str)
        {
            DateTime ErrorDate = new DateTime(1971, 1, 1);
            if (str == null || str == "")
                return ErrorDate;
            try
            {
                System.Globalization.DateTimeFormatInfo dateFormat = new System.Globalization.DateTimeFormatInfo();
                dateFormat.FullDateTimePattern = "MM/dd/yyyy hh:mm:ss.fffffff";
                DateTime systemDate;
                try
                {
                    systemDate = DateTime.Parse(str, dateFormat);
                }
                catch (FormatException)
                {
                    //Sometime Wed, 18 Jul 2018 13:42:56 GMT
                    dateFormat.FullDateTimePattern = "ddd, dd MMM yyyy HH:mm:ss GMT";
                    systemDate = DateTime.Parse(str, dateFormat);
                }
                // ToLocalTime treats a parsed value of Unspecified kind as UTC and shifts it to
                // local time.
                return systemDate.ToLocalTime(); ;
            }
            catch
            {
                return ErrorDate;
            }
        }

        /// <summary>
        /// Uses the same 1980 cutoff as DateToStr, so the 1971 error date from the parse helpers is
        /// reported as invalid.
        /// </summary>
        public static bool IsValidDate(DateTime dt)
        {
            DateTime mydate = new DateTime(1980, 1, 1);

            if (dt < mydate)
                return false;
            return true;
        }
        public static bool IsValidIP(string ipAddr)
        {
            if (string.IsNullOrEmpty(ipAddr))
                return false;

            //定义正则表达式
            string regex = @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";
            //判断ip地址是否与正则表达式匹配
            Regex re = new Regex(regex);
            bool b = re.IsMatch(ipAddr);
            return b;
        }
        /// <summary>
        /// Parses with the current culture. Null, empty, a single space or unparsable text give the
        /// 1971-01-01 error date, which IsValidDate reports as invalid.
        /// </summary>
        public static DateTime StrToDate(string str)
        {
            DateTime ErrorDate = new DateTime(1971, 1, 1);
            if (str == null || str == "" || str == " ")
                return ErrorDate;
            try
            {
                DateTime res = DateTime.Parse(str);
                return res;
            }
            catch
            {
                return ErrorDate;
            }
        }

        public static string IntArrToString(int[] IDs)
        {
            return IntArrToString(IDs, ',');
        }

        public static string LongArrToString(long[] IDs)
        {
            return LongArrToString(IDs, ',');
        }

        /// <summary>
        /// Joins the values with the separator, e.g. {1,2,3} gives "1,2,3". A null or empty array
        /// gives null rather than empty text, which mirrors StrToIntArray returning null for empty
        /// text.
        /// </summary>
        public static string IntArrToString(int[] IDs, char separator)
        {
            string str = "";
            if (IDs == null || IDs.Length == 0)
                return null;
            if (IDs.Length == 1)
                return (IDs[0] + "");

            str = IDs[0] + "";
            for (int i = 1; i < IDs.Length; i++)
            {
                str = str + separator + IDs[i];
            }
            return str;
        }

        public static string LongArrToString(long[] IDs, char separator)
        {
            string str = "";
            if (IDs == null || IDs.Length == 0)
                return null;
            if (IDs.Length == 1)
                return (IDs[0] + "");

            str = IDs[0] + "";
            for (int i = 1; i < IDs.Length; i++)
            {
                str = str + separator + IDs[i];
            }
            return str;
        }

        /// <summary>
        /// Joins the string items unchanged, with no check that they are numbers; a null or empty
        /// array gives null.
        /// </summary>
        public static string IntArrToString(string[] IDs)
        {
            return IntArrToString(IDs, ',');
        }

        public static string IntArrToString(string[] IDs, char separator)
        {
            string str = "";
            if (IDs == null || IDs.Length == 0)
                return null;
            if (IDs.Length == 1)
                return IDs[0];

            str = IDs[0];
            for (int i = 1; i < IDs.Length; i++)
            {
                str = str + separator + IDs[i];
            }
            return str;
        }

        public static string StrArrToString(string[] IDs)
        {
            return StrArrToString(IDs, ',');
        }

        public static string StrArrToString(string[] IDs, char separator)
        {
            string str = "";
            if (IDs == null || IDs.Length == 0)
                return null;
            if (IDs.Length == 1)
                return IDs[0];

            str = IDs[0];
            for (int i = 1; i < IDs.Length; i++)
            {
                str = str + separator + IDs[i];
            }
            return str;
        }

        /// <summary>
        /// The separator may be several characters, e.g. ", " turns {"a","b"} into "a, b".
        /// </summary>
        public static string StrArrToString(string[] IDs, string separator)
        {
            string str = "";
            if (IDs == null || IDs.Length == 0)
                return null;
            if (IDs.Length == 1)
                return IDs[0];
            str = IDs[0];
            for (int i = 1; i < IDs.Length; i++)
            {
                str = str + separator + IDs[i];
            }
            return str;
        }

        public static string[] StrToStrArray(string str)
        {
            return StrToStrArray(str, ',');
        }

        /// <summary>
        /// Strips at most one separator at each end, then splits on every separator and keeps empty
        /// fields between adjacent ones: ",a,,b," becomes "a,,b", then {"a","","b"}. Null, empty,
        /// or a lone separator give null.
        /// </summary>
        public static string[] StrToStrArray(string str, char separator)
        {
            if (str != null && str.Length > 0 && str[0] == separator)
                str = str.Substring(1);
            if (str != null && str.Length > 0 && str[str.Length - 1] == separator)
                str = str.Substring(0, str.Length - 1);

            ArrayList resultAL = new ArrayList();
            if (str == null || str == "")
                return null;
            int curPos = 0;
            int nextPos = -1;
            while ((nextPos = str.IndexOf(separator, curPos)) >= 0)
            {
                resultAL.Add(str.Substring(curPos, nextPos - curPos));
                curPos = nextPos + 1;
            }
            resultAL.Add(str.Substring(curPos));
            string[] strArr = new string[resultAL.Count];
            for (int i = 0; i < strArr.Length; i++)
            {
                strArr[i] = (string)resultAL[i];
            }
            return strArr;
        }

        /// <summary>
        /// Splits on a multi-character separator and also trims white space, around the whole
        /// string before each end check and around every item. Example: "; a ;b;" with ";" becomes
        /// "a ;b", then {"a","b"}. Null input gives null.
        /// </summary>
        public static string[] StrToStrArray(string str, string separator)
        {
            str = str?.Trim();
            if (str != null && str.Length > 0 && str.StartsWith(separator))
                str = str.Substring(separator.Length);
            str = str?.Trim();
            if (str != null && str.Length > 0 && str.EndsWith(separator))
                str = str.Substring(0, str.Length - separator.Length);

            ArrayList resultAL = new ArrayList();
            if (str == null || str == "")
                return null;
            int curPos = 0;
            int nextPos = -1;
            while ((nextPos = str.IndexOf(separator, curPos)) >= 0)
            {
                resultAL.Add(str.Substring(curPos, nextPos - curPos));
                curPos = nextPos + separator.Length;
            }
            resultAL.Add(str.Substring(curPos));
            string[] strArr = new string[resultAL.Count];
            for (int i = 0; i < strArr.Length; i++)
            {
                strArr[i] = ((string)resultAL[i]).Trim();
            }
            return strArr;
        }

        public static int[] StrToIntArray(string str)
        {
            return StrToIntArray(str, ',');
        }

        public static long[] StrToLongArray(string str)
        {
            return StrToLongArray(str, ',');
        }

        /// <summary>
        /// Splits the same way as StrToStrArray. An item int.Parse rejects stays 0 in its slot, so
        /// "1,x,3" gives {1,0,3} and the array length still matches the item count.
        /// </summary>
        public static int[] StrToIntArray(string str, char separator)
        {
            if (str != null && str.Length > 0 && str[0] == separator)
                str = str.Substring(1);
            if (str != null && str.Length > 0 && str[str.Length - 1] == separator)
                str = str.Substring(0, str.Length - 1);

            ArrayList resultAL = new ArrayList();
            if (str == null || str == "")
                return null;
            int curPos = 0;
            int nextPos = -1;
            while ((nextPos = str.IndexOf(separator, curPos)) >= 0)
            {
                resultAL.Add(str.Substring(curPos, nextPos - curPos));
                curPos = nextPos + 1;
            }
            resultAL.Add(str.Substring(curPos));
            int[] intArr = new int[resultAL.Count];

            for (int i = 0; i < intArr.Length; i++)
            {
                try
                {
                    intArr[i] = int.Parse((string)resultAL[i]);
                }
                catch (Exception)
                {
                }
            }
            return intArr;
        }

        public static double[] StrToDoubleArray(string str)
        {
            return StrToDoubleArray(str, ',');
        }

        /// <summary>
        /// Splits like the int version, but double.Parse failures are not caught and reach the
        /// caller.
        /// </summary>
        public static double[] StrToDoubleArray(string str, char separator)
        {
            if (str != null && str.Length > 0 && str[0] == separator)
                str = str.Substring(1);
            if (str != null && str.Length > 0 && str[str.Length - 1] == separator)
                str = str.Substring(0, str.Length - 1);

            ArrayList resultAL = new ArrayList();
            if (str == null || str == "")
                return null;
            int curPos = 0;
            int nextPos = -1;
            while ((nextPos = str.IndexOf(separator, curPos)) > 0)
            {
                resultAL.Add(str.Substring(curPos, nextPos - curPos));
                curPos = nextPos + 1;
            }
            resultAL.Add(str.Substring(curPos));
            double[] doubleArr = new double[resultAL.Count];

            for (int i = 0; i < doubleArr.Length; i++)
            {
                doubleArr[i] = double.Parse((string)resultAL[i]);
            }
            return doubleArr;
        }

        /// <summary>
        /// As with doubles, an item long.Parse rejects throws to the caller instead of becoming 0.
        /// </summary>
        public static long[] StrToLongArray(string str, char separator)
        {
            if (str != null && str.Length > 0 && str[0] == separator)
                str = str.Substring(1);
            if (str != null && str.Length > 0 && str[str.Length - 1] == separator)
                str = str.Substring(0, str.Length - 1);

            ArrayList resultAL = new ArrayList();
            if (str == null || str == "")
                return null;
            int curPos = 0;
            int nextPos = -1;
            while ((nextPos = str.IndexOf(separator, curPos)) > 0)
            {
                resultAL.Add(str.Substring(curPos, nextPos - curPos));
                curPos = nextPos + 1;
            }
            resultAL.Add(str.Substring(curPos));
            long[] longArr = new long[resultAL.Count];

            for (int i = 0; i < longArr.Length; i++)
            {
                longArr[i] = long.Parse((string)resultAL[i]);
            }
            return longArr;
        }

        /// <summary>
        /// Puts arr2 after arr1 in a new array. If either side is null or empty, the other array
        /// itself is returned, not a copy, and two nulls give null.
        /// </summary>
        public static string[] StrArrAdd(string[] arr1, string[] arr2)
        {
            if (arr1 == null || arr1.Length == 0)
                return arr2;
            if (arr2 == null || arr2.Length == 0)
                return arr1;

            string[] rstArr = new string[arr1.Length + arr2.Length];
            int i;
            int len = arr1.Length;
            for (i = 0; i < len; i++)
            {
                rstArr[i] = arr1[i];
            }
            for (i = 0; i < arr2.Length; i++)
            {
                rstArr[len + i] = arr2[i];
            }
            return rstArr;
        }

        /// <summary>
        /// Same rules as StrArrAdd: when one side is empty, the other array itself is returned.
        /// </summary>
        public static int[] IntArrAdd(int[] arr1, int[] arr2)
        {
            if (arr1 == null || arr1.Length == 0)
                return arr2;
            if (arr2 == null || arr2.Length == 0)
                return arr1;

            int[] rstArr = new int[arr1.Length + arr2.Length];
            int i;
            int len = arr1.Length;
            for (i = 0; i < len; i++)
            {
                rstArr[i] = arr1[i];
            }
            for (i = 0; i < arr2.Length; i++)
            {
                rstArr[len + i] = arr2[i];
            }
            return rstArr;
        }

        public static long[] LongArrAdd(long[] arr1, long[] arr2)
        {
            if (arr1 == null || arr1.Length == 0)
                return arr2;
            if (arr2 == null || arr2.Length == 0)
                return arr1;

            long[] rstArr = new long[arr1.Length + arr2.Length];
            int i;
            int len = arr1.Length;
            for (i = 0; i < len; i++)
            {
                rstArr[i] = arr1[i];
            }
            for (i = 0; i < arr2.Length; i++)
            {
                rstArr[len + i] = arr2[i];
            }
            return rstArr;
        }

        /// <summary>
        /// Keeps one copy of each string, compared case-sensitively. The output follows Hashtable
        /// order, not input order, so {"b","a","b"} may come back as {"a","b"}. A null item throws,
        /// because Hashtable rejects null keys.
        /// </summary>
        public static string[] RemoveDuplicateStr(string[] strArr)
        {
            if (strArr == null || strArr.Length < 1)
                return strArr;
            int i;
            // Hashtable keeps each key's case, unlike StringDictionary, which lowercases it.
            Hashtable map = new Hashtable();
            for (i = 0; i < strArr.Length; i++)
            {
                map[strArr[i]] = "";
            }
            string[] rstStr = new string[map.Count];
            System.Collections.IEnumerator enumerator = map.GetEnumerator();
            i = 0;
            while (enumerator != null && enumerator.MoveNext())
            {
                rstStr[i] = ((System.Collections.DictionaryEntry)enumerator.Current).Key + "";
                i++;
            }

            return rstStr;
        }

        /// <summary>
        /// Same approach for ints: the boxed int keys are unboxed back, and the order is again the
        /// hash table's.
        /// </summary>
        public static int[] RemoveDuplicateInt(int[] intArr)
        {
            if (intArr == null || intArr.Length < 1)
                return intArr;
            int i;
            System.Collections.Hashtable map = new System.Collections.Hashtable();
            for (i = 0; i < intArr.Length; i++)
            {
                map[intArr[i]] = 0;
            }
            int[] rstInt = new int[map.Count];
            System.Collections.IEnumerator enumerator = map.GetEnumerator();
            i = 0;
            while (enumerator != null && enumerator.MoveNext())
            {
                rstInt[i] = (int)((System.Collections.DictionaryEntry)enumerator.Current).Key;
                i++;
            }
            return rstInt;
        }

        public static long[] RemoveDuplicateLong(long[] intArr)
        {
            if (intArr == null || intArr.Length < 1)
                return intArr;
            int i;
            System.Collections.Hashtable map = new System.Collections.Hashtable();
            for (i = 0; i < intArr.Length; i++)
            {
                map[intArr[i]] = 0;
            }
            long[] rstInt = new long[map.Count];
            System.Collections.IEnumerator enumerator = map.GetEnumerator();
            i = 0;
            while (enumerator != null && enumerator.MoveNext())
            {
                rstInt[i] = (long)((System.Collections.DictionaryEntry)enumerator.Current).Key;
                i++;
            }
            return rstInt;
        }

        /// <summary>
        /// Hex of the MD5 digest of the UTF-8 bytes, 32 uppercase characters: BitConverter gives
        /// "AB-CD-…" and the dashes are removed.
        /// </summary>
        public static string GetMd5HashString(string origiString)
        {
            MD5 md5 = MD5.Create();
            md5.ComputeHash(Encoding.UTF8.GetBytes(origiString));
            string resultStr = BitConverter.ToString(md5.Hash);
            resultStr = resultStr.Replace("-", string.Empty);
            return resultStr;
        }
        /// <summary>
        /// Raw 16-byte digest of the UTF-8 bytes; GetCombinedValue reads bits from it.
        /// </summary>
        public static byte[] GetMd5Hash(string origiString)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(origiString));
            return hash;
        }
        /// <summary>
        /// Builds an 8-bit number from the digest. For each even index a BitArray is made from that
        /// byte and the next, and its bit 3 is read. BitArray numbers bits from the low bit of the
        /// first byte, so this is the value-8 bit of mdHash[i]. The first bit read is the most
        /// significant, giving 0–255; e.g. if only bytes 0 and 2 have that bit set, "11000000"
        /// gives 192.
        /// </summary>
        public static int GetCombinedValue(string origiString)
        {
            byte[] mdHash = GetMd5Hash(origiString);

            string bStr = "";
            for (int i = 0; i < 16; i++)
            {
                if (i % 2 == 0)
                {
                    Console.WriteLine(i);
                    byte[] bytes = new byte[2] { mdHash[i], mdHash[i + 1] };
                    BitArray insts = new BitArray(bytes);

                    bool b3 = insts.Get(3);
                    bStr += b3 ? "1" : "0";
                }
            }

            return Convert.ToInt32(bStr, 2);
        }

        /// <summary>
        /// Unlike StrToInt(string), returns the caller's default on null, bad text or overflow, and
        /// gives " " no special case.
        /// </summary>
        public static int StrToInt(string str, int defaultValue)
        {
            int num;
            return int.TryParse(str, out num) ? num : defaultValue;
        }

        public static long StrToLong(string str, long defaultValue)
        {
            long num;
            return long.TryParse(str, out num) ? num : defaultValue;
        }

        /// <summary>
        /// The bytes of str in the given encoding, one char each, so that a header carries them.
        /// </summary>
        public static string StrToUTF8Encoder(string str, Encoding encoding)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            return Encoding.GetEncoding(28591).GetString(encoding.GetBytes(str));
        }

        /// <summary>
        /// Escapes a value for the API's query strings; null is sent as an empty value.
        /// </summary>
        public static string GetAPIEscapeDataString(string str)
        {
            return UriUtil.EscapeDataString(str);
        }

        /// <summary>
        /// XOR key shared by EncryptCustomString and DecryptCustomString; changing it leaves values
        /// already stored unreadable.
        /// </summary>
        private const string customKey = "TALRORO.FileStream";

        /// <summary>
        /// The reversible encoding that FileStream.ini keeps the password in.
        /// </summary>
        public static string EncryptCustomString(string str)
        {
            if (string.IsNullOrEmpty(str))
                return "";
            byte[] data = Encoding.UTF8.GetBytes(str);
            // Each UTF-8 byte is XORed with the key's characters in turn, cycling every key length
            // and using only the low 8 bits of each char; Base64 then makes the bytes storable as
            // text. Null or empty input gives "".
            for (int i = 0; i < data.Length; i++)
                data[i] ^= (byte)customKey[i % customKey.Length];
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reverses EncryptCustomString: it Base64-decodes, then applies the same XOR, which undoes
        /// itself. Null, empty or non-Base64 text gives "".
        /// </summary>
        public static string DecryptCustomString(string str)
        {
            if (string.IsNullOrEmpty(str))
                return "";
            try
            {
                byte[] data = Convert.FromBase64String(str);
                for (int i = 0; i < data.Length; i++)
                    data[i] ^= (byte)customKey[i % customKey.Length];
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return "";
            }
        }
    }
}
