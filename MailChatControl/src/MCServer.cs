/*
 * Wraps the chat server's HTTP API in one lazily created singleton. Each public method builds a
 * string-to-string parameter dictionary, posts it with HttpRequest.Instance.PostJson to an
 * endpoint URL held in a static field, and turns the JSON reply into an MCServerResult through
 * ParseResult. Parameter sets start from GetLocaleParameter (device, version, lang); calls for a
 * signed-in user go through GetUserInfoParameter, which adds the account mail and either the uuid
 * or a password digest, and many also add a "method" signature built with
 * Security.Instance.GetRSAMd5. Long server jobs take two steps: a first post returns a request id,
 * then CheckAsyncResult polls once a second until the reply reports the job finished. The chat-log
 * fetch can also retry through ForRunReturnCheck, which pauses MCService and logs clients back in
 * between attempts.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tools;

namespace MailChatControl
{
    public partial class MCServer
    {
        // API 服务器
        private static string TEST_API_SERVER = "http://203.0.113.10:8000/api.php?_url=";
        /// <summary>
        /// Every URL field below is built by a static initializer that concatenates CURRENT_SERVER
        /// with a path, so each holds a finished string from type initialization on. Assigning
        /// API_SERVER later changes no endpoint already built.
        /// </summary>
        public static string API_SERVER = "https://api.server.example/api.php?_url=";

        // 动态获取当前API_SERVER
        private static string CURRENT_SERVER
        {
            // Reads UserTestFlag at the moment it is called. The URL fields below call it from
            // their static initializers, which run once in textual order after the two base
            // addresses above. So the flag's value when MCServer is first touched decides test or
            // production for every endpoint for the rest of the process.
            get
            {
                if (MCDataCenter.Instance.UserTestFlag)
                    return TEST_API_SERVER;

                // Production base address, returned whenever the test flag is false at the time of
                // the call.
                return API_SERVER;
            }
        }

        // 用户接口
        private static string USER_VERIFY_EIS = CURRENT_SERVER + "/user/verifyEIS";
        private static string ASYNC_USER_VERIFY_EIS = CURRENT_SERVER + "/user/asyncVerifyEIS";
        private static string ASYNC_RESULT = CURRENT_SERVER + "/user/asyncResult";
        private static string USER_OFFICE_BEIAN = CURRENT_SERVER + "/user/officeBeian";
        private static string USER_AUTH = CURRENT_SERVER + "/user/auth";
        private static string USER_EMAILS = CURRENT_SERVER + "/user/emails";
        private static string USER_TOPICS = CURRENT_SERVER + "/user/topics";
        private static string USER_LOGOUT = CURRENT_SERVER + "/user/logout";
        private static string USER_REGISTER = CURRENT_SERVER + "/user/confirm";
        private static string USER_VALID_USERNAME = CURRENT_SERVER + "/user/validUserName";
        private static string USER_NEW_DEVICE = CURRENT_SERVER + "/user/newDevice";
        private static string USER_ADD_MAIL = CURRENT_SERVER + "/user/addEmail";
        private static string USER_PC_LOGIN = CURRENT_SERVER + "/user/loginPC";
        private static string USER_GET_MAIL_STATUS = CURRENT_SERVER + "/user/getEmailStatus";
        private static string USER_OKR_LOGIN = CURRENT_SERVER + "/user/loginPureLinks";
        private static string GET_USERS_STATE = CURRENT_SERVER + "/user/getUsersState";
        private static string GET_EMAIL_PERMISSIONS = CURRENT_SERVER + "/user/getEmailPermissions";
        private static string USER_DEL_MAIL = CURRENT_SERVER + "/user/delEmail";
        private static string USER_EIS = CURRENT_SERVER + "/user/getEIS";
        private static string USER_ASYNC_EIS = CURRENT_SERVER + "/user/asyncGetEIS";
        private static string USER_ASYNC_PERSONAL_CONTACT = CURRENT_SERVER + "/user/asyncGetPersonalContact";
        private static string USER_RESEND_AUTH = CURRENT_SERVER + "/user/resendAuth";
        /// <summary>
        /// Same path as USER_GET_MAIL_STATUS above; UserGetMailStatus posts through the earlier
        /// field.
        /// </summary>
        private static string USER_MAIL_STATUS = CURRENT_SERVER + "/user/getEmailStatus";
        private static string USER_SET_AVATAR = CURRENT_SERVER + "/user/setAvatar";

        /// <summary>
        /// Same path as MAIL_HAS further down. MailGetInfo posts here with an overridden mail,
        /// while MailGetInfos posts to MAIL_HAS with a numeric type and an optional id.
        /// </summary>
        private static string USER_GET_USER = CURRENT_SERVER + "/user/getUser"; //获取用户信息
        private static string USER_SET_USER = CURRENT_SERVER + "/user/setUser"; //设置用户信息[openId,fromDeviceId,clientPureLinksVersion,isDemoMode]

        //邮箱验证接口
        private static string MAIL_AUTHENTICATION = CURRENT_SERVER + "/mail/verifyMail";
        private static string MAIL_AUTHENTICATION_JSON = CURRENT_SERVER + "/mail/verifyMailV3";
        private static string MAIL_CHECK = CURRENT_SERVER + "/mail/checkMail";
        private static string MAIL_CHECK35 = CURRENT_SERVER + "/mail/checkMail35";
        private static string MAIL_VALIDATE = CURRENT_SERVER + "/mail/verifyMail35";
        private static string MAIL_SETTING = CURRENT_SERVER + "/mail/mailSetting";

        // 聊天接口
        private static string CHAT_UPLOAD = CURRENT_SERVER + "/chat/upload";
        private static string CHAT_UPLOAD_IMAGE = CURRENT_SERVER + "/chat/uploadImage";
        private static string CHAT_UPLOAD_AVATAR = CURRENT_SERVER + "/chat/uploadAvatar";
        /// <summary>
        /// One download endpoint serves avatars, images and files; the three ChatDownload methods
        /// send identical parameters and differ only in name.
        /// </summary>
        private static string CHAT_FILE_DOWNLOAD_URL = CURRENT_SERVER + "/chat/fileDownloadUrl";
        private static string CHAT_CREATE_GROUP = CURRENT_SERVER + "/chat/createGroup";
        private static string CHAT_ADD_MEMBER = CURRENT_SERVER + "/chat/addMember";
        private static string CHAT_REMOVE_MEMBER = CURRENT_SERVER + "/chat/removeMember";
        private static string CHAT_RENAME_GROUP = CURRENT_SERVER + "/chat/renameGroup";
        private static string CHAT_NOTICE_GROUP = CURRENT_SERVER + "/chat/noticeGroup";
        private static string CHAT_JOIN_GROUP = CURRENT_SERVER + "/chat/joinGroup";
        private static string CHAT_LEAVE_GROUPS = CURRENT_SERVER + "/chat/leaveGroup";
        private static string CHAT_DELETE_GROUPS = CURRENT_SERVER + "/chat/delGroup";
        private static string CHAT_GROUPS = CURRENT_SERVER + "/chat/groups";
        private static string CHAT_INVITATIONS = CURRENT_SERVER + "/chat/groupInvitations";
        private static string CHAT_GROUP = CURRENT_SERVER + "/chat/groupInfo";
        /// <summary>
        /// Shared by ChatUserIM, which sends only mailPeer, and UserChatDeleteMessage, which adds a
        /// method digest, isPrivate and messageId to the same endpoint.
        /// </summary>
        private static string CHAT_USER_IM = CURRENT_SERVER + "/chat/userIM";
        /// <summary>
        /// ChatCheckAsync asks this endpoint once without waiting, whereas CheckAsyncResult polls
        /// ASYNC_RESULT in a loop.
        /// </summary>
        private static string CHAT_CHECK_ASYNC = CURRENT_SERVER + "/chat/asyncResult";
        private static string CHAT_TRANSFER_GROUP = CURRENT_SERVER + "/chat/transferGroup";
        private static string CHAT_BANNED_GROUP = CURRENT_SERVER + "/chat/groupBannedBatchSetting";
        private static string CHAT_BANNED_INFO = CURRENT_SERVER + "/chat/groupBannedInfo";
        private static string CHAT_GROUP_SETTING = CURRENT_SERVER + "/chat/groupSetting";
        private static string CHAT_GROUP_ADMIN = CURRENT_SERVER + "/chat/groupAdmin";
        private static string CHAT_GROUP_UPDATE_ADMIN = CURRENT_SERVER + "/chat/updateGroupAdmin";

        private static string CHAT_SEND_NOTICE = CURRENT_SERVER + "/chat/sendNotice";
        private static string CHAT_GET_NOTICES = CURRENT_SERVER + "/chat/getNotices";
        private static string CHAT_GET_UNREAD_NOTICES_COUNT = CURRENT_SERVER + "/chat/getUnreadNoticesCount";
        private static string CHAT_READ_NOTICE = CURRENT_SERVER + "/chat/readNotice";

        // 网盘接口
        private static string NETDISK_GET_ALL = CURRENT_SERVER + "/netDisk/getAll"; // 获取网盘所有文件和目录
        private static string NETDISK_GET_FILE_INFO = CURRENT_SERVER + "/netDisk/getFileInfo"; // 获取指定文件信息
        private static string NETDISK_GET_UPLOAD_INFO = CURRENT_SERVER + "/netDisk/getUploadInfo"; // 获取上传信息
        private static string NETDISK_CREATE_PATH = CURRENT_SERVER + "/netDisk/createPath"; // 创建目录
        private static string NETDISK_RENAME = CURRENT_SERVER + "/netDisk/rename"; // 文件或目录重命名
        private static string NETDISK_DELETE = CURRENT_SERVER + "/netDisk/delete"; // 删除文件或目录
        private static string NETDISK_AUTO_LOGIN = CURRENT_SERVER + "/netDisk/autoLogin"; // 网盘的自动登录
        private static string NETDISK_IS_USER = CURRENT_SERVER + "/netDisk/isUser"; // 验证是否为网盘用户
        private static string NETDISK_GET_UPLOAD_CHUNKS = CURRENT_SERVER + "/netDisk/getUploadChunks"; // 获取文件的分片信息

        // 通讯记录
        private static string CHAT_DELETE = CURRENT_SERVER + "/chat/del"; // 删除会话
        private static string CHAT_LOG = CURRENT_SERVER + "/chat/log"; // 获取聊天记录
        private static string CHAT_LOG_STATS = CURRENT_SERVER + "/chat/logStats"; // 获取聊天记录统计
        private static string CHAT_CHATS = CURRENT_SERVER + "/chat/chats"; // 会话
        private static string CHAT_SET_TOP = CURRENT_SERVER + "/chat/setTop"; // 置顶或取消置顶会话
        /// <summary>
        /// ChatResetAll posts here with only login fields, while ChatReset adds an id and a contact
        /// type.
        /// </summary>
        private static string CHAT_RESET = CURRENT_SERVER + "/chat/reset"; // 新开会话
        private static string CHAT_RECALL = CURRENT_SERVER + "/chat/recallMessage"; // 撤回消息
        private static string CHAT_DELETE_MESSAGE = CURRENT_SERVER + "/chat/deleteMessage";
        private static string CHAT_SEARCH_ALL = CURRENT_SERVER + "/chat/searchAll";

        private static string CHAT_CREATE_CHAT_HISTORY = CURRENT_SERVER + "/chat/createChatHistory";
        private static string CHAT_GET_CHAT_HISTORY = CURRENT_SERVER + "/chat/getChatHistory";
        private static string CHAT_GET_SINGLE_MESSAGE = CURRENT_SERVER + "/chat/getSingleMessage";

        // 应用相关
        private static string APP_UPDATE = CURRENT_SERVER + "/app/update";
        private static string APP_REPORT = CURRENT_SERVER + "/app/report";
        private static string APP_SYSTEM_TIME = CURRENT_SERVER + "/app/systemTime";
        private static string APP_CONFIG = CURRENT_SERVER + "/app/config";
        private static string APP_LOG = CURRENT_SERVER + "/app/log";

        // 单点系统
        private static string MAIL_HAS = CURRENT_SERVER + "/user/getUser";
        private static string OA_USER_CHECK = CURRENT_SERVER + "/oa/oaUserCheck";
        private static string OA_HAS_BINDING = CURRENT_SERVER + "/oa/hasBinding";
        private static string OA_CHECK_PARAMETER = CURRENT_SERVER + "/oa/checkParameter";

        /// <summary>
        /// Created on the first Instance read and reused afterwards. The separate static lock
        /// object makes sure only one instance is ever created, even when several threads read
        /// Instance at the same time.
        /// </summary>
        private static MCServer mInstance;
        private static object mInstanceLockObject = new object();
        public static MCServer Instance
        {
            get
            {
                // The lock is taken on every read, not only the first one, so each access to
                // Instance serializes briefly on mInstanceLockObject.
                lock (mInstanceLockObject)
                {
                    if (mInstance == null)
                        mInstance = new MCServer();
                    return mInstance;
                }
            }
        }
        /// <summary>
        /// 网盘相关
        /// </summary>
        public MCNetDiskResult GetNetDiskDirs(string strMail)
        {
            // Same request as GetNetDiskFiles with bitDirOnly true and no path. popAccount names
            // the disk owner, while the login fields come from GetUserInfoParameter.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("onlyDir", "1");

            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_GET_ALL, dicParameter);

            MCNetDiskResult mcndrResult = new MCNetDiskResult();
            ParseResult(joResult, mcndrResult);

            try
            {
                // Only on success is the reply's "result" object read as a map from key to file
                // list into dicDirs. A shape that does not match is logged, and dicDirs is not
                // assigned.
                if (mcndrResult.isSucceed)
                    mcndrResult.dicDirs = JsonConvert.DeserializeObject<Dictionary<string, List<MCNetDiskFile>>>(joResult["result"].ToString());
            }
            catch (Exception ex)
            {
                LogFactory.WriteError(ex);
            }

            return mcndrResult;
        }

        public MCNetDiskResult GetNetDiskFiles(string strMail, bool bitDirOnly)
        {
            // Same as GetNetDiskDirs except that onlyDir follows bitDirOnly, so false returns
            // files as well as directories.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("onlyDir", (bitDirOnly ? "1" : "0")); // 0:（默认）表示获取目录下所有文件, 1：表示仅获取目录文件

            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_GET_ALL, dicParameter);

            MCNetDiskResult mcndrResult = new MCNetDiskResult();
            ParseResult(joResult, mcndrResult);

            try
            {
                if (mcndrResult.isSucceed)
                    mcndrResult.dicDirs = JsonConvert.DeserializeObject<Dictionary<string, List<MCNetDiskFile>>>(joResult["result"].ToString());
            }
            catch (Exception ex)
            {
                LogFactory.WriteError(ex);
            }

            return mcndrResult;
        }

        public MCNetDiskResult GetNetDiskFiles(string strMail, bool bitDirOnly, string strPath)
        {
            // Adds a path to the listing request. An empty path or "/" both mean the root, as the
            // comment on the path line says.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("onlyDir", (bitDirOnly ? "1" : "0")); // 0:（默认）表示获取目录下所有文件, 1：表示仅获取目录文件
            dicParameter.Add("path", strPath); // 路径/XXX[区分大小写] 如：/工作/文档 根路径使用 /  如 / 或留空均表示根路径
            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_GET_ALL, dicParameter);

            MCNetDiskResult mcndrResult = new MCNetDiskResult();
            ParseResult(joResult, mcndrResult);

            try
            {
                if (mcndrResult.isSucceed)
                    mcndrResult.dicDirs = JsonConvert.DeserializeObject<Dictionary<string, List<MCNetDiskFile>>>(joResult["result"].ToString());
            }
            catch (Exception ex)
            {
                LogFactory.WriteError(ex);
            }

            return mcndrResult;
        }

        public MCServerResult RenameNetDisk(string strMail, string strFilePath, string strNewName, bool isDir)
        {
            // Renames one entry. The entry is named by its full path, the new name carries no
            // path, and is_dir tells the server whether it is a folder.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("path", strFilePath); // 要操作的文件或目录路径
            dicParameter.Add("new_name", strNewName); // 新名称
            dicParameter.Add("is_dir", (isDir ? "1" : "0")); // 操作的是否为文件夹：1是，0否
            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_RENAME, dicParameter);

            // Only the code and message are turned into the returned status; any payload in the
            // reply is not read.
            return ParseResult(joResult);
        }

        public MCServerResult DeleteNetDisk(string strMail, string strFilePath, bool isDir)
        {
            // Deletes one entry by path; is_dir is sent as "1" or "0" just as for rename.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("path", strFilePath); // 要删除的文件或目录路径
            dicParameter.Add("is_dir", (isDir ? "1" : "0")); // 操作的是否为文件夹：1是，0否
            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_DELETE, dicParameter);

            return ParseResult(joResult);
        }

        public MCServerResult<MCNetDiskFile> GetNetDiskFileInfo(string strMail, string strFilePath)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("path", strFilePath);

            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_GET_FILE_INFO, dicParameter);

            // The file info comes from ParseResult<T> converting the reply's "result" object into
            // MCNetDiskFile.
            MCServerResult<MCNetDiskFile> mcsrResult = new MCServerResult<MCNetDiskFile>();
            ParseResult(joResult, mcsrResult);

            // Stamps the requested path onto the parsed file info, so the caller sees the path it
            // asked for on the returned object.
            if (mcsrResult.isSucceed)
                mcsrResult.result.path = strFilePath;

            return mcsrResult;
        }

        public MCServerResult GetNetDiskUploadChunks(string strMail, string strFilePath, string strFileMd5, long fileSize, int chunks)
        {
            // Sends the target path, the file size and MD5 as text, and chunks as a plain number
            // string.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("path", strFilePath); // 目标保存路径
            dicParameter.Add("file_size", fileSize.ToString()); // 文件大小
            dicParameter.Add("file_md5", strFileMd5); // 文件MD5值
            dicParameter.Add("chunks", chunks.ToString()); // 上传的文件分块大小
            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_GET_UPLOAD_CHUNKS, dicParameter);

            // The reply is reduced to success and message; no chunk list is pulled out of it here.
            return ParseResult(joResult);
        }

        public MCServerResult<MCNetDiskUploadResult> GetNetDiskUploadInfo(string strMail, string strPath, string strFileMd5)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("path", strPath); // 目标保存路径
            dicParameter.Add("file_md5", strFileMd5); // 文件MD5值
            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_GET_UPLOAD_INFO, dicParameter);

            // The typed upload info comes only from ParseResult<T> converting "result". If that
            // conversion fails it is logged and result keeps its default value.
            MCServerResult<MCNetDiskUploadResult> mcsrResult = new MCServerResult<MCNetDiskUploadResult>();
            ParseResult(joResult, mcsrResult);

            return mcsrResult;
        }

        public MCServerResult CreateNetDiskPath(string strMail, string strPath)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("path", strPath);
            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_CREATE_PATH, dicParameter);

            return ParseResult(joResult);
        }

        public MCServerResult GetAutoLoginUrl(string strMail)
        {
            // Starts from an empty dictionary rather than the locale or user builders. Neither
            // device, version and lang nor any login field is sent, only popAccount.
            Dictionary<string, string> dicParameter = new Dictionary<string, string>();
            dicParameter.Add("popAccount", strMail);
            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_AUTO_LOGIN, dicParameter);

            return ParseResult(joResult);
        }

        public MCServerResult CheckIsDesktopUser(string strMail)
        {
            // Same bare parameter set as GetAutoLoginUrl: popAccount alone, with no locale or
            // login fields.
            Dictionary<string, string> dicParameter = new Dictionary<string, string>();
            dicParameter.Add("popAccount", strMail);
            JObject joResult = HttpRequest.Instance.PostJson(NETDISK_IS_USER, dicParameter);

            return ParseResult(joResult);
        }

        public MCServerResult<Dictionary<string, bool>> UserOfficeBeian(List<string> domains)
        {
            // domains travels as one JSON array string, for example ["a.com","b.com"], alongside
            // the locale fields only.
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("domains", JsonConvert.SerializeObject(domains));

            JObject joResult = HttpRequest.Instance.PostJson(USER_OFFICE_BEIAN, dicParameter);
            MCServerResult<Dictionary<string, bool>> mcsrResult = new MCServerResult<Dictionary<string, bool>>();
            ParseResult(joResult, mcsrResult);

            // The reply's "result" is read as domain-to-bool twice: first by ParseResult<T>, then
            // here with JsonConvert. If this second pass throws, the value from the first
            // conversion remains.
            if (mcsrResult.isSucceed)
            {
                try
                {
                    mcsrResult.result = JsonConvert.DeserializeObject<Dictionary<string, bool>>(joResult["result"].ToString());
                }
                catch (Exception ex)
                {
                    LogFactory.WriteError(ex);
                }
            }
            return mcsrResult;
        }

        public MCServerResult UserValidateEIS(string strMail, string strPassword)
        {
            // Overload with OAOnly sent as "0".
            return UserValidateEIS(strMail, strPassword, false);
        }

        public MCServerResult UserValidateEIS(string strMail, string strPassword, bool boolOAOnly)
        {
            // Uses locale fields only, with no login fields. popPassword is posted as passed in,
            // unlike UserValidateMail and UserAddMail, which send an MD5 of it.
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("popPassword", strPassword);
            dicParameter.Add("OAOnly", (boolOAOnly) ? "1" : "0");

            JObject joResult = HttpRequest.Instance.PostJson(USER_VERIFY_EIS, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult UserEmailPermission(string strMail)
        {
            // Login fields plus popAccount; the reply is reduced to its status.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("popAccount", strMail);

            JObject joResult = HttpRequest.Instance.PostJson(GET_EMAIL_PERMISSIONS, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        /// <summary>
        /// 非阻塞式的验证
        /// </summary>
        public MCServerResult AsyncUserVerifyOffice(string strMail, string strPassword)
        {
            // Overload with OAOnly sent as "0".
            return AsyncUserVerifyOffice(strMail, strPassword, false);
        }

        /// <summary>
        /// 非阻塞式的验证
        /// </summary>
        public MCServerResult AsyncUserVerifyOffice(string strMail, string strPassword, bool boolOAOnly)
        {
            // First step posts the same fields as UserValidateEIS to the async endpoint and
            // expects "result" to be a request id string.
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("popAccount", strMail);
            dicParameter.Add("popPassword", strPassword);
            dicParameter.Add("OAOnly", (boolOAOnly) ? "1" : "0");

            JObject joResult = HttpRequest.Instance.PostJson(ASYNC_USER_VERIFY_EIS, dicParameter);
            MCServerResult<string> mcsResult = ParseResult<string>(joResult);

            MCServerResult mcsrResult = null;
            if (mcsResult.isSucceed)
            {
                // Second step blocks the calling thread in CheckAsyncResult for up to 120 polls
                // about a second apart. The poll result is then wrapped in a new MCServerResult,
                // which is what gets returned.
                MCServerResult<JObject> mcsrResult2 = CheckAsyncResult(mcsResult.result);
                mcsrResult = new MCServerResult(mcsrResult2);

                if (mcsrResult2.isSucceed)
                {
                    // On a finished poll the verdict comes from the inner object's isSucceed,
                    // error and errorCode fields, not from the poll's own code. A poll that
                    // succeeds can therefore still return a failed verification.
                    mcsrResult.isSucceed = mcsrResult2.result["isSucceed"].Value<bool>();
                    mcsrResult.errorMessage = mcsrResult2.result["error"].Value<string>();
                    mcsrResult.errorCode = mcsrResult2.result["errorCode"].Value<string>();
                }
                else
                {
                    // A failed poll, including the timeout, passes its own code and message
                    // through.
                    mcsrResult.isSucceed = false;
                    mcsrResult.errorCode = mcsrResult2.errorCode;
                    mcsrResult.errorMessage = mcsrResult2.errorMessage;
                }
            }
            else
            {
                // When the first step fails, errorCode is the reply's raw code text. It is null
                // when there is no reply or the reply has no code.
                mcsrResult = new MCServerResult<JObject>();
                mcsrResult.isSucceed = false;
                mcsrResult.errorCode = joResult?["code"]?.ToString();
                mcsrResult.errorMessage = mcsResult.errorMessage;
            }

            return mcsrResult;
        }

        /// <summary>
        /// 非阻塞式等待返回//最长120秒
        /// </summary>
        public MCServerResult<JObject> CheckAsyncResult(string strRequestId)
        {
            // Overload with a budget of 120 polls.
            return CheckAsyncResult(strRequestId, 120);
        }

        /// <summary>
        /// 非阻塞式等待返回//最长Interval秒
        /// </summary>
        public MCServerResult<JObject> CheckAsyncResult(string strRequestId, int interval)
        {
            // Each pass rebuilds the parameters from GetUserInfoParameter, so a login change
            // during polling shows up on the next request. Example: interval 5 against a job that
            // never finishes gives five posts and five one-second sleeps, then the timeout result.
            int inCount = 0;
            MCServerResult<JObject> mcsrResult = new MCServerResult<JObject>();
            while (inCount < interval)
            {
                Dictionary<string, string> dicParameter = GetUserInfoParameter();
                dicParameter.Add("requestId", strRequestId);
                JObject joResult = HttpRequest.Instance.PostJson(ASYNC_RESULT, dicParameter);
                // Stops on a null reply, a reply without isEnd, or isEnd true. All three go
                // through ParseResult<JObject>: a null reply becomes the network-unavailable
                // failure, and a finished job yields its "result" object.
                if (joResult?["isEnd"] == null || joResult["isEnd"].Value<bool>())
                    return ParseResult<JObject>(joResult);
                else
                {
                    System.Threading.Thread.Sleep(1000);
                    inCount++;
                }
            }
            // Reached only after interval unfinished polls. An interval of 0 or less skips the
            // loop and returns this timeout at once without posting anything; errorCode is left
            // unset.
            mcsrResult.isSucceed = false;
            mcsrResult.errorMessage = "验证超时";
            return mcsrResult;
        }
        /// <summary>
        /// 用户验证
        /// </summary>
        public MCServerResult UserAuthentication()
        {
            // GetUserInfoParameter(true) adds isAuth=1. Being logged in is required: when
            // blnIsLogined is false the builder adds no mail, and the dicParameter["mail"] lookup
            // below throws KeyNotFoundException.
            Dictionary<string, string> dicParameter = GetUserInfoParameter(true);
            dicParameter.Add("agent", MCDataCenter.Instance.Agent);
            // The method signature hashes mail/device/version/agent joined by slashes, taken from
            // the same values sent in this request, and is then passed through GetRSAMd5.
            string strMethod = string.Format("{0}/{1}/{2}/{3}", dicParameter["mail"], dicParameter["device"], dicParameter["version"], dicParameter["agent"]); //mail/device/version/agent
            strMethod = Security.Instance.GetRSAMd5(strMethod);
            dicParameter.Add("method", strMethod);
            dicParameter.Add(UserTX_verify.cstrUserTX_verify, UserTX_verify.TX_verify());
            JObject joResult = HttpRequest.Instance.PostJson(USER_AUTH, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);
            // Only a successful auth applies the reply to MCDataCenter through
            // CheckAndParseConfig.
            if (mcsrResult.isSucceed)
                MCDataCenter.Instance.CheckAndParseConfig(joResult);
            return mcsrResult;
        }

        /// <summary>
        /// 用户新设备
        /// </summary>
        public MCServerResult UserNewDevice()
        {
            // Builds on the locale fields and adds mail and uuid itself from MCUser. It does not
            // depend on blnIsLogined the way GetUserInfoParameter callers do.
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("mail", MCDataCenter.Instance.MCUser.strMail);
            dicParameter.Add("uuid", MCDataCenter.Instance.MCUser.strUUID);
            dicParameter.Add("agent", MCDataCenter.Instance.Agent);
            dicParameter.Add("sdkVersion", MCDataCenter.Instance.SDKVersion);
            string strMethod = string.Format("{0}/{1}/{2}/{3}", dicParameter["mail"], dicParameter["device"], dicParameter["version"], dicParameter["agent"]); //mail/device/version/agent
            strMethod = Security.Instance.GetRSAMd5(strMethod);
            // uuid was added just above, so ContainsKey is true even when strUUID is null.
            // methodNew is therefore the already-hashed digest passed through GetRSAMd5 a second
            // time.
            dicParameter.Add("methodNew", dicParameter.ContainsKey("uuid") ? Security.Instance.GetRSAMd5(strMethod) : strMethod);
            dicParameter.Add(UserTX_verify.cstrUserTX_verify, UserTX_verify.TX_verify());

            // The stored password is MD5-hashed first, and that hash is then RSA-encrypted with
            // RsaEncryptWithPrePublicKey before it is sent.
            string strMD5 = Security.Instance.EncryptMD5(MCDataCenter.Instance.MCUser.strPassword);
            dicParameter.Add("password", Security.Instance.RsaEncryptWithPrePublicKey(strMD5));

            JObject joResult = HttpRequest.Instance.PostJson(USER_NEW_DEVICE, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);
            if (mcsrResult.isSucceed)
            {
                MCDataCenter.Instance.CheckAndParseConfig(joResult);
            }
            // The "data" object is applied to MCUser whenever it is present, even when code is not
            // 1, whereas the config is parsed only on success.
            if (joResult != null && joResult.ContainsKey("data"))
            {
                MCDataCenter.Instance.MCUser.ParseConfig(joResult["data"] as JObject);
            }

            return mcsrResult;
        }

        /// <summary>
        /// 获取用户邮箱列表
        /// </summary>
        public MCServerResult<List<MCMail>> UserEmail()
        {
            // Signs mail/device/version and sends detailed as "True", which is the text
            // bool.ToString gives for true.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            string strMethod = string.Format("{0}/{1}/{2}", dicParameter["mail"], dicParameter["device"], dicParameter["version"]); //mail/device/version
            strMethod = Security.Instance.GetRSAMd5(strMethod);
            dicParameter.Add("method", strMethod);
            dicParameter.Add("detailed", true.ToString());
            JObject joResult = HttpRequest.Instance.PostJson(USER_EMAILS, dicParameter);

            MCServerResult<List<MCMail>> mcsrResult = new MCServerResult<List<MCMail>>();
            ParseResult(joResult, mcsrResult);

            // The mailbox list is read from the top-level "emails" key, not from "result". A shape
            // mismatch is logged and result stays unassigned.
            if (mcsrResult.isSucceed)
            {
                try
                {
                    mcsrResult.result = JsonConvert.DeserializeObject<List<MCMail>>(joResult["emails"].ToString());
                }
                catch (Exception ex)
                {
                    LogFactory.WriteError(ex);
                }
            }

            return mcsrResult;
        }

        /// <summary>
        /// 查询邮箱状态与权限
        /// </summary>
        public MCServerResult<bool> UserGetMailStatus(string strMail)
        {
            // Indexer assignment replaces the logged-in mail with strMail; Add would throw
            // ArgumentException because the builder already put "mail" there when logged in. The
            // digest below therefore signs the queried mailbox.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter["mail"] = strMail;
            string strMethod = string.Format("{0}/{1}/{2}", dicParameter["mail"], dicParameter["device"], dicParameter["version"]); //mail/device/version
            strMethod = Security.Instance.GetRSAMd5(strMethod);
            dicParameter.Add("method", strMethod);
            JObject joResult = HttpRequest.Instance.PostJson(USER_GET_MAIL_STATUS, dicParameter);

            MCServerResult<bool> mcsrResult = new MCServerResult<bool>();
            ParseResult(joResult, mcsrResult);

            return mcsrResult;
        }

        /// <summary>
        /// OKR身份登录
        /// </summary>
        public MCServerResult UserOKRLogin(string strMail)
        {
            // No method digest, only the TX verify field. The reply is passed to
            // CheckAndParseConfig whenever it holds "userinfo", whatever its code.
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("mail", strMail);
            dicParameter.Add(UserTX_verify.cstrUserTX_verify, UserTX_verify.TX_verify());
            JObject joResult = HttpRequest.Instance.PostJson(USER_OKR_LOGIN, dicParameter);

            MCServerResult mcsrResult = ParseResult(joResult);

            if (joResult != null && joResult.ContainsKey("userinfo"))
                MCDataCenter.Instance.CheckAndParseConfig(joResult);

            return mcsrResult;
        }

        /// <summary>
        /// PC登录
        /// </summary>
        public MCServerResult UserPCLogin(string strMail)
        {
            // Like UserOKRLogin but with sdkVersion and a mail/device/version digest. It also
            // applies "userinfo" regardless of code.
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("mail", strMail);
            dicParameter.Add("sdkVersion", MCDataCenter.Instance.SDKVersion);
            string strMethod = string.Format("{0}/{1}/{2}", dicParameter["mail"], dicParameter["device"], dicParameter["version"]); //mail/device/version
            strMethod = Security.Instance.GetRSAMd5(strMethod);
            dicParameter.Add("method", strMethod);
            dicParameter.Add(UserTX_verify.cstrUserTX_verify, UserTX_verify.TX_verify());

            JObject joResult = HttpRequest.Instance.PostJson(USER_PC_LOGIN, dicParameter);

            MCServerResult mcsrResult = ParseResult(joResult);

            if (joResult != null && joResult.ContainsKey("userinfo"))
                MCDataCenter.Instance.CheckAndParseConfig(joResult);

            return mcsrResult;
        }

        /// <summary>
        /// 增加邮箱
        /// </summary>
        public MCServerResult<bool> UserAddMail(string strMail, string strPassword, bool blnIsMail)
        {
            //未特殊处理,直接认为验证状态码
            if (blnIsMail)
            {
                // When blnIsMail is true, a password of 20 characters or fewer is first converted
                // through GetServerMD5FromCaiJi. The method then calls itself with the returned
                // value, which takes the longer-than-20 branch below when that value exceeds 20
                // characters.
                if (strPassword.Length <= 20)
                {
                    MCServerResult<string> psResult = Security.Instance.GetServerMD5FromCaiJi(strPassword);
                    if (!psResult.isSucceed)
                        return new MCServerResult<bool> { errorCode = psResult.errorCode, errorMessage = psResult.errorMessage };
                    return UserAddMail(strMail, psResult.result, blnIsMail);
                }
                else
                {
                    // This branch posts the literal "0" as password, not the value passed in. It
                    // checks the new mailbox through validUserName, signed over
                    // mail/mailNew/device/version, with mail set to the logged-in account.
                    Dictionary<string, string> dicParameter = GetLocaleParameter();
                    dicParameter.Add("mail", MCDataCenter.Instance.MCUser.strMail);
                    dicParameter.Add("mailNew", strMail);
                    dicParameter.Add("password", "0");
                    string strDigest = string.Format("{0}/{1}/{2}/{3}", dicParameter["mail"], dicParameter["mailNew"], dicParameter["device"], dicParameter["version"]); //mail/mailNew/device/version
                    strDigest = Security.Instance.GetRSAMd5(strDigest);
                    dicParameter.Add("method", strDigest);
                    dicParameter.Add(UserTX_verify.cstrUserTX_verify, UserTX_verify.TX_verify());
                    JObject joResult = HttpRequest.Instance.PostJson(USER_VALID_USERNAME, dicParameter);

                    MCServerResult<bool> mcsrResult = new MCServerResult<bool>();
                    ParseResult(joResult, mcsrResult);
                    if (mcsrResult.isSucceed)
                    {
                        // A successful reply whose result is false means the name was rejected. It
                        // is turned into a failure carrying the localized
                        // MailAuthenticationFailure text.
                        if (mcsrResult.result == false)
                        {
                            mcsrResult.isSucceed = false;
                            mcsrResult.errorMessage = MCDataCenter.Instance.GetLCString("MailAuthenticationFailure");
                        }
                    }
                    return mcsrResult;
                }
            }
            else
            {
                // When blnIsMail is false, the same MD5 of strPassword is posted as both
                // popPassword and password. popAccount is the logged-in mail and mail is the
                // mailbox being added.
                Dictionary<string, string> dicParameter = GetLocaleParameter();
                dicParameter.Add("popAccount", MCDataCenter.Instance.MCUser.strMail); //已登录邮箱
                dicParameter.Add("popPassword", Security.Instance.EncryptMD5(strPassword)); //邮箱密码MD5

                dicParameter.Add("mail", strMail);
                dicParameter.Add("password", Security.Instance.EncryptMD5(strPassword));

                JObject joResult = HttpRequest.Instance.PostJson(USER_ADD_MAIL, dicParameter);
                MCServerResult<bool> mcsrResult = new MCServerResult<bool>();
                ParseResult(joResult, mcsrResult);
                // No payload is read; success alone sets result to true.
                if (mcsrResult.isSucceed)
                    mcsrResult.result = true;
                return mcsrResult;
            }
        }

        /// <summary>
        /// 重新发送激活邮件
        /// </summary>
        public MCServerResult UserResendAuth(string strMail)
        {
            // Locale fields plus a mail/device/version digest and the TX verify field; no login
            // fields are sent.
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("mail", strMail);
            string strDigest = string.Format("{0}/{1}/{2}", dicParameter["mail"], dicParameter["device"], dicParameter["version"]); //mail/device/version
            strDigest = Security.Instance.GetRSAMd5(strDigest);

            dicParameter.Add("method", strDigest);
            dicParameter.Add(UserTX_verify.cstrUserTX_verify, UserTX_verify.TX_verify());

            JObject joResult = HttpRequest.Instance.PostJson(USER_RESEND_AUTH, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);
            return mcsrResult;
        }
        //用于非单点用户验证
        public MCServerResult<string> UserValidateMail(string strMail, string strPassword)
        {
            Dictionary<string, string> dicParameter = GetLocaleParameter();

            // The fourth digest segment is the literal "desktop" rather than MCDataCenter's Agent.
            // It is built from strMail directly, before mail is added to the dictionary.
            string strDigest = string.Format("{0}/{1}/{2}/{3}", strMail, dicParameter["device"], dicParameter["version"], "desktop");
            strDigest = Security.Instance.GetRSAMd5(strDigest);
            dicParameter.Add("method", strDigest);
            dicParameter.Add("mail", strMail);
            dicParameter.Add("password", Security.Instance.EncryptMD5(strPassword));
            dicParameter.Add(UserTX_verify.cstrUserTX_verify, UserTX_verify.TX_verify());
            // The string result comes from "result" through ParseResult<T>.
            JObject joResult = HttpRequest.Instance.PostJson(MAIL_VALIDATE, dicParameter);
            MCServerResult<string> mcsrResult = ParseResult<string>(joResult);
            return mcsrResult;
        }

        public MCServerResult<bool> UserDeleteMail(string strMail)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // Overrides the login mail with the mailbox to delete, while the uuid or password
            // digest of the logged-in account stays in the request.
            dicParameter["mail"] = strMail;

            JObject joResult = HttpRequest.Instance.PostJson(USER_DEL_MAIL, dicParameter);
            MCServerResult<bool> mcsrResult = new MCServerResult<bool>();
            ParseResult(joResult, mcsrResult);

            return mcsrResult;
        }

        public MCServerResult<string> MailSetAvatar(string strAvatarPath)
        {
            // Passes the local file path under "upload" together with a local HttpRequestOut, the
            // same shape the chat upload methods use.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            HttpRequestOut hroOut = new HttpRequestOut();
            dicParameter.Add("upload", strAvatarPath);

            JObject joResult = HttpRequest.Instance.PostJson(USER_SET_AVATAR, dicParameter, hroOut);

            MCServerResult<string> mcsrResult = new MCServerResult<string>();
            ParseResult(joResult, mcsrResult);

            if (mcsrResult.isSucceed)
            {
                try
                {
                    // The avatar value sits at result.avatar. A missing key throws here, and that
                    // turns the whole call into a failure carrying the exception's message.
                    mcsrResult.result = joResult["result"]["avatar"].ToString();
                }
                catch (Exception ex)
                {
                    LogFactory.WriteError(ex);
                    mcsrResult.isSucceed = false;
                    mcsrResult.errorMessage = ex.Message;
                }
            }

            return mcsrResult;
        }

        /// <summary>
        /// 获取EIS
        /// </summary>
        public MCServerResult<JObject> ContactEIS(double dbTimestamp)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // time is the double's default ToString text; the reply object comes back through
            // ParseResult<JObject>.
            dicParameter.Add("time", dbTimestamp.ToString());
            JObject joResult = HttpRequest.Instance.PostJson(USER_EIS, dicParameter);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        /// <summary>
        /// 获取EIS
        /// </summary>
        public MCServerResult<JObject> ContactAsyncEIS(double dbTimestamp, bool isNew)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("time", dbTimestamp.ToString());
            // Poll budget: 300 for an update request (type 0), 120 for a new fetch (type 1), and
            // 600 for type 0 when no cached contact.json name is found.
            int inInterval = 300;
            if (isNew)
            {
                dicParameter.Add("type", "1");
                inInterval = 120;
            }
            else
            {
                dicParameter.Add("type", "0");
                // The path is MainDirectory, FolderSlash and "contact.json" concatenated. A null
                // or empty GetFileName result for it raises the budget to 600.
                string strContactJsonPath = string.Format("{0}{1}contact.json", MCDataCenter.Instance.MainDirectory, MCDataCenter.Instance.FolderSlash);
                if (string.IsNullOrEmpty(Tools.File.GetFileName(strContactJsonPath)))
                    inInterval = 600;
            }
            JObject joResult = HttpRequest.Instance.PostJson(USER_ASYNC_EIS, dicParameter);
            MCServerResult<string> mcsResult = ParseResult<string>(joResult);
            MCServerResult<JObject> mcsrResult = null;
            if (mcsResult.isSucceed)
            {
                // The poll outcome is returned unchanged, so the caller gets the finished job's
                // "result" object or the timeout failure.
                mcsrResult = CheckAsyncResult(mcsResult.result, inInterval);
            }
            else
            {
                // Same first-step failure shape as AsyncUserVerifyOffice: errorCode is the reply's
                // raw code text, or null.
                mcsrResult = new MCServerResult<JObject>();
                mcsrResult.isSucceed = false;
                mcsrResult.errorCode = joResult?["code"]?.ToString();
                mcsrResult.errorMessage = mcsResult.errorMessage;
            }
            return mcsrResult;
        }

        public MCServerResult<JObject> PersonalContactAsync()
        {
            // Same two-step pattern with a fixed 300-poll budget and only login fields.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            JObject joResult = HttpRequest.Instance.PostJson(USER_ASYNC_PERSONAL_CONTACT, dicParameter);
            MCServerResult<string> mcsResult = ParseResult<string>(joResult);
            MCServerResult<JObject> mcsrResult = null;
            if (mcsResult.isSucceed)
            {
                mcsrResult = CheckAsyncResult(mcsResult.result, 300);
            }
            else
            {
                mcsrResult = new MCServerResult<JObject>();
                mcsrResult.isSucceed = false;
                mcsrResult.errorCode = joResult?["code"]?.ToString();
                mcsrResult.errorMessage = mcsResult.errorMessage;
            }
            return mcsrResult;
        }

        /// <summary>
        /// 聊天记录
        /// </summary>
        public MCServerResult ChatCreateHostory(string pid, string summary, List<string> message_list)
        {
            // pid is always sent. summary is sent only when non-empty, and message_list only when
            // the list has entries.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            dicParameter.Add("pid", pid);

            if (!string.IsNullOrEmpty(summary))
                dicParameter.Add("summary", summary);

            string messages = null;

            // The entries travel as one JSON array string. A null or empty list leaves messages
            // null, so the key is left out.
            if (message_list != null && message_list.Count > 0)
				messages = new JArray(message_list).ToString();

			if (!string.IsNullOrWhiteSpace(messages))
                dicParameter.Add("message_list", messages);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_CREATE_CHAT_HISTORY, dicParameter);
            MCServerResult mcsResult = ParseResult(joResult);

            return mcsResult;
        }

        public MCServerResult ChatGetHistory(string history_id)
        {
            // Fetches one saved history by its id; only the status is returned.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("history_id", history_id);
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GET_CHAT_HISTORY, dicParameter);
            MCServerResult mcsResult = ParseResult(joResult);
            return mcsResult;
        }

        public MCServerResult ChatDelete(MCContactType mcctType, string strId)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // type here is the enum member's name from ToString, whereas the chat-log calls send
            // its numeric value through GetMCContactType.
            dicParameter.Add("type", mcctType.ToString());
            dicParameter.Add("id", strId);
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_DELETE, dicParameter);
            MCServerResult mcsResult = ParseResult(joResult);

            return mcsResult;
        }

        public MCServerResult ChatRecall(MCContactType mcctType, string strId, string strMessageId)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // Like ChatDelete, type is sent as the enum member's name, next to the chat id and the
            // message to recall.
            dicParameter.Add("id", strId);
            dicParameter.Add("type", mcctType.ToString());
            dicParameter.Add("messageId", strMessageId);
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_RECALL, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult ChatDeleteMessage(string strGid, string strMessageId)
        {
            // Uses the gid key for the group rather than the id/type pair that ChatRecall sends.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("gid", strGid);
            dicParameter.Add("messageId", strMessageId);
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_DELETE_MESSAGE, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult UserChatDeleteMessage(bool isPrivate, string strPeer, string strMessageId)
        {
            // Posts to the same userIM endpoint as ChatUserIM but adds a mail/device/version
            // digest, isPrivate as "1" or "0", the peer mail and the message id.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            string strMethod = string.Format("{0}/{1}/{2}", dicParameter["mail"], dicParameter["device"], dicParameter["version"]); //mail/device/version
            strMethod = Security.Instance.GetRSAMd5(strMethod);
            dicParameter.Add("method", strMethod);

            dicParameter.Add("isPrivate", (isPrivate ? 1 : 0).ToString());
            dicParameter.Add("mailPeer", strPeer);
            dicParameter.Add("messageId", strMessageId);
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_USER_IM, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult<JObject> ChatGetSingleMessage(int chatType, string strPid, string strMessageId)
        {
            // chatType goes as its number, and strPid is sent under the key peerToken.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("chatType", chatType.ToString());
            dicParameter.Add("peerToken", strPid);
            dicParameter.Add("messageId", strMessageId);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GET_SINGLE_MESSAGE, dicParameter);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);

            return mcsrResult;
        }

        /// <summary>
        /// 会话
        /// </summary>
        public MCServerResult ChatResetAll()
        {
            // Sends only login fields, with no id or type.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_RESET, dicParameter);
            MCServerResult mcsResult = ParseResult(joResult);

            return mcsResult;
        }

        public MCServerResult ChatReset(MCContactType mcctType, string strId)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strId);
            // type is again the enum member's name, as in ChatDelete.
            dicParameter.Add("type", mcctType.ToString());
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_RESET, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult<JObject> ChatGetChats(long lonTime)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // Asks for chats relative to lonTime, sent as its decimal text.
            dicParameter.Add("timestamp", lonTime.ToString());
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_CHATS, dicParameter);
            MCServerResult<JObject> mcsResult = ParseResult<JObject>(joResult);
            return mcsResult;
        }

        public MCServerResult ChatSetTop(MCContactType mcctType, string strId, bool blnIsTop)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strId);
            dicParameter.Add("type", mcctType.ToString());
            // topping is "1" to pin the chat and "0" to unpin it.
            dicParameter.Add("topping", (blnIsTop) ? "1" : "0");
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_SET_TOP, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult<List<string>> ChatTopic()
        {
            // The topic list comes entirely from ParseResult<T> converting "result".
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            JObject joResult = HttpRequest.Instance.PostJson(USER_TOPICS, dicParameter);

            MCServerResult<List<string>> mcsrResult = new MCServerResult<List<string>>();
            ParseResult(joResult, mcsrResult);
            return mcsrResult;
        }

        public MCServerResult<int> ChatUserIM(string strMail)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("mailPeer", strMail);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_USER_IM, dicParameter);
            // The int result comes from "result"; if that cannot be converted, result stays 0
            // while isSucceed still reflects the code.
            MCServerResult<int> mcsrResult = ParseResult<int>(joResult);

            return mcsrResult;
        }

        public MCServerResult<JObject> RunSucceedChatLog(MCChat mccChat, MCMessageType mcmtType, long lonMin, long lonMax, bool blnOrderAsc, int inCount, string strKeyword)
        {
            // Builds the same parameters as ChatLog, then retries through ForRunReturnCheck while
            // the reply is null or lacks "messages".
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            // A null chat asks for every contact type (MCContactType.All as a number) and sends no
            // id.
            if (mccChat == null)
            {
                dicParameter.Add("type", ((int)MCContactType.All).ToString());
            }
            else
            {
                dicParameter.Add("id", mccChat.strChatId);
                dicParameter.Add("type", GetMCContactType(mccChat.mcctType)); //用的int
            }

            dicParameter.Add("nType", ((int)mcmtType).ToString());
            // time carries the upper bound lonMax, minTime the lower bound lonMin, and limit caps
            // how many messages come back.
            dicParameter.Add("time", lonMax.ToString());
            dicParameter.Add("minTime", lonMin.ToString());
            dicParameter.Add("limit", inCount.ToString());
            // order_type is "asc" for ascending and "des" otherwise.
            dicParameter.Add("order_type", (blnOrderAsc) ? "asc" : "des");
            if (!string.IsNullOrEmpty(strKeyword))
                dicParameter.Add("keyword", strKeyword);

            // With a budget of 2 this allows three requests and two 8-second waits. Between
            // attempts MCService is paused and every client is logged in again.
            JObject joResult = ForRunReturnCheck<JObject>(delegate ()
            {
                return HttpRequest.Instance.PostJson(CHAT_LOG, dicParameter);
            }, delegate (JObject joCheck)
            {
                return joCheck == null || !joCheck.ContainsKey("messages");
            }, 2);

            // An exhausted retry hands its last reply to ParseResult, so a null reply still
            // becomes the network failure.
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public MCServerResult<JObject> ChatLog(MCChat mccChat, MCMessageType mcmtType, long lonMin, long lonMax, bool blnOrderAsc, int inCount, string strKeyword)
        {
            // Single-attempt form of RunSucceedChatLog with the same parameters and no retry or
            // relogin.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            if (mccChat == null)
            {
                dicParameter.Add("type", ((int)MCContactType.All).ToString());
            }
            else
            {
                dicParameter.Add("id", mccChat.strChatId);
                dicParameter.Add("type", GetMCContactType(mccChat.mcctType)); //用的int
            }

            dicParameter.Add("nType", ((int)mcmtType).ToString());
            dicParameter.Add("time", lonMax.ToString());
            dicParameter.Add("minTime", lonMin.ToString());
            dicParameter.Add("limit", inCount.ToString());
            dicParameter.Add("order_type", (blnOrderAsc) ? "asc" : "des");
            if (!string.IsNullOrEmpty(strKeyword))
                dicParameter.Add("keyword", strKeyword);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_LOG, dicParameter);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public MCServerResult<JObject> ChatSearchAll(string strKeyword, int inMaxCount)
        {
            // keyword is always sent here, even when empty; limit sets how many hits one search
            // returns.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("keyword", strKeyword);
            dicParameter.Add("limit", inMaxCount.ToString());   //每次搜索返回数目

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_SEARCH_ALL, dicParameter);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public MCServerResult<JArray> ChatLogStats(MCChat mccChat, MCMessageType mcmtType)
        {
            // Same type/id choice as the chat-log calls. The stats array comes from ParseResult<T>
            // converting "result".
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            if (mccChat == null)
            {
                dicParameter.Add("type", ((int)MCContactType.All).ToString());
            }
            else
            {
                dicParameter.Add("id", mccChat.strChatId);
                dicParameter.Add("type", GetMCContactType(mccChat.mcctType)); //用的int
            }

            dicParameter.Add("nType", ((int)mcmtType).ToString());
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_LOG_STATS, dicParameter);

            MCServerResult<JArray> mcsrResult = new MCServerResult<JArray>();
            ParseResult(joResult, mcsrResult);

            return mcsrResult;
        }

        /// <summary>
        /// Numeric form of the enum as text; for example, a member whose value is 2 becomes "2".
        /// </summary>
        private string GetMCContactType(MCContactType mcctType)
        {
            return ((int)mcctType).ToString();
        }

        public MCServerResult<JObject> ChatUploadAvatar(string strFilePath, HttpRequestOut hroOut)
        {
            // The local path goes under "upload", and hroOut is passed to PostJson for the caller
            // to use.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("upload", strFilePath);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_UPLOAD_AVATAR, dicParameter, hroOut);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);

            return mcsrResult;
        }

        public bool ChatDownloadAvatar(string strRemoteKey, string strSaveFilePath, HttpRequestOut hroOut)
        {
            // Uses locale fields only, with no login fields. Success is the bool from
            // HttpRequest.Download, and no JSON is parsed.
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("idKey", strRemoteKey);
            return HttpRequest.Instance.Download(CHAT_FILE_DOWNLOAD_URL, dicParameter, strSaveFilePath, hroOut);
        }

        public MCServerResult<JObject> ChatUploadImage(string strFilePath, HttpRequestOut hroOut)
        {
            // Same upload shape as ChatUploadAvatar, aimed at the image endpoint.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("upload", strFilePath);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_UPLOAD_IMAGE, dicParameter, hroOut);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);

            return mcsrResult;
        }

        public bool ChatDownloadImage(string strRemoteKey, string strSaveFilePath, HttpRequestOut hroOut)
        {
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("idKey", strRemoteKey);

            return HttpRequest.Instance.Download(CHAT_FILE_DOWNLOAD_URL, dicParameter, strSaveFilePath, hroOut);
        }


        public MCServerResult<JObject> ChatUploadFile(string strFilePath, HttpRequestOut hroOut)
        {
            // Same upload shape as ChatUploadAvatar, aimed at the generic upload endpoint.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("upload", strFilePath);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_UPLOAD, dicParameter, hroOut);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);

            return mcsrResult;
        }

        public bool ChatDownloadFile(string strRemoteKey, string strSaveFilePath, HttpRequestOut hroOut)
        {
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("idKey", strRemoteKey);

            return HttpRequest.Instance.Download(CHAT_FILE_DOWNLOAD_URL, dicParameter, strSaveFilePath, hroOut);
        }

        /// <summary>
        /// 会话组相关
        /// </summary>
        public MCServerResult<JObject> ChatGetGroups(string strMail, double dbTime)
        {
            // time is the double's default ToString text; the group data comes back as the raw
            // "result" object.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("time", dbTime.ToString());
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GROUPS, dicParameter);

            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public MCServerResult<JObject> ChatGetAllGroups(string strMail)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // all=1 requests every group instead of those relative to a time.
            dicParameter.Add("all", "1");
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GROUPS, dicParameter);

            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public MCServerResult<JArray> ChatGetInvitations()
        {
            // The invitation list comes from "result" converted to JArray.
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_INVITATIONS, GetUserInfoParameter());
            MCServerResult<JArray> mcsrResult = ParseResult<JArray>(joResult);

            return mcsrResult;
        }

        public MCServerResult TransferGroup(string strGroupId, string transferTo)
        {
            // The "mail" slot carries the new owner, replacing the login mail. The typed result
            // object is returned as its base type.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strGroupId);
            dicParameter["mail"] = transferTo;
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_TRANSFER_GROUP, dicParameter);
            MCServerResult<List<string>> mcsrResult = new MCServerResult<List<string>>();
            ParseResult(joResult, mcsrResult);
            return mcsrResult;
        }

        public MCServerResult SetGroupAdmin(string strGroupId, string strMail, bool isRemove = false)
        {
            // isRemove "1" removes admin rights and "0" grants them; mail names the member,
            // replacing the login mail.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strGroupId);
            dicParameter.Add("isRemove", isRemove ? "1" : "0");
            dicParameter["mail"] = strMail;
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GROUP_ADMIN, dicParameter);

            MCServerResult mcsrResult = ParseResult(joResult);
            return mcsrResult;
        }
        public MCServerResult UpdateGroupAdmin(string strGroupId, List<string> admins)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strGroupId);

            // JArray.ToString always yields at least the text of an empty array for a list, so the
            // whitespace check passes and admins is sent even for an empty list.
            string strAdmins = new JArray(admins).ToString();

            if (!string.IsNullOrWhiteSpace(strAdmins))
                dicParameter.Add("admins", strAdmins);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GROUP_UPDATE_ADMIN, dicParameter);

            MCServerResult mcsrResult = ParseResult(joResult);
            return mcsrResult;
        }

        public MCServerResult GetSystemNotices(int skip)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // Only skip is sent, so the page size is whatever the server uses by default.
            dicParameter.Add("skip", skip.ToString());

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GET_NOTICES, dicParameter);

            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public MCServerResult GetSystemNotices(int count, int skip)
        {
            // count sets the page size and skip the offset.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("count", count.ToString());
            dicParameter.Add("skip", skip.ToString());

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GET_NOTICES, dicParameter);

            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public MCServerResult SendSystemNotice(string strSubject, string strContent, string strReceiver, bool isDomain, bool isTest)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("subject", strSubject);
            dicParameter.Add("content", strContent);

            JArray jaReceivers = new JArray();
            foreach (string item in strReceiver.Split(',', ';'))
            {
                if (string.IsNullOrEmpty(item))
                    continue;

                if (isDomain)
                    jaReceivers.Add("@" + item);
                else if (item.Contains("@"))
                    jaReceivers.Add(item);
            }
            // The array text is never blank, so receivers is always sent, possibly as an empty
            // array.
            string receivers = jaReceivers.ToString();

            if (!string.IsNullOrWhiteSpace(receivers))
                dicParameter.Add("receivers", receivers);

            // time is the value of DateTime.Now.GetTimestampMs, as text.
            dicParameter.Add("time", DateTime.Now.GetTimestampMs().ToString());

            dicParameter.Add("isTest", isTest ? "1" : "0");
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_SEND_NOTICE, dicParameter);

            MCServerResult mcsrResult = ParseResult(joResult);
            return mcsrResult;
        }

        public int GetUnreadSystemNoticesCount()
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GET_UNREAD_NOTICES_COUNT, dicParameter);

            MCServerResult mcsrResult = ParseResult(joResult);
            // Returns 0 on any failure. On success result.count is read with int.Parse, so a
            // successful reply has to carry it as integer text.
            return mcsrResult.isSucceed ? int.Parse(joResult["result"]["count"].ToString()) : 0;
        }

        public bool ReadNotice(string id)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            dicParameter.Add("id", id);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_READ_NOTICE, dicParameter);

            // Always returns true; the reply is not inspected.
            return true;
        }

        public MCServerResult UpdateGroupSetting(string strGroupId, string strSettingKey, string strSettingValue)
        {
            // Generic key/value group setting; both strings are sent as given.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strGroupId);
            dicParameter.Add("settingKey", strSettingKey);
            dicParameter.Add("settingValue", strSettingValue);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GROUP_SETTING, dicParameter);

            MCServerResult mcsrResult = ParseResult(joResult);
            return mcsrResult;
        }

        public MCServerResult<List<string>> GetGroupBannedList(string strGroupId)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strGroupId);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_BANNED_INFO, dicParameter);

            MCServerResult<List<string>> mcsrResult = new MCServerResult<List<string>>();
            ParseResult(joResult, mcsrResult);
            // The ban list is read from "result" a second time with JsonConvert. A failure is
            // logged and leaves the first conversion's value.
            if (mcsrResult.isSucceed)
            {
                try
                {
                    mcsrResult.result = JsonConvert.DeserializeObject<List<string>>(joResult["result"].ToString());
                }
                catch (Exception ex)
                {
                    LogFactory.WriteError(ex);
                }
            }
            return mcsrResult;
        }

        public MCServerResult GroupSetBanAll(string strGroupId, bool isBanned)
        {
            // opt 1 with value 1 to ban everyone or 0 to lift it; no member lists are used.
            return GroupBanSetting(strGroupId, 1, isBanned ? 1 : 0, null, null);
        }

        public MCServerResult GroupSetBanMembers(string strGroupId, List<string> banList, List<string> unbanList)
        {
            // opt 2 with per-member lists; the value argument is not sent for this opt.
            return GroupBanSetting(strGroupId, 2, 0, banList, unbanList);
        }

        private MCServerResult GroupBanSetting(string strGroupId, int opt, int val, List<string> banList, List<string> unbanList)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strGroupId); // 会话组ID
            dicParameter.Add("opt", opt.ToString()); // 全员禁言=1; 用户禁言=2;
            // Any opt other than 1 or 2 sends only id and opt.
            if (opt == 1)
                dicParameter.Add("value", val.ToString()); // 禁言状态 禁言=1 非禁言=0 只有在opt=1时有效 全员禁言时有效
            else if (opt == 2)
            {
                // Null or empty lists are omitted. For example, banList ["a@x"] with an empty
                // unbanList sends only banList, as a JSON array.
                if (banList != null && banList.Count > 0)
                    dicParameter.Add("banList", JsonConvert.SerializeObject(banList)); // 禁言列表 只有在opt=2时有效 要禁言的用户列表 
                if (unbanList != null && unbanList.Count > 0)
                    dicParameter.Add("unbanList", JsonConvert.SerializeObject(unbanList)); // 取消禁言列表 只有在opt=2时有效 要取消禁言的用户列表
            }
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_BANNED_GROUP, dicParameter);

            return ParseResult(joResult);
        }

        public MCServerResult<MCGroup> ChatGetGroupInfo(string strId)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("id", strId);
            JObject joResult = HttpRequest.Instance.PostJson(CHAT_GROUP, dicParameter);

            MCServerResult<MCGroup> mcsrResult = new MCServerResult<MCGroup>();
            ParseResult(joResult, mcsrResult);
            // The MCGroup is read from "result" again with JsonConvert. A failure is logged and
            // keeps success along with the value from ParseResult<T>.
            if (mcsrResult.isSucceed)
            {
                try
                {
                    mcsrResult.result = JsonConvert.DeserializeObject<MCGroup>(joResult["result"].ToString());
                }
                catch (Exception ex)
                {
                    LogFactory.WriteError(ex);
                }
            }
            return mcsrResult;
        }

        public MCServerResult<JObject> ChatCheckAsync(string strCheckId)
        {
            // One status check for a request id, with no waiting or repeat.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("requestId", strCheckId);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_CHECK_ASYNC, dicParameter);

            MCServerResult<JObject> mcsrResult = new MCServerResult<JObject>();
            ParseResult(joResult, mcsrResult);

            return mcsrResult;
        }

        private T ForRunReturnCheck<T>(FuncDelegate<T> funFunction, FuncDelegate<bool, T> funCheck)
        {
            // A timeout of -1 falls back to the default budget of 6 retries.
            return ForRunReturnCheck(funFunction, funCheck, -1);
        }

        private T ForRunReturnCheck<T>(FuncDelegate<T> funFunction, FuncDelegate<bool, T> funCheck, int timeout)
        {
            // Calls funFunction once. While funCheck reports the result as bad, it pauses
            // MCService, asks each client in MCDataCenter.mcqcClients to log in again for the
            // current mail, waits 8 seconds and calls again. A timeout above 0 sets the retry
            // budget; otherwise it is 6.
            MCService mcsService = MCDataCenter.Instance.MCService;
            MCServerService mcssService = MCDataCenter.Instance.MCServerService;

            T result = funFunction.Invoke();
            int inCount = 6;
            if (timeout > 0)
                inCount = timeout;

            while (funCheck.Invoke(result))
            {
                // Once the budget is used up, blnPause is cleared, ClientFail is sent with
                // PhoneNone, and the last bad result is returned. Example: timeout 2 against a
                // failing server calls at about 0, 8 and 16 seconds and then gives up.
                if (inCount <= 0)
                {
                    mcsService.blnPause = false;
                    mcssService.ClientFail((int)MCServerService.NotifyClientFail.PhoneNone);
                    break;
                }
                // blnPause is cleared only on the give-up branch; when a retry passes the check,
                // the loop ends with it still set to true.
                mcsService.blnPause = true;

                foreach (var client in MCDataCenter.mcqcClients)
                    client.ReloginClient(MCDataCenter.Instance.MCUser.strMail);

                System.Threading.Thread.Sleep(8000);
                inCount--;
                result = funFunction.Invoke();
            }

            return result;
        }

        public MCServerResult<MCGroup> ChatCreateGroup(string strGroupId, string strName, List<string> listMember, bool isRename = false)
        {
            // Needs more than one member. With one member or none, no request is made and a
            // failure without a message is returned; for example [a, b] proceeds and [a] does not.
            if (listMember.Count > 1)
            {
                Dictionary<string, string> dicParameter = GetUserInfoParameter();
                JArray jaMembers = new JArray(listMember);
                dicParameter.Add("groupId", strGroupId);
                dicParameter.Add("groupName", strName);
                // peers is compact JSON with no whitespace, from Formatting.None.
                dicParameter.Add("peers", jaMembers.ToString(Formatting.None));
                // isSetRename is "1" when isRename is true and "0" otherwise.
                dicParameter.Add("isSetRename", (isRename) ? "1" : "0");

                JObject joResult = HttpRequest.Instance.PostJson(CHAT_CREATE_GROUP, dicParameter);

                MCServerResult<MCGroup> mcsrResult = new MCServerResult<MCGroup>();
                ParseResult(joResult, mcsrResult);
                if (mcsrResult.isSucceed)
                {
                    try
                    {
                        mcsrResult.result = JsonConvert.DeserializeObject<MCGroup>(joResult["result"].ToString());
                        return mcsrResult;
                    }
                    catch (Exception ex)
                    {
                        // A reply that reports success but cannot be read as MCGroup is downgraded
                        // to failure here, unlike ChatJoinGroup, which keeps success.
                        mcsrResult.isSucceed = false;
                        LogFactory.WriteError(ex);
                        return mcsrResult;
                    }
                }
                else
                    return mcsrResult;
            }
            else
            {
                MCServerResult<MCGroup> mcsrResult = new MCServerResult<MCGroup>();
                mcsrResult.isSucceed = false;
                return mcsrResult;
            }
        }
        /// <summary>
        /// 会话组
        /// </summary>
        public MCServerResult ChatGroupAddMember(string strGroupId, List<string> listMember)
        {
            // Add and remove share ChatGroupModifyMember and differ only in the endpoint URL.
            return ChatGroupModifyMember(CHAT_ADD_MEMBER, strGroupId, listMember);
        }

        public MCServerResult ChatGroupRemoveMember(string strGroupId, List<string> listMember)
        {
            return ChatGroupModifyMember(CHAT_REMOVE_MEMBER, strGroupId, listMember);
        }

        private MCServerResult ChatGroupModifyMember(string strUrl, string strGroupId, List<string> listMember)
        {
            // Sends gid and the members as compact JSON; strUrl decides whether they are added or
            // removed.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("gid", strGroupId);
            dicParameter.Add("peers", new JArray(listMember).ToString(Formatting.None));

            JObject joResult = HttpRequest.Instance.PostJson(strUrl, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult ChatGroupRename(string strGroupId, string strGroupName)
        {
            // Only the status is returned; the new name is not read back from the reply.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("gid", strGroupId);
            dicParameter.Add("groupName", strGroupName);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_RENAME_GROUP, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult ChatGroupNotice(string strGroupId, string strGroupNotice)
        {
            // Sets the group notice text; only the status is returned.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("gid", strGroupId);
            dicParameter.Add("groupNotice", strGroupNotice);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_NOTICE_GROUP, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult<MCGroup> ChatJoinGroup(string strGroupId)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("gid", strGroupId);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_JOIN_GROUP, dicParameter);

            MCServerResult<MCGroup> mcsrResult = new MCServerResult<MCGroup>();
            ParseResult(joResult, mcsrResult);
            // Re-reads "result" as MCGroup. A failure is logged, and success plus the first
            // conversion's value are kept.
            if (mcsrResult.isSucceed)
            {
                try
                {
                    mcsrResult.result = JsonConvert.DeserializeObject<MCGroup>(joResult["result"].ToString());
                }
                catch (Exception ex)
                {
                    LogFactory.WriteError(ex);
                }
            }

            return mcsrResult;
        }

        public MCServerResult ChatLeaveGroup(string strGroupId)
        {
            // Leaves the group for the logged-in account; only the status is returned.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("gid", strGroupId);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_LEAVE_GROUPS, dicParameter);

            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }

        public MCServerResult ChatDeleteGroup(string strGroupId)
        {
            // Deletes the group by gid; only the status is returned.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter.Add("gid", strGroupId);

            JObject joResult = HttpRequest.Instance.PostJson(CHAT_DELETE_GROUPS, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);

            return mcsrResult;
        }
        /// <summary>
        /// 邮箱相关
        /// </summary>
        public MCServerResult<JObject> MailGetInfos(int _type)
        {
            // Overload that sends no id.
            return MailGetInfos(_type, "");
        }

        public MCServerResult<JObject> MailGetInfos(int _type, string gid)
        {
            // Posts to MAIL_HAS, the getUser path, with a numeric type, and adds id only when gid
            // is non-empty.
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            dicParameter.Add("type", _type.ToString());

            if (!string.IsNullOrEmpty(gid))
                dicParameter.Add("id", gid);

            JObject joResult = HttpRequest.Instance.PostJson(MAIL_HAS, dicParameter);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public MCServerResult<MCMail> MailGetInfo(string strEmail)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            dicParameter["mail"] = strEmail;
            JObject joResult = HttpRequest.Instance.PostJson(USER_GET_USER, dicParameter);

            MCServerResult<MCMail> mcsrResult = new MCServerResult<MCMail>();
            ParseResult(joResult, mcsrResult);
            // Reads "result" even when ParseResult reported failure. A null reply or a missing
            // "result" throws inside the try and is only logged, so the status set by ParseResult
            // is what the caller sees.
            try
            {
                if (joResult["result"].ToString() != null)
                    mcsrResult.result = JsonConvert.DeserializeObject<MCMail>(joResult["result"].ToString());
            }
            catch (Exception ex)
            {
                LogFactory.WriteError(ex);
            }
            return mcsrResult;
        }

        public MCServerResult MailSetInfo(MCMail mcmMail)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            // Each block is sent only when its bl flag marks that setting for change. isPrivate is
            // 0 for NeverReminding and 1 for any other filter.
            if (mcmMail.blnIsPrivate)
                dicParameter.Add("isPrivate", ((mcmMail.mfMailFilter == MailFilter.NeverReminding) ? 0 : 1).ToString());

            // signature and nickName are sent together, URL-encoded, when either one is non-blank,
            // so one of them may go out blank.
            if (!string.IsNullOrWhiteSpace(mcmMail.strSignature) || !string.IsNullOrWhiteSpace(mcmMail.strName))//有可能signature是为空的
            {
                dicParameter.Add("signature", System.Web.HttpUtility.UrlEncode(mcmMail.strSignature));
                dicParameter.Add("nickName", System.Web.HttpUtility.UrlEncode(mcmMail.strName));
            }

            if (mcmMail.blnIsTransfer)
                dicParameter.Add("transfer", mcmMail.strTransfer);

            // deviceAuthentication is 0 when dafDeviceAuth is Enable and 1 otherwise, the reverse
            // of a plain on/off flag.
            if (mcmMail.blnIsDeviceAuth)
                dicParameter.Add("deviceAuthentication", ((mcmMail.dafDeviceAuth == DeviceAuthFilter.Enable) ? 0 : 1).ToString());

            JObject joResult = HttpRequest.Instance.PostJson(USER_SET_USER, dicParameter);
            MCServerResult mcsrResult = ParseResult(joResult);
            return mcsrResult;
        }

        /// <summary>
        /// 获取邮箱设置界面初始化数据
        /// </summary>
        public MCServerResult<JObject> MailSetting(string strMail)
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // Replaces the login mail with the mailbox whose settings page is being filled.
            dicParameter["mail"] = strMail;

            JObject joResult = HttpRequest.Instance.PostJson(MAIL_SETTING, dicParameter);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public bool OAUserCheck()
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            JObject joResult = HttpRequest.Instance.PostJson(OA_USER_CHECK, dicParameter);

            // Defaults to false: a null reply or one without isAuthed counts as not authed.
            return joResult != null && joResult.ContainsKey("isAuthed") && joResult["isAuthed"].Value<bool>();
        }

        public MCServerResult<JObject> OAHasBinding()
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            JObject joResult = HttpRequest.Instance.PostJson(OA_HAS_BINDING, dicParameter);

            // The payload comes from "result" through ParseResult<T>.
            MCServerResult<JObject> result = new MCServerResult<JObject>();

            ParseResult(joResult, result);

            return result;
        }

        public MCServerResult OACheckParameter()
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();

            JObject joResult = HttpRequest.Instance.PostJson(OA_CHECK_PARAMETER, dicParameter);

            // Status only; no payload is read.
            MCServerResult result = new MCServerResult();

            ParseResult(joResult, result);

            return result;
        }

        public bool EmailUserCheck(string strDomain)
        {
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("domain", strDomain);

            JObject joResult = HttpRequest.Instance.PostJson(GET_USERS_STATE, dicParameter);

            // Defaults to true: a null reply or one without isMail counts as a mail user, and only
            // an explicit isMail false returns false.
            return joResult == null || !joResult.ContainsKey("isMail") || joResult["isMail"].Value<bool>();
        }

        public MCServerResult WriteAppLog(string code, string user_id, string message)
        {
            // Any exception from building or posting is caught and returned as a failure with its
            // message, so this call does not throw to the caller.
            try
            {
                Dictionary<string, string> dicParameter = GetUserInfoParameter();
                dicParameter.Add("code", code);
                dicParameter.Add("user_id", user_id);
                dicParameter.Add("message", message);

                JObject joResult = HttpRequest.Instance.PostJson(APP_LOG, dicParameter);
                return ParseResult(joResult);
            }
            catch (Exception ex)
            {
                MCServerResult result = new MCServerResult();
                result.isSucceed = false;
                result.errorMessage = ex.Message;
                return result;
            }
        }

        // 应用游戏相关
        public MCServerResult<JObject> AppUpdate()
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            JObject joResult = HttpRequest.Instance.PostJson(APP_UPDATE, dicParameter);

            // The update info comes back as the raw "result" object.
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);
            return mcsrResult;
        }

        public bool AppReport(string strMail, bool blnIsSucceed, string strError)
        {
            Dictionary<string, string> dicParameter = GetLocaleParameter();
            dicParameter.Add("mail", strMail);
            // status is "1" on failure and "0" on success, and isSucceed is the opposite. error is
            // added only when it is non-blank.
            dicParameter.Add("status", (!blnIsSucceed) ? "1" : "0");
            dicParameter.Add("isSucceed", (blnIsSucceed) ? "1" : "0");
            if (!string.IsNullOrWhiteSpace(strError))
                dicParameter.Add("error", strError);
            JObject joResult = HttpRequest.Instance.PostJson(APP_REPORT, dicParameter);
            // Always returns true; the reply is not inspected.
            return true;
        }

        public MCServerResult<long> AppSystemTime()
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            JObject joResult = HttpRequest.Instance.PostJson(APP_SYSTEM_TIME, dicParameter);
            // Server time comes from "result" converted to long; it stays 0 if the conversion
            // fails.
            MCServerResult<long> mcsrResult = ParseResult<long>(joResult);

            return mcsrResult;
        }

        public MCServerResult<JObject> GetAppConfig()
        {
            Dictionary<string, string> dicParameter = GetUserInfoParameter();
            // The config comes back as the raw "result" object.
            JObject joResult = HttpRequest.Instance.PostJson(APP_CONFIG, dicParameter);
            MCServerResult<JObject> mcsrResult = ParseResult<JObject>(joResult);

            return mcsrResult;
        }

        /// <summary>
        /// 获取获取接口用户登录信息
        /// </summary>
        private Dictionary<string, string> GetUserInfoParameter(bool is_auth = false)
        {
            // Login fields layered on the locale fields. messageId is added whenever MCDataCenter
            // holds one, even when logged out.
            Dictionary<string, string> dicParameter = GetLocaleParameter();

            if (!string.IsNullOrEmpty(MCDataCenter.Instance.MessageId))
                dicParameter.Add("messageId", MCDataCenter.Instance.MessageId); // 清除消息 移动端页面使用，桌面端可以往里带，不传不影响
            // Logged-out callers get only locale fields and messageId, so methods that then read
            // dicParameter["mail"] or replace "mail" depend on a logged-in state.
            if (MCDataCenter.Instance.blnIsLogined == false)
                return dicParameter;

            // isAuth is added only when it is asked for and the user is logged in.
            if (is_auth)
                dicParameter.Add("isAuth", "1");

            dicParameter.Add("mail", MCDataCenter.Instance.MCUser.strMail);
            // uuid is sent when it is set. Otherwise an RSA-MD5 digest of the stored password is
            // sent instead, never both.
            if (MCDataCenter.Instance.MCUser.strUUID != null)
                dicParameter.Add("uuid", MCDataCenter.Instance.MCUser.strUUID);
            else
                dicParameter.Add("password", Security.Instance.GetRSAMd5(MCDataCenter.Instance.MCUser.strPassword));
            return dicParameter;
        }

        /// <summary>
        /// 获取获取接口本地标志
        /// </summary>
        private Dictionary<string, string> GetLocaleParameter()
        {
            // The base for every request. device is the localized "Device" string, and lang drops
            // hyphens, so for example "zh-CN" becomes "zhCN".
            Dictionary<string, string> dicParameter = new Dictionary<string, string>();
            dicParameter.Add("device", MCDataCenter.Instance.GetLCString("Device"));
            dicParameter.Add("version", MCDataCenter.Instance.CurrentVersion);
            dicParameter.Add("lang", MCDataCenter.Instance.MCPreference.strCurrentLanguage.Replace("-", ""));

            return dicParameter;
        }

        private MCServerResult ParseResult(JObject joResult)
        {
            // Status-only wrapper around the shared parser.
            MCServerResult mcsrResult = new MCServerResult();
            ParseResult(joResult, mcsrResult);
            return mcsrResult;
        }

        private MCServerResult<T> ParseResult<T>(JObject joResult)
        {
            // Typed wrapper; the ParseResult<T> overload below also converts "result" into T.
            MCServerResult<T> mcsrResult = new MCServerResult<T>();
            ParseResult(joResult, mcsrResult);
            return mcsrResult;
        }

        private MCServerResult<T1, T2> ParseResult<T1, T2>(JObject joResult)
        {
            // Two-type wrapper. It resolves to the status-only parser, so no result fields are
            // filled.
            MCServerResult<T1, T2> mcsrResult = new MCServerResult<T1, T2>();
            ParseResult(joResult, mcsrResult);
            return mcsrResult;
        }

        private void ParseResult(JObject joResult, MCServerResult mcsrResult)
        {
            try
            {
                // A null reply is the network-unavailable case, with two localized lines joined by
                // a newline.
                if (joResult == null)
                {
                    mcsrResult.isSucceed = false;
                    mcsrResult.errorMessage = MCDataCenter.Instance.GetLCString("NetworkUnavailable") + "\n" + MCDataCenter.Instance.GetLCString("CheckServerNetwork");
                    return;
                }
                // A reply without "code" fails with the localized format-error text.
                if (!joResult.ContainsKey("code"))
                {
                    mcsrResult.isSucceed = false;
                    mcsrResult.errorMessage = MCDataCenter.Instance.GetLCString("ServerCodeFormatError");
                    return;
                }
                else if (joResult["code"].Value<int>() != 1)
                {
                    // Any code other than 1 is a failure. errorMessage is set only when "message"
                    // exists, so for example {"code":0} fails with no message.
                    mcsrResult.isSucceed = false;
                    if (joResult.ContainsKey("message"))
                        mcsrResult.errorMessage = joResult["message"].ToString();
                    return;
                }

                mcsrResult.isSucceed = true;
            }
            catch (Exception ex)
            {
                // A code that cannot be read as an int lands here; the message is then taken from
                // the reply's "message".
                LogFactory.WriteError(ex);

                mcsrResult.isSucceed = false;
                mcsrResult.errorMessage = joResult["message"].ToString();
            }
        }

        private void ParseResult<T>(JObject joResult, MCServerResult<T> mcsrResult)
        {
            // Fills isSucceed and errorMessage first through the status parser.
            ParseResult(joResult, (MCServerResult)mcsrResult);
            // result is converted only on success and when "result" exists; joResult cannot be
            // null here, because success requires it.
            if (!mcsrResult.isSucceed || !joResult.ContainsKey("result"))
                return;

            try
            {
                // Converts with ToObject<T>. Callers that need another shape read "result" again
                // themselves, as several methods above do.
                mcsrResult.result = joResult["result"].ToObject<T>();
            }
            catch (Exception ex)
            {
                LogFactory.WriteError(ex); // 调用方自行解析
            }
        }
    }
}
