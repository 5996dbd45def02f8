/*
 * Finds two XML configuration files on disk and loads each one on demand. Each public property
 * runs its search routine the first time it is read and keeps the found path in a static field.
 * The document properties then parse that path once and keep the XmlDocument. The business file
 * search tries a fixed list of folders and takes "valrelio.config" as a fallback in some of them,
 * while the other search climbs parent folders from the base folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;

namespace VALRELIO.Services.GSqlWraper
{
    public class Configuration
    {
        private const string BIZ_CONFIG_FILE = "biz.config";

        private const string VALRELIO_SYS_CONFIG_FILE = "valrelio.config";

        private static string _valrelioConfigFileName = null;

        private static string _bizConfigFileName = null;

        private static XmlDocument _bizConfigXmlDoc = null;

        private static XmlDocument _valrelioConfigXmlDoc = null;

        private static string _getThisAssemblyBinDir()
        {
            string codeBase = typeof(Configuration).Assembly.CodeBase;
            if (codeBase.ToLower().StartsWith("file:///"))
            {
                codeBase = codeBase.Substring(8);
            }
            codeBase = codeBase.Replace("/", "\\");
            return codeBase.Substring(0, codeBase.LastIndexOf("\\") + 1);
        }

        /// <summary>
        /// Returns a "Biz" folder beside the application base folder: for base "C:\app\bin\" the
        /// parent is "C:\app", giving "C:\app\Biz". Gives null when the base folder does not exist.
        /// </summary>
        private static string _getEntityFrameworkModulesDir()
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            if (directoryInfo.Exists)
            {
                string fullName = directoryInfo.Parent.FullName;
                return Path.Combine(fullName, "Biz");
            }
            return null;
        }

        /// <summary>
        /// 获取业务组件数据库配置文件完全限定名
        /// 业务组件数据库配置文件放置的位置及搜寻次序为： 
        /// 1. EntityFramework目录下的Biz直接子文件夹 
        /// 2. 应用程序目录下由root配置指定的文件夹中的biz子文件夹 
        /// 3. 应用程序目录下由config配置指定的文件夹，默认：当前目录 
        /// 4. 当前目录 
        /// 5. 当前程序集路径
        /// </summary>
        /// <returns></returns>
        private static string _getBizDbConfigFileName()
        {
            string fileName = Path.Combine(_getEntityFrameworkModulesDir(), BIZ_CONFIG_FILE);
            if (File.Exists(fileName))
            {
                return fileName;
            }
            // The "root" setting is used only when it is present and non-empty, and the file is
            // then looked for in its "biz" subfolder under the base folder.
            string root = ConfigurationManager.AppSettings["root"];
            if (!string.IsNullOrEmpty(root))
            {
                fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root, "biz", BIZ_CONFIG_FILE);
                if (File.Exists(fileName))
                {
                    return fileName;
                }
            }
            // A missing "config" setting becomes "", so Path.Combine yields the base folder itself
            // for this step.
            string configDir = ConfigurationManager.AppSettings["config"] ?? "";
            fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configDir, BIZ_CONFIG_FILE);
            if (File.Exists(fileName))
            {
                return fileName;
            }
            // At each location, "valrelio.config" is accepted as the business config when
            // "biz.config" is absent. Keep this biz-then-valrelio order.
            fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configDir, VALRELIO_SYS_CONFIG_FILE);
            if (File.Exists(fileName))
            {
                return fileName;
            }
            fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BIZ_CONFIG_FILE);
            if (File.Exists(fileName))
            {
                return fileName;
            }
            fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, VALRELIO_SYS_CONFIG_FILE);
            if (File.Exists(fileName))
            {
                return fileName;
            }
            // The last places tried are in the folder of this assembly's own file, first
            // "biz.config" and then "valrelio.config".
            fileName = Path.Combine(_getThisAssemblyBinDir(), BIZ_CONFIG_FILE);
            if (File.Exists(fileName))
            {
                return fileName;
            }
            fileName = Path.Combine(_getThisAssemblyBinDir(), VALRELIO_SYS_CONFIG_FILE);
            if (File.Exists(fileName))
            {
                return fileName;
            }
            // Null means no candidate exists, and the properties below pass it on without
            // throwing.
            return null;
        }

        /// <summary>
        /// 获取通用权限数据库配置文件完全限定名
        /// 通用权限数据库配置文件放置的位置及搜寻次序为： 
        /// 1. 从当前执行程序开始向上搜索直到目录到达根目录 
        /// 2. 组件当前目录
        /// </summary>
        /// <returns></returns>
        private static string _getValrelioDbConfigFileName()
        {
            // Walks from the base directory up to the drive root, stopping at the first
            // "valrelio.config". A file in a closer folder wins over one higher up.
            for (DirectoryInfo directoryInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directoryInfo != null; directoryInfo = directoryInfo.Parent)
            {
                string fileName = Path.Combine(directoryInfo.FullName, VALRELIO_SYS_CONFIG_FILE);
                if (File.Exists(fileName))
                {
                    return fileName;
                }
            }
            string binDirFileName = Path.Combine(_getThisAssemblyBinDir(), VALRELIO_SYS_CONFIG_FILE);
            if (File.Exists(binDirFileName))
            {
                return binDirFileName;
            }
            return null;
        }

        public static string ValrelioConfigFileName
        {
            get
            {
                // Only a found path is stored. A null result leaves the field null, so the search
                // runs again on the next read.
                if (_valrelioConfigFileName == null)
                {
                    _valrelioConfigFileName = _getValrelioDbConfigFileName();
                }
                return _valrelioConfigFileName;
            }
        }

        public static string BizConfigFileName
        {
            get
            {
                if (_bizConfigFileName == null)
                {
                    _bizConfigFileName = _getBizDbConfigFileName();
                }
                return _bizConfigFileName;
            }
        }

        public static XmlDocument BizConfigXmlDoc
        {
            get
            {
                // The file is checked again before Load, since it may have been removed after its
                // path was cached. XmlDocument.Load throws on malformed XML, and because the field
                // is set only after Load returns, a failed load leaves the cache empty and the
                // next read retries.
                if (_bizConfigXmlDoc == null && BizConfigFileName != null && File.Exists(BizConfigFileName))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(BizConfigFileName);
                    _bizConfigXmlDoc = xmlDoc;
                }
                return _bizConfigXmlDoc;
            }
        }

        public static XmlDocument ValrelioConfigXmlDoc
        {
            get
            {
                // Follows the same load-once rule as the business document, using the path from
                // the upward search.
                if (_valrelioConfigXmlDoc == null && ValrelioConfigFileName != null && File.Exists(ValrelioConfigFileName))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(ValrelioConfigFileName);
                    _valrelioConfigXmlDoc = xmlDoc;
                }
                return _valrelioConfigXmlDoc;
            }
        }
    }
}
