/*
 * Plain chat data: enums numbering contact and message kinds with All at zero, and field-only
 * classes for a chat's id and kind and for a group's id, name and members.
 */
using System.Collections.Generic;

namespace MailChatControl
{
    public enum MCContactType
    {
        All = 0,
        Person = 1,
        Group = 2,
    }

    public enum MCMessageType
    {
        All = 0,
        Text = 1,
        Image = 2,
        File = 3,
    }

    public class MCChat
    {
        public string strChatId;
        public MCContactType mcctType;
    }

    public class MCGroup
    {
        public string id;
        public string name;
        public List<string> members;
    }
}
