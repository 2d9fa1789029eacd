/*
 * Field-only records for a net-disk file path and an upload pre-check result.
 */
namespace MailChatControl
{
    public class MCNetDiskFile
    {
        public string path;
    }

    public class MCNetDiskUploadResult
    {
        // 文件MD5已存在于服务器, 无需上传
        public bool exists;
    }
}
