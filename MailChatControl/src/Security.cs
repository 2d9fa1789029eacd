/*
 * Credential helpers for server calls. Text is hashed with MD5 to lowercase hex, and the hex may
 * then be encrypted under the built-in RSA public key with PKCS#1 v1.5 padding and returned as
 * Base64, which is the chain GetRSAMd5 runs. UserTX_verify supplies the ticket parameter name and
 * its value, the current Unix time in milliseconds.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Tools;

namespace MailChatControl
{
    public class Security
    {
        // 服务器的RSA公钥
        private const string PRE_PUBLIC_KEY = "-----BEGIN PUBLIC KEY-----\n"
            + "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAoaFCcNvSZY1v1Xj4eyH5\n"
            + "pghsO2VgxyNFyDYVf9uOzOfidwrtLaXDIOvqX/JqiRgTJoUzl6KQ5jSXwxVbrtOz\n"
            + "5ELGkv91KnrzZ64HqY5VCCmEmgsBmnhNshqg3L6mKHH9LRZYmp+p7kmVcTgDgHQO\n"
            + "L2cHfcc5IUQvyfUiH0RWDuudJ6mE9hCcXJSVHnzNNZWF2/7Y89YfKv+KRIEnUNay\n"
            + "x76AMd8Kdb3LHcHBc/MvS7oECd6fzwzzusPrAKZjsnXJlto6YRkAjjumsAS1ZJrA\n"
            + "NXRCiDBMrbjZEyrZ9uwSrroc4lZ3QMD7LNAjEfjjNZh6wiVfxAXZhfCsZgbdE4au\n"
            + "LwIDAQAB\n"
            + "-----END PUBLIC KEY-----\n";

        private static Security mInstance;
        private static object mInstanceLockObject = new object();
        public static Security Instance
        {
            get
            {
                lock (mInstanceLockObject)
                {
                    if (mInstance == null)
                        mInstance = new Security();
                    return mInstance;
                }
            }
        }

        public string EncryptMD5(string strText)
        {
            // The 16-byte digest becomes 32 lowercase hex characters; for example, abc gives
            // 900150983cd24fb0d6963f7d28e17f72.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(strText))).ToLowerInvariant();
        }

        public string RsaEncryptWithPrePublicKey(string strText)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(PRE_PUBLIC_KEY);
                // PKCS#1 v1.5 padding is random, so the same text encrypts differently on each
                // call; a receiver must decrypt rather than compare ciphertexts.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(strText), RSAEncryptionPadding.Pkcs1));
            }
        }

        public string GetRSAMd5(string strText)
        {
            return RsaEncryptWithPrePublicKey(EncryptMD5(strText));
        }

        // 服务器的密码MD5形式
        public MCServerResult<string> GetServerMD5FromCaiJi(string strPassword)
        {
            // Makes no server call and never fails: it wraps the plain MD5 hex of the password in
            // a succeeded result.
            MCServerResult<string> mcsrResult = new MCServerResult<string>();
            mcsrResult.isSucceed = true;
            mcsrResult.result = EncryptMD5(strPassword);
            return mcsrResult;
        }
    }

    public static class UserTX_verify
    {
        // 登录类接口的票据参数名
        public const string cstrUserTX_verify = "tx_verify";

        public static string TX_verify()
        {
            // The DateTimeOffset keeps the local offset of DateTime.Now, so the value is the same
            // UTC-based count whatever the machine's time zone.
            return DateTime.Now.GetTimestampMs().ToString();
        }
    }
}
