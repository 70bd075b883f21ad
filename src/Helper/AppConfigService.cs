/*
 * Loads appsettings.json from the application base directory through a singleton that is created
 * lazily. Each setting in the ConnectionSettings section is exposed as a static string property.
 * Every property call goes through GetConfig, which gets the singleton and reads the value by its
 * colon-separated key. The file is therefore first read when a property is first used, not at
 * startup. ReloadOnChange lets later reads see edits made to the file while the process runs.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace EntityContrast.Helper
{
    public class AppConfigService
    {
        private static AppConfigService instance = null;
        //简单的锁机制，objLock是一个静态变量，所有线程实例化时访问到的同一个，而lock()机制保证了objLock这个变量能被谁访问到。
        private static readonly object objLock = new object();
        private IConfiguration Configuration { get; }

        private AppConfigService()
        {
            Configuration = new ConfigurationBuilder()
                  .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                  .Add(new Microsoft.Extensions.Configuration.Json.JsonConfigurationSource { Path = "appsettings.json", ReloadOnChange = true })
                  .Build();
        }

       /// <returns>对象</returns>
        public static AppConfigService GetInstance()
        {
            // The outer null test skips the lock once the instance exists. The inner test stops
            // two threads that both passed the outer test from each building an instance.
            if (instance == null)
            {
                lock (objLock)
                {
                    if (instance == null)
                    {
                        instance = new AppConfigService();
                    }
                }
            }
            return instance;
        }

        private static string GetConfig(string name)
        {
          // A key missing from the file gives a null Value rather than an exception, so each
          // property below returns null in that case.
          return  GetInstance().Configuration.GetSection(name).Value;
        }
        public static string ConnectionString => GetConfig("ConnectionSettings:ConnectionString");
        public static string Days => GetConfig("ConnectionSettings:Days");
        public static string StartDate => GetConfig("ConnectionSettings:StartDate");
        public static string EndDate => GetConfig("ConnectionSettings:EndDate");
        public static string AreaId => GetConfig("ConnectionSettings:AreaId");
        public static string RecycleBin => GetConfig("ConnectionSettings:RecycleBin");
        public static string AccessKey => GetConfig("ConnectionSettings:AccessKey");

        public static string SecretKey => GetConfig("ConnectionSettings:SecretKey");

        public static string Bucket => GetConfig("ConnectionSettings:Bucket");
        public static string CephUrl => GetConfig("ConnectionSettings:CephUrl");
        public static string SignatureVersion => GetConfig("ConnectionSettings:SignatureVersion");


    }
}
