/*
 * Shared state for the chat library. One lazily created MCDataCenter holds the user, preferences,
 * service objects, version strings and a text table loaded once from the embedded Language.xml.
 * Sign-in replies go through CheckAndParseConfig, which sets the signed-in flag and passes any
 * userinfo object to MCUser.ParseConfig. MCServerService relays failure codes to its ClientFailed
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace MailChatControl
{
    public class MCDataCenter
    {
        // 聊天连接, 由调用方注册
        public static List<IMCQueueClient> mcqcClients = new List<IMCQueueClient>();

        private static MCDataCenter mInstance;
        private static object mInstanceLockObject = new object();
        /// <summary>
        /// One lock guards both creation and reads, so concurrent first calls build a single
        /// instance.
        /// </summary>
        public static MCDataCenter Instance
        {
            get
            {
                lock (mInstanceLockObject)
                {
                    if (mInstance == null)
                        mInstance = new MCDataCenter();
                    return mInstance;
                }
            }
        }

        // 须在首次使用 MCServer 之前设置
        public bool UserTestFlag { get; set; }
        public MCUser MCUser { get; set; } = new MCUser();
        public MCPreference MCPreference { get; set; } = new MCPreference();
        public MCService MCService { get; set; } = new MCService();
        public MCServerService MCServerService { get; set; } = new MCServerService();
        public string Agent { get; set; } = "desktop";
        public string SDKVersion { get; set; } = "1.0";
        public string CurrentVersion { get; set; } = "1.0.0";
        public string MessageId { get; set; }
        public bool blnIsLogined;
        public string MainDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MailChat");
        public string FolderSlash { get; set; } = Path.DirectorySeparatorChar.ToString();

        private XmlDocument xdLanguage = new XmlDocument();

        /// <summary>
        /// The table loads only once, so a later change to strCurrentLanguage just picks another
        /// Language node.
        /// </summary>
        private MCDataCenter()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Language.xml"))
                xdLanguage.Load(stream);
        }

        public string GetLCString(string strKey)
        {
            XmlNode xnText = xdLanguage.SelectSingleNode(string.Format("/Languages/Language[@name='{0}']/{1}", MCPreference.strCurrentLanguage, strKey));
            return xnText == null ? strKey : xnText.InnerText;
        }

        /// <summary>
        /// The flag is set before the reply is inspected, so it becomes true even when userinfo is
        /// missing or not an object; only an object userinfo updates MCUser.
        /// </summary>
        public void CheckAndParseConfig(JObject joResult)
        {
            blnIsLogined = true;
            if (joResult["userinfo"] is JObject joUserInfo)
                MCUser.ParseConfig(joUserInfo);
        }
    }

    public class MCUser
    {
        public string strMail;
        public string strPassword;
        public string strUUID;

        /// <summary>
        /// Copies only keys that are present, so absent ones keep their earlier values. A key
        /// holding JSON null gives an empty string through ToString.
        /// </summary>
        public void ParseConfig(JObject joConfig)
        {
            if (joConfig == null)
                return;
            if (joConfig.ContainsKey("uuid"))
                strUUID = joConfig["uuid"].ToString();
            if (joConfig.ContainsKey("mail"))
                strMail = joConfig["mail"].ToString();
        }
    }

    public class MCPreference
    {
        public string strCurrentLanguage = "zh-CN";
    }

    public class MCService
    {
        public bool blnPause;
    }

    public class MCServerService
    {
        public enum NotifyClientFail
        {
            PhoneNone,
        }

        public event Action<int> ClientFailed;

        public void ClientFail(int inReason)
        {
            ClientFailed?.Invoke(inReason);
        }
    }

    // 调用方的聊天连接
    public interface IMCQueueClient
    {
        void ReloginClient(string strMail);
    }
}
