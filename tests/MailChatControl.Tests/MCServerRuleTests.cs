using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;
using static MailChatControl.Tests.StandIn;

namespace MailChatControl.Tests
{
    // 各用途所依赖的规则与出错路径
    public class MCServerRuleTests
    {
        private MCServer mcsServer;

        public MCServerRuleTests()
        {
            SignIn(ALICE);
            mcsServer = MCServer.Instance;
        }

        [Fact]
        public async Task ParseResultFailures()
        {
            await App.StopAsync();
            try
            {
                string strNetwork = "网络不可用\n请检查服务器网络连接";
                Assert.Equal(strNetwork, mcsServer.OACheckParameter().errorMessage);
                // Each of these calls must turn the connection failure into the same network
                // message.
                foreach (Func<MCServerResult> funCall in new Func<MCServerResult>[] { () => mcsServer.AsyncUserVerifyOffice(BOB, "bob-pass"), () => mcsServer.ContactAsyncEIS(0, true), mcsServer.PersonalContactAsync, mcsServer.UserNewDevice, () => mcsServer.UserPCLogin(BOB), () => mcsServer.UserOKRLogin(ALICE) })
                    Assert.Equal(strNetwork, funCall().errorMessage);
                // With no server, OAUserCheck returns false while EmailUserCheck returns true even
                // for an unknown domain.
                Assert.False(mcsServer.OAUserCheck());
                Assert.True(mcsServer.EmailUserCheck("unknown.example"));
                // A temporary app on the same Url answers POST /api.php; _url binds from the query
                // string, and only one path gets a reply with a code.
                WebApplication wapNoCode = WebApplication.Create(new[] { "--urls", Url });
                wapNoCode.MapPost("/api.php", (string _url) => _url == "/user/asyncVerifyEIS" ? "{\"code\":1,\"result\":\"r1\"}" : "{}");
                wapNoCode.Start();
                // Even with code 1 and a result, the AsyncUserVerifyOffice reply is reported as
                // malformed, as is the empty object.
                Assert.Equal("服务器返回的数据格式错误", mcsServer.OACheckParameter().errorMessage);
                Assert.Equal("服务器返回的数据格式错误", mcsServer.AsyncUserVerifyOffice(BOB, "bob-pass").errorMessage);
                await wapNoCode.StopAsync();
            }
            finally
            {
                App = MailChatServer.Program.Start("--urls", Url);
            }
            Assert.Equal("Unknown group", mcsServer.ChatGetGroupInfo("unknown").errorMessage);
        }

        [Fact]
        public void CreateGroupNeedsTwoMembers()
        {
            // One member besides the signed-in user fails with no error message, while listing
            // ALICE twice is rejected with the server's message.
            MCServerResult<MCGroup> mcsrResult = mcsServer.ChatCreateGroup("", "Alone", new List<string> { BOB });
            Assert.False(mcsrResult.isSucceed);
            Assert.Null(mcsrResult.errorMessage);
            Assert.Equal("A group needs at least two members", mcsServer.ChatCreateGroup("", "Self", new List<string> { ALICE, ALICE }).errorMessage);
        }

        [Fact]
        public void AddUnknownMailFails()
        {
            Assert.Equal("邮箱验证失败", mcsServer.UserAddMail("nobody@example.com", "secret", true).errorMessage);
        }

        [Fact]
        public void NoticeReceivers()
        {
            int inUnread = mcsServer.GetUnreadSystemNoticesCount();
            // A domain-wide notice to example.com raises ALICE's unread count by exactly one.
            Assert.True(mcsServer.SendSystemNotice("Domain", "To everyone", "example.com", true, false).isSucceed);
            Assert.Equal(inUnread + 1, mcsServer.GetUnreadSystemNoticesCount());
            // A receiver string with only separators and no valid mail must fail.
            Assert.False(mcsServer.SendSystemNotice("Mails", "To nobody", "nobody;,", false, false).isSucceed);
        }

        [Fact]
        public void WrongPasswordsFail()
        {
            Assert.Equal("Wrong mail or password", mcsServer.AsyncUserVerifyOffice(ALICE, "wrong").errorMessage);
            Assert.False(mcsServer.UserValidateEIS(ALICE, "wrong").isSucceed);
            Assert.False(mcsServer.UserValidateMail(ALICE, "wrong").isSucceed);
            // UserNewDevice uses the password stored in MCDataCenter, so changing it there makes
            // the call fail.
            MCDataCenter.Instance.MCUser.strPassword = "wrong";
            Assert.Equal("Wrong mail or password", mcsServer.UserNewDevice().errorMessage);
        }
    }
}
