/*
 * Console walk-through of the client library. The command-line mail and password go into the
 * shared data center, and UserNewDevice serves as the sign-in step. The run then prints mailboxes,
 * creates a two-member group and reads it back, optionally round-trips a file to compare bytes,
 * and lists net-disk folders. A missing argument exits with 2 and a failed sign-in with 1; later
 * reported failures are printed and the run ends with 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailChatControl;

namespace MailChatExample
{
    // 用法: MailChatExample <mail> <password> [file], 以 http_proxy 指向 API 服务器 (如 stubs/MailChatServer)
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: MailChatExample <mail> <password> [file]");
                return 2;
            }
            // These settings come before every MCServer call, so the first call already sees the
            // test flag and the credentials.
            MCDataCenter.Instance.UserTestFlag = true;
            MCDataCenter.Instance.MCUser.strMail = args[0];
            MCDataCenter.Instance.MCUser.strPassword = args[1];

            MCServerResult mcsrLogin = MCServer.Instance.UserNewDevice();
            if (!mcsrLogin.isSucceed)
            {
                Console.WriteLine("Sign-in failed: " + mcsrLogin.errorMessage);
                return 1;
            }
            Console.WriteLine("Signed in as {0}", MCDataCenter.Instance.MCUser.strMail);

            // A null result list becomes an empty one, so a failed lookup prints nothing instead
            // of throwing.
            foreach (MCMail mcmMail in MCServer.Instance.UserEmail().result ?? new List<MCMail>())
                Console.WriteLine("Mailbox: {0} ({1})", mcmMail.strMail, mcmMail.strName);

            // The peer is one of two fixed sample addresses, chosen to differ from the signed-in
            // mail, so the member list passed holds two distinct entries.
            string strPeer = args[0] == "bob@example.com" ? "alice@example.com" : "bob@example.com";
            MCServerResult<MCGroup> mcsrGroup = MCServer.Instance.ChatCreateGroup("", "Example group", new List<string> { args[0], strPeer });
            // The read-back result replaces the create result, so the printed line shows the group
            // as read.
            if (mcsrGroup.isSucceed)
                mcsrGroup = MCServer.Instance.ChatGetGroupInfo(mcsrGroup.result.id);
            Console.WriteLine(mcsrGroup.isSucceed ? string.Format("Group: {0} {1} [{2}]", mcsrGroup.result.id, mcsrGroup.result.name, string.Join(", ", mcsrGroup.result.members)) : "Group failed: " + mcsrGroup.errorMessage);

            if (args.Length > 2)
            {
                MCServerResult<Newtonsoft.Json.Linq.JObject> mcsrUpload = MCServer.Instance.ChatUploadFile(args[2], new Tools.HttpRequestOut());
                string strSavePath = Path.Combine(Path.GetTempPath(), "downloaded-" + Path.GetFileName(args[2]));
                // The download runs only after a successful upload and uses the idKey from its
                // JSON result.
                if (mcsrUpload.isSucceed && MCServer.Instance.ChatDownloadFile(mcsrUpload.result["idKey"].ToString(), strSavePath, new Tools.HttpRequestOut()))
                    Console.WriteLine("File: uploaded as {0}, downloaded to {1}, same bytes: {2}", mcsrUpload.result["idKey"], strSavePath, File.ReadAllBytes(args[2]).SequenceEqual(File.ReadAllBytes(strSavePath)));
                else
                    Console.WriteLine("File transfer failed: " + mcsrUpload.errorMessage);
            }

            MCNetDiskResult mcndrDirs = MCServer.Instance.GetNetDiskDirs(args[0]);
            if (!mcndrDirs.isSucceed)
                Console.WriteLine("Net disk: " + mcndrDirs.errorMessage);
            else
                foreach (KeyValuePair<string, List<MCNetDiskFile>> kvpDir in mcndrDirs.dicDirs)
                    Console.WriteLine("Net disk folder {0}: {1}", kvpDir.Key, string.Join(", ", kvpDir.Value.Select(f => f.path)));
            return 0;
        }
    }
}
