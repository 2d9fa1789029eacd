using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Tools;
using Xunit;
using static MailChatControl.Tests.StandIn;

namespace MailChatControl.Tests
{
    // 每个用途一个测试, 经 MCServer 调用 API 服务器替身
    public class MCServerJobTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the constructor's
        /// SignIn(ALICE) runs before every test even if an earlier test ended signed in as BOB.
        /// </summary>
        private MCServer mcsServer;

        public MCServerJobTests()
        {
            SignIn(ALICE);
            mcsServer = MCServer.Instance;
        }

        /// <summary>
        /// Writes the text to a fresh temporary file and returns its path, giving the upload calls
        /// a real file to read.
        /// </summary>
        private static string TempFile(string strText)
        {
            string strPath = Path.GetTempFileName();
            System.IO.File.WriteAllText(strPath, strText);
            return strPath;
        }

        /// <summary>
        /// Lists the path of each entry stored under strDir in dicDirs; the Dictionary indexer
        /// throws KeyNotFoundException if that directory key is missing, which fails the test
        /// instead of yielding an empty list.
        /// </summary>
        private static IEnumerable<string> Paths(MCNetDiskResult mcndrResult, string strDir) => mcndrResult.dicDirs[strDir].Select(f => f.path);

        [Fact]
        public void SignInCalls()
        {
            // Each login is expected to replace the user held in MCDataCenter, so the stored mail
            // flips from BOB to ALICE across these two calls.
            Assert.True(mcsServer.UserPCLogin(BOB).isSucceed);
            Assert.Equal(BOB, MCDataCenter.Instance.MCUser.strMail);
            Assert.True(mcsServer.UserOKRLogin(ALICE).isSucceed);
            Assert.Equal(ALICE, MCDataCenter.Instance.MCUser.strMail);
            // The UUID is saved before re-authenticating so the test can check that
            // UserAuthentication stores a different one.
            string strUUID = MCDataCenter.Instance.MCUser.strUUID;
            Assert.True(mcsServer.UserAuthentication().isSucceed);
            Assert.NotEqual(strUUID, MCDataCenter.Instance.MCUser.strUUID);
            Assert.False(string.IsNullOrEmpty(mcsServer.UserValidateMail(ALICE, "alice-pass").result));
            Assert.True(mcsServer.UserResendAuth(CAROL).isSucceed);
            Assert.False(mcsServer.UserResendAuth(ALICE).isSucceed);
            // With the stored UUID cleared, UserEmail is still expected to succeed, so that call
            // must not need a UUID.
            MCDataCenter.Instance.MCUser.strUUID = null;
            Assert.True(mcsServer.UserEmail().isSucceed);
        }

        [Fact]
        public void AccountChecks()
        {
            Assert.True(mcsServer.UserValidateEIS("alice@example.org", "alice-org-pass").isSucceed);
            Assert.True(mcsServer.AsyncUserVerifyOffice(BOB, "bob-pass").isSucceed);
            Assert.True(mcsServer.UserEmailPermission("alice@example.org").isSucceed);
            Assert.False(mcsServer.UserEmailPermission(BOB).isSucceed);
            // The result maps each requested domain to its own flag, so both keys must be present
            // for the indexers below not to throw.
            Dictionary<string, bool> dicBeian = mcsServer.UserOfficeBeian(new List<string> { "example.com", "example.org" }).result;
            Assert.True(dicBeian["example.com"]);
            Assert.False(dicBeian["example.org"]);
            // Known domain is true and unknown is false here; with the server stopped the rule
            // tests expect true even for the unknown domain.
            Assert.True(mcsServer.EmailUserCheck("example.com"));
            Assert.False(mcsServer.EmailUserCheck("unknown.example"));
        }

        [Fact]
        public void Mailboxes()
        {
            // The added mailbox must show up in the mailbox list, report a true status, and then
            // disappear from the list once deleted.
            Assert.True(mcsServer.UserAddMail("alice@example.net", "alice-pass", false).result);
            Assert.Contains(mcsServer.UserEmail().result, m => m.strMail == "alice@example.net");
            Assert.True(mcsServer.UserGetMailStatus("alice@example.net").result);
            Assert.True(mcsServer.UserDeleteMail("alice@example.net").result);
            Assert.DoesNotContain(mcsServer.UserEmail().result, m => m.strMail == "alice@example.net");
            Assert.True(mcsServer.UserAddMail(BOB, "bob-pass", true).result);
            // Uploading an avatar must come back with a non-empty string result.
            MCServerResult<string> mcsrAvatar = mcsServer.MailSetAvatar(TempFile("avatar"));
            Assert.True(mcsrAvatar.isSucceed);
            Assert.False(string.IsNullOrEmpty(mcsrAvatar.result));
        }

        [Fact]
        public void MailboxInfoAndSettings()
        {
            // The ampersand in the signature checks that the value survives the save and read-back
            // unchanged.
            MCMail mcmMail = new MCMail { strName = "Alice L.", strSignature = "Best & regards", blnIsPrivate = true, mfMailFilter = MailFilter.Reminding, blnIsDeviceAuth = true, dafDeviceAuth = DeviceAuthFilter.Disable };
            Assert.True(mcsServer.MailSetInfo(mcmMail).isSucceed);
            MCMail mcmRead = mcsServer.MailGetInfo(ALICE).result;
            // Comparing one tuple checks all four read-back fields in a single assertion.
            Assert.Equal(("Alice L.", "Best & regards", MailFilter.Reminding, DeviceAuthFilter.Disable), (mcmRead.strName, mcmRead.strSignature, mcmRead.mfMailFilter, mcmRead.dafDeviceAuth));
            // MailGetInfos returns a JObject keyed by mail address; the test reads Bob's nickName
            // from it.
            Assert.Equal("Bob", (string)mcsServer.MailGetInfos(2, "g1").result[BOB]["nickName"]);
            Assert.Equal("alice@example.org", (string)mcsServer.MailSetting("alice@example.org").result["mail"]);
        }

        [Fact]
        public void Contacts()
        {
            // The contact list must hold exactly these two mails, in this order.
            Assert.Equal(new[] { BOB, "frank@example.com" }, mcsServer.ContactEIS(1796100000000).result["contacts"].Select(c => (string)c["mail"]));
            Assert.Equal(3, mcsServer.ContactAsyncEIS(0, true).result["contacts"].Count());
            Assert.Contains(mcsServer.PersonalContactAsync().result["contacts"], c => (string)c["mail"] == "dave@example.net");
        }

        [Fact]
        public void ChatFiles()
        {
            // A Guid in the content gives each run distinct bytes for the round-trip comparison
            // below.
            string strPath = TempFile("chat file " + Guid.NewGuid());
            // Each pair couples an upload call with the matching download call, so the loop checks
            // file, image and avatar the same way.
            var listCalls = new (Func<string, HttpRequestOut, MCServerResult<JObject>>, Func<string, string, HttpRequestOut, bool>)[]
            {
                (mcsServer.ChatUploadFile, mcsServer.ChatDownloadFile),
                (mcsServer.ChatUploadImage, mcsServer.ChatDownloadImage),
                (mcsServer.ChatUploadAvatar, mcsServer.ChatDownloadAvatar),
            };
            foreach (var (funUpload, funDownload) in listCalls)
            {
                // The upload result carries the idKey that the download needs; the downloaded
                // bytes must equal the uploaded file byte for byte.
                MCServerResult<JObject> mcsrUpload = funUpload(strPath, new HttpRequestOut());
                string strSavePath = Path.GetTempFileName();
                Assert.True(funDownload((string)mcsrUpload.result["idKey"], strSavePath, new HttpRequestOut()));
                Assert.Equal(System.IO.File.ReadAllBytes(strPath), System.IO.File.ReadAllBytes(strSavePath));
            }
            // An unknown key makes the download return false rather than throw.
            Assert.False(mcsServer.ChatDownloadFile("unknown", Path.GetTempFileName(), new HttpRequestOut()));
        }

        [Fact]
        public void ChatSessions()
        {
            // One millisecond is taken off so a change made in the same millisecond still counts
            // as newer than lonBefore.
            long lonBefore = DateTime.Now.GetTimestampMs() - 1;
            Assert.True(mcsServer.ChatSetTop(MCContactType.Person, BOB, true).isSucceed);
            // Single() throws unless exactly one chat changed since lonBefore, so only the chat
            // just pinned may be returned.
            JToken jtChat = mcsServer.ChatGetChats(lonBefore).result["chats"].Single();
            Assert.Equal((BOB, 1), ((string)jtChat["id"], (int)jtChat["top"]));
            Assert.True(mcsServer.ChatReset(MCContactType.Group, "g1").isSucceed);
            Assert.True(mcsServer.ChatResetAll().isSucceed);
            Assert.True(mcsServer.ChatDelete(MCContactType.Person, BOB).isSucceed);
            // A timestamp of 0 asks for all chats, so the deleted BOB chat must be gone from the
            // whole list.
            Assert.DoesNotContain(mcsServer.ChatGetChats(0).result["chats"], c => (string)c["id"] == BOB);
            Assert.Equal(new[] { "Release 2.0", "Weekly meeting" }, mcsServer.ChatTopic().result);
            // ChatUserIM is expected to return 1 for BOB and 0 for CAROL.
            Assert.Equal((1, 0), (mcsServer.ChatUserIM(BOB).result, mcsServer.ChatUserIM(CAROL).result));
        }

        [Fact]
        public void ChatMessages()
        {
            MCChat mccBob = new MCChat { strChatId = BOB, mcctType = MCContactType.Person };
            // The lambda re-reads BOB's log on each call and tags recalled messages; the int? cast
            // yields null when recalled is absent, so such messages get no tag.
            Func<IEnumerable<string>> funBobLog = () => mcsServer.ChatLog(mccBob, MCMessageType.All, 0, long.MaxValue, true, 10, null).result["messages"].Select(m => (string)m["messageId"] + ((int?)m["recalled"] == 1 ? " recalled" : ""));
            // Before any change the log is m1, m2, m3; after recalling m1 and deleting m3 it must
            // be "m1 recalled", "m2".
            Assert.Equal(new[] { "m1", "m2", "m3" }, funBobLog());
            // With no chat given, a text-only search for "plan" limited to five must find only m1.
            Assert.Equal("m1", (string)mcsServer.RunSucceedChatLog(null, MCMessageType.Text, 0, long.MaxValue, false, 5, "plan").result["messages"].Single()["messageId"]);
            Assert.Equal(3, mcsServer.ChatSearchAll("plan", 10).result["messages"].Count());
            // The stats entry for g1 must count two messages.
            Assert.Equal(2, (int)mcsServer.ChatLogStats(null, MCMessageType.All).result.Single(s => (string)s["id"] == "g1")["count"]);
            Assert.Equal("Team meeting at ten", (string)mcsServer.ChatGetSingleMessage(2, "g1", "m4").result["content"]);
            Assert.True(mcsServer.ChatRecall(MCContactType.Person, BOB, "m1").isSucceed);
            Assert.True(mcsServer.UserChatDeleteMessage(true, BOB, "m3").isSucceed);
            Assert.Equal(new[] { "m1 recalled", "m2" }, funBobLog());
            // Deleting m5 from g1 makes a later fetch of that single message fail.
            Assert.True(mcsServer.ChatDeleteMessage("g1", "m5").isSucceed);
            Assert.False(mcsServer.ChatGetSingleMessage(2, "g1", "m5").isSucceed);
        }

        [Fact]
        public void ChatHistory()
        {
            // A Guid in the id keeps each run's history record distinct.
            string strPid = "history-" + Guid.NewGuid();
            Assert.True(mcsServer.ChatCreateHostory(strPid, "Forwarded", new List<string> { "m1", "m2" }).isSucceed);
            Assert.True(mcsServer.ChatGetHistory(strPid).isSucceed);
            Assert.False(mcsServer.ChatGetHistory("unknown").isSucceed);
        }

        [Fact]
        public void Groups()
        {
            // Same one-millisecond margin as in ChatSessions, so the new group counts as changed
            // since lonBefore.
            long lonBefore = DateTime.Now.GetTimestampMs() - 1;
            MCGroup mcgGroup = mcsServer.ChatCreateGroup("", "Project", new List<string> { ALICE, BOB }).result;
            // The new group's members must come back in the order given.
            Assert.Equal(new[] { ALICE, BOB }, mcgGroup.members);
            Assert.Equal("Project", mcsServer.ChatGetGroupInfo(mcgGroup.id).result.name);
            // Single() requires that the new group is the only one changed since lonBefore.
            Assert.Equal(mcgGroup.id, (string)mcsServer.ChatGetGroups(ALICE, lonBefore).result["groups"].Single()["id"]);
            Assert.Contains(mcsServer.ChatGetAllGroups(ALICE).result["groups"], g => (string)g["id"] == "g1");
            Assert.True(mcsServer.ChatGroupAddMember(mcgGroup.id, new List<string> { CAROL }).isSucceed);
            Assert.Contains(CAROL, mcsServer.ChatGetGroupInfo(mcgGroup.id).result.members);
            Assert.True(mcsServer.ChatGroupRemoveMember(mcgGroup.id, new List<string> { CAROL }).isSucceed);
            Assert.DoesNotContain(CAROL, mcsServer.ChatGetGroupInfo(mcgGroup.id).result.members);
            Assert.True(mcsServer.ChatGroupRename(mcgGroup.id, "Project X").isSucceed);
            Assert.Equal("Project X", mcsServer.ChatGetGroupInfo(mcgGroup.id).result.name);
            Assert.True(mcsServer.ChatGroupNotice(mcgGroup.id, "Kick-off on Monday").isSucceed);
            // After ownership moves to BOB, ALICE's delete must fail; the same delete succeeds
            // once BOB is signed in.
            Assert.True(mcsServer.TransferGroup(mcgGroup.id, BOB).isSucceed);
            Assert.False(mcsServer.ChatDeleteGroup(mcgGroup.id).isSucceed);
            Assert.True(mcsServer.ChatLeaveGroup(mcgGroup.id).isSucceed);
            // Joining g2 removes it from ALICE's pending invitations.
            Assert.Contains(mcsServer.ChatGetInvitations().result, g => (string)g["id"] == "g2");
            Assert.Contains(ALICE, mcsServer.ChatJoinGroup("g2").result.members);
            Assert.DoesNotContain(mcsServer.ChatGetInvitations().result, g => (string)g["id"] == "g2");
            mcsServer.ContactAsyncEIS(0, true);
            Assert.True(mcsServer.ChatCheckAsync(((JObject)MailChatServer.Api.Db["async"]).Properties().Last().Name).isSucceed);
            SignIn(BOB);
            Assert.True(mcsServer.ChatDeleteGroup(mcgGroup.id).isSucceed);
            // A deleted group reports the server's "Unknown group" message.
            Assert.Equal("Unknown group", mcsServer.ChatGetGroupInfo(mcgGroup.id).errorMessage);
        }

        [Fact]
        public void GroupAdminsAndBans()
        {
            string strId = mcsServer.ChatCreateGroup("", "Admins", new List<string> { BOB, CAROL }).result.id;
            Assert.True(mcsServer.UpdateGroupAdmin(strId, new List<string> { BOB, CAROL }).isSucceed);
            Assert.True(mcsServer.SetGroupAdmin(strId, CAROL, true).isSucceed);
            Assert.True(mcsServer.UpdateGroupSetting(strId, "allowInvite", "0").isSucceed);
            // The second argument lists members to ban and the third members to unban, with null
            // meaning none.
            Assert.True(mcsServer.GroupSetBanMembers(strId, new List<string> { CAROL, BOB }, null).isSucceed);
            Assert.True(mcsServer.GroupSetBanMembers(strId, null, new List<string> { BOB }).isSucceed);
            // After banning CAROL and BOB and then unbanning BOB, only CAROL stays on the list.
            Assert.Equal(new[] { CAROL }, mcsServer.GetGroupBannedList(strId).result);
            Assert.True(mcsServer.GroupSetBanMembers(strId, null, new List<string> { CAROL }).isSucceed);
            Assert.Empty(mcsServer.GetGroupBannedList(strId).result);
            // With ban-all set, the banned list is expected to show only CAROL.
            Assert.True(mcsServer.GroupSetBanAll(strId, true).isSucceed);
            Assert.Equal(new[] { CAROL }, mcsServer.GetGroupBannedList(strId).result);
        }

        [Fact]
        public void SystemNotices()
        {
            Assert.True(mcsServer.SendSystemNotice("Maintenance", "Tonight at ten", BOB, false, false).isSucceed);
            // The notice was sent to BOB, so the test switches to BOB to read it.
            SignIn(BOB);
            // The unread count is taken before reading so that reading the notice can be shown to
            // lower it by exactly one.
            int inUnread = mcsServer.GetUnreadSystemNoticesCount();
            // GetSystemNotices returns a broader result type; the cast throws InvalidCastException
            // if it is not an MCServerResult<JObject>.
            JToken jtNotice = ((MCServerResult<JObject>)mcsServer.GetSystemNotices(1, 0)).result["notices"].Single();
            Assert.Equal("Maintenance", (string)jtNotice["subject"]);
            Assert.True(mcsServer.ReadNotice((string)jtNotice["id"]));
            Assert.Equal(inUnread - 1, mcsServer.GetUnreadSystemNoticesCount());
            // After reading, the first notice in the list must be marked as read.
            Assert.True((bool)((MCServerResult<JObject>)mcsServer.GetSystemNotices(0)).result["notices"][0]["isRead"]);
        }

        [Fact]
        public void NetDiskBrowsing()
        {
            Assert.Contains("/Docs", Paths(mcsServer.GetNetDiskDirs(ALICE), "/"));
            Assert.Equal(new[] { "/Docs/plan.txt" }, Paths(mcsServer.GetNetDiskFiles(ALICE, false, "/Docs"), "/Docs"));
            // With the flag set to true, "/Docs" must be present in the result but list no files.
            Assert.Empty(Paths(mcsServer.GetNetDiskFiles(ALICE, true), "/Docs"));
            Assert.True(mcsServer.GetNetDiskFileInfo(ALICE, "/Docs/plan.txt").isSucceed);
        }

        [Fact]
        public void NetDiskChanges()
        {
            // Format "N" gives 32 hex digits without hyphens, so the directory name is unique and
            // path-safe.
            string strName = "Work-" + Guid.NewGuid().ToString("N");
            Assert.True(mcsServer.CreateNetDiskPath(ALICE, "/" + strName).isSucceed);
            Assert.Contains("/" + strName, Paths(mcsServer.GetNetDiskDirs(ALICE), "/"));
            // Rename takes the old full path but only the new name, not a new path.
            Assert.True(mcsServer.RenameNetDisk(ALICE, "/" + strName, strName + "-renamed", true).isSucceed);
            // Each path is checked for presence in one pass: the old path must be gone and the
            // renamed one present.
            Assert.Equal(new[] { false, true }, new[] { "/" + strName, "/" + strName + "-renamed" }.Select(Paths(mcsServer.GetNetDiskDirs(ALICE), "/").Contains));
            Assert.True(mcsServer.DeleteNetDisk(ALICE, "/" + strName + "-renamed", true).isSucceed);
            Assert.DoesNotContain("/" + strName + "-renamed", Paths(mcsServer.GetNetDiskDirs(ALICE), "/"));
        }

        [Fact]
        public void NetDiskUpload()
        {
            Assert.True(mcsServer.GetNetDiskUploadInfo(ALICE, "/Photos/plan-copy.txt", "bfb1d91f96c806f479a9767a58527456").result.exists);
            Assert.True(mcsServer.GetNetDiskFileInfo(ALICE, "/Photos/plan-copy.txt").isSucceed);
            // The MD5 of new text is not stored, so exists is false and chunk info must be asked
            // for.
            string strMd5 = Security.Instance.EncryptMD5("new file");
            Assert.False(mcsServer.GetNetDiskUploadInfo(ALICE, "/Photos/new.txt", strMd5).result.exists);
            Assert.True(mcsServer.GetNetDiskUploadChunks(ALICE, "/Photos/new.txt", strMd5, 8, 2).isSucceed);
        }

        [Fact]
        public void NetDiskAccount()
        {
            Assert.True(mcsServer.GetAutoLoginUrl(ALICE).isSucceed);
            Assert.True(mcsServer.CheckIsDesktopUser(ALICE).isSucceed);
            // BOB is expected not to be a desktop user.
            Assert.False(mcsServer.CheckIsDesktopUser(BOB).isSucceed);
        }

        [Fact]
        public void OA()
        {
            // ALICE has an OA binding with account "alice"; BOB has none, so both OA checks fail
            // after switching.
            Assert.True(mcsServer.OAUserCheck());
            Assert.Equal("alice", (string)mcsServer.OAHasBinding().result["account"]);
            Assert.True(mcsServer.OACheckParameter().isSucceed);
            SignIn(BOB);
            Assert.False(mcsServer.OAUserCheck());
            Assert.False(mcsServer.OACheckParameter().isSucceed);
        }

        [Fact]
        public void App()
        {
            Assert.Equal("2.0.0", (string)mcsServer.AppUpdate().result["version"]);
            // The server time must lie within the 60 seconds up to the local clock, so a server
            // clock ahead of this machine fails the test.
            Assert.InRange(mcsServer.AppSystemTime().result, DateTime.Now.GetTimestampMs() - 60000, DateTime.Now.GetTimestampMs());
            Assert.Equal(104857600, (long)mcsServer.GetAppConfig().result["uploadLimit"]);
            Assert.True(mcsServer.AppReport(ALICE, false, "crash"));
            Assert.True(mcsServer.WriteAppLog("1", ALICE, "started").isSucceed);
            Assert.Equal(("1", "started"), ((string)MailChatServer.Api.Db["reports"].Last()["status"], (string)MailChatServer.Api.Db["logs"].Last()["message"]));
        }
    }
}
