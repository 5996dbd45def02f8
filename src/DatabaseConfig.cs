using System.Collections.Generic;

namespace VALRELIO.Services.GSqlWraper
{
    /// <summary>
    /// 数据库配置
    /// </summary>
    public class DatabaseConfig
    {
        /// <summary>
        /// 数据源名称
        /// </summary>
        public string ConfigName { get; set; }

        /// <summary>
        /// 数据源描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 实现名称
        /// </summary>
        public string ProviderName { get; set; }

        /// <summary>
        /// 数据库类型
        /// </summary>
        public string DatabaseType { get; set; }

        /// <summary>
        /// 数据源地址
        /// </summary>
        public string DataSource { get; set; }

        /// <summary>
        /// 初始数据库名
        /// </summary>
        public string InitialCatalog { get; set; }

        /// <summary>
        /// 登录用户名
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// 用户密码
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// 测试连接结果
        /// </summary>
        public KeyValuePair<bool, string> Status { get; set; }
    }
}
