using System;
using System.IO;
using System.Reflection;

using camera.utils;

namespace camera
{
    class mainForm
    {
        /// <summary>
        /// 程序所在目录
        /// </summary>
        public static String appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// 启动：验证软件，未激活时用手机号激活，然后加载系统参数
        /// </summary>
        static int Main(string[] args)
        {
            String phoneNum = "";

            // The user is asked for a number only when validation fails, and parameters are loaded
            // only once the software is valid or activated.
            if (!Register.validSoft(ref phoneNum))
            {
                Console.Write("请输入手机号激活软件：");
                phoneNum = Console.ReadLine();

                if (!Register.activeSoft(phoneNum))
                {
                    Console.WriteLine("激活失败");
                    // Exit code 1 means activation was refused; the tests check for it.
                    return 1;
                }
            }

            SysParas.getAllParas();
            return 0;
        }
    }
}
