// The MailChat API server stand-in: a small working replacement for the real API server, which can't be had here.
// It serves the calls that MailChatControl's MCServer makes, from state held in memory and seeded from data.json,
// and checks the sign-in digests with private_key.pem, the private half of the key in MailChatControl's Security.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MailChatServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(args).WaitForShutdown();
        }

        // 监听 http://127.0.0.1:8000, 或 --urls 给出的地址
        public static WebApplication Start(params string[] args)
        {
            WebApplicationBuilder wabBuilder = WebApplication.CreateBuilder(args);
            if (wabBuilder.Configuration["urls"] == null)
                wabBuilder.WebHost.UseUrls("http://127.0.0.1:8000");
            wabBuilder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = wabBuilder.Build();
            app.MapPost("/api.php", Api.Handle);
            app.Start();
            return app;
        }
    }

    // 一次请求的参数与调用者
    public class Call
    {
        private IFormCollection ifcForm;
        public string Caller;

        public Call(IFormCollection form)
        {
            ifcForm = form;
        }

        public string this[string strKey] => ifcForm.TryGetValue(strKey, out var svValue) ? svValue.ToString() : null;
        public IFormFile Upload => ifcForm.Files["upload"];
        public JArray List(string strKey) => this[strKey] == null ? new JArray() : JArray.Parse(this[strKey]);
        public long Long(string strKey, long lonDefault = 0) => this[strKey] == null ? lonDefault : (long)double.Parse(this[strKey], CultureInfo.InvariantCulture);
        public JObject ToJson() => new JObject(ifcForm.Where(kv => kv.Key != "uuid" && kv.Key != "password").Select(kv => new JProperty(kv.Key, kv.Value.ToString())));
    }

    public static class Api
    {
        private const string BAD_DIGEST = "The request's ticket or digest is wrong";
        private const string BAD_PASSWORD = "Wrong mail or password";
        private const string NO_DISK = "No net disk for this account";

        public static readonly JObject Db = JObject.Parse(Resource("data.json"));
        private static readonly ConcurrentDictionary<string, byte[]> dicFiles = new ConcurrentDictionary<string, byte[]>();
        private static readonly RSA rsaKey = RSA.Create();

        static Api()
        {
            rsaKey.ImportFromPem(Resource("private_key.pem"));
        }

        public static async Task Handle(HttpContext hcContext)
        {
            Call c = new Call(hcContext.Request.HasFormContentType ? await hcContext.Request.ReadFormAsync() : FormCollection.Empty);
            string strUrl = hcContext.Request.Query["_url"];
            if (strUrl == "/chat/fileDownloadUrl" && dicFiles.TryGetValue(c["idKey"] ?? "", out byte[] bytFile))
            {
                await hcContext.Response.Body.WriteAsync(bytFile);
                return;
            }
            JObject joReply;
            lock (Db)
                joReply = Answer(strUrl, c);
            if (strUrl == "/chat/fileDownloadUrl")
                hcContext.Response.StatusCode = 404;
            hcContext.Response.ContentType = "application/json";
            await hcContext.Response.WriteAsync(joReply.ToString(Formatting.None));
        }

        private static JObject Answer(string strUrl, Call c)
        {
            try
            {
                if (dicOpen.TryGetValue(strUrl ?? "", out var funAnswer))
                    return funAnswer(c);
                if (!dicUser.TryGetValue(strUrl ?? "", out funAnswer))
                    return Fail("Unknown call " + strUrl);
                // 调用者: uuid 所属会话的用户, 否则 mail 与 password (密码 MD5 的 RSA 密文) 相符的用户
                if (!string.IsNullOrEmpty(c["uuid"]))
                    c.Caller = (string)Db["sessions"][c["uuid"]];
                else if (Get("users", c["mail"]) != null && Decrypt(c["password"]) == PasswordMd5(c["mail"]))
                    c.Caller = c["mail"];
                return c.Caller == null ? Fail("Please sign in first") : funAnswer(c);
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        // 不需要登录的接口
        private static readonly Dictionary<string, Func<Call, JObject>> dicOpen = new Dictionary<string, Func<Call, JObject>>
        {
            ["/user/loginPC"] = c => Ticket(c) && Digest(c, c["mail"], c["device"], c["version"]) ? SignIn(c["mail"], "userinfo") : Fail(BAD_DIGEST),
            ["/user/loginPureLinks"] = c => Ticket(c) ? SignIn(c["mail"], "userinfo") : Fail(BAD_DIGEST),
            ["/user/newDevice"] = c => !Ticket(c) ? Fail(BAD_DIGEST) : Decrypt(c["password"]) == PasswordMd5(c["mail"]) ? SignIn(c["mail"], "data") : Fail(BAD_PASSWORD),
            ["/mail/verifyMail35"] = c =>
            {
                if (!Ticket(c) || !Digest(c, c["mail"], c["device"], c["version"], "desktop"))
                    return Fail(BAD_DIGEST);
                string strUUID = c["password"] == PasswordMd5(c["mail"]) ? NewSession(c["mail"]) : null;
                return strUUID == null ? Fail(BAD_PASSWORD) : Ok(strUUID);
            },
            ["/user/resendAuth"] = c => !Ticket(c) || !Digest(c, c["mail"], c["device"], c["version"]) ? Fail(BAD_DIGEST) : Reply(Get("mails", c["mail"])?["active"]?.Value<bool>() == false, "Unknown or activated mail"),
            ["/user/validUserName"] = c => Ticket(c) && Digest(c, c["mail"], c["mailNew"], c["device"], c["version"]) ? Ok(Get("mails", c["mailNew"]) != null) : Fail(BAD_DIGEST),
            ["/user/verifyEIS"] = c => Reply(PasswordMatches(c["popAccount"], c["popPassword"]), BAD_PASSWORD),
            ["/user/asyncVerifyEIS"] = c =>
            {
                bool blnIsSucceed = PasswordMatches(c["popAccount"], c["popPassword"]);
                return Ok(Async(new JObject { ["isSucceed"] = blnIsSucceed, ["error"] = blnIsSucceed ? "" : BAD_PASSWORD, ["errorCode"] = blnIsSucceed ? "" : "401" }));
            },
            ["/user/asyncResult"] = AsyncResult,
            ["/chat/asyncResult"] = AsyncResult,
            ["/user/officeBeian"] = c => Ok(new JObject(c.List("domains").Select(d => new JProperty((string)d, Get("domains", (string)d)?["beian"] ?? false)))),
            ["/user/getUsersState"] = c => new JObject { ["code"] = 1, ["isMail"] = Get("domains", c["domain"])?["isMail"] ?? false },
            ["/user/addEmail"] = c =>
            {
                JObject joUser = Get("users", c["popAccount"]);
                if (joUser == null || c["popPassword"] != PasswordMd5(c["popAccount"]))
                    return Fail(BAD_PASSWORD);
                if (Get("mails", c["mail"]) == null)
                    Db["mails"][c["mail"]] = new JObject { ["nickName"] = c["mail"].Split('@')[0], ["signature"] = "", ["isPrivate"] = 0, ["transfer"] = "", ["deviceAuthentication"] = 0, ["active"] = true };
                AddTo(joUser["mailboxes"], c["mail"]);
                return Ok(true);
            },
            ["/chat/fileDownloadUrl"] = c => Fail("No such file"),
            ["/netDisk/autoLogin"] = c => Get("disks", c["popAccount"]) == null ? Fail(NO_DISK) : Ok("/netDisk/login?account=" + HttpUtility.UrlEncode(c["popAccount"]) + "&token=" + NewId()),
            ["/netDisk/isUser"] = c => Reply(Get("disks", c["popAccount"]) != null, NO_DISK),
            ["/app/update"] = c => Version.TryParse(c["version"], out Version verCaller) && verCaller < Version.Parse((string)Db["app"]["version"]) ? Ok(Db["app"]) : Ok(),
            ["/app/systemTime"] = c => Ok(Now),
            ["/app/config"] = c => Ok(Db["config"]),
            ["/app/report"] = c => Store("reports", c),
            ["/app/log"] = c => Store("logs", c),
        };

        // 需要登录的接口
        private static readonly Dictionary<string, Func<Call, JObject>> dicUser = new Dictionary<string, Func<Call, JObject>>
        {
            // 登录与邮箱
            ["/user/auth"] = c => Ticket(c) && Digest(c, c["mail"], c["device"], c["version"], c["agent"]) ? SignIn(c.Caller, "userinfo") : Fail(BAD_DIGEST),
            ["/user/emails"] = c => Digest(c, c["mail"], c["device"], c["version"]) ? new JObject { ["code"] = 1, ["emails"] = new JArray(Mailboxes(c).Select(m => MailJson((string)m))) } : Fail(BAD_DIGEST),
            ["/user/getEmailStatus"] = c => !Digest(c, c["mail"], c["device"], c["version"]) ? Fail(BAD_DIGEST) : Get("mails", c["mail"]) is JObject joMail ? Ok(joMail["active"]) : Fail("Unknown mail"),
            ["/user/getEmailPermissions"] = c => Reply(Has(Mailboxes(c), c["popAccount"]), "No permission for this mailbox"),
            ["/user/delEmail"] = c =>
            {
                if (!Has(Mailboxes(c), c["mail"]))
                    return Fail("Not one of your mailboxes");
                RemoveFrom(Mailboxes(c), c["mail"]);
                return Ok(true);
            },
            ["/user/getUser"] = c => c["id"] != null ? WithGroup(c, "id", 0, g => Ok(new JObject(g["members"].Select(m => new JProperty((string)m, MailJson((string)m)))))) : Get("mails", c["mail"]) != null ? Ok(MailJson(c["mail"])) : Fail("Unknown mail"),
            ["/user/setUser"] = c =>
            {
                JObject joMail = Get("mails", c.Caller);
                foreach (string strKey in new[] { "nickName", "signature" })
                    if (c[strKey] != null)
                        joMail[strKey] = HttpUtility.UrlDecode(c[strKey]);
                foreach (string strKey in new[] { "isPrivate", "deviceAuthentication" })
                    if (c[strKey] != null)
                        joMail[strKey] = int.Parse(c[strKey]);
                if (c["transfer"] != null)
                    joMail["transfer"] = c["transfer"];
                return Ok();
            },
            ["/mail/mailSetting"] = c => Has(Mailboxes(c), c["mail"]) ? Ok(MailJson(c["mail"])) : Fail("Not one of your mailboxes"),
            ["/user/setAvatar"] = c =>
            {
                if (c.Upload == null)
                    return Fail("No file uploaded");
                string strKey = SaveUpload(c);
                Get("mails", c.Caller)["avatar"] = strKey;
                return Ok(new JObject { ["avatar"] = strKey });
            },
            // 联系人
            ["/user/getEIS"] = c => Ok(Contacts(c)),
            ["/user/asyncGetEIS"] = c => Ok(Async(Contacts(c))),
            ["/user/asyncGetPersonalContact"] = c => Ok(Async(new JObject { ["contacts"] = User(c)["contacts"] ?? new JArray() })),
            ["/user/topics"] = c => Ok(User(c)["topics"] ?? new JArray()),
            // 文件
            ["/chat/upload"] = Upload,
            ["/chat/uploadImage"] = Upload,
            ["/chat/uploadAvatar"] = Upload,
            // 会话
            ["/chat/chats"] = c => Ok(new JObject { ["chats"] = new JArray(Chats(c).Where(s => (long)s["time"] > c.Long("timestamp"))) }),
            ["/chat/setTop"] = c => WithChat(c, s => s["top"] = c["topping"] == "1" ? 1 : 0),
            ["/chat/reset"] = c =>
            {
                if (c["id"] != null)
                    return WithChat(c, s => s["reset"] = Now);
                foreach (JObject joChat in Chats(c))
                {
                    joChat["reset"] = Now;
                    joChat["time"] = Now;
                }
                return Ok();
            },
            ["/chat/del"] = c => WithChat(c, s => s.Remove()),
            // 消息
            ["/chat/log"] = c =>
            {
                IEnumerable<JObject> listLog = Log(c).Where(m => (long)m["time"] >= c.Long("minTime") && (long)m["time"] <= c.Long("time", long.MaxValue) && Matches(m, c["keyword"]));
                listLog = c["order_type"] == "asc" ? listLog.OrderBy(m => (long)m["time"]) : listLog.OrderByDescending(m => (long)m["time"]);
                JArray jaMessages = new JArray(c.Long("limit") > 0 ? listLog.Take((int)c.Long("limit")) : listLog);
                return new JObject { ["code"] = 1, ["messages"] = jaMessages.Count, ["result"] = new JObject { ["messages"] = jaMessages } };
            },
            ["/chat/logStats"] = c => Ok(new JArray(Log(c).GroupBy(m => Peer(c, m)).Select(g => new JObject { ["id"] = g.Key, ["type"] = g.First()["type"], ["count"] = g.Count() }))),
            ["/chat/searchAll"] = c => Ok(new JObject { ["messages"] = new JArray(Visible(c).Where(m => Matches(m, c["keyword"])).OrderByDescending(m => (long)m["time"]).Take((int)c.Long("limit", int.MaxValue))) }),
            ["/chat/recallMessage"] = c => WithMessage(c, m => (string)m["from"] == c.Caller, m => m["recalled"] = 1),
            ["/chat/deleteMessage"] = c => WithMessage(c, m => (string)m["to"] == c["gid"], m => m.Remove()),
            ["/chat/getSingleMessage"] = c => WithMessage(c, m => true, m => { }),
            ["/chat/userIM"] = c => c["messageId"] != null
                ? WithMessage(c, m => (int)m["type"] == 1 && ((string)m["from"] == c["mailPeer"] || (string)m["to"] == c["mailPeer"]), m => m.Remove())
                : Ok(Get("users", c["mailPeer"]) != null && (bool)Get("mails", c["mailPeer"])["active"] ? 1 : 0),
            ["/chat/createChatHistory"] = c =>
            {
                Db["histories"][c["pid"]] = new JObject { ["pid"] = c["pid"], ["summary"] = c["summary"], ["messages"] = c.List("message_list"), ["creator"] = c.Caller, ["time"] = Now };
                return Ok(c["pid"]);
            },
            ["/chat/getChatHistory"] = c => Get("histories", c["history_id"]) is JObject joHistory ? Ok(joHistory) : Fail("Unknown chat history"),
            // 会话组
            ["/chat/createGroup"] = c =>
            {
                JArray jaMembers = new JArray(c.List("peers").Select(p => (string)p).Prepend(c.Caller).Distinct());
                if (jaMembers.Count < 2)
                    return Fail("A group needs at least two members");
                string strId = string.IsNullOrEmpty(c["groupId"]) ? NewId() : c["groupId"];
                if (Get("groups", strId) != null)
                    return Fail("The group exists already");
                JObject g = new JObject { ["id"] = strId, ["name"] = c["groupName"], ["owner"] = c.Caller, ["members"] = jaMembers, ["admins"] = new JArray(), ["banned"] = new JArray(), ["banAll"] = 0, ["invited"] = new JArray(), ["notice"] = "", ["settings"] = new JObject(), ["time"] = Now };
                Db["groups"][strId] = g;
                return Ok(g);
            },
            ["/chat/groupInfo"] = c => WithGroup(c, "id", 0, g => Ok(g)),
            ["/chat/groups"] = c => Ok(new JObject { ["groups"] = new JArray(Rows("groups").Where(g => Has(g["members"], c.Caller) && (c["all"] == "1" || (long)g["time"] > c.Long("time")))) }),
            ["/chat/groupInvitations"] = c => Ok(new JArray(Rows("groups").Where(g => Has(g["invited"], c.Caller)))),
            ["/chat/addMember"] = c => WithGroup(c, "gid", 1, g =>
            {
                foreach (JToken jtMail in c.List("peers"))
                {
                    AddTo(g["members"], (string)jtMail);
                    RemoveFrom(g["invited"], (string)jtMail);
                }
                return Changed(g);
            }),
            ["/chat/removeMember"] = c => WithGroup(c, "gid", 2, g =>
            {
                foreach (JToken jtMail in c.List("peers"))
                {
                    RemoveFrom(g["members"], (string)jtMail);
                    RemoveFrom(g["admins"], (string)jtMail);
                }
                return Changed(g);
            }),
            ["/chat/renameGroup"] = c => WithGroup(c, "gid", 1, g => Changed(g, "name", c["groupName"])),
            ["/chat/noticeGroup"] = c => WithGroup(c, "gid", 2, g => Changed(g, "notice", c["groupNotice"])),
            ["/chat/joinGroup"] = c => WithGroup(c, "gid", 0, g =>
            {
                AddTo(g["members"], c.Caller);
                RemoveFrom(g["invited"], c.Caller);
                Changed(g);
                return Ok(g);
            }),
            ["/chat/leaveGroup"] = c => WithGroup(c, "gid", 1, g =>
            {
                RemoveFrom(g["members"], c.Caller);
                RemoveFrom(g["admins"], c.Caller);
                return Changed(g);
            }),
            ["/chat/delGroup"] = c => WithGroup(c, "gid", 3, g =>
            {
                RemoveFrom(Db["groups"], (string)g["id"]);
                return Ok();
            }),
            ["/chat/transferGroup"] = c => WithGroup(c, "id", 3, g => Has(g["members"], c["mail"]) ? Changed(g, "owner", c["mail"]) : Fail("Not a member of this group")),
            ["/chat/groupAdmin"] = c => WithGroup(c, "id", 3, g =>
            {
                if (!Has(g["members"], c["mail"]))
                    return Fail("Not a member of this group");
                if (c["isRemove"] == "1")
                    RemoveFrom(g["admins"], c["mail"]);
                else
                    AddTo(g["admins"], c["mail"]);
                return Changed(g);
            }),
            ["/chat/updateGroupAdmin"] = c => WithGroup(c, "id", 3, g => Changed(g, "admins", new JArray(c.List("admins").Where(a => Has(g["members"], (string)a))))),
            ["/chat/groupSetting"] = c => WithGroup(c, "id", 2, g =>
            {
                g["settings"][c["settingKey"]] = c["settingValue"];
                return Changed(g);
            }),
            ["/chat/groupBannedBatchSetting"] = c => WithGroup(c, "id", 2, g =>
            {
                if (c["opt"] == "1")
                    return Changed(g, "banAll", int.Parse(c["value"]));
                foreach (JToken jtMail in c.List("banList"))
                    AddTo(g["banned"], (string)jtMail);
                foreach (JToken jtMail in c.List("unbanList"))
                    RemoveFrom(g["banned"], (string)jtMail);
                return Changed(g);
            }),
            // 全员禁言时, 除群主与管理员外的成员都被禁言
            ["/chat/groupBannedInfo"] = c => WithGroup(c, "id", 1, g => Ok((int)g["banAll"] == 1 ? new JArray(g["members"].Where(m => Role(g, (string)m) < 2)) : g["banned"])),
            // 系统通知
            ["/chat/sendNotice"] = c =>
            {
                IEnumerable<string> listReceivers = c["isTest"] == "1" ? new[] { c.Caller } : c.List("receivers").Select(r => (string)r)
                    .SelectMany(r => r.StartsWith("@") ? ((JObject)Db["users"]).Properties().Select(p => p.Name).Where(m => m.EndsWith(r)) : new[] { r });
                JArray jaReceivers = new JArray(listReceivers.Distinct());
                if (jaReceivers.Count == 0)
                    return Fail("No receivers");
                ((JArray)Db["notices"]).Add(new JObject { ["id"] = NewId(), ["subject"] = c["subject"], ["content"] = c["content"], ["sender"] = c.Caller, ["time"] = Now, ["receivers"] = jaReceivers, ["read"] = new JArray() });
                return Ok();
            },
            ["/chat/getNotices"] = c => Ok(new JObject
            {
                ["notices"] = new JArray(Notices(c).Reverse().Skip((int)c.Long("skip")).Take((int)c.Long("count", int.MaxValue))
                    .Select(n => new JObject { ["id"] = n["id"], ["subject"] = n["subject"], ["content"] = n["content"], ["sender"] = n["sender"], ["time"] = n["time"], ["isRead"] = Has(n["read"], c.Caller) }))
            }),
            ["/chat/getUnreadNoticesCount"] = c => Ok(new JObject { ["count"] = Notices(c).Count(n => !Has(n["read"], c.Caller)) }),
            ["/chat/readNotice"] = c =>
            {
                if (Notices(c).FirstOrDefault(n => (string)n["id"] == c["id"]) is not JObject joNotice)
                    return Fail("Unknown notice");
                AddTo(joNotice["read"], c.Caller);
                return Ok();
            },
            // 网盘
            ["/netDisk/getAll"] = c => WithDisk(c, (d, p) =>
            {
                if ((int?)d[p]?["is_dir"] != 1)
                    return Fail("No such folder");
                JObject joDirs = new JObject();
                foreach (JProperty jpDir in d.Properties().Where(e => (int)e.Value["is_dir"] == 1 && (e.Name == p || Under(e.Name, p))))
                    joDirs[jpDir.Name] = new JArray(d.Properties().Where(e => e.Name != "/" && Parent(e.Name) == jpDir.Name && (c["onlyDir"] != "1" || (int)e.Value["is_dir"] == 1)).Select(e => Entry(e.Name, e.Value)));
                return Ok(joDirs);
            }),
            ["/netDisk/getFileInfo"] = c => WithDisk(c, (d, p) => d[p] == null ? Fail("No such file") : Ok(Entry(p, d[p]))),
            ["/netDisk/createPath"] = c => WithDisk(c, (d, p) =>
            {
                if (d[p] != null || (int?)d[Parent(p)]?["is_dir"] != 1)
                    return Fail("The path exists already, or its folder does not");
                d[p] = new JObject { ["is_dir"] = 1 };
                return Ok();
            }),
            ["/netDisk/rename"] = c => WithDisk(c, (d, p) =>
            {
                string strNew = Parent(p)?.TrimEnd('/') + "/" + c["new_name"];
                if (p == "/" || d[p] == null || d[strNew] != null)
                    return Fail("No such file, or the new name exists already");
                foreach (JProperty jpEntry in d.Properties().Where(e => e.Name == p || Under(e.Name, p)).ToList())
                {
                    jpEntry.Remove();
                    d[strNew + jpEntry.Name.Substring(p.Length)] = jpEntry.Value;
                }
                return Ok();
            }),
            ["/netDisk/delete"] = c => WithDisk(c, (d, p) =>
            {
                if (p == "/" || d[p] == null)
                    return Fail("No such file");
                d.Properties().Where(e => e.Name == p || Under(e.Name, p)).ToList().ForEach(e => e.Remove());
                return Ok();
            }),
            // 已有相同MD5的文件时直接放到 path
            ["/netDisk/getUploadInfo"] = c => WithDisk(c, (d, p) =>
            {
                JToken jtStored = Rows("disks").SelectMany(x => x.Properties()).Select(e => e.Value).FirstOrDefault(e => (string)e["md5"] == c["file_md5"]);
                if (jtStored != null)
                    d[p] = jtStored.DeepClone();
                return Ok(new JObject { ["exists"] = jtStored != null });
            }),
            ["/netDisk/getUploadChunks"] = c => WithDisk(c, (d, p) =>
            {
                Db["uploads"][c["popAccount"] + p] = new JObject { ["md5"] = c["file_md5"], ["size"] = c.Long("file_size"), ["chunks"] = c.Long("chunks") };
                return Ok(new JArray(Enumerable.Range(0, (int)c.Long("chunks"))));
            }),
            // OA
            ["/oa/oaUserCheck"] = c => new JObject { ["code"] = 1, ["isAuthed"] = User(c)["oa"] != null },
            ["/oa/hasBinding"] = c => User(c)["oa"] is JObject joOA ? Ok(joOA) : Fail("Not bound to OA"),
            ["/oa/checkParameter"] = c => Reply(User(c)["oa"] != null, "Not bound to OA"),
        };

        private static JObject Ok(JToken jtResult = null) => jtResult == null ? new JObject { ["code"] = 1 } : new JObject { ["code"] = 1, ["result"] = jtResult };
        private static JObject Fail(string strMessage) => new JObject { ["code"] = 0, ["message"] = strMessage };
        private static JObject Reply(bool blnIsSucceed, string strFailure) => blnIsSucceed ? Ok() : Fail(strFailure);
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        private static string NewId() => Guid.NewGuid().ToString("N");
        private static string Resource(string strName) => new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(strName)).ReadToEnd();
        private static string Md5(string strText) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(strText))).ToLowerInvariant();
        private static JObject Get(string strTable, string strKey) => strKey == null ? null : Db[strTable][strKey] as JObject;
        private static IEnumerable<JObject> Rows(string strTable) => ((JObject)Db[strTable]).Properties().Select(p => (JObject)p.Value);
        private static JObject User(Call c) => Get("users", c.Caller);
        private static JArray Mailboxes(Call c) => (JArray)User(c)["mailboxes"];
        private static bool Has(JToken jtList, string strValue) => jtList != null && jtList.Any(t => (string)t == strValue);

        private static void AddTo(JToken jtList, string strValue)
        {
            if (!Has(jtList, strValue))
                ((JArray)jtList).Add(strValue);
        }

        private static void RemoveFrom(JToken jtList, string strValue)
        {
            if (jtList is JObject joTable)
                joTable.Remove(strValue);
            else
                jtList.Where(t => (string)t == strValue).ToList().ForEach(t => t.Remove());
        }

        // 修改会话组, 记下修改时间
        private static JObject Changed(JObject g, string strKey = null, JToken jtValue = null)
        {
            if (strKey != null)
                g[strKey] = jtValue;
            g["time"] = Now;
            return Ok();
        }

        private static string PasswordMd5(string strMail)
        {
            string strPassword = (string)Get("mails", strMail)?["password"];
            return strPassword == null ? null : Md5(strPassword);
        }

        private static string Decrypt(string strCipher)
        {
            try
            {
                return Encoding.UTF8.GetString(rsaKey.Decrypt(Convert.FromBase64String(strCipher), RSAEncryptionPadding.Pkcs1));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 登录类接口的票据 (毫秒时间戳) 与 method 摘要: RSA(MD5("a/b/c"))
        private static bool Ticket(Call c) => long.TryParse(c["tx_verify"], out _);
        private static bool Digest(Call c, params string[] arrValues) => Decrypt(c["method"]) == Md5(string.Join("/", arrValues));
        private static bool PasswordMatches(string strMail, string strPassword) => strPassword != null && (string)Get("mails", strMail)?["password"] == strPassword;

        private static string NewSession(string strMail)
        {
            if (Get("users", strMail) == null || !(bool)Get("mails", strMail)["active"])
                return null;
            string strUUID = NewId();
            Db["sessions"][strUUID] = strMail;
            return strUUID;
        }

        private static JObject SignIn(string strMail, string strKey)
        {
            string strUUID = NewSession(strMail);
            if (strUUID == null)
                return Fail("Unknown or inactive user");
            JObject joReply = Ok();
            joReply[strKey] = new JObject { ["mail"] = strMail, ["uuid"] = strUUID, ["nickName"] = Get("mails", strMail)["nickName"] };
            return joReply;
        }

        private static JObject MailJson(string strMail)
        {
            JObject joMail = (JObject)Get("mails", strMail)?.DeepClone() ?? new JObject();
            joMail.Remove("password");
            joMail["mail"] = strMail;
            return joMail;
        }

        private static string Async(JObject joResult)
        {
            string strId = NewId();
            Db["async"][strId] = joResult;
            return strId;
        }

        private static JObject AsyncResult(Call c) => Get("async", c["requestId"]) is JObject joResult
            ? new JObject { ["code"] = 1, ["isEnd"] = true, ["result"] = joResult }
            : new JObject { ["code"] = 0, ["isEnd"] = true, ["message"] = "Unknown request" };

        private static JObject Store(string strTable, Call c)
        {
            ((JArray)Db[strTable]).Add(c.ToJson());
            return Ok();
        }

        private static JObject Contacts(Call c) => new JObject { ["contacts"] = new JArray(Db["eis"].Where(e => (long)e["time"] > c.Long("time"))) };

        private static string SaveUpload(Call c)
        {
            string strKey = NewId();
            using (MemoryStream msFile = new MemoryStream())
            {
                c.Upload.CopyTo(msFile);
                dicFiles[strKey] = msFile.ToArray();
            }
            return strKey;
        }

        private static JObject Upload(Call c) => c.Upload == null ? Fail("No file uploaded") : Ok(new JObject { ["idKey"] = SaveUpload(c) });

        private static JArray Chats(Call c) => (JArray)(Db["chats"][c.Caller] ??= new JArray());

        private static JObject WithChat(Call c, Action<JObject> actChange)
        {
            if (Chats(c).FirstOrDefault(s => (string)s["id"] == c["id"]) is not JObject joChat)
                return Fail("Unknown chat");
            joChat["time"] = Now;
            actChange(joChat);
            return Ok();
        }

        // 调用者可见的消息: 自己的单聊, 所在组的群聊
        private static IEnumerable<JObject> Visible(Call c) => Db["messages"].Cast<JObject>()
            .Where(m => (int)m["type"] == 1 ? (string)m["from"] == c.Caller || (string)m["to"] == c.Caller : Has(Get("groups", (string)m["to"])?["members"], c.Caller));

        // type 0 为全部会话, 否则为 id 所指的会话
        private static IEnumerable<JObject> Log(Call c) => Visible(c).Where(m =>
            (c.Long("type") == 0 || (int)m["type"] == c.Long("type") && ((string)m["to"] == c["id"] || (string)m["from"] == c["id"]))
            && (c.Long("nType") == 0 || (int)m["nType"] == c.Long("nType")));

        private static bool Matches(JObject joMessage, string strKeyword) => strKeyword == null || ((string)joMessage["content"]).Contains(strKeyword, StringComparison.OrdinalIgnoreCase);
        private static string Peer(Call c, JObject m) => (int)m["type"] == 2 || (string)m["from"] == c.Caller ? (string)m["to"] : (string)m["from"];

        private static JObject WithMessage(Call c, Func<JObject, bool> funMatch, Action<JObject> actChange)
        {
            if (Visible(c).FirstOrDefault(m => (string)m["messageId"] == c["messageId"] && funMatch(m)) is not JObject joMessage)
                return Fail("Unknown message");
            actChange(joMessage);
            return Ok(joMessage);
        }

        // 0 非成员, 1 成员, 2 管理员, 3 群主
        private static int Role(JObject g, string strMail) => (string)g["owner"] == strMail ? 3 : Has(g["admins"], strMail) ? 2 : Has(g["members"], strMail) ? 1 : 0;

        private static JObject WithGroup(Call c, string strKey, int inRole, Func<JObject, JObject> funAnswer)
        {
            JObject g = Get("groups", c[strKey]);
            if (g == null)
                return Fail("Unknown group");
            return Role(g, c.Caller) < inRole ? Fail("Not allowed in this group") : funAnswer(g);
        }

        private static IEnumerable<JObject> Notices(Call c) => Db["notices"].Cast<JObject>().Where(n => Has(n["receivers"], c.Caller));

        // 网盘: popAccount 须为调用者的邮箱; path 规范为 /a/b
        private static JObject WithDisk(Call c, Func<JObject, string, JObject> funAnswer)
        {
            JObject joDisk = Get("disks", c["popAccount"]);
            return joDisk == null || !Has(Mailboxes(c), c["popAccount"]) ? Fail(NO_DISK) : funAnswer(joDisk, "/" + (c["path"] ?? "").Trim('/'));
        }

        private static string Parent(string strPath) => strPath == "/" ? null : "/" + strPath.Substring(0, strPath.LastIndexOf('/')).Trim('/');
        private static bool Under(string strPath, string strDir) => strPath != strDir && strPath.StartsWith(strDir.TrimEnd('/') + "/");
        private static JObject Entry(string strPath, JToken jtEntry) => new JObject { ["path"] = strPath, ["name"] = strPath.Substring(strPath.LastIndexOf('/') + 1), ["is_dir"] = jtEntry["is_dir"], ["size"] = jtEntry["size"] ?? 0, ["md5"] = jtEntry["md5"] };
    }
}
