/*
 * Starts the updater: it installs an assembly resolver for LiteDB and Newtonsoft.Json, hooks both
 * unhandled-exception events, then runs FormUpdater on an STA thread. The first unhandled
 * exception from either event is formatted as a pipe-delimited report with OS and platform tags.
 * The report is AES-encrypted, Base64 and URL encoded, and POSTed as form field p to the infoURL
 * app setting. A shared flag drops later exceptions, and a failed POST shows the raw error text in
 * a message box.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Reflection;
using System.Net;
using System.Configuration;

namespace launcherUpdate
{
    static class Program
    {
        /// <summary>
        /// Shared by both handlers and set before sending, so an exception raised while reporting
        /// is not reported again.
        /// </summary>
        private static bool unhandledExceptionErrorSent = false;

        [STAThread]
        static void Main()
        {
            // Si las referencias a LiteDB y Newtonsoft.JSON no se encuentran, es que están en este diretorio
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            // Both handlers are attached before FormUpdater is constructed, so exceptions from its
            // constructor are reported too. ThreadException covers the UI thread and
            // UnhandledException covers the rest.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormUpdater());
        }


        /// <summary>
        /// Handles only names starting with LiteDB or Newtonsoft.Json, using the simple name before
        /// the first comma: "LiteDB, Version=..., Culture=neutral" becomes
        /// StartupPath\lib\LiteDB.dll. Returning null lets the load fail normally.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWith("LiteDB") || args.Name.StartsWith("Newtonsoft.Json"))
            {
                var dllName = args.Name.Split(new[] { ',' }, 2)[0] + ".dll";
                var resourceFile = Path.Combine(Application.StartupPath, "lib", dllName);
                if (!File.Exists(resourceFile))
                    return null;
                return Assembly.LoadFile(resourceFile);
            }
            return null;
        }

        /// <summary>
        /// Reports the Windows bitness, so a 32-bit process on 64-bit Windows still reports "x64".
        /// </summary>
        private static string GetExePlatform()
        {
            return Environment.Is64BitOperatingSystem ? "x64" : "x86";
        }

        /// <summary>
        /// Maps the OS version to a tag and appends "," plus the service pack text: 10.0.17763
        /// becomes "Win10_RS5," followed by ServicePack. Unlisted Windows 10 builds give "Win10",
        /// and every other version, older ones included, gives "WinNew". Without a manifest
        /// declaring newer Windows, Environment.OSVersion reports 6.2, so those systems map to
        /// "Win8".
        /// </summary>
        public static string getOsVersionReportCompatible()
        {
            OperatingSystem osInfo = Environment.OSVersion;

            //so moron 6.3 Windows 8.1 but Microsoft rules say 8.0...moron
            int Major = osInfo.Version.Major;
            int Minor = osInfo.Version.Minor;
            int Build = osInfo.Version.Build;

            string toReturn = "";
            if (Major == 6 && Minor == 1)
            {
                toReturn = "Win7";
            }
            else if (Major == 6 && Minor == 2)
            {
                toReturn = "Win8";
            }
            else if (Major == 6 && Minor == 3)
            {
                toReturn = "Win8.1";
            }
            else if (Major == 10 && Minor == 0)
            {
                switch (Build)
                {
                    case 10240:
                        toReturn = "Win10";
                        break;
                    case 10586:
                        toReturn = "Win10_th2";
                        break;
                    case 14393:
                        toReturn = "Win10_RS1";
                        break;
                    case 15063:
                        toReturn = "Win10_RS2";
                        break;
                    case 16299:
                        toReturn = "Win10_RS3";
                        break;
                    case 17134:
                        toReturn = "Win10_RS4";
                        break;
                    case 17763:
                        toReturn = "Win10_RS5";
                        break;
                    case 18362:
                        toReturn = "Win10_19H1";
                        break;
                    default:
                        toReturn = "Win10";
                        break;
                }
            }
            else
            {
                toReturn = "WinNew";
            }
            string ServicePack = osInfo.ServicePack;
            toReturn = toReturn + "," + ServicePack;

            return toReturn;
        }


        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            if (unhandledExceptionErrorSent)
            {
                return;
            }
            unhandledExceptionErrorSent = true;
            notifyUnhandledError(e.Exception.ToString());
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (unhandledExceptionErrorSent)
            {
                return;
            }
            unhandledExceptionErrorSent = true;
            // Convert.ToString also copes with a non-Exception object or null.
            notifyUnhandledError(Convert.ToString(e.ExceptionObject));            
        }

        /// <summary>
        /// URL-encodes after encryption because Base64 output can contain '+', '/' and '=', which
        /// would corrupt a form body.
        /// </summary>
        private static string encodeLauncherInfoString(string Data)
        {
            string value = HttpUtility.UrlEncode(encrypt(Data, "YOUR_SECRET_KEY", "YOUR_INIT_VECTOR"));
            return value;
        }

        /// <summary>
        /// GAMEID and USERID are fixed at 0; the description appears in the encrypted report and is
        /// also shown as plain text if sending fails.
        /// </summary>
        public static void notifyUnhandledError(string errorDescription)
        {
            //error type LAUNCHERUPDATEERROR
            string errorMessage = "LAUNCHERUPDATEERROR|GAMEID=" + 0 +
                    "|USERID=" + 0 +
                    "|OS=" + getOsVersionReportCompatible() +
                    "|EXEPLATFORM=" + Program.GetExePlatform() +
                    "|ERROR=" + "UNHANDLED " + errorDescription;

            Program.sendActionNotification(errorMessage, errorDescription);
        }


        /// <summary>
        /// AES-256 in CBC mode with PKCS7 padding, returning Base64. On any exception it returns
        /// the exception's message text instead, so the caller still receives a string.
        /// </summary>
        private static string encrypt(string clearText, string secretKey, string initVector)
        {
            try
            {
                // Initialize
                AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] cipherTextByteData = Encoding.UTF8.GetBytes(clearText);

                // PadRight counts characters, while multi-byte UTF-8 characters can push the byte
                // count past 32, so the excess is cut off; a 10-character ASCII key becomes 10
                // bytes plus 22 zero bytes.
                var keyBytes = Encoding.UTF8.GetBytes(secretKey.PadRight(32, '\0'));
                if (keyBytes.Length > 32)
                {
                    var key = new byte[32];
                    Buffer.BlockCopy(keyBytes, 0, key, 0, 32);
                    keyBytes = key;
                }

                // Same rule for the IV, fitted to 16 bytes.
                var ivBytes = Encoding.UTF8.GetBytes(initVector.PadRight(16, '\0'));
                if (ivBytes.Length > 16)
                {
                    var iv = new byte[16];
                    Buffer.BlockCopy(ivBytes, 0, iv, 0, 16);
                    ivBytes = iv;
                }

                aes.Key = keyBytes;
                aes.IV = ivBytes;

                // Encrypt
                ICryptoTransform encryptor = aes.CreateEncryptor();
                // One TransformFinalBlock call encrypts the whole input and adds the padding.
                byte[] encryptedBytes = encryptor.TransformFinalBlock(cipherTextByteData, 0, cipherTextByteData.Length);

                // Base64: Such a handy s.o.b!
                string encryptedTest = Convert.ToBase64String(encryptedBytes);

                return encryptedTest;
            }
            #region Exception
            catch (Exception ex)
            {
                return ex.Message;
            }
            #endregion
        }

        /// <summary>
        /// Encrypts and URL-encodes the report and POSTs it as "p=...". A null or invalid infoURL
        /// makes new Uri throw inside the try, so it ends in the message box like a network
        /// failure.
        /// </summary>
        private static void sendActionNotification(string data, string error)
        {
            string encodedInfo = encodeLauncherInfoString(data);
            string infoURL = ConfigurationManager.AppSettings["infoURL"];

            //send launcher info
            WebClient webClient = new WebClient();
            // Marks the body as form data so the server parses the p field.
            webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

            try
            {
                webClient.UploadString(new Uri(infoURL), "POST", "p=" + encodedInfo);
            }
            catch (Exception)
            {
                //file not reachable or damaged
                MessageBox.Show(error);
            }
        }
    }
}
