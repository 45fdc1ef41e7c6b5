/*
 * Static helpers with no mutable state: constants for relative database and config paths, result
 * codes and flags, plus date and time parsing, JSON copying and serialization, string, hex and MD5
 * conversions, dotted version comparison, DBNull mapping and log file selection by date range. The
 * parsers report success as a bool and write their result through a ref argument.
 * GetDateTimeFromString relies on IsValidDate to reject early dates, and IsVersionEqualOrGreater
 * splits versions on VERSION_ITEMS_SEPARATOR.
 */
using DasMulli.Win32.ServiceUtils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using static WebService.Utilities.Utils;

namespace WebService.Utilities
{
    public static class Utils
    {
        public const long DEF_ID_MACCHINA = 0;
        public const int VAR_ID_RAPPRESENTAZIONE_STRING = 1;
        public const int MASTER_SLAVE_ID = 0;
        public const string CONFIG_DEF_FILE = "config.xml";
        /// <summary>
        /// Paths starting with "./" are resolved against the process's current working directory,
        /// not the executable's folder.
        /// </summary>
        public const string CONFIG_FILE = @"./Config/config.xml";
        public const string SETUP_DB = @"./Databases/Setup/CamSetupDB.db3";
        public const string SETUP_UPDATE_DB = @"./Databases/SetupUpdate/CamSetupDB.db3";
        public const string SETUP_UPDATE_DB_UPDATED = @"./Databases/SetupUpdate/CamSetupDB.db3.updated";
        public const string STATOIMPIANTO_DB = @"./Databases/StatoImpianto/CamStatoImpiantoDB.db3";
        public const string STATOIMPIANTO_ORIGINE_DB = @"./Databases/StatoImpiantoOrigine/CamStatoImpiantoDB.db3";
        public const string QUERY_UPDT_STATOIMPIANTO_DB_BASE_NAME = "UpdtStatoImpiantoDb_";
        public const string QUERY_UPDT_VERSIONE_STATOIMPIANTO_DB_BASE_NAME = "UpdtVersioneStatoImpiantoDb_";
        /// <summary>
        /// Entries are dotted versions in the form IsVersionEqualOrGreater splits and compares
        /// numerically.
        /// </summary>
        public static readonly string[] STATOIMPIANTO_DB_VERSIONS = { "2.0.0.0", "2.1.0.0", "3.0.0.0", "4.0.0.0" };
        public const Char VERSION_ITEMS_SEPARATOR = '.';

        /// <summary>
        /// NONE has the value 0, so a default-initialized MQTT_TYPE field reads as NONE.
        /// </summary>
        public enum MQTT_TYPE { 
            NONE,
            CUSTOMER,
            DIGITAL
        };

        //OTHER

        public static T DeepClone<T>( T inObj_P )
        {
            // Round-trips through Json.NET text, so the copy holds only what Json.NET writes and
            // reads back for T; a reference loop in the object graph throws with default settings.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>( Newtonsoft.Json.JsonConvert.SerializeObject( inObj_P ) );
        }

        /// <summary>
        /// A query returns -1 on error, 0 when no row matched and 1 on success.
        /// </summary>
        public const int RES_QUERY_ERROR = -1;
        public const int RES_QUERY_NO_RECORD = 0;
        public const int RES_QUERY_OK = 1;
        public const char ACTIVE_ALARM = '1';

        public const int DB_FLAG_FALSE = 0;
        public const int DB_FLAG_TRUE = 1;

        public const int DB_ERR_CODE_UNIQUE_FIELD_VIOLATION = 1;
        public const int DB_ERR_CODE_USER_DATA_CORRUPTED = 2;

        public const int MAX_CMD_PARAMETERS = 5;

        public const int JSON_FIELD_FLAG_FALSE = 0;
        public const int JSON_FIELD_FLAG_TRUE = 1;

        public const int DEVICE_LOCK_MAX_SECS = 120;

        /// <summary>
        /// ParseExact tries the formats in listed order, so "01/02/2020" matches dd/MM/yyyy first
        /// and becomes 1 February. Null input throws inside the try and yields false; on failure
        /// refResult_P is left unchanged.
        /// </summary>
        public static bool ConvertToDate( string inDate_P, ref DateTime refResult_P )
        {
            string msgError;
            bool bRes = false;

            try
            {
                // Under CurrentCulture, "/" stands for the culture's date separator and MMM for
                // its abbreviated month names, so the accepted text depends on the machine's
                // culture.
                string[] parseFormats = {"dd/MM/yy",
                                        "dd/MM/yyyy",
                                        "MM/dd/yyyy",
                                        "MM/dd/yy",
                                        "ddMMMyyyy",
                                        "dMMMyyyy",
                                        "ddMMyyyy"
                                       };

                refResult_P = DateTime.ParseExact( inDate_P.Trim(), parseFormats, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None );
                bRes = true;
            }
            catch( Exception ex_l )
            {
                msgError = " Exception :" + ex_l.Message;
                bRes = false;
            }

            return bRes;
        }

        /// <summary>
        /// Same pattern as ConvertToDate, returning only the time of day.
        /// </summary>
        public static bool ConvertToTime( string inTime_P, ref TimeSpan refResult_P )
        {

            string msgError;
            bool bRes = false;

            try
            {
                // "." is a literal here, while ":" is the culture's time separator. "H.mm.ss"
                // accepts a one-digit hour such as "9.05.00", and "143005" parses through HHmmss
                // as 14:30:05.
                string[] parseFormats = {"HH.mm.ss",
                                          "H.mm.ss",
                                          "HHmmss",
                                          "HH:mm:ss"};

                DateTime dtRes = DateTime.ParseExact( inTime_P.Trim(), parseFormats, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None );
                // Subtracting the date part leaves a span from 0 up to just under 24 hours.
                refResult_P = dtRes - dtRes.Date;
                bRes = true;
            }
            catch( Exception ex_l )
            {
                msgError = " Exception :" + ex_l.Message;
                bRes = false;
            }

            return bRes;
        }

        /// <summary>
        /// Accepts only text like "yyyy-MM-dd HH:mm:ss" with a 24-hour clock; any other layout
        /// returns false.
        /// </summary>
        public static bool ConvertToDateTime( string inDate_P, ref DateTime refResult_P )
        {
            string msgError;
            bool bRes = false;

            try
            {
                string[] parseFormats = {"yyyy-MM-dd HH:mm:ss",
                                       };

                refResult_P = DateTime.ParseExact( inDate_P.Trim(), parseFormats, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None );
                bRes = true;
            }
            catch( Exception ex_l )
            {
                msgError = " Exception :" + ex_l.Message;
                bRes = false;
            }

            return bRes;
        }

        public static DateTime? GetDateTimeFromString( string inDate_P )
        {
            // The 1970 value is never returned: it is replaced either by the parsed value or by
            // null.
            DateTime? retVal = new DateTime( 1970, 1, 1 );
            try
            {
                string[] parseFormats = { "yyyy-MM-dd HH:mm:ss" };

                retVal = ( DateTime.ParseExact( inDate_P.Trim(), parseFormats, 
                           System.Globalization.CultureInfo.CurrentCulture, 
                           System.Globalization.DateTimeStyles.None ) );

                // Parsed values at or before midnight of 1 January 2000 become null, the same
                // result as unparsable or null input.
                if( !IsValidDate( retVal ) )
                {
                    retVal = null;
                }
            }
            catch( Exception )
            {
                retVal = null;
            }

            return retVal;
        }

        public static bool IsValidDate( DateTime? date_P )
        {
            bool retVal = false;
            if( date_P != null )
            {
                DateTime minDateAllowed = new DateTime( 2000, 1, 1, 0, 0, 0 );
                // The comparison is strict, so exactly 2000-01-01 00:00:00 counts as invalid.
                if( DateTime.Compare( minDateAllowed, ((DateTime)date_P) ) < 0 )
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        //  Creazione stringa JSON
        public static string ObjectToJsonString( Type type, object obj )
        {
            // Stays empty if serialization throws, because output is assigned only after the full
            // read.
            string output = "";
            try
            {
                MemoryStream ms = new MemoryStream();
                // DataContractJsonSerializer needs a type it can serialize as a data contract;
                // otherwise it throws and the exception is only written to the console.
                System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer( type );
                serializer.WriteObject( ms, obj );
                // Rewinds the stream after writing; without it ReadToEnd would start at the end
                // and return an empty string.
                ms.Position = 0;
                StreamReader sr = new StreamReader( ms );
                output = sr.ReadToEnd();
            }
            catch( Exception e )
            {
                Console.WriteLine( "EXCEPTION: " + e );
            }
            return output;
        }

        // Inverta stringa
        public static string ReverseString( string str )
        {
            // Null input throws from ToCharArray, since there is no guard.
            char[] arr = str.ToCharArray();
            Array.Reverse( arr );
            return new string( arr );
        }

        // Trasforma stringa hex in stringa binaria
        public static string HexToBinaryString( string hexstring )
        {
            // Each hex digit becomes exactly four bits, so "A3" gives "1010" + "0011" =
            // "10100011". Lowercase digits work, and a non-hex character throws FormatException.
            return string.Join( string.Empty, hexstring.Select( c => Convert.ToString( Convert.ToInt32( c.ToString(), 16 ), 2 ).PadLeft( 4, '0' ) ) );
        }

        //  Applica MD5 hash
        public static string MD5Hash( string text )
        {
            // Null comes back unchanged instead of being hashed.
            if( text != null )
            {
                MD5 md5 = new MD5CryptoServiceProvider();

                //compute hash from the bytes of text
                md5.ComputeHash( System.Text.Encoding.ASCII.GetBytes( text ) );

                //get hash result after compute it
                byte[] result = md5.Hash;

                StringBuilder strBuilder = new StringBuilder();
                // Sixteen hash bytes become 32 lowercase hex characters.
                for( int i = 0; i < result.Length; i++ )
                {
                    //change it into 2 hexadecimal digits
                    //for each byte
                    strBuilder.Append( result[i].ToString( "x2" ) );
                }

                text = strBuilder.ToString();
            }

            return text;
        }

        // Ritorna true se la versione da controllare è maggiore o uguale a quella di riferimento 
        public static bool IsVersionEqualOrGreater( string vsToCheck, string vsForComparison )
        {
            bool retVal = true;
            bool bIsEvaluated = true;
            if( string.IsNullOrEmpty( vsToCheck ) ) vsToCheck = "0";
            if( string.IsNullOrEmpty( vsForComparison ) ) vsForComparison = "0";
            string[] arrVersionToCheck = vsToCheck.Split( VERSION_ITEMS_SEPARATOR );
            string[] arrVersionForComparison = vsForComparison.Split( VERSION_ITEMS_SEPARATOR );
            int arraysLength = arrVersionToCheck.Length >= arrVersionForComparison.Length ? arrVersionToCheck.Length : arrVersionForComparison.Length;

            int[] arVersionToCheck = new int[arraysLength];
            int[] arVersionForComparison = new int[arraysLength];

            Array.Clear( arVersionToCheck, 0, arraysLength );
            Array.Clear( arVersionForComparison, 0, arraysLength );

            for( int i = 0; i < arrVersionToCheck.Length; i++ )
            {
                // A non-numeric part in the version being checked ends evaluation with false.
                if( !int.TryParse( arrVersionToCheck[i], out arVersionToCheck[i] ) )
                {
                    retVal = false;
                    bIsEvaluated = false;
                    break;
                }
            }

            if( bIsEvaluated )
            {
                for( int i = 0; i < arrVersionForComparison.Length; i++ )
                {
                    if( !int.TryParse( arrVersionForComparison[i], out arVersionForComparison[i] ) )
                    {
                        // A non-numeric part in the reference version ends evaluation with true.
                        retVal = true;
                        bIsEvaluated = false;
                        break;
                    }
                }
            }

            if( bIsEvaluated )
            {
                // The first differing part decides the result; if every part is equal, retVal
                // keeps its initial true.
                for( int s = 0; s < arraysLength; s++ )
                {
                    if( arVersionToCheck[s] > arVersionForComparison[s] )
                    {
                        retVal = true;
                        break;
                    }
                    else if( arVersionToCheck[s] < arVersionForComparison[s] )
                    {
                        retVal = false;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Only null maps to DBNull.Value; an empty string is passed through as an empty string.
        /// </summary>
        public static object GetStringDBNULL( string stringa )
        {
            //nel caso la stringa passata sia null restituisce DBNull.Value
            return stringa != null ? stringa : DBNull.Value;
        }

        /// <summary>
        /// Only the top level of folderPath is scanned, and a missing folder throws from
        /// EnumerateFiles. Bounds are inclusive and compared by date part only.
        /// </summary>
        public static IEnumerable<string> GetFilesDalveriaLog( string folderPath, DateTime start, DateTime end )
        {
            List<string> files = new List<string>();

            var folderFiles = Directory.EnumerateFiles( folderPath );

            foreach( var file in folderFiles )
            {
                //-----potrebbe esserci il file di oggi non compresso
                if( file.EndsWith(".txt", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Every .txt file is taken when today lies within the range, whatever its
                    // name; otherwise it falls through and is skipped, since it cannot also end in
                    // .zip.
                    if( DateTime.Now.Date  <= end.Date && DateTime.Now.Date >= start.Date) 
                    {
                        files.Add( file );
                        continue;
                    }
                }

                //-------- poi ci possono essere solo file zippati
                if( file.EndsWith( ".zip", StringComparison.InvariantCultureIgnoreCase ) )
                {
                    // The split covers the full path, but the date is read from the end, so dots
                    // in folder names do not shift it: "dir.x/app.yyyyMMdd.zip" yields the segment
                    // before "zip".
                    string[] sarr = file.Split( "." );
                    if(sarr.Length >= 3)
                    {
                        string sdate = sarr[sarr.Length - 2];
                        // Zip files whose date segment is not eight yyyyMMdd digits are skipped
                        // silently.
                        if( DateTime.TryParseExact( sdate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime date ) )
                        {
                            if( date.Date >= start.Date && date.Date <= end.Date )
                            {
                                files.Add( file );
                            }
                        }
                    }
                }
            }
            return files;
        }
    }
}
