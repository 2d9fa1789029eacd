/*
 * Mailbox settings in the server's JSON shape. JsonProperty maps the server's keys onto the
 * fields, the two enums give the numbers 0 and 1 used for the privacy and device-check values, and
 * the three booleans hold the settings to submit.
 */
using Newtonsoft.Json;

namespace MailChatControl
{
    public enum MailFilter
    {
        NeverReminding = 0,
        Reminding = 1,
    }

    public enum DeviceAuthFilter
    {
        Enable = 0,
        Disable = 1,
    }

    public class MCMail
    {
        [JsonProperty("mail")]
        public string strMail;
        [JsonProperty("nickName")]
        public string strName;
        [JsonProperty("signature")]
        public string strSignature;
        [JsonProperty("transfer")]
        public string strTransfer;
        [JsonProperty("isPrivate")]
        public MailFilter mfMailFilter;
        [JsonProperty("deviceAuthentication")]
        public DeviceAuthFilter dafDeviceAuth;

        // MailSetInfo 要提交的设置
        public bool blnIsPrivate;
        public bool blnIsTransfer;
        public bool blnIsDeviceAuth;
    }
}
