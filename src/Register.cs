/*
 * Ties a license to a phone number and a MAC address. activeSoft asks a remote service to approve
 * the current MAC, then saveCert writes the phone number and an MD5 digest of both into a cert
 * file under mainForm.appPath. validSoft reads that file back, recomputes the digest for each
 * local MAC and, on a match, asks the service whether the license still holds, deleting the file
 * if the answer is "0". genCertStr is the single place the digest is built, so writing and
 * checking stay in agreement.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using System.IO;
using System.Windows;

namespace camera.utils
{
    class Register
    {
        /// <summary>
        /// Bare file name; every method joins it to mainForm.appPath with a backslash.
        /// </summary>
        private static String certFileName = "cert";

        /// <summary>
        /// In each of the three URL templates, {0} receives the phone number and {1} the MAC
        /// string.
        /// </summary>
        private static String validUrl = @"http://license.example/camera/valid?phoneNum={0}&phoneSIM={1}";

        private static String checkValidUrl = @"http://license.example/camera/checkValid?phoneNum={0}&phoneSIM={1}";

        private static String unRegisterUrl = @"http://license.example/camera/unregister?phoneNum={0}&phoneSIM={1}";

        /// <summary>
        /// 获取MAC
        /// </summary>
        public static String getMAC() {

            return Network.GetMacByNetworkInterface();
        }


        /// <summary>
        /// Concatenates the first six characters of the phone number, the MAC, then five characters
        /// from index 3, so phoneNum needs at least eight characters. Example: "12345678901" with
        /// mac "001122334455" gives "123456" + "001122334455" + "45678".
        /// </summary>
        private static String genCertStr(String mac, String phoneNum) {

            // An empty input gives an empty string, which saveCert treats as nothing to save.
            if (phoneNum == "" || mac == "")
            {
                return "";
            }

            // 生成证书串
            String str = string.Format("{0}{1}{2}",phoneNum.Substring(0,6) ,mac,phoneNum.Substring(3,5));

            byte[] bytes = Encoding.Default.GetBytes(str);  //指定编码字符集  

            MD5CryptoServiceProvider p = new MD5CryptoServiceProvider();

            // BitConverter.ToString turns the 16 hash bytes into uppercase hex pairs joined by
            // hyphens, 47 characters, and that exact text is written to the file and compared in
            // validSoft.
            return BitConverter.ToString(p.ComputeHash(bytes));
        }

        /// <summary>
        /// 保存证书
        /// </summary>
        private static void saveCert(String mac,String phoneNum) {

            String cert = genCertStr(mac, phoneNum);

            if (cert == "")
            {
                return;
            }

            // 将证书保存到文件中
            BinaryWriter writer = null;
            String filePath = string.Format(@"{0}\{1}", mainForm.appPath, certFileName);

            try
            {
                // FileMode.Create overwrites any earlier cert. BinaryWriter.Write(string) prefixes
                // each string with its length, which lets validSoft read both back with two
                // ReadString calls in the same order.
                writer = new BinaryWriter(new FileStream(filePath, FileMode.Create));
                writer.Write(phoneNum);
                writer.Write(cert);
                

            }
            catch (System.IO.IOException ex)
            {
                // An IO failure is only logged. saveCert returns nothing, so activeSoft still
                // reports success.
                Console.WriteLine(ex.Message + "\n Cannot create file.");
                return;
            }
            finally
            {
                if (writer != null) {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// 验证软件是合法的
        /// </summary>
        public static Boolean validSoft(ref String phoneNum) {

            String filePath = string.Format(@"{0}\{1}", mainForm.appPath, certFileName);

            // A missing cert means the software is not activated, and phoneNum is left as the
            // caller passed it.
            if (!File.Exists(filePath))
            {
                return false;
            }

            BinaryReader reader = null;

            // 尝试读取文件内容
            try
            {
                reader = new BinaryReader(new FileStream(filePath, FileMode.Open));

                // The ref parameter gets the stored phone number as soon as it is read, even when
                // validation later fails.
                phoneNum = reader.ReadString();
                String certOri = reader.ReadString();

                String cert;
                // Each local MAC is tried because the cert was built from whichever interface was
                // first Up at activation time.
                foreach (String mac in Network.GetAllMacByNetworkInterface())
                {
                    cert = genCertStr(mac, phoneNum);

                    // A local match still needs remote confirmation; any reply other than "0"
                    // counts as valid.
                    if (certOri == cert)
                    {

                        // 校验cert是否还有效
                        String result = HttpHelp.HttpGet2(String.Format(checkValidUrl, phoneNum, mac));

                        // The reader is closed first so the file is not held open when
                        // forceUnActiveSoft deletes it.
                        if (result.Equals("0"))
                        {
                            // 标记软件不再有效
                            reader.Close();
                            forceUnActiveSoft();
                            return false;
                        }

                        return true;
                    }
                }

                
                // No local interface reproduces the stored digest, so the cert was made for
                // another MAC or phone number.
                return false;

            }
            catch (System.IO.IOException ex)
            {
                // A truncated file raises EndOfStreamException, which is an IOException, so it
                // also ends up here.
                Console.WriteLine(ex.Message + "\n Cannot open file.");
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// 激活软件
        /// </summary>
        public static Boolean activeSoft(String phoneNum) {

            String mac = getMAC();
            // The server must reply exactly "1". Only then is the cert written, using the same MAC
            // that was sent.
            String result = HttpHelp.HttpGet2(String.Format(validUrl,phoneNum,mac));

            Console.WriteLine(result);
            // 1:OK
            if (result.Equals("1"))
            {
                saveCert(mac,phoneNum);
                return true;
            }
            else {
                return false;
            }
            
        }

        
        /// <summary>
        /// 反激活，让软件失效
        /// </summary>
        public static Boolean unActiveSoft(String phoneNum) {

            String mac = getMAC();
            String result = HttpHelp.HttpGet2(String.Format(unRegisterUrl, phoneNum, mac));

            Console.WriteLine(result);
            // 1:OK
            if (result.Equals("1"))
            {
                // The file is deleted only after the server confirms with "1"; otherwise it stays
                // and validSoft can still accept it.
                String filePath = string.Format(@"{0}\{1}", mainForm.appPath, certFileName);

                File.Delete(filePath);

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 强制使软件无效，如果检测到cert不再有效
        /// </summary>
        public static void forceUnActiveSoft() {
            // Deletes without contacting the server, and File.Delete does nothing if the file is
            // already gone.
            String filePath = string.Format(@"{0}\{1}", mainForm.appPath, certFileName);

            File.Delete(filePath);
        }
    }
}
