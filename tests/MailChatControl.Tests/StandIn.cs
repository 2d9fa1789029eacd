/*
 * Shared fixture for the test assembly: static setup starts one server and routes client traffic
 * to it. SignIn sets the shared user on MCDataCenter.Instance and then calls UserNewDevice. Tests
 * run serially because this static state is shared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using MailChatControl;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailChatControl.Tests
{
    // 在空闲的本机端口上启动 API 服务器替身, 所有请求经 DefaultProxy 发往它
    public static class StandIn
    {
        public const string ALICE = "alice@example.com";
        public const string BOB = "bob@example.com";
        public const string CAROL = "carol@example.org";
        /// <summary>
        /// CAROL has no entry, so SignIn(CAROL) throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, string> dicPasswords = new Dictionary<string, string> { [ALICE] = "alice-pass", [BOB] = "bob-pass" };

        /// <summary>
        /// Port 0 asks the OS for a free port.
        /// </summary>
        public static WebApplication App = MailChatServer.Program.Start("--urls", "http://127.0.0.1:0");
        public static readonly string Url = App.Urls.First();

        static StandIn()
        {
            // Static field initializers run before this body, so Url is already assigned when it
            // becomes the proxy.
            HttpClient.DefaultProxy = new WebProxy(Url);
            MCDataCenter.Instance.UserTestFlag = true;
        }

        public static void SignIn(string strMail)
        {
            MCDataCenter.Instance.MCUser.strMail = strMail;
            MCDataCenter.Instance.MCUser.strPassword = dicPasswords[strMail];
            Assert.True(MCServer.Instance.UserNewDevice().isSucceed);
        }
    }
}
