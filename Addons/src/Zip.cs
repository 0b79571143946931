/*
 * Extracts zip archives on a thread-pool task. In the main overload it also copies the extracted
 * folder into a destination and then runs a callback. Extraction uses System.IO.Compression, and
 * copying recurses through folders and files.
 */
using System;
using System.Threading.Tasks;

namespace Addons
{
    public class Zip
    {
        /// <summary>
        /// Only zipedFile and strDirectory are used; password, overWrite and delteFile have no
        /// effect. Extraction errors are not reported, because nothing observes the task.
        /// </summary>
        [Obsolete]
        public static void UnZip(string zipedFile, string strDirectory, string password, bool overWrite, bool delteFile)
        {

            Task.Run(() =>
            {
                UnZipPrivate(zipedFile, strDirectory);
            }
                );
        }

        /// <summary>
        /// Returns at once, while extraction, copying and afterDone all run on a thread-pool
        /// thread. Any failure is shown in a message box from that thread, and afterDone is then
        /// skipped.
        /// </summary>
        public static void UnZip(string zipedFile, string strDirectory, string endDirectory, Action afterDone = null, bool overWrite = true)
        {
            Task.Run(() =>
            {
                try
                {
                    UnZipPrivate(zipedFile, strDirectory);
                    CopyDir(strDirectory, endDirectory, overWrite);
                    if (afterDone != null) afterDone();
                  
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            });
        }
        /// <summary>  
        /// 解压缩文件到指定目录  
        /// </summary>  
        /// <param name="zipedFile">解压文件</param>  
        /// <param name="strDirectory">保存的目录</param>  
        private static void UnZipPrivate(string zipedFile, string strDirectory)
        {
            try
            {
                // ExtractToDirectory throws if a file it is extracting already exists in
                // strDirectory. The catch below rethrows that error unchanged.
                using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.Open(zipedFile, System.IO.Compression.ZipArchiveMode.Read))
                {
                    System.IO.Compression.ZipFileExtensions.ExtractToDirectory(zip, strDirectory);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>  
        /// 指定文件夹下面的所有内容copy到目标文件夹下面  
        /// </summary>  
        /// <param name="srcPath">原始路径</param>  
        /// <param name="aimPath">目标文件夹</param>  
        private static void CopyDir(string srcPath, string aimPath, bool overWrite)
        {
            try
            {
                // The target folder is aimPath plus the last segment of srcPath. For example,
                // srcPath tmp\pkg with aimPath out gives out\pkg, and aimPath out\ gives the same
                // path without a doubled backslash.
                String dicName = srcPath.Substring(srcPath.LastIndexOf("\\") + 1);
                string aa = aimPath + "\\" + dicName;
                if (aimPath.LastIndexOf("\\") == aimPath.Length - 1)
                    aa = aimPath + dicName;

                //创建符合条件目录  
                foreach (string s in System.IO.Directory.GetFileSystemEntries(srcPath))//获取文件夹下所有的文件和文件夹  
                {
                    if (System.IO.Directory.Exists(s))
                    { //如果是文件夹  
                        string TempPath = aa + "\\" + System.IO.Path.GetFileName(s);
                        if (!System.IO.Directory.Exists(TempPath))
                        {
                            System.IO.Directory.CreateDirectory(TempPath);  //创建新的文件夹  
                        }

                        // Recursing with aa as the new aim nests each subfolder under the copy of
                        // its parent.
                        CopyDir(s, aa, overWrite); //递归  
                    }
                    else
                    {//如果是文件  
                        //复制文件  
                        String filePath = System.IO.Path.GetFileName(s);
                        filePath = aa + "\\" + filePath;
                        // A target folder is created only when a file or subfolder goes into it,
                        // so an empty source folder produces nothing.
                        if (!System.IO.Directory.Exists(aa))
                            System.IO.Directory.CreateDirectory(aa);
                        System.IO.File.Copy(s, filePath, overWrite);

                    }
                }
            }
            catch (Exception e)
            {
                // Logged at Info level when a logger is set, then rethrown to the message-box
                // handler in UnZip.
                if (Model.loger != null)
                    Model.loger.Info("文件夹复制错误", e);
                throw;
            }
        }



    }
}
